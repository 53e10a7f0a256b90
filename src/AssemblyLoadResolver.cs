/*
 * Resolves assemblies the runtime cannot find by looking for them as .dll or .exe files in a list
 * of search directories. The constructor seeds the list with the directory of the running assembly
 * and the directory of the core library, then hooks AppDomain.AssemblyResolve. Dispose unhooks it,
 * so an instance resolves only between those two calls. Each resolve first reuses an already
 * loaded assembly with the same full name, then searches the directories, and otherwise gives up.
 * It logs to the console on failure, except for culture-specific resources requests.
 */
using RevitAssemblyResolver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ATFRevitRCEHost
{
    public class AssemblyLoadResolver : IDisposable
    {
        /// <summary>
        /// Kept in insertion order, which is the order SearchAssemblyFile probes, so the two
        /// constructor directories are tried before any added later.
        /// </summary>
        private List<string> m_searchDirectories = new List<string>();
        /// <summary>
        /// Order matters: every directory is probed for a .dll before any directory is probed for
        /// an .exe.
        /// </summary>
        public static readonly string[] Extensions = { ".dll", ".exe" };
        private string m_dotnetDir;
        private string m_currentAssemblyDir;

        public void AddSearchDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }
            // Entries are stored as full paths and compared ignoring case, so the same directory
            // given with different case or as a relative path is added once, and a directory keeps
            // the case a case-sensitive file system needs. Directories that do not exist are ignored.
            string fullPath = Path.GetFullPath(directory);
            if (!m_searchDirectories.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
            {
                m_searchDirectories.Add(fullPath);
            }
        }

        public void RemoveSearchDirectory(string directory)
        {
            string fullPath = Path.GetFullPath(directory);
            m_searchDirectories.RemoveAll(d => string.Equals(d, fullPath, StringComparison.OrdinalIgnoreCase));
        }

        public AssemblyLoadResolver()
        {
            m_currentAssemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            m_dotnetDir = Path.GetDirectoryName(typeof(string).Assembly.Location);
            AddSearchDirectory(m_currentAssemblyDir);
            AddSearchDirectory(m_dotnetDir);
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Serializes concurrent resolves, which share the directory list.
            lock (this)
            {
                string assemblyString = args.Name;

                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // This is an exact, case-sensitive match on the full display name.
                    // Reflection-only assemblies cannot run code, so they are never returned.
                    if (string.Compare(asm.FullName, assemblyString) == 0 && !asm.ReflectionOnly)
                    {
                        return asm;
                    }
                }

                string[] nameParts = assemblyString.Split(',');
                string assemblyFileName = nameParts[0];
                string assemblyFilePath = SearchAssemblyFile(assemblyFileName);
                // When nothing matched, SearchAssemblyFile returns the last path it tried, or null
                // if there are no directories. That is why existence is checked again here.
                if (File.Exists(assemblyFilePath))
                {
                    return LoadAssembly(args, assemblyFilePath);
                }

                if (nameParts.Length > 2)
                {
                    string culture = nameParts[2];
                    // The third part is the culture, such as " Culture=fr-FR". A missing satellite
                    // resources assembly for a specific culture is ordinary, because lookups fall
                    // back to neutral resources, so null is returned without a log line.
                    if (assemblyFileName.EndsWith(".resources", StringComparison.CurrentCultureIgnoreCase) && !culture.EndsWith("neutral", StringComparison.CurrentCultureIgnoreCase))
                    {
                        return null;
                    }
                }

                Output("Resolve Assembly '" + args.Name + " failed: ");
                return null;
            }
        }

        private Assembly LoadAssembly(ResolveEventArgs args, string assemblyFile)
        {
            try
            {
                // Load errors are caught and logged, so the handler returns null and the runtime
                // reports its usual load failure rather than the handler's exception.
                return LoadContextUtility.LoadAssembly(assemblyFile, args.RequestingAssembly, typeof(AssemblyLoadResolver));
            }
            catch (Exception ex)
            {
                Output("Resolve Assembly '" + args.Name + "' (" + assemblyFile + ") failed: " + ex);
                return null;
            }
        }

        private void Output(string message)
        {
            Console.WriteLine(message);
        }

        private string SearchAssemblyFile(string fileNameWithOutExtension)
        {
            string assemblyFilePath = null;
            foreach (string ext in Extensions)
            {
                foreach (string directory in m_searchDirectories)
                {
                    assemblyFilePath = Path.Combine(directory, fileNameWithOutExtension + ext);
                    if (File.Exists(assemblyFilePath))
                    {
                        return assemblyFilePath;
                    }
                }
            }

            return assemblyFilePath;
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        }
    }
}
