/*
 * Puts a Revit directory first on the process PATH and creates a Resolver for it. Dispose disposes
 * the Resolver and restores the PATH read at construction.
 */
using System;
using System.IO;
using RevitAssemblyResolver;

namespace ATFRevitRCEHost
{
    internal class AssemblyResolverPath : IDisposable
    {
        private static readonly string PathVariable = "Path";
        private string? m_oldPath;
        private Resolver? m_resolver;

        public AssemblyResolverPath(string revitDir)
        {
            m_oldPath = Environment.GetEnvironmentVariable(PathVariable);
            // Prepending makes this directory come before earlier PATH entries. With no prior
            // PATH, it becomes the whole value.
            Environment.SetEnvironmentVariable(PathVariable, string.IsNullOrEmpty(m_oldPath) ? revitDir : revitDir + Path.PathSeparator + m_oldPath);
            m_resolver = new Resolver(revitDir);
        }

        public void Dispose()
        {
            if (m_resolver != null)
            {
                m_resolver.Dispose();
                m_resolver = null;
            }

            if (m_oldPath != null)
            {
                Environment.SetEnvironmentVariable(PathVariable, m_oldPath);
                m_oldPath = null;
            }
        }
    }
}
