// Stand-in for Unity Cloud user reporting's UserReport and UserReportingClient (plain: only named by the game's interfaces).
namespace Unity.Cloud.UserReporting
{
    public class UserReport
    {
    }
}

namespace Unity.Cloud.UserReporting.Client
{
    public class UserReportingClient
    {
    }
}
