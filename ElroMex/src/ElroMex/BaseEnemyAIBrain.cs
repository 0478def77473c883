namespace ElroMex
{
    /// <summary>
    /// Timings shared by the enemy AI.
    /// </summary>
    public static class BaseEnemyAIBrain
    {
        /// <summary>
        /// Seconds an enemy stands still thinking before it reacts.
        /// </summary>
        public const float ThinkingDuration = 1f;
    }
}
