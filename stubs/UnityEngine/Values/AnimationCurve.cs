// Stand-in for UnityEngine.Keyframe and AnimationCurve (working): keys, evaluated linearly between them.
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
        }

        /// <summary>
        /// Tangents are ignored here, unlike Unity, which curves between keys along them; a time
        /// before the first key or after the last gives that key's value.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            var k = (Keyframe[])m_Keys.Clone();
            Array.Sort(k, (p, q) => p.time.CompareTo(q.time));
            if (time <= k[0].time) return k[0].value;
            for (int i = 1; i < k.Length; i++)
            {
                if (time > k[i].time) continue;
                float span = k[i].time - k[i - 1].time;
                return span > 0f ? k[i - 1].value + (k[i].value - k[i - 1].value) * (time - k[i - 1].time) / span : k[i].value;
            }
            return k[k.Length - 1].value;
        }
    }
}
