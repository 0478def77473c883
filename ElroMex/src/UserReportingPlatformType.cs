using System;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

using Unity.Cloud.UserReporting.Plugin.SimpleJson;
using Unity.Cloud.UserReporting.Client;

/// <summary>
/// Default user reporting platform
/// If you are using the User Reporting API from the Main Thread,
/// the reativity of your app will be governed by the amount of 
/// blocking time between Update calls.
/// </summary>
[Serializable]
public enum UserReportingPlatformType
{
    /// <summary>
    /// Platform running on main thread making heavy web requests.
    /// </summary>
    Default,

    /// <summary>
    /// Platform running on main thread making asynchronous web 
    /// requests and managing asynchronous operations.
    /// </summary>
    Async
}
