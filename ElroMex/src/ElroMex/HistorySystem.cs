using ElroMex.Components;
using Unity.Entities;

namespace ElroMex
{
    // Records each character's History buffer (seeded by Character.Awake): one entry every 0.0333
    // seconds of fixed time, newest at index 0, the last 60 kept. The AI reads it to see where a
    // target was a reaction time ago and how far it has travelled.
    [UpdateInGroup(typeof(FixedSystemGroup))]
    [UpdateAfter(typeof(CopyPositionSystem))]
    public class HistorySystem : ComponentSystem
    {
        const float INTERVAL = 0.0333f;
        const int LENGTH = 60;

        float m_Elapsed;

        protected override void OnUpdate()
        {
            if ((m_Elapsed += UnityEngine.Time.fixedDeltaTime) < INTERVAL)
                return;
            m_Elapsed -= INTERVAL;

            Entities.ForEach((DynamicBuffer<History> history, ref Position position, ref CharacterData data, ref Facing facing, ref JoystickData joystick) =>
            {
                if (history.Length < LENGTH)
                    history.Add(default);
                for (int i = history.Length - 1; i > 0; i--)
                    history[i] = history[i - 1];

                history[0] = new History { Position = position.Value.xy, Velocity = data.velocity, Facing = facing, Joystick = joystick };
            });
        }
    }
}
