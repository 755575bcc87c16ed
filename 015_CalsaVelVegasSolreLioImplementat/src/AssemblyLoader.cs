/*
 * Hooks the application domain's AssemblyResolve event so that an assembly the runtime cannot find
 * is looked up by its simple name. The lookup tries a hub subfolder first and then the folder that
 * holds this assembly.
 */
using System.IO;
using System.Reflection;

namespace CalsaVel.Vegas.SolreLio.Implementation
{
    public class AssemblyLoader
    {
        public AssemblyLoader()
        {
        }

        /// <summary>
        /// Computed once when the type initializes; the hub folder is a fixed subfolder of this
        /// directory.
        /// </summary>
        private static string InstallationDirectory { get; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static string HubDirectory { get; } = Path.Combine(InstallationDirectory, "BelrinorHUB");

        public void Initialize()
        {
            System.AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveFailed;
        }

        private string CreateAssemblyPath(string dir, string name)
        {
            return Path.Combine(dir, name + ".dll");
        }

        private Assembly AssemblyResolveFailed(object sender, System.ResolveEventArgs args)
        {
            AssemblyName assemblyName = new AssemblyName(args.Name);
            string name = assemblyName.Name;

            if (File.Exists(CreateAssemblyPath(HubDirectory, name)))
            {
                return Assembly.LoadFrom(CreateAssemblyPath(HubDirectory, name));
            }

            if (File.Exists(CreateAssemblyPath(InstallationDirectory, name)))
            {
                return Assembly.LoadFrom(CreateAssemblyPath(InstallationDirectory, name));
            }

            return null;
        }
    }
}
