/*
 * Drives an Animator's spin and spiral, mirroring both speeds into its floats and firing triggers.
 * Speeds are randomized on enable when m_SpinOnEnable is set, in Randomize and on collision exit.
 * A collision reverses and damps them and picks one trigger at random, and sustained contact
 * bleeds them toward zero.
 */
using System;
using UnityEngine;

namespace ElroMex.Behaviours
{
    [RequireComponent(typeof(Animator))]
    public class SpinAndSpiral : MonoBehaviour
    {
        Animator Animator { get; set; }
        bool Seeded { get; set; } = false;
        float SpiralSpeed
        {
            get => m_SpiralSpeed;
            // Writes the field and the Animator float together, so the two stay in step.
            set => Animator.SetFloat(propSpeedSpiral, m_SpiralSpeed = value);
        }
        float m_SpiralSpeed;
        float SpinSpeed
        {
            get => m_SpinSpeed;
            set => Animator.SetFloat(propSpeedSpin, m_SpinSpeed = value);
        }
        float m_SpinSpeed;
        [SerializeField]
        bool m_SpinOnEnable = true;
        void Awake()
        {
            Animator = GetComponent<Animator>();
        }
        void OnEnable()
        {
            if(m_SpinOnEnable)
            {
                SpinSpeed = UnityEngine.Random.Range(-1f, 1f);
                SpiralSpeed = UnityEngine.Random.Range(-2f, 2f);
                if (UnityEngine.Random.Range(0f, 1f) < 0.5f)
                {
                    Animator.SetTrigger(propTriggerSpiral);
                }
            }
            // False only after a random start, which makes the first collision re-roll the speeds
            // before bouncing.
            Seeded = !m_SpinOnEnable;
        }

        public void Randomize()
        {
            SpinSpeed = UnityEngine.Random.Range(-1f, 1f);
            SpiralSpeed = UnityEngine.Random.Range(-2f, 2f);
            if (UnityEngine.Random.Range(0f, 1f) < 0.5f)
            {
                Animator.SetTrigger(propTriggerSpiral);
            }
            Seeded = true;
        }
        public void Spin(float speed)
        {
            SpinSpeed = speed;
            Animator.SetTrigger(propTriggerSpin);
        }
        public void Spiral(float speed)
        {
            SpiralSpeed = speed;
            Animator.SetTrigger(propTriggerSpiral);
        }

        void OnCollisionEnter2D(Collision2D other)
        {
            if(!Seeded)
            {
                OnCollisionExit2D(other);
                Seeded = true;
            }
            // Reverses and keeps 90%: a spin of 0.8 becomes -0.72, and a spiral of -1.5 becomes
            // 1.35.
            SpinSpeed = -(SpinSpeed * 0.9f);
            SpiralSpeed = -(SpiralSpeed * 0.9f);
            // Both triggers are reset so only the one chosen below stays pending.
            Animator.ResetTrigger(propTriggerSpin);
            Animator.ResetTrigger(propTriggerSpiral);
            if (UnityEngine.Random.Range(0f, 1f) < 0.5f)
            {
                Animator.SetTrigger(propTriggerSpiral);
            }
            else
            {
                Animator.SetTrigger(propTriggerSpin);
            }
        }
        void OnCollisionStay2D(Collision2D other)
        {
            // Each physics step moves the speed fixedDeltaTime closer to 0. At a 0.02 s step, a
            // speed of 1 stops after 50 steps of contact.
            SpinSpeed = Mathf.MoveTowards(SpinSpeed, 0f, Time.fixedDeltaTime);
            SpiralSpeed = Mathf.MoveTowards(SpiralSpeed, 0f, Time.fixedDeltaTime);
        }
        void OnCollisionExit2D(Collision2D other)
        {
            SpinSpeed = UnityEngine.Random.Range(-1f, 1f);
            SpiralSpeed = UnityEngine.Random.Range(-2f, 2f);
        }

        /// <summary>
        /// Hashed once so every call addresses the Animator by ID rather than by string.
        /// </summary>
        static int propTriggerSpiral = Animator.StringToHash("spiral");
        static int propSpeedSpiral = Animator.StringToHash("spiralSpeed");
        static int propTriggerSpin = Animator.StringToHash("spin");
        static int propSpeedSpin = Animator.StringToHash("spinSpeed");
    }
}
