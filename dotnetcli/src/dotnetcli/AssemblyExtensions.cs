using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace dotnetcli
{
    internal static class AssemblyExtensions
    {
        /// <summary>
        /// A collectible load context leaves AssemblyLoadContext.All as soon as Unload is called,
        /// so its assemblies count as unloading from then on.
        /// </summary>
        public static bool IsUnloading(this Assembly assembly)
        {
            var context = AssemblyLoadContext.GetLoadContext(assembly);
            return context != null && context.IsCollectible && !AssemblyLoadContext.All.Contains(context);
        }
    }
}
