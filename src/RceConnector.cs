/*
 * Runs each host command against engine documents kept open in a cache keyed by the file name the
 * caller passes, plus a current document for the commands that take no file name. OpenRevitFile
 * fills the cache, and for a zip it first extracts the model to a temporary folder. GetDocument
 * reuses a cached document or opens one, and CloseRevitFile and Shutdown release them. The
 * translation commands share TakeObjects, which walks a 3D view and collects objects, leaving out
 * whatever SetExcludedCategories named for that source beforehand. Commands that build new project
 * or family documents do their edits in a RevitTransaction and close the document in a finally
 * block; results go to files or, as lines, through RceHostToBroker.
 */
using System.IO.Compression;
using System.Xml.Linq;
using ATFRevitGrpcInterface;
using Atfz;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace ATFRevitRCEHost
{
    /// <summary>
    /// Does the work of each call on the engine's documents. A member given a document's file name uses
    /// that document open if it is, else opens it as OpenRevitFile does. Failures are thrown.
    /// </summary>
    public class RceConnector
    {
        /// <summary>
        /// Category name given to the one shape made in Single mode and to the family shape in
        /// CreateRfaFile.
        /// </summary>
        private const string GenericModels = "Generic Models";
        /// <summary>
        /// The host assembly's name, stamped on every DirectShape this class creates.
        /// </summary>
        private static readonly string ApplicationId = typeof(RceConnector).Assembly.GetName().Name!;
        /// <summary>
        /// Used when a source has no exclusions; TakeObjects only reads it, so one shared instance
        /// is enough.
        /// </summary>
        private static readonly Exclusions NoExclusions = new(new HashSet<string>(), new HashSet<string>());

        private readonly Application m_application;
        /// <summary>
        /// Keyed by the name callers pass, which for a zip is the zip's path, not the extracted
        /// model's.
        /// </summary>
        private readonly SourceDocumentsDictionary m_documents = new();
        /// <summary>
        /// Keyed case-insensitively by source file; an entry stays until it is replaced by the next
        /// SetExcludedCategories call for that source.
        /// </summary>
        private readonly Dictionary<string, Exclusions> m_exclusions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by OpenRevitFile, including when GetDocument opens a file, and cleared when that
        /// document is closed; Create3DView and GetCoordinates work on it.
        /// </summary>
        private Document? m_currentDocument;
        private ProgressHandler? m_progressHandler;
        /// <summary>
        /// Set by AttachForm; Shutdown closes it, which ends the program.
        /// </summary>
        private Form1? m_form;

        /// <summary>
        /// Names compare case-sensitively, as the default HashSet comparer does.
        /// </summary>
        private sealed record Exclusions(HashSet<string> Categories, HashSet<string> Parameters);

        public RceConnector(Product product)
        {
            m_application = product.Application;
        }

        public static string GetHostVersion()
        {
            return typeof(RceConnector).Assembly.GetName().Version?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// The old handler is disposed and the field cleared first, so if the new constructor
        /// throws, no disposed handler is left behind.
        /// </summary>
        public void SetBrokerProcessId(int processId)
        {
            m_progressHandler?.Dispose();
            m_progressHandler = null;
            // A process that does not run is null, which ProgressHandler refuses: the call fails.
            m_progressHandler = new ProgressHandler(m_application, Utilities.FindProcess(processId)!, HostFailureProcessor.ProgressStyle);
        }

        /// <summary>
        /// Changes the global style and returns the previous one, so the caller can restore it
        /// later.
        /// </summary>
        public ProgressStyle SetProgress(ProgressStyle progressStyle)
        {
            var oldProgressStyle = HostFailureProcessor.ProgressStyle;
            HostFailureProcessor.ProgressStyle = progressStyle;
            return oldProgressStyle;
        }

        /// <summary>
        /// Reports each folder right under the given one that holds the engine's API assembly.
        /// </summary>
        public void GetRevitVersions(string userSoftwareDirectory)
        {
            // A folder qualifies when it holds a file with the same name as the API assembly
            // loaded in this process.
            var assemblyFile = Path.GetFileName(typeof(Document).Assembly.Location);
            // Ordinal order makes the report stable: subfolders "2024" and "2023" are reported as
            // 2023, then 2024.
            foreach (var folder in Directory.GetDirectories(userSoftwareDirectory).Order(StringComparer.Ordinal))
            {
                if (File.Exists(Path.Combine(folder, assemblyFile)))
                {
                    RceHostToBroker.WriteLine(Path.GetFileName(folder));
                }
            }
        }

        /// <summary>
        /// Opens the file, unless it is open, with its links, and makes it the current document. Of a
        /// zip file, the first document in it is opened from a copy in a new temporary folder.
        /// </summary>
        public void OpenRevitFile(string documentToOpen)
        {
            // A cached file is only made current again; it is not reopened and its links are not
            // reloaded.
            if (!m_documents.TryGetValue(documentToOpen, out var description))
            {
                if (string.Equals(Path.GetExtension(documentToOpen), ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using var zip = ZipFile.OpenRead(documentToOpen);
                    // Takes the first entry in archive order whose file name ends in .rvt; any
                    // later models in the zip are ignored.
                    var entry = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException($"'{documentToOpen}' holds no .rvt file.");
                    // A new temporary folder for each zip keeps two zips whose models share a name
                    // from colliding; CloseRevitFile deletes the folder.
                    var extracted = Path.Combine(Directory.CreateTempSubdirectory().FullName, entry.Name);
                    entry.ExtractToFile(extracted);
                    // This overload also records the extracted path, which CloseRevitFile needs to
                    // delete the temporary folder.
                    m_documents.Add(documentToOpen, extracted, Open(extracted));
                }
                else
                {
                    m_documents[documentToOpen] = new SourceDocumentDescription(documentToOpen, Open(documentToOpen));
                }
                description = m_documents[documentToOpen];
                // Links are loaded only on the first open of a file.
                LinkLoader.LoadRvtLinks(description.Document);
            }
            m_currentDocument = description.Document;
        }

        private Document Open(string fileName)
        {
            return m_application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(fileName), CreateRvtOpenOptions());
        }

        internal static OpenOptions CreateRvtOpenOptions()
        {
            // A workshared file is opened detached from its central model, with its worksets kept.
            return new OpenOptions { DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets };
        }

        private Document GetDocument(string fileName)
        {
            if (m_documents.TryGetValue(fileName, out var description))
            {
                return description.Document;
            }
            // Opening here has a side effect: the new document also becomes the current one, which
            // is why m_currentDocument holds it below.
            OpenRevitFile(fileName);
            return m_currentDocument!;
        }

        /// <summary>
        /// Throws when nothing has been opened yet, or after the current document was closed.
        /// </summary>
        private Document CurrentDocument => m_currentDocument ?? throw new InvalidOperationException("No document is open.");

        public void CloseRevitFile(string revitDocument)
        {
            // Closing a name that is not open is silently ignored.
            if (!m_documents.Remove(revitDocument, out var description))
            {
                return;
            }
            description.Document.Close(false);
            if (description.IsZip)
            {
                // Removes the whole temporary folder made in OpenRevitFile, along with the
                // extracted model.
                Directory.Delete(Path.GetDirectoryName(description.SubstituteFileName)!, true);
            }
            // Only clears the current document if it is the one being closed; another current
            // document stays current.
            if (m_currentDocument == description.Document)
            {
                m_currentDocument = null;
            }
        }

        public void SaveRevitFile(string documentToSave, string outputFile)
        {
            // An unopened file is opened first and becomes current. SaveAs overwrites outputFile
            // if it exists.
            GetDocument(documentToSave).SaveAs(outputFile, new SaveAsOptions { OverwriteExistingFile = true });
        }

        public void Create3DView(string viewName, string viewFamilyTypeName)
        {
            var document = CurrentDocument;
            using var transaction = new RevitTransaction(document, "Create 3D view");
            // Falls back to HostUtils' 3D family type when no view family type has exactly that
            // name.
            var viewFamilyType = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType))
                .FirstOrDefault(t => t.Name == viewFamilyTypeName)?.Id ?? HostUtils.FindView3DFamilyType(document);
            // If setting the name throws, Commit is never reached and the transaction's Dispose
            // rolls back the new view.
            View3D.CreateIsometric(document, viewFamilyType).Name = viewName;
            transaction.Commit();
        }

        private static IEnumerable<View3D> Views3D(Document document)
        {
            // View templates are left out; the order is the collector's.
            return new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>().Where(v => !v.IsTemplate);
        }

        public void Available3DViews(string documentToQuery, string outputFile)
        {
            // Writes one view name per line.
            File.WriteAllLines(outputFile, Views3D(GetDocument(documentToQuery)).Select(v => v.Name));
        }

        /// <summary>
        /// The categories and parameters named in the files, one a line, are left out of the source
        /// file's translations from now on. An empty file name names none.
        /// </summary>
        public void SetExcludedCategories(string sourceFile, string categoriesFilename, string parametersFilename)
        {
            // Replaces any earlier exclusions for this source entirely; nothing is merged.
            m_exclusions[sourceFile] = new Exclusions(ReadNames(categoriesFilename), ReadNames(parametersFilename));
        }

        private static HashSet<string> ReadNames(string fileName)
        {
            // Lines are trimmed, blank lines are dropped and duplicates collapse: " Walls "
            // becomes "Walls".
            return string.IsNullOrEmpty(fileName) ? new HashSet<string>()
                : File.ReadLines(fileName).Select(l => l.Trim()).Where(l => l.Length > 0).ToHashSet();
        }

        private static Dictionary<string, string> ReadOptions(string optionsFileName)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // An empty file name gives no options.
            foreach (var line in string.IsNullOrEmpty(optionsFileName) ? Array.Empty<string>() : File.ReadLines(optionsFileName))
            {
                // Splits at the first '=' only, so "Filter=a=b" gives key Filter and value "a=b".
                // Lines without '=' are skipped, and a later line with the same key wins.
                var parts = line.Split('=', 2);
                if (parts.Length == 2)
                {
                    options[parts[0].Trim()] = parts[1].Trim();
                }
            }
            return options;
        }

        public void CreateImage(string revitFilename, string viewName, string imageFilename)
        {
            var document = GetDocument(revitFilename);
            // Matches any view, including templates and 2D views, by exact case-sensitive name;
            // the first match is used.
            var view = new FilteredElementCollector(document).OfClass(typeof(View)).FirstOrDefault(v => v.Name == viewName)
                ?? throw new ArgumentException($"'{revitFilename}' has no view named '{viewName}'.");
            var options = new ImageExportOptions { FilePath = imageFilename };
            options.SetViewsAndSheets(new List<ElementId> { view.Id });
            document.ExportImage(options);
        }

        /// <summary>
        /// The objects that a translation takes: each element with a category that is not excluded, in
        /// the 3D view that the options name, else the first that is no template, links included. A
        /// document with no 3D view gets one for the walk, rolled back after.
        /// </summary>
        private List<AtfzObject> TakeObjects(string sourceFile, IReadOnlyDictionary<string, string> options, out int excluded)
        {
            var document = GetDocument(sourceFile);
            var exclusions = m_exclusions.GetValueOrDefault(sourceFile, NoExclusions);
            // A named view that is missing is an error, but an absent View option falls back to
            // the first non-template 3D view.
            var view = options.TryGetValue("View", out var viewName)
                ? Views3D(document).FirstOrDefault(v => v.Name == viewName) ?? throw new ArgumentException($"'{sourceFile}' has no 3D view named '{viewName}'.")
                : Views3D(document).FirstOrDefault();
            // The transaction is opened only when a temporary view is needed; using a null value
            // is allowed and disposes nothing. If the walk throws, Dispose rolls the view back.
            using var transaction = view == null ? new RevitTransaction(document, "Temporary 3D view") : null;
            view ??= View3D.CreateIsometric(document, HostUtils.FindView3DFamilyType(document));

            var objects = new List<AtfzObject>();
            // A lambda cannot use an out parameter, so the count is kept in this local and copied
            // to excluded afterwards.
            var leftOut = 0;
            CustomExporterEx.RunOn(view, (elementDocument, id) =>
            {
                // Elements with no category are skipped and not counted as excluded.
                if (elementDocument.GetElement(id) is not { Category: { } category } element)
                {
                    return;
                }
                // Category exclusion is by exact name and is counted for the log's Excluded line.
                if (exclusions.Categories.Contains(category.Name))
                {
                    leftOut++;
                    return;
                }
                // The element's own document title and id together identify the object;
                // IncrementalTranslate matches objects on this pair.
                var taken = new AtfzObject { Id = id.ToString(), Document = elementDocument.Title, Name = element.Name, Category = category.Name };
                foreach (var parameter in element.Parameters.Where(p => !exclusions.Parameters.Contains(p.Definition.Name)))
                {
                    // Parameters sharing a definition name overwrite each other, so the last one
                    // wins.
                    taken.Parameters[parameter.Definition.Name] = parameter.AsString();
                }
                objects.Add(taken);
            });
            // Removes the temporary view again; when the document already had a 3D view there is
            // no transaction and nothing happens.
            transaction?.RollBack();
            excluded = leftOut;
            return objects;
        }

        public void Translate(string sourceFile, string atfzFile, string optionsFileName, string logFile)
        {
            var objects = TakeObjects(sourceFile, ReadOptions(optionsFileName), out var excluded);
            AtfzFile.Write(atfzFile, objects);
            // Writes one line per document in order of first appearance, then the total left out,
            // e.g. "Model: 120 objects" and then "Excluded: 5 objects".
            File.WriteAllLines(logFile, objects.GroupBy(o => o.Document).Select(g => $"{g.Key}: {g.Count()} objects").Append($"Excluded: {excluded} objects"));
        }

        /// <summary>
        /// Translates the source file, and compares its objects by document and id with those of the
        /// original exchange file. Returns whether any was added, modified or deleted.
        /// </summary>
        public bool IncrementalTranslate(string sourceFile, string originalAtfzIn, string modifiedMarkup, string originalAtfzOut, string modifiedAtfzOut, string optionsFileName)
        {
            var objects = TakeObjects(sourceFile, ReadOptions(optionsFileName), out _);
            // ToDictionary throws if the original file holds the same document and id twice.
            var original = AtfzFile.Read(originalAtfzIn).ToDictionary(o => (o.Document, o.Id));
            var markup = new List<string>();
            var modified = new List<AtfzObject>();
            foreach (var taken in objects)
            {
                // Remove takes each matched original out, so whatever is left afterwards was
                // deleted. Parameters are compared after sorting by key, so order does not matter:
                // {A:1,B:2} equals {B:2,A:1}, but {A:1} against {A:1,B:2} is Modified.
                var change = !original.Remove((taken.Document, taken.Id), out var before) ? "Added"
                    : before.Name != taken.Name || before.Category != taken.Category
                      || !before.Parameters.OrderBy(p => p.Key).SequenceEqual(taken.Parameters.OrderBy(p => p.Key)) ? "Modified" : null;
                if (change != null)
                {
                    markup.Add($"{change} {taken.Document} {taken.Id} {taken.Name}");
                    modified.Add(taken);
                }
            }
            // Deleted objects appear only in the markup, never in modifiedAtfzOut.
            markup.AddRange(original.Values.Select(o => $"Deleted {o.Document} {o.Id} {o.Name}"));
            File.WriteAllLines(modifiedMarkup, markup);
            // The full new set is written as the baseline for the next incremental run; only added
            // and modified objects go to the modified file.
            AtfzFile.Write(originalAtfzOut, objects);
            AtfzFile.Write(modifiedAtfzOut, modified);
            return markup.Count > 0;
        }

        private static IEnumerable<XElement> CategoryElements(IEnumerable<(string Category, IEnumerable<string> Parameters)> elements)
        {
            // Categories are merged by name: one Walls object with Height and Mark and another
            // with Mark and Width give a single Walls entry with Height, Mark and Width.
            return elements.GroupBy(e => e.Category).OrderBy(g => g.Key).Select(g => new XElement("Category", new XAttribute("Name", g.Key),
                g.SelectMany(e => e.Parameters).Distinct().Order().Select(p => new XElement("Parameter", new XAttribute("Name", p)))));
        }

        /// <summary>
        /// Writes the categories that a translation would take, with their parameter names, and with
        /// products also each object.
        /// </summary>
        public void ExtractTranslationInfo(string sourceFile, string parameters, bool extractProducts)
        {
            // Passes no options, so the default 3D view is used, but the source's exclusions still
            // apply. The parameters argument is the output XML path.
            var objects = TakeObjects(sourceFile, new Dictionary<string, string>(), out _);
            new XElement("TranslationInfo",
                CategoryElements(objects.Select(o => (o.Category, (IEnumerable<string>)o.Parameters.Keys))),
                extractProducts ? objects.Select(o => new XElement("Product", new XAttribute("Id", o.Id), new XAttribute("Document", o.Document),
                    new XAttribute("Name", o.Name), new XAttribute("Category", o.Category))) : null).Save(parameters);
        }

        /// <summary>
        /// Makes the exchange file's objects DirectShapes of the document: one each, or a single one
        /// for all, marked with the host's name and the marker.
        /// </summary>
        private static void CreateShapes(Document document, IList<AtfzObject> objects, DirectShapeCreationModeType mode, Guid marker, string singleName)
        {
            // Any mode other than Single makes one shape per object. Single always makes exactly
            // one shape in Generic Models, even when there are no objects.
            var shapes = mode == DirectShapeCreationModeType.Single ? new[] { (Name: singleName, Category: GenericModels) } : objects.Select(o => (o.Name, o.Category));
            foreach (var (name, category) in shapes)
            {
                var shape = DirectShape.CreateElement(document, Category.GetCategory(document, category).Id);
                shape.SetName(name);
                shape.ApplicationId = ApplicationId;
                // The marker is stored as the shape's data id, which is how UpdateRvtFile finds
                // these shapes again.
                shape.ApplicationDataId = marker.ToString();
            }
        }

        private static Units UnitsOf(bool metric)
        {
            return new Units(metric ? UnitSystem.Metric : UnitSystem.Imperial);
        }

        public void CreateRvtFile(string rvtFileName, string atfzFileName, string templateFileName, bool useMetricUnits, DirectShapeCreationModeType directShapeCreationModeType, Guid markerGuid)
        {
            var objects = AtfzFile.Read(atfzFileName);
            // This document is never added to the cache and is closed in the finally block even if
            // a step fails.
            var document = m_application.NewProjectDocument(templateFileName);
            try
            {
                using (var transaction = new RevitTransaction(document, "Create shapes"))
                {
                    document.SetUnits(UnitsOf(useMetricUnits));
                    CreateShapes(document, objects, directShapeCreationModeType, markerGuid, Path.GetFileNameWithoutExtension(atfzFileName));
                    transaction.Commit();
                }
                // Saved only after the transaction has ended, since the engine does not save while
                // a transaction is open.
                document.SaveAs(rvtFileName, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally
            {
                document.Close(false);
            }
        }

        /// <summary>
        /// Replaces the document's DirectShapes of the marker with those of the exchange file.
        /// </summary>
        public void UpdateRvtFile(string rvtFileName, string atfzFileName, DirectShapeCreationModeType directShapeCreationModeType, Guid markerGuid)
        {
            var objects = AtfzFile.Read(atfzFileName);
            // Opened with default options rather than detached as Open does, and outside the
            // cache; the changes are saved in place.
            var document = m_application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(rvtFileName), new OpenOptions());
            try
            {
                using (var transaction = new RevitTransaction(document, "Update shapes"))
                {
                    // Deletes only the shapes carrying this marker, so shapes made under other
                    // markers survive the update.
                    document.Delete(new FilteredElementCollector(document).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                        .Where(s => s.ApplicationDataId == markerGuid.ToString()).Select(s => s.Id).ToList());
                    CreateShapes(document, objects, directShapeCreationModeType, markerGuid, Path.GetFileNameWithoutExtension(atfzFileName));
                    transaction.Commit();
                }
                document.Save();
            }
            finally
            {
                document.Close(false);
            }
        }

        /// <summary>
        /// A family from the template that the options' FamilyTemplate names, holding one DirectShape
        /// with the shapes read from the CAD file.
        /// </summary>
        public void CreateRfaFile(string rfaFileName, string cadFileName, string optionsFileName, bool metricUnits)
        {
            var options = ReadOptions(optionsFileName);
            // Without a FamilyTemplate option this throws before any document is created.
            var document = m_application.NewFamilyDocument(options.TryGetValue("FamilyTemplate", out var template) ? template
                : throw new ArgumentException($"The options '{optionsFileName}' name no FamilyTemplate."));
            try
            {
                using (var transaction = new RevitTransaction(document, "Import shapes"))
                {
                    document.SetUnits(UnitsOf(metricUnits));
                    var shape = DirectShape.CreateElement(document, Category.GetCategory(document, GenericModels).Id);
                    shape.SetName(Path.GetFileNameWithoutExtension(cadFileName));
                    shape.ApplicationId = ApplicationId;
                    shape.SetShape(new ShapeImporter().Convert(document, cadFileName));
                    transaction.Commit();
                }
                document.SaveAs(rfaFileName, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally
            {
                document.Close(false);
            }
        }

        public void CreateIfcFile(string inputAtfzFile, string outputIfcFile, string optionsFileName)
        {
            var options = ReadOptions(optionsFileName);
            var objects = AtfzFile.Read(inputAtfzFile);
            // The project is built from an empty template name, receives unmarked shapes, is
            // exported and then closed without being saved.
            var document = m_application.NewProjectDocument(string.Empty);
            try
            {
                using (var transaction = new RevitTransaction(document, "Create shapes"))
                {
                    CreateShapes(document, objects, DirectShapeCreationModeType.PerObject, Guid.Empty, string.Empty);
                    transaction.Commit();
                }
                // An absent IfcVersion option is passed on as an empty string.
                IfcCreator.Run(document, outputIfcFile, options.GetValueOrDefault("IfcVersion") ?? string.Empty);
            }
            finally
            {
                document.Close(false);
            }
        }

        public void CaptureInfo(string rvtFile, string infoFile)
        {
            // An unopened file is opened and becomes current.
            var document = GetDocument(rvtFile);
            new XElement("DocumentInfo",
                new XAttribute("Path", document.PathName),
                new XAttribute("Title", document.Title),
                new XAttribute("Kind", document.IsFamilyDocument ? "Family" : "Project"),
                new XAttribute("Units", document.DisplayUnitSystem == DisplayUnit.METRIC ? "Metric" : "Imperial"),
                new XAttribute("Elements", new FilteredElementCollector(document).Count()),
                Views3D(document).Select(v => new XElement("View3D", new XAttribute("Name", v.Name))),
                new FilteredElementCollector(document).OfClass(typeof(RevitLinkType)).Select(l => new XElement("Link",
                    new XAttribute("Name", l.Name), new XAttribute("Status", l.GetExternalFileReference().GetLinkedFileStatus())))).Save(infoFile);
        }

        public void CaptureViewInfo(string revitFile, string viewFilter, string viewInfoFile)
        {
            new XElement("Views", new FilteredElementCollector(GetDocument(revitFile)).OfClass(typeof(View)).Cast<View>()
                .Where(v => string.IsNullOrEmpty(viewFilter) || v.Name.Contains(viewFilter, StringComparison.OrdinalIgnoreCase))
                .Select(v => new XElement("View", new XAttribute("Id", v.Id), new XAttribute("Name", v.Name),
                    new XAttribute("Is3D", v is View3D), new XAttribute("IsTemplate", v.IsTemplate)))).Save(viewInfoFile);
        }

        private static XElement ProjectInformation(Document document)
        {
            return new XElement("ProjectInformation", document.ProjectInformation.Parameters.Select(p =>
                new XElement("Parameter", new XAttribute("Name", p.Definition.Name), new XAttribute("Value", p.AsString()))));
        }

        public void CaptureProjectFileInfo(string revitFile, string projectFileInfoFile)
        {
            ProjectInformation(GetDocument(revitFile)).Save(projectFileInfoFile);
        }

        public void GetCoordinates(string projectCoordFile, string projectPropertyFile)
        {
            // Works on the current document, not on a file name, so a file must have been opened
            // first.
            var document = CurrentDocument;
            // Reads the project position at the internal origin for the active location.
            var position = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            var site = document.SiteLocation;
            new XElement("Coordinates",
                new XElement("ProjectPosition", new XAttribute("EastWest", position.EastWest), new XAttribute("NorthSouth", position.NorthSouth),
                    new XAttribute("Elevation", position.Elevation), new XAttribute("Angle", position.Angle)),
                new XElement("Site", new XAttribute("Latitude", site.Latitude), new XAttribute("Longitude", site.Longitude),
                    new XAttribute("Place", site.PlaceName))).Save(projectCoordFile);
            ProjectInformation(document).Save(projectPropertyFile);
        }

        public void GetParameters(string paramXmlFile, string revitFile)
        {
            new XElement("Parameters", CategoryElements(new FilteredElementCollector(GetDocument(revitFile))
                .Where(e => e.Category != null)
                .Select(e => (e.Category!.Name, e.Parameters.Select(p => p.Definition.Name))))).Save(paramXmlFile);
        }

        /// <summary>
        /// Closes every document unsaved and ends the form's message loop, and so the program.
        /// </summary>
        public void Shutdown()
        {
            // The keys are copied first because CloseRevitFile removes entries, and changing the
            // dictionary while enumerating it would throw.
            foreach (var file in m_documents.Keys.ToList())
            {
                CloseRevitFile(file);
            }
            m_progressHandler?.Dispose();
            m_progressHandler = null;
            // BeginInvoke queues Close on the form's own thread, which is needed when Shutdown
            // runs on another thread. Without an attached form, nothing is ended.
            m_form?.BeginInvoke(new Action(m_form.Close));
        }

        internal void AttachForm(Form1 form)
        {
            m_form = form;
        }
    }
}
