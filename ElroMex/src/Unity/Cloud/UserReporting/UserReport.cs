using Unity.Cloud.UserReporting.Plugin;
using UnityEngine;

namespace Unity.Cloud.UserReporting
{
    /// <summary>
    /// Defines usage hint for application feedback appearance
    /// </summary>
    public enum UserReportAppearanceHint
    {
        /// <summary>
        /// Normal layout (default)
        /// </summary>
        Normal,

        /// <summary>
        /// Landscape orientation
        /// </summary>
        Landscape,

        /// <summary>
        /// Portrait orientation
        /// </summary>
        Portrait,

        /// <summary>
        /// Large appearance
        /// </summary>
        Large
    }

    /// <summary>
    /// Defines a Unity User Report Event Level
    /// </summary>
    public enum UserReportEventLevel
    {
        /// <summary>
        /// Standard message is Info.  Same as Debug _in addition to_ Info.
        /// </summary>
        Info,

        /// <summary>
        /// For success notifications.  Meant to generate messages that can be incorporated
        /// into your product's consumer notifications.
        /// </summary>
        Success,

        /// <summary>
        /// Messages that are not necessarily a problem and might be good to inform the User,
        /// but may not represent an exceptional blockage.
        /// </summary>
        Warning,

        /// <summary>
        /// Same as warning _in addition to_ signifying that this represents a failure of the
        /// client or a system.  Not typically a message you would allow the client to change.
        /// </summary>
        Error    
    }
}
