// Stand-in for the CAD engine's API: documents, elements, collectors and transactions. A document is
// the XML of its file held in memory; a transaction snapshots it, and a rollback puts the snapshot back.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public sealed record ElementId(long Value)
    {
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public enum UnitSystem
    {
        Imperial,
        Metric,
    }

    public enum DisplayUnit
    {
        IMPERIAL,
        METRIC,
    }

    public sealed class Units
    {
        public Units(UnitSystem unitSystem) => UnitSystem = unitSystem;

        internal UnitSystem UnitSystem { get; }
    }

    public enum DetachFromCentralOption
    {
        DoNotDetach,
        DetachAndPreserveWorksets,
        DetachAndDiscardWorksets,
    }

    public class OpenOptions
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public class Document
    {
        private string m_pathName;

        internal Document(Application application, XElement root, string pathName, string title)
        {
            Application = application;
            Root = root;
            m_pathName = pathName;
            Title = title;
        }

        internal XElement Root { get; set; }

        /// <summary>The documents of the loaded links by the link's id; null for a link that was not found.</summary>
        internal Dictionary<long, Document?> Links { get; } = new();

        internal Transaction? OpenTransaction { get; set; }

        public Application Application { get; }
        public string PathName => m_pathName;
        public string Title { get; private set; }
        public bool IsFamilyDocument => (bool?)Root.Attribute("Family") ?? false;

        public DisplayUnit DisplayUnitSystem => (string?)Root.Attribute("Units") == "Imperial" ? DisplayUnit.IMPERIAL : DisplayUnit.METRIC;

        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault() ?? throw new InvalidOperationException("The document has no project information");

        public ProjectLocation ActiveProjectLocation => new(Location);

        public SiteLocation SiteLocation => new(Location);

        private XElement Location => Root.Element("Location") ?? throw new InvalidOperationException("The document has no location");

        internal IEnumerable<Element> Elements => Root.Elements("Element").Select(x => Element.Create(this, x)).ToList();

        internal static XElement ReadFile(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"Could not find file '{path}'.", path);
            }
            try
            {
                var root = XElement.Load(path);
                return root.Name == "Document" ? root : throw new InvalidDataException($"'{path}' is not a document file.");
            }
            catch (XmlException ex)
            {
                throw new InvalidDataException($"'{path}' is not a document file: {ex.Message}");
            }
        }

        public Element? GetElement(ElementId id)
        {
            var xml = Root.Elements("Element").FirstOrDefault(x => (long)x.Attribute("Id")! == id.Value);
            return xml == null ? null : Element.Create(this, xml);
        }

        internal void CheckModifiable()
        {
            if (OpenTransaction == null)
            {
                throw new InvalidOperationException("The document can only be modified inside a transaction.");
            }
        }

        internal XElement AddElement(string className)
        {
            CheckModifiable();
            var id = Root.Elements("Element").Select(x => (long)x.Attribute("Id")!).DefaultIfEmpty(0).Max() + 1;
            var xml = new XElement("Element", new XAttribute("Id", id), new XAttribute("Class", className));
            Root.Add(xml);
            return xml;
        }

        /// <summary>
        /// Only the listed elements are removed and returned here, while Revit's Delete also
        /// deletes the elements that depend on them and returns their ids too.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            CheckModifiable();
            var deleted = Root.Elements("Element").Where(x => elementIds.Contains(new ElementId((long)x.Attribute("Id")!))).ToList();
            deleted.ForEach(x => x.Remove());
            return deleted.Select(x => new ElementId((long)x.Attribute("Id")!)).ToList();
        }

        public void SetUnits(Units units)
        {
            CheckModifiable();
            Root.SetAttributeValue("Units", units.UnitSystem.ToString());
        }

        public void SaveAs(string path, SaveAsOptions options)
        {
            path = Path.GetFullPath(path);
            if (File.Exists(path) && !options.OverwriteExistingFile)
            {
                throw new IOException($"The file '{path}' already exists.");
            }
            Write(path);
            m_pathName = path;
            Title = Path.GetFileNameWithoutExtension(path);
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(PathName))
            {
                throw new InvalidOperationException("The document has never been saved.");
            }
            Write(PathName);
        }

        private void Write(string path)
        {
            Application.WithProgress("Save " + Path.GetFileName(path), "Writing elements", () =>
            {
                Root.Save(path);
                return true;
            });
        }

        public bool Close(bool saveModified)
        {
            if (saveModified)
            {
                Save();
            }
            return Application.OpenDocuments.Remove(this);
        }
    }

    public sealed class Category
    {
        private static readonly ConcurrentDictionary<string, ElementId> s_ids = new(StringComparer.OrdinalIgnoreCase);

        private Category(string name, ElementId id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }
        public ElementId Id { get; }

        /// <summary>
        /// The category of that name; each name has one id in every document, as built-in categories do.
        /// </summary>
        public static Category GetCategory(Document document, string name)
        {
            return new Category(name, s_ids.GetOrAdd(name, _ => new ElementId(-2000000 - s_ids.Count)));
        }

        public static Category GetCategory(Document document, ElementId categoryId)
        {
            // An id that no category has throws here, while Revit's GetCategory returns null for
            // it.
            var name = s_ids.FirstOrDefault(c => c.Value == categoryId).Key ?? throw new ArgumentException($"No category has the id {categoryId}.");
            return GetCategory(document, name);
        }
    }

    public sealed class Definition
    {
        internal Definition(string name) => Name = name;

        public string Name { get; }
    }

    public sealed class Parameter
    {
        private readonly XElement m_xml;

        internal Parameter(XElement xml) => m_xml = xml;

        public Definition Definition => new((string)m_xml.Attribute("Name")!);

        public string AsString() => (string?)m_xml.Attribute("Value") ?? string.Empty;
    }

    public class Element
    {
        internal Element(Document document, XElement xml)
        {
            Document = document;
            Xml = xml;
        }

        internal XElement Xml { get; }

        public Document Document { get; }

        public ElementId Id => new((long)Xml.Attribute("Id")!);

        public string Name
        {
            get => Get("Name") ?? string.Empty;
            set => Set("Name", value);
        }

        public Category? Category => string.IsNullOrEmpty(Get("Category")) ? null : Category.GetCategory(Document, Get("Category")!);

        public IList<Parameter> Parameters => Xml.Elements("Parameter").Select(p => new Parameter(p)).ToList();

        public Parameter? LookupParameter(string name) => Parameters.FirstOrDefault(p => p.Definition.Name == name);

        public virtual ExternalFileReference GetExternalFileReference()
        {
            throw new InvalidOperationException("The element is no external file.");
        }

        internal string? Get(string attribute) => (string?)Xml.Attribute(attribute);

        internal void Set(string attribute, string? value)
        {
            Document.CheckModifiable();
            Xml.SetAttributeValue(attribute, value);
        }

        internal static Element Create(Document document, XElement xml)
        {
            return (string?)xml.Attribute("Class") switch
            {
                "View" => new View(document, xml),
                "View3D" => new View3D(document, xml),
                "ViewFamilyType" => new ViewFamilyType(document, xml),
                "ProjectInfo" => new ProjectInfo(document, xml),
                "RevitLinkType" => new RevitLinkType(document, xml),
                "DirectShape" => new DirectShape(document, xml),
                _ => new Element(document, xml),
            };
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> m_elements;

        public FilteredElementCollector(Document document) => m_elements = document.Elements;

        public FilteredElementCollector OfClass(Type type)
        {
            m_elements = m_elements.Where(type.IsInstanceOfType);
            return this;
        }

        /// <summary>
        /// This stub can be iterated with no filter applied, while Revit throws when a collector is
        /// iterated before a filter such as OfClass has been applied.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => m_elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed,
    }

    public class Transaction : IDisposable
    {
        private readonly Document m_document;
        private XElement? m_snapshot;
        private TransactionStatus m_status = TransactionStatus.Uninitialized;

        /// <summary>
        /// The name is not kept in this stub, while Revit shows a transaction's name in the undo
        /// list.
        /// </summary>
        public Transaction(Document document, string name)
        {
            m_document = document;
        }

        public TransactionStatus GetStatus() => m_status;

        public TransactionStatus Start()
        {
            if (m_document.OpenTransaction != null)
            {
                throw new InvalidOperationException("The document has a transaction open already.");
            }
            m_snapshot = new XElement(m_document.Root);
            m_document.OpenTransaction = this;
            return m_status = TransactionStatus.Started;
        }

        /// <summary>
        /// Posts the document's failures to the registered failures processors; one that asks for it,
        /// or an error left unhandled, rolls the transaction back.
        /// </summary>
        public TransactionStatus Commit()
        {
            CheckStarted();
            var failures = new FailuresAccessor(m_document, FindFailures());
            for (var pass = 0; pass < 10 && failures.GetFailureMessages().Count > 0; pass++)
            {
                var result = FailureProcessingResult.Continue;
                foreach (var processor in m_document.Application.FailuresProcessors)
                {
                    result = processor.ProcessFailures(failures);
                    if (result != FailureProcessingResult.Continue)
                    {
                        break;
                    }
                }
                if (result == FailureProcessingResult.ProceedWithRollBack)
                {
                    return RollBack();
                }
                if (result != FailureProcessingResult.ProceedWithCommit)
                {
                    break;
                }
            }
            if (failures.GetFailureMessages().Any(f => f.GetSeverity() != FailureSeverity.Warning))
            {
                return RollBack();
            }
            m_document.OpenTransaction = null;
            return m_status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            CheckStarted();
            m_document.Root = m_snapshot!;
            m_document.OpenTransaction = null;
            return m_status = TransactionStatus.RolledBack;
        }

        private void CheckStarted()
        {
            if (m_status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }
        }

        private List<FailureMessageAccessor> FindFailures()
        {
            return m_document.Elements
                .Select(e => (e.Id, Mark: e.LookupParameter("Mark")?.AsString()))
                .Where(e => !string.IsNullOrEmpty(e.Mark))
                .GroupBy(e => e.Mark)
                .Where(g => g.Count() > 1)
                .Select(g => new FailureMessageAccessor("Elements have duplicate 'Mark' values.", FailureSeverity.Warning, g.Select(e => e.Id)))
                .ToList();
        }

        public void Dispose()
        {
            if (m_status == TransactionStatus.Started)
            {
                RollBack();
            }
        }
    }
}
