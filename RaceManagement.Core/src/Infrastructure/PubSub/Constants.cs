/*
 * Shared port numbers and a UDP address, held as mutable static fields rather than constants.
 */
namespace RaceManagement.Core.Infrastructure.PubSub
{
    public static class Constants
    {
        public static int EventManagementPort = 5110;
        public static int TimingPort = 5120;
        public static string UdpAddress = "224.237.248.237";
    }
}
