// Stand-in for the engine's assembly resolver: finds the assemblies that the runtime misses in one
// folder, and loads an assembly file into the load context that asks for it.
using System.Reflection;
using System.Runtime.Loader;

namespace RevitAssemblyResolver
{
    public sealed class Resolver : IDisposable
    {
        private readonly string m_directory;

        public Resolver(string directory)
        {
            m_directory = directory;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
        {
            var path = Path.Combine(m_directory, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? LoadContextUtility.LoadAssembly(path, args.RequestingAssembly, typeof(Resolver)) : null;
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
        }
    }

    public static class LoadContextUtility
    {
        /// <summary>
        /// Loads the file into the load context of the requesting assembly, else of the type's assembly.
        /// </summary>
        public static Assembly LoadAssembly(string path, Assembly? requestingAssembly, Type type)
        {
            var context = AssemblyLoadContext.GetLoadContext(requestingAssembly ?? type.Assembly) ?? AssemblyLoadContext.Default;
            return context.LoadFromAssemblyPath(path);
        }
    }
}
