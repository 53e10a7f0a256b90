using Autodesk.Revit;

namespace ATFRevitRCEHost
{
    /// <summary>
    /// Starts the engine in the given language, with the host's failures processor, and ends it on
    /// Dispose.
    /// </summary>
    internal sealed class Runner : IDisposable
    {
        private AssemblyResolverPath? m_resolverPath;

        public Runner(int lcid)
        {
            Product = Product.GetInstalledProduct();
            Product.SetPreferredLanguage(HostUtils.FromLCID(lcid));
            Product.Init();
            Product.Application.RegisterFailuresProcessor(new HostFailureProcessor());
            m_resolverPath = new AssemblyResolverPath(Path.GetDirectoryName(typeof(Product).Assembly.Location)!);
        }

        public Product Product { get; }

        public void Dispose()
        {
            Product.Exit();
            m_resolverPath?.Dispose();
            m_resolverPath = null;
        }
    }
}
