using System.Collections;

namespace ElroMex
{
    /// <summary>
    /// A prop that attacks can break, such as a door or a barricade.
    /// </summary>
    public class Breakable : Character
    {
        /// <summary>
        /// Attacks with less strength than this do not break it: projectiles stick in it, and melee
        /// hits are either guarded (with AbsorbWeakAttacks) or ignored.
        /// </summary>
        public float StrengthThreshold = 1f;

        /// <summary>
        /// Weak melee hits are taken as guarded hits instead of being ignored.
        /// </summary>
        public bool AbsorbWeakAttacks;

        protected override void Awake()
        {
            ClassType = CLASSTYPE.BREAKABLE;
            base.Awake();
        }

        /// <summary>
        /// A broken prop leaves no blood behind.
        /// </summary>
        protected override IEnumerator Bleed(bool waitForGround = true)
        {
            m_BleedRoutine = null;
            yield break;
        }
    }
}
