// Stand-in for Microsoft.Deployment.WindowsInstaller's UserContexts: which installations a query covers.
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum UserContexts
    {
        All
    }
}
