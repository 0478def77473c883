using System;
using System.Collections.Generic;

namespace ElroMex
{
    /// <summary>
    /// Game-wide notification: every subscribed handler runs when it is published. Summons
    /// subscribe handlers that end them, and the player's death publishes it.
    /// </summary>
    public static class MessageBus
    {
        static readonly List<Action> m_Handlers = new List<Action>();

        public static void Subscribe(Action handler)
        {
            if (handler != null)
                m_Handlers.Add(handler);
        }

        public static void Unsubscribe(Action handler)
        {
            m_Handlers.Remove(handler);
        }

        /// <summary>
        /// Runs the handlers subscribed at the time of the call; they may unsubscribe while it runs.
        /// A handler that throws is logged and the others still run.
        /// </summary>
        internal static void Publish()
        {
            foreach (var handler in m_Handlers.ToArray())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }
    }
}
