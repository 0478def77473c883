// Stand-in for UnityEngine.Analytics (plain: settings held, events go nowhere).
namespace UnityEngine.Analytics
{
    public enum AnalyticsResult { Ok, AnalyticsDisabled }

    public static class Analytics
    {
        public static bool enabled { get; set; } = true;
        public static bool deviceStatsEnabled { get; set; } = true;
        public static bool limitUserTracking { get; set; }
        public static AnalyticsResult FlushEvents() => AnalyticsResult.Ok;
    }

    public static class AnalyticsEvent
    {
        /// <summary>
        /// The level and event data are ignored here, unlike Unity, which sends them; only
        /// Analytics.enabled picks the result.
        /// </summary>
        public static AnalyticsResult GameOver(object levelIndexOrName = null, System.Collections.Generic.IDictionary<string, object> eventData = null) =>
            Analytics.enabled ? AnalyticsResult.Ok : AnalyticsResult.AnalyticsDisabled;
    }
}
