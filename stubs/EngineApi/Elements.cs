// Stand-in for the CAD engine's API: the element classes the host uses (views, project information and
// location, direct shapes and their shape importer, links to other documents).
using System.Globalization;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily
    {
        Invalid,
        ThreeDimensional,
        FloorPlan,
        Section,
        Elevation,
    }

    public class ViewFamilyType : Element
    {
        internal ViewFamilyType(Document document, XElement xml) : base(document, xml)
        {
        }

        public ViewFamily ViewFamily => Enum.TryParse<ViewFamily>(Get("ViewFamily"), out var family) ? family : ViewFamily.Invalid;
    }

    public class View : Element
    {
        internal View(Document document, XElement xml) : base(document, xml)
        {
        }

        public bool IsTemplate => Get("Template") == "true";
    }

    public class View3D : View
    {
        internal View3D(Document document, XElement xml) : base(document, xml)
        {
        }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional } type)
            {
                throw new ArgumentException($"{viewFamilyTypeId} is no 3D view family type.", nameof(viewFamilyTypeId));
            }
            var xml = document.AddElement("View3D");
            xml.SetAttributeValue("Name", type.Name + " " + xml.Attribute("Id")!.Value);
            xml.SetAttributeValue("TypeId", viewFamilyTypeId.Value);
            return new View3D(document, xml);
        }
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document, XElement xml) : base(document, xml)
        {
        }
    }

    public sealed record XYZ(double X, double Y, double Z)
    {
        public static XYZ Zero { get; } = new(0, 0, 0);
    }

    public sealed class ProjectPosition
    {
        internal ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Elevation = elevation;
            Angle = angle;
        }

        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
        public double Angle { get; }
    }

    public sealed class ProjectLocation
    {
        private readonly XElement m_location;

        internal ProjectLocation(XElement location) => m_location = location;

        /// <summary>The position of the project's origin moved by the point.</summary>
        public ProjectPosition GetProjectPosition(XYZ point)
        {
            return new ProjectPosition(Read(m_location, "EastWest") + point.X, Read(m_location, "NorthSouth") + point.Y,
                Read(m_location, "Elevation") + point.Z, Read(m_location, "Angle"));
        }

        internal static double Read(XElement location, string name) => double.Parse((string?)location.Attribute(name) ?? "0", CultureInfo.InvariantCulture);
    }

    public sealed class SiteLocation
    {
        private readonly XElement m_location;

        internal SiteLocation(XElement location) => m_location = location;

        public double Latitude => ProjectLocation.Read(m_location, "Latitude");
        public double Longitude => ProjectLocation.Read(m_location, "Longitude");
        public string PlaceName => (string?)m_location.Attribute("Place") ?? string.Empty;
    }

    /// <summary>A shape: one group of a mesh file, with its count of faces.</summary>
    public class GeometryObject
    {
        internal GeometryObject(string name, int faces)
        {
            Name = name;
            Faces = faces;
        }

        internal string Name { get; }
        internal int Faces { get; }
    }

    public class DirectShape : Element
    {
        internal DirectShape(Document document, XElement xml) : base(document, xml)
        {
        }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var category = Category.GetCategory(document, categoryId);
            var xml = document.AddElement("DirectShape");
            xml.SetAttributeValue("Category", category.Name);
            return new DirectShape(document, xml);
        }

        public string ApplicationId
        {
            get => Get("ApplicationId") ?? string.Empty;
            set => Set("ApplicationId", value);
        }

        public string ApplicationDataId
        {
            get => Get("ApplicationDataId") ?? string.Empty;
            set => Set("ApplicationDataId", value);
        }

        public void SetName(string name) => Name = name;

        public void SetShape(IList<GeometryObject> shape)
        {
            Document.CheckModifiable();
            Xml.Elements("Shape").Remove();
            Xml.Add(shape.Select(s => new XElement("Shape", new XAttribute("Name", s.Name), new XAttribute("Faces", s.Faces))));
        }
    }

    /// <summary>Reads the shapes of an OBJ file: one shape for each group (`o` line) with its faces.</summary>
    public class ShapeImporter
    {
        public IList<GeometryObject> Convert(Document document, string fileName)
        {
            var shapes = new List<(string Name, int Faces)>();
            foreach (var line in File.ReadLines(fileName).Select(l => l.Trim()))
            {
                if (line.StartsWith("o ", StringComparison.Ordinal))
                {
                    shapes.Add((line.Substring(2).Trim(), 0));
                }
                else if (line.StartsWith("f ", StringComparison.Ordinal) && shapes.Count > 0)
                {
                    shapes[^1] = (shapes[^1].Name, shapes[^1].Faces + 1);
                }
            }
            return shapes.Select(s => new GeometryObject(s.Name, s.Faces)).ToList();
        }
    }

    public sealed class ModelPath
    {
        internal ModelPath(string path) => Path = path;

        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new(path);
    }

    public class WorksetConfiguration
    {
    }

    public sealed record ExternalResourceType(string Name);

    public sealed class ExternalResourceReference
    {
        internal ExternalResourceReference(string inSessionPath) => InSessionPath = inSessionPath;

        public string InSessionPath { get; }
    }

    public static class ExternalResourceUtils
    {
        public static ISet<ElementId> GetAllExternalResourceReferences(Document document)
        {
            // Only link types are returned here, while Revit also returns other elements that hold
            // external resource references, such as keynote and assembly code tables.
            return document.Elements.OfType<RevitLinkType>().Select(l => l.Id).ToHashSet();
        }
    }

    public enum LinkedFileStatus
    {
        Invalid,
        Loaded,
        NotFound,
        Unloaded,
    }

    public sealed class ExternalFileReference
    {
        private readonly LinkedFileStatus m_status;

        internal ExternalFileReference(LinkedFileStatus status) => m_status = status;

        public LinkedFileStatus GetLinkedFileStatus() => m_status;
    }

    public enum LinkLoadResultType
    {
        LinkLoaded,
        LinkNotFound,
        FileWithThisPathAndNameAlreadyLoaded,
    }

    public sealed class LinkLoadResult
    {
        internal LinkLoadResult(LinkLoadResultType result) => LoadResult = result;

        public LinkLoadResultType LoadResult { get; }
    }

    public class RevitLinkType : Element
    {
        private static readonly ExternalResourceType s_revitLink = new("RevitLink");

        internal RevitLinkType(Document document, XElement xml) : base(document, xml)
        {
        }

        public bool IsNestedLink => Get("Nested") == "true";

        internal string LinkPath => Get("Path") ?? string.Empty;

        internal Document? LinkedDocument => Document.Links.GetValueOrDefault(Id.Value);

        public IDictionary<ExternalResourceType, ExternalResourceReference> GetExternalResourceReferences()
        {
            return new Dictionary<ExternalResourceType, ExternalResourceReference> { [s_revitLink] = new(LinkPath) };
        }

        public override ExternalFileReference GetExternalFileReference()
        {
            return new ExternalFileReference(!Document.Links.TryGetValue(Id.Value, out var linked) ? LinkedFileStatus.Unloaded
                : linked == null ? LinkedFileStatus.NotFound : LinkedFileStatus.Loaded);
        }

        /// <summary>
        /// Loads the link from its recorded path; refused when a document of that file name is open, not
        /// found when no file is at that path.
        /// </summary>
        public LinkLoadResult Load()
        {
            var fileName = System.IO.Path.GetFileName(LinkPath);
            if (Document.Application.OpenDocuments.Any(d => string.Equals(System.IO.Path.GetFileName(d.PathName), fileName, StringComparison.OrdinalIgnoreCase)))
            {
                return new LinkLoadResult(LinkLoadResultType.FileWithThisPathAndNameAlreadyLoaded);
            }
            var found = File.Exists(LinkPath);
            Document.Links[Id.Value] = found ? Document.Application.ReadDocument(LinkPath) : null;
            return new LinkLoadResult(found ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound);
        }

        public LinkLoadResult LoadFrom(ModelPath path, OpenOptions options, WorksetConfiguration config)
        {
            // The open options and workset configuration are ignored here, while Revit uses the
            // configuration to choose which worksets of the link it opens.
            Document.Links[Id.Value] = Document.Application.ReadDocument(path.Path);
            return new LinkLoadResult(LinkLoadResultType.LinkLoaded);
        }
    }
}
