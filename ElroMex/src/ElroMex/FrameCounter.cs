/*
 * Keeps a frame count that wraps instead of overflowing and reports it modulo a fixed throttle, so
 * callers can act once every Throttle frames.
 */
namespace ElroMex
{
    public class FrameCounter
    {
        public int IncrementalCount
        {
            // Reading this property advances the count, so every read returns a new value.
            get
            {
                Increment();
                return Count;
            }
        }

        public int ThrottledIncrementalCount { get { return IncrementalCount % Throttle; } }
        public int Count { get; private set; }
        public int ThrottledCount { get { return Count % Throttle; } }
        public int Throttle { get; private set; }

        public FrameCounter(int throttle)
        {
            Throttle = throttle;
        }
        public void Increment()
        {
            // Wraps to zero at int.MaxValue instead of overflowing.
            if(Count == int.MaxValue)
            {
                Count = 0;
            }
            else
            {
                ++Count;
            }
        }
    }
}
