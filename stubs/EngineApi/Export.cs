// Stand-in for the CAD engine's API: the custom exporter that walks a view's elements (loaded links
// included), and the image and IFC exports. An image is a blank PNG; an IFC file is a STEP text with
// one building-element proxy for each categorized element.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction
    {
        Proceed,
        Skip,
    }

    public abstract class RenderNode
    {
    }

    public class ViewNode : RenderNode
    {
    }

    public class InstanceNode : RenderNode
    {
    }

    public class FaceNode : RenderNode
    {
    }

    public class RPCNode : RenderNode
    {
    }

    public class LightNode : RenderNode
    {
    }

    public class MaterialNode : RenderNode
    {
    }

    public class PolymeshTopology
    {
    }

    public class LinkNode : RenderNode
    {
        private readonly Document m_document;

        internal LinkNode(Document document) => m_document = document;

        public Document GetDocument() => m_document;
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public class CustomExporter : IDisposable
    {
        private readonly IExportContext m_context;

        public CustomExporter(Document document, IExportContext context)
        {
            m_context = context;
        }

        public bool IncludeGeometricObjects { get; set; } = true;
        public bool ShouldStopOnError { get; set; } = true;

        /// <summary>
        /// Start, the view, each categorized element of its document, then those of each loaded link
        /// between OnLinkBegin and OnLinkEnd, the view's end, Finish.
        /// </summary>
        public void Export(View view)
        {
            if (!m_context.Start())
            {
                return;
            }
            try
            {
                if (m_context.OnViewBegin(new ViewNode()) == RenderNodeAction.Proceed)
                {
                    Walk(view.Document);
                    foreach (var link in view.Document.Elements.OfType<RevitLinkType>())
                    {
                        if (link.LinkedDocument is not { } linked || m_context.IsCanceled())
                        {
                            continue;
                        }
                        var node = new LinkNode(linked);
                        if (m_context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                        {
                            Walk(linked);
                        }
                        m_context.OnLinkEnd(node);
                    }
                }
                m_context.OnViewEnd(view.Id);
            }
            finally
            {
                m_context.Finish();
            }
        }

        private void Walk(Document document)
        {
            foreach (var element in document.Elements.Where(e => e.Category != null))
            {
                if (m_context.IsCanceled())
                {
                    return;
                }
                try
                {
                    // Only OnElementBegin and OnElementEnd are called for each element here, and
                    // IncludeGeometricObjects is never read, while Revit also passes each
                    // element's instances, faces, materials and polymeshes to the context.
                    m_context.OnElementBegin(element.Id);
                    m_context.OnElementEnd(element.Id);
                }
                catch (Exception) when (!ShouldStopOnError)
                {
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class ImageExportOptions
    {
        private List<ElementId> m_views = new();

        public string FilePath { get; set; } = string.Empty;
        public int PixelSize { get; set; } = 512;

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => m_views = viewsAndSheets.ToList();

        internal IReadOnlyList<ElementId> Views => m_views;
    }

    public enum IFCVersion
    {
        Default,
        IFC2x2,
        IFC2x3,
        IFC2x3CV2,
        IFC4,
        IFC4x3,
    }

    public class IFCExportOptions
    {
        internal Dictionary<string, string> Options { get; } = new();

        public IFCVersion FileVersion { get; set; }

        public void AddOption(string name, string value) => Options[name] = value;
    }

    public sealed class IFCParameterTemplate : IDisposable
    {
        private IFCParameterTemplate(string name) => Name = name;

        public string Name { get; }
        public bool ExportIFCCommonPropertySets { get; set; }
        public bool ExportRevitElementParameters { get; set; }

        public static IFCParameterTemplate GetOrCreateInSessionTemplate(Document document) => new("<In-Session Setup>");

        public void Dispose()
        {
        }
    }

    public static class DocumentExports
    {
        /// <summary>Writes a blank PNG of the asked size for the one view that the options name.</summary>
        public static void ExportImage(this Document document, ImageExportOptions options)
        {
            // Exactly one view is accepted here and the image is blank, while Revit renders the
            // view and lets the options name several views and sheets.
            if (options.Views.Count != 1 || document.GetElement(options.Views[0]) is not View)
            {
                throw new ArgumentException("The options name no view of the document.", nameof(options));
            }
            var size = options.PixelSize;
            var pixels = new byte[size * (size + 1)];
            for (var row = 0; row < size; row++)
            {
                Array.Fill(pixels, (byte)255, row * (size + 1) + 1, size);
            }
            using var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                zlib.Write(pixels);
            }
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, size);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), size);
            header[8] = 8; // 8 bits a pixel, grey
            using var file = File.Create(options.FilePath);
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            WriteChunk(file, "IHDR", header);
            WriteChunk(file, "IDAT", compressed.ToArray());
            WriteChunk(file, "IEND", Array.Empty<byte>());
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var chunk = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var crc = 0xFFFFFFFFu;
            foreach (var b in chunk)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }
            var number = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            stream.Write(number);
            stream.Write(chunk);
            BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
            stream.Write(number);
        }

        /// <summary>Writes the document as an IFC file of the options' version into the folder.</summary>
        public static bool Export(this Document document, string folder, string name, IFCExportOptions options)
        {
            var schema = options.FileVersion switch
            {
                IFCVersion.IFC2x3 or IFCVersion.IFC2x3CV2 => "IFC2X3",
                IFCVersion.IFC4 => "IFC4",
                IFCVersion.IFC4x3 => "IFC4X3",
                _ => throw new ArgumentException($"IFC version {options.FileVersion} is not supported.", nameof(options)),
            };
            // The options added with AddOption are not read here, while Revit's IFC exporter takes
            // them as export settings.
            var text = new StringBuilder("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\n");
            text.Append($"FILE_NAME('{Quote(name)}','{DateTime.UtcNow:s}',(''),(''),'','','');\nFILE_SCHEMA(('{schema}'));\nENDSEC;\nDATA;\n");
            var line = 0;
            foreach (var element in document.Elements.Where(e => e.Category != null))
            {
                text.Append($"#{++line}=IFCBUILDINGELEMENTPROXY('{Guid.NewGuid():N}',$,'{Quote(element.Name)}',$,'{Quote(element.Category!.Name)}',$,$,'{element.Id}',$);\n");
            }
            text.Append("ENDSEC;\nEND-ISO-10303-21;\n");
            File.WriteAllText(Path.Combine(folder, name), text.ToString());
            return true;
        }

        private static string Quote(string text) => text.Replace("'", "''");
    }
}
