using static HitboxManager;

namespace ElroMex
{
    /// <summary>
    /// Which of two overlapping hitboxes hits the other. Body (TRIGGER) and GUARD boxes receive;
    /// hurt, movement-conditioned, danger and break boxes send. Two receivers or two senders
    /// ignore each other.
    /// </summary>
    public static class HitboxCollisionMatrix
    {
        /// <summary>
        /// Seen from the first hitbox of the pair: SEND when the second receives it, RECV when it
        /// receives the second, BOTH when each receives the other.
        /// </summary>
        public enum EVENT
        {
            NONE,
            SEND,
            RECV,
            BOTH
        }

        public static EVENT TestPair(HitboxType mine, HitboxType other)
        {
            bool receive = Receives(mine, other);
            bool send = Receives(other, mine);

            if (receive && send)
                return EVENT.BOTH;
            if (receive)
                return EVENT.RECV;
            if (send)
                return EVENT.SEND;
            return EVENT.NONE;
        }

        static bool Receives(HitboxType receiver, HitboxType sender)
        {
            if (receiver != HitboxType.TRIGGER && receiver != HitboxType.GUARD)
                return false;

            switch (sender)
            {
                case HitboxType.MOVEMENT_ONLY:
                case HitboxType.FORWARD_ONLY:
                case HitboxType.BACKWARD_ONLY:
                case HitboxType.DANGER:
                case HitboxType.BREAK:
                case HitboxType.HURT:
                    return true;
                default:
                    return false;
            }
        }
    }
}
