// Stand-in for plug-in and Unity namespaces the game imports but takes no type from: one internal marker type each, so the namespace exists.
namespace Cinemachine { internal static class PluginsNamespaceMarker { } }
namespace com.spacepuppy { internal static class PluginsNamespaceMarker { } }
namespace com.spacepuppy.Scenario { internal static class PluginsNamespaceMarker { } }
namespace org.Shadow_Grove.WebhooksForDiscord.Scripts { internal static class PluginsNamespaceMarker { } }
namespace RGIZMOS { internal static class PluginsNamespaceMarker { } }
namespace ProfilerPlayer { internal static class PluginsNamespaceMarker { } }
namespace UnityEngine.Assertions { internal static class PluginsNamespaceMarker { } }
namespace UnityEngine.Networking { internal static class PluginsNamespaceMarker { } }
namespace UnityEngine.Profiling { internal static class PluginsNamespaceMarker { } }
namespace UnityEngine.Serialization { internal static class PluginsNamespaceMarker { } }
namespace Unity.Profiling { internal static class PluginsNamespaceMarker { } }
namespace Unity.Entities.LowLevel { internal static class PluginsNamespaceMarker { } }
namespace Unity.Entities.Serialization { internal static class PluginsNamespaceMarker { } }
namespace Unity.Cloud.UserReporting.Plugin { internal static class PluginsNamespaceMarker { } }
namespace Unity.Cloud.UserReporting.Client.Internal { internal static class PluginsNamespaceMarker { } }
