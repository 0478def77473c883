/*
 * Personality traits that feed the Objective factories. Random draws Aggression and Intelligence
 * from 0–1, ReactionTime from 0.05–0.5, Athleticism from 0.9–1.1, and Bravery and Paranoia from
 * 0.4–0.6. Handedness comes from integer Range(−1, 2), whose upper bound is exclusive, so it is
 * −1, 0 or 1. Every field is assigned, which lets the local be returned without new.
 */
using Unity.Entities;
using UnityEngine;

namespace ElroMex.Components
{
    public struct Personality : IComponentData
    {
        public float Aggression;
        public float ReactionTime;
        public float Intelligence;
        public float Athleticism;
        public float Bravery;
        public float Paranoia;
        [Range(0, 1)]
        public int NoGreetings;
        public int Handedness;

        public static Personality Random()
        {
            Personality personality;
            personality.Aggression = UnityEngine.Random.Range(0f, 1f);
            personality.ReactionTime = UnityEngine.Random.Range(0.05f, 0.5f);
            personality.Intelligence = UnityEngine.Random.Range(0f, 1f);
            personality.Athleticism = UnityEngine.Random.Range(0.9f, 1.1f);
            personality.Handedness = UnityEngine.Random.Range(-1, 2);
            personality.Bravery = UnityEngine.Random.Range(0.4f, 0.6f);
            personality.Paranoia = UnityEngine.Random.Range(0.4f, 0.6f);
            personality.NoGreetings = 0;

            return personality;
        }
    }
}
