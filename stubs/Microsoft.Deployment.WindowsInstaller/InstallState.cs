// Stand-in for Microsoft.Deployment.WindowsInstaller's InstallState: the state a product is configured to.
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum InstallState
    {
        Absent
    }
}
