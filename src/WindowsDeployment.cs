using System.Reflection;

namespace ValreVio.Agent.DeploymentWorker
{
    internal static class WindowsDeployment
    {
        /// <summary>
        /// IIS's ServerManager opened read-only. Microsoft.Web.Administration lies beside IIS in the
        /// inetsrv folder, so it is loaded from there and used late-bound.
        /// </summary>
        internal static dynamic ReadOnlyManager()
        {
            var iis = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv");
            var library = Assembly.LoadFrom(Path.GetFullPath(Path.Combine(iis, "Microsoft.Web.Administration.dll")));
            return Activator.CreateInstance(
                library.GetType("Microsoft.Web.Administration.ServerManager", throwOnError: true)!,
                true,
                Path.Combine(iis, "config", "applicationHost.config"))!;
        }
    }
}
