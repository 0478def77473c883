using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Unity.Cloud.UserReporting.Client.Internal;
using Unity.Cloud.UserReporting.Plugin.SimpleJson;
using UnityEngine;
using UnityEngine.Assertions;
using Debug = UnityEngine.Debug;

namespace Unity.Cloud.UserReporting.Client
{
    /// <summary>
    /// Represents the capabilities of the User Reporting Platform
    /// A platform can be used to override the default behavior
    /// and interface of UserReports
    /// </summary>
    public interface IUserReportingPlatform
    {
        /// <summary>
        /// The platform should deserialize the supplied JSON
        /// </summary>
        /// <param name="json"> The JSON to deserialize </param>
        /// <returns> The deserialized object </returns>
        T DeserializeJson<T>(string json);

        /// <summary>
        /// Gives information about the device
        /// </summary>
        /// <returns> A dictionary describing platform information </returns>
        IDictionary<string, string> GetDeviceMetadata();

        /// <summary>
        /// Allows a client to derive information from the UserReport
        /// before it is sent.  For a typical implementation an instance
        /// of a UserReportExtra can be added that gives the version
        /// of the client (platform) 
        /// </summary>
        /// <param name="userReport"> A UserReport instance </param>
        void ModifyUserReport(UserReport userReport);

        /// <summary>
        /// Allows the client to implement a Post Request.
        /// </summary>
        /// <param name="endpoint"> The url </param>
        /// <param name="contentType"> The mimeType </param>
        /// <param name="content"> A byte array of data to transmit </param>
        /// <param name="progressCallback">The callback to call as the request progresses.  What a client
        /// passes to this argument should always be called from the main Thread</param>
        /// <param name="callback"> A callback to make when the post is complete. What a client
        /// passes to this argument should always be called from the main Thread</param>
        void Post(string endpoint, string contentType, byte[] content, Action<float, float> progressCallback, Action<bool, byte[]> callback);

        /// <summary>
        /// This method can be called in an Editor specific circumstance in which you need to run Main Thread 
        /// functionality inside an update (that does _not_ normally occur in the Main Thread).
        /// </summary>
        /// <param name="task">The action to complete that returns an arbitrary result.  This action
        /// must _not_ use anything from the Main Thread and should be totally self-contained
        /// </param>
        /// <param name="callback">The callback to call with the result (if applicable _including null_).  
        /// The callback must return to the Main Thread.  Since this is called from an Update, it should
        /// already be on the main Thread.  
        /// Note: filling out this function is optional.  In cases where you cannot guarantee 
        /// the availbility of running Main Thread code (i.e. on the phone platform app goes to background)
        /// should call the callback immediately with no result.</param>
        void RunTask(Func<System.Object> task, Action<System.Object> callback);

        /// <summary>
        /// Serializes an object to JSON
        /// </summary>
        /// <param name="instance">An object instance</param>
        /// <returns>A JSON serialized string</returns>
        string SerializeJson(object instance);

        /// <summary>
        /// The callback receives the frame number with the image bytes, so a result can be matched
        /// to the request that made it.
        /// </summary>
        void TakeScreenshot(int frameNumber, int maximumWidth, int maximumHeight, object source, Action<int, byte[]> callback);

        /// <summary>
        /// Update is called once per frame.  It notifies the platform that the client
        /// is ready to do work during its cycle.
        /// Note: A platform need not subscribe to this function.  The client will also call
        /// this function. 
        /// </summary>
        void Update(UserReportingClient client);

        /// <summary>
        /// Called after the frame was rendered.  End of Frame notification is where work usually
        /// is done, because it allows that the frame has been completed.
        /// A platform need not subscribe to this notification.
        /// </summary>
        void OnEndOfFrame(UserReportingClient client);

        /// <summary>
        /// Sends an analytics event for production build tracking 
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="eventData"></param>
        void SendAnalyticsEvent(string eventName, Dictionary<string, object> eventData);
    }

    /// <summary>
    /// The metrics gathering mode determines how user metrics are gathered.
    /// By default, the metrics are gathered automatically.
    /// </summary>
    public enum MetricsGatheringMode
    {
        /// <summary>
        /// Metrics are gathered automatically.
        /// </summary>
        Automatic,

        /// <summary>
        /// Metrics are gathered in a periodic callback to Metric management. You must bind the callback using UserReportingClient.MetricManager.OnGatherMetricsEvent
        /// </summary>
        Manual,

        /// <summary>
        /// Metrics are disabled.
        /// </summary>
        Disabled
    }
}
