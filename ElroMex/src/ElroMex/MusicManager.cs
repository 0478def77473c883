using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;

namespace ElroMex
{
    // The game's music is one FMOD event that runs for the whole session; the game steers it
    // through the event's parameters. The event is created and started the first time a parameter
    // is set.
    public static class MusicManager
    {
        const string MUSIC_EVENT = "event:/Music/Music";

        static EventInstance m_Music;
        static readonly Dictionary<string, float> m_Values = new Dictionary<string, float>();

        static EventInstance Music
        {
            get
            {
                if (!m_Music.isValid())
                {
                    m_Music = RuntimeManager.CreateInstance(MUSIC_EVENT);
                    // A new instance starts from every value set so far.
                    foreach (var pair in m_Values)
                    {
                        m_Music.setParameterByName(pair.Key, pair.Value);
                    }
                    m_Music.start();
                }
                return m_Music;
            }
        }

        static float Get(string name)
        {
            return m_Values.TryGetValue(name, out var value) ? value : 0f;
        }

        static void Set(string name, float value)
        {
            m_Values[name] = value;
            Music.setParameterByName(name, value);
        }

        // Each parameter has the name of the FMOD parameter it sets.
        public static class Parameters
        {
            // 0 in a level, 1 main menu, 2 level-up menu.
            public static float InMenu { get => Get(nameof(InMenu)); set => Set(nameof(InMenu), value); }
            public static float Track { get => Get(nameof(Track)); set => Set(nameof(Track), value); }
            public static float IsConcealed { get => Get(nameof(IsConcealed)); set => Set(nameof(IsConcealed), value); }
            // 0 human, 1 monster.
            public static float PlayerForm { get => Get(nameof(PlayerForm)); set => Set(nameof(PlayerForm), value); }
            public static float PlayerDead { get => Get(nameof(PlayerDead)); set => Set(nameof(PlayerDead), value); }
            public static float LevelComplete { get => Get(nameof(LevelComplete)); set => Set(nameof(LevelComplete), value); }
            // Progress towards the monster form, 0 to 1.
            public static float MonsterProgress { get => Get(nameof(MonsterProgress)); set => Set(nameof(MonsterProgress), value); }
            // Counts of the enemies on screen in each state, kept by CullingSystem.
            public static float EosAlert { get => Get(nameof(EosAlert)); set => Set(nameof(EosAlert), value); }
            public static float EosUnalert { get => Get(nameof(EosUnalert)); set => Set(nameof(EosUnalert), value); }
            public static float EosTerrified { get => Get(nameof(EosTerrified)); set => Set(nameof(EosTerrified), value); }
            public static float EosDead { get => Get(nameof(EosDead)); set => Set(nameof(EosDead), value); }
        }
    }
}
