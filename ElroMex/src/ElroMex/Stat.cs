using System.Collections.Generic;
using Unity.Mathematics;

namespace ElroMex
{
    // A character stat that its modifiers (passives, abilities) change. Each source sets its own
    // multiplier under its id; the stat combines them as its MODE says and keeps the result within
    // its range:
    //   ADDITIVE - multipliers around 1 whose differences from 1 add up: start + sum(m - 1).
    //              With start 1, multipliers 1.2 and 0.9 give 1.1. Multiplier is the factor the
    //              modifiers make, 1 + (Value - start): with start 0 (a bonus) and no modifier it
    //              is 1, so attack force times the knockback bonus keeps the force.
    //   SUM      - plain amounts that add up: start + sum(m).
    public class Stat
    {
        public enum MODE
        {
            ADDITIVE,
            SUM,
        }

        readonly MODE m_Mode;
        readonly float m_Start;
        readonly float2 m_Range;
        Dictionary<int, float> m_Multipliers = new Dictionary<int, float>();
        float m_Value;

        // range is (min, max).
        public Stat(MODE mode, float start, float2 range)
        {
            m_Mode = mode;
            m_Start = start;
            m_Range = range;
            Recalculate();
        }

        public float Value => m_Value;
        public float Multiplier => m_Mode == MODE.ADDITIVE ? 1f + m_Value - m_Start : m_Value;

        public void SetMultiplier(int id, float multiplier)
        {
            if (m_Multipliers == null) return;
            m_Multipliers[id] = multiplier;
            Recalculate();
        }

        public void RemoveMultiplier(int id)
        {
            if (m_Multipliers != null && m_Multipliers.Remove(id)) Recalculate();
        }

        // The stat goes back to its start value and ignores later changes.
        public void Dispose()
        {
            m_Multipliers = null;
            Recalculate();
        }

        void Recalculate()
        {
            float value = m_Start;
            if (m_Multipliers != null)
            {
                foreach (var multiplier in m_Multipliers.Values)
                {
                    value += m_Mode == MODE.ADDITIVE ? multiplier - 1f : multiplier;
                }
            }
            m_Value = math.clamp(value, m_Range.x, m_Range.y);
        }
    }
}
