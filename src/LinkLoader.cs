using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Path = System.IO.Path;

namespace ATFRevitRCEHost
{
    /// <summary>
    /// Re-points RVT links whose recorded paths lie under the cloud-synced ACCDocs or BIM 360
    /// folders to the same relative location under this machine's user profile.
    /// </summary>
    static class LinkLoader
    {
        const string DriveAutodeskDocs = "autodesk docs:";
        const string DriveBim360       = "bim 360:";
        const string FolderAutodeskDocs = "ACCDocs";
        const string FolderBim360       = "BIM 360";

        /// <summary>
        /// Only top-level, not-yet-loaded RevitLinkType references are processed; a failure on one
        /// link is logged as a warning and the loop goes on.
        /// </summary>
        public static void LoadRvtLinks(Document doc)
        {
            // Limitation: this. simple code only works for a single level of resource references.
            // i.e. referring to a link with a link. We cannot use "GetAllExternalResourceReferences" 
            // recursively.
            ISet<ElementId> resourceRefs = ExternalResourceUtils.GetAllExternalResourceReferences(doc);
            foreach (ElementId id in resourceRefs)
            {
                Element element = doc.GetElement(id);
                RevitLinkType rvtLink = element as RevitLinkType;
                if (rvtLink == null) continue;
                if (rvtLink.IsNestedLink) continue; // skip RVT links to nested links
                if (AlreadyLoaded(rvtLink)) continue; // dito
                // Get all ERR's on this link
                IDictionary<ExternalResourceType,ExternalResourceReference> erRefs = rvtLink.GetExternalResourceReferences();
                // Examine keys - there may be more than one Key if commas are present in the link name.
                ICollection<ExternalResourceType> extResRefTypesKeys = erRefs.Keys;
                foreach (ExternalResourceType extResRefKey in extResRefTypesKeys)
                {
                    ExternalResourceReference externalResourceRef = erRefs[extResRefKey];
                    // This path names a location on the authoring machine and may not exist here.
                    var originalInSessionPath = externalResourceRef.InSessionPath; // NB the problem is that this is now wrong as the path refers to the worker's environment
                    if (string.IsNullOrWhiteSpace(originalInSessionPath)) continue;
                    try
                    {
                        OpenOptions rvtOpenOptions = RceConnector.CreateRvtOpenOptions();

                        string pick;
                        // A plain Load is tried first; only its result decides how the local path
                        // is searched for, and any other result skips this reference.
                        LinkLoadResult loaded = rvtLink.Load();
                        switch (loaded.LoadResult)
                        {
                            // The load was refused, or found no file at the recorded path, so the
                            // recorded path is also retried in its converted local-folder form.
                            case LinkLoadResultType.LinkNotFound:
                            case LinkLoadResultType.FileWithThisPathAndNameAlreadyLoaded:
                                // Note, at this point we don't care if the loaded link has a different database GUID
                                // because the load actually failed.
                                pick = TrySearchWithinDC(originalInSessionPath);
                                break;

                            case LinkLoadResultType.LinkLoaded:
                                pick = SearchWithinDC(originalInSessionPath);
                                break;

                            default:
                                continue;
                        }
                        if (pick != null)
                        {
                            ModelPath rvtPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(pick);
                            // Reloads from the found local file, with a default
                            // WorksetConfiguration.
                            rvtLink.LoadFrom(rvtPath, rvtOpenOptions, new WorksetConfiguration());
                        }
                        else
                        {
                            LogWarning(originalInSessionPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWarning(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Any exception reading the link status counts as not loaded, so the link is still
        /// attempted.
        /// </summary>
        private static bool AlreadyLoaded(Element link)
        {
            try
            {
                LinkedFileStatus linkedFileStatus = link.GetExternalFileReference().GetLinkedFileStatus();
                return (linkedFileStatus == LinkedFileStatus.Loaded);
            }
            catch
            {
                return false;
            }
        } // AlreadyLoaded

        private static void LogWarning(string message)
        {
            // Warnings go out with indented reporting no matter which progress style the broker
            // asked for.
            RceHostToBroker.WriteLine("<Warning>" + message + "</Warning>", ATFRevitGrpcInterface.ProgressStyle.ReportAsIncreasingIndents);
        }

        /// <summary>
        /// When you attempt to load a Revit link, Revit looks for the RVT file in the location recorded on the link.
        /// This location corresponds to the path to the RVT file in the author's file system - which does not exist 
        /// in the worker's file system. 
        /// </summary>
        /// <remarks>
        /// We check the pattern of the link's path to discover whether it is stored in either of the well known root
        /// folders that DC uses: C:\Users\**\ACCDocs or C:\Users\**\BIM 360. In essence, we discover the relative path
        /// from the root folder to the link path, and then check in the user's corresponding root folder to see if
        /// the link exists there.
        /// </remarks>
        static string[] SplitSessionPath(string dcPath)
        {
            // Null when the path is empty, has fewer than four '/'-separated parts, or does not
            // start with a recognised drive name.
            if (string.IsNullOrWhiteSpace(dcPath)) return null;
            string[] parts = dcPath.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4) return null;

            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The drive name is compared in lower case, so any casing of "Autodesk Docs:" or "BIM
            // 360:" matches.
            string driveOrRoot = parts[0].ToLowerInvariant();
            switch (driveOrRoot)
            {
                // We only process relative paths from the root specific to the DC folders on each worker
                case DriveAutodeskDocs:
                    parts[0] = Path.Combine(userProfile, FolderAutodeskDocs);
                    break;
                case DriveBim360:
                    parts[0] = Path.Combine(userProfile, FolderBim360);
                    break;

                default: return null;
            }
            return parts;
        } // SplitSessionPath

        /// <summary>
        /// We are opening Revit file links using "RevitLinkType.LoadFrom". 
        /// We supply it with a proper path to our Revit link file. 
        /// The method is to search within the ACCDocs or BIM 360 folder, using the path
        /// converted from ExternalResourceReference's InSessionPath.
        /// The method is quite naive about the content (or lack thereof) of the externalResourceRef.
        /// </summary>
        static string TrySearchWithinDC(string file)
        {
            string result = SearchWithinDC(file);
            if (result != null) return result;

            // Converts a local Windows path back into drive form so that SplitSessionPath can
            // rebuild it against this machine's profile.
            string path = TryMakeDCFilePath(file);
            result = SearchWithinDC(path);
            return result;
        } // TrySearchWithinDC

        static string TryMakeDCFilePath(string file)
        {
            // given a path which does not point to an existing file, try to map this path into
            // a possible path based upon current standards of Design Collaboration or BIM360
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Only paths under the current user's profile can be mapped; any other path yields
            // null.
            if (!file.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase)) return null;

            string accDocs = Path.Combine(userProfile, FolderAutodeskDocs);
            string bim360 = Path.Combine(userProfile, FolderBim360);
            string driveOrRootName;
            string restOfPath;
            if (file.StartsWith(accDocs, StringComparison.OrdinalIgnoreCase))
            {
                driveOrRootName = DriveAutodeskDocs;
                restOfPath = file.Substring(accDocs.Length);
            }
            else if (file.StartsWith(bim360, StringComparison.OrdinalIgnoreCase))
            {
                driveOrRootName = DriveBim360;
                restOfPath = file.Substring(bim360.Length);
            }
            else
            {
                return null;
            }

            string[] parts = restOfPath.Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            string dcPath = driveOrRootName + "//" + string.Join("/", parts);
            return dcPath;
        }

        /// <summary>
        /// Tries the exact mapped path first, then searches by file name starting from its folder
        /// and moving up to the project folder.
        /// </summary>
        static string SearchWithinDC(string dcPath)
        {
            string[] splitPath = SplitSessionPath(dcPath);
            if (splitPath == null) return null;
            string localPath = Path.Combine(splitPath);
            if (File.Exists(localPath)) return localPath;

            // Scripting could have been manually modified for design changes, so we will make a search
            // within the top directory specific to a BIM 360 project (ACCDocs folder)
            string bim360Path = Path.Combine(splitPath[0], splitPath[1], splitPath[2]);
            var topLevel = new DirectoryInfo(bim360Path);
            var startFolder = new FileInfo(localPath).Directory;
            string fileName = Path.GetFileName(localPath);
            return SearchWithinFolder(topLevel, startFolder, fileName);
        } // SearchWithinDC

        /// <summary>
        /// Search within the provided directory for the provided file name.
        /// Search further within given TopLevel path if not found or not existed on level above the specified Directory
        /// </summary>
        static string SearchWithinFolder(DirectoryInfo topLevel, DirectoryInfo dir, string fileName)
        {
            // we cannot use DirectoryInfo.FullName if directory is Root Folder e.g. "C:\"
            // https://stackoverflow.com/questions/18976524/why-path-getfilenamec-returns-empty-why-not-c

            // use full name
            if (topLevel.FullName.Length > dir.FullName.Length) return null;

            string searchFile = Path.Combine(dir.FullName, fileName);
            if (File.Exists(searchFile)) return searchFile;

            // Searches all subfolders and returns the first match in enumeration order, which is
            // not guaranteed to be the nearest copy. A folder that does not exist here is passed
            // over, and the search climbs on.
            if (dir.Exists)
            {
                var searchedFiles = new List<FileInfo>(dir.EnumerateFiles(fileName, SearchOption.AllDirectories));
                if (searchedFiles.Count > 0) return searchedFiles[0].FullName;
            }

            return SearchWithinFolder(topLevel, dir.Parent, fileName); // the top level check stops the search before dir.Parent can become null
        }
    }
}
