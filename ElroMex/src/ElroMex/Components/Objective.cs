/*
 * Describes a task handed to an AI: a target place, a bitmask of OBJECTIVETYPE flags, and extra
 * fields whose use depends on those flags. HuntressCombatController builds one directly for its
 * search. The Watch factories derive Distance, Duration and FloatValue from a Personality. With
 * sight distance 12 and Bravery, Aggression and Paranoia all 0.5, the lerp factor is (0.5 + 0.5 −
 * 0.5) / 2 = 0.25, giving Distance lerp(10, 2, 0.25) = 8. Duration becomes lerp(3, 15, 0.5) = 9.
 * ReactionTime 0.2 with Intelligence 0.5 gives FloatValue lerp(0.5, 0.1, 0.5) = 0.3. math.lerp
 * does not clamp, and the result is never below 1.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace ElroMex.Components
{
    [Serializable]
    public struct Objective : IComponentData
    {
        public float Distance;
        public float2 Position;
        public Location Location;
        public OBJECTIVETYPE Type;
        public OBJECTIVEISSUER Issuer;
        public Entity Entity;
        public INPUTFLAG Inputs;
        public int IntValue;
        public float FloatValue;
        public float Duration;

        public static Objective WatchPosition(float sightDistance, Personality personality, Location targetLocation, float2 targetPosition, float duration = 0f)
        {
            return new Objective
            {
                Distance = math.max(1, math.lerp(sightDistance - 2, 2, math.max(0, personality.Bravery + personality.Aggression - personality.Paranoia) / 2f)),
                Duration = duration == 0 ? math.lerp(3, 15, personality.Paranoia) : duration,
                FloatValue = math.lerp(personality.ReactionTime * 2.5f, personality.ReactionTime * 0.5f, personality.Intelligence),
                Location = targetLocation,
                Position = targetPosition,
                Type = OBJECTIVETYPE.THINK | OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.PROGRESSIVE | OBJECTIVETYPE.WATCH_LOCATION,
                Issuer = OBJECTIVEISSUER.SEARCHING
            };
        }

        /// <summary>
        /// Same formulas as WatchPosition, but it also stores the entity and uses
        /// FOLLOW_FOR_DURATION instead of WATCH_LOCATION.
        /// </summary>
        public static Objective WatchCharacter(float sightDistance, Personality personality, Location targetLocation, float2 targetPosition, Entity targetEntity, float duration = 0f)
        {
            return new Objective
            {
                Entity = targetEntity,
                Distance = math.max(1, math.lerp(sightDistance - 2, 2, math.max(0, personality.Bravery + personality.Aggression - personality.Paranoia) / 2f)),
                Duration = duration == 0 ? math.lerp(3, 15, personality.Paranoia) : duration,
                FloatValue = math.lerp(personality.ReactionTime * 2.5f, personality.ReactionTime * 0.5f, personality.Intelligence),
                Location = targetLocation,
                Position = targetPosition,
                Type = OBJECTIVETYPE.THINK | OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.PROGRESSIVE | OBJECTIVETYPE.FOLLOW_FOR_DURATION,
                Issuer = OBJECTIVEISSUER.SEARCHING
            };
        }

        /// <summary>
        /// A positive thinkDuration is stored in FloatValue and adds WAIT_FOR_OVERRIDE; zero gives
        /// a plain GOTO.
        /// </summary>
        public static Objective GoTo(float2 position, Location location, float distance = 2, float thinkDuration = 0)
        {
            return new Objective()
            {
                Distance = distance,
                FloatValue = thinkDuration,
                Location = location,
                Position = position,
                Type = OBJECTIVETYPE.GOTO | (thinkDuration > 0 ? OBJECTIVETYPE.WAIT_FOR_OVERRIDE : OBJECTIVETYPE.NONE)
            };
        }
    }
}
