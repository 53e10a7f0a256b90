using Autodesk.Revit.DB;

namespace ATFRevitRCEHost;

/// <summary>
/// CustomExporter that executes an IExportContext instance per element in the view with a given callback action for each element.
/// It is intended for use when one is not concerned with actually exporting anything, but only with collecting data about geometric objects as indicated
/// by the IExportContext, which can choose to cancel DOM traversal at any desired point.
/// </summary>
internal class CustomExporterEx : CustomExporter
{
    /// <summary>
    /// Walks the view and calls the action once for each element the traversal reaches, including
    /// elements inside linked models, passing the document that owns the element.
    /// </summary>
    public static void RunOn(View3D view, Action<Document, ElementId> onElementAction)
    {
        if (onElementAction is null)
            throw new ArgumentNullException(nameof(onElementAction));

        new CustomExporterEx(view.Document, onElementAction).Export(view);
    }

    private CustomExporterEx(Document document, Action<Document, ElementId> onElementAction)
        : base(document, new ExportContext(document, onElementAction))
    {
        // Without geometric objects there is no tessellation, so only element and link callbacks
        // matter. With ShouldStopOnError off, an error on one element does not end the walk.
        IncludeGeometricObjects = false;
        ShouldStopOnError = false;
    }

    /// <summary>
    /// Export context that passes each element to the callback, tracking the document of linked models.
    /// </summary>
    sealed class ExportContext : IExportContext
    {
        private readonly Action<Document, ElementId> m_OnElementAction;
        private readonly Document m_HostDocument;
        /// <summary>
        /// Holds the link's document between OnLinkBegin and OnLinkEnd so that element ids are
        /// passed with the document they belong to.
        /// </summary>
        private Document m_ActiveDocument;

        public ExportContext(Document document, Action<Document, ElementId> onElementAction)
        {
            m_ActiveDocument = m_HostDocument = document;
            m_OnElementAction = onElementAction;
        }

        public bool Start()
        {
            return true;
        }

        public void Finish()
        {
        }

        public bool IsCanceled()
        {
            return false;
        }

        #region Document and Element States

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Proceed lets the traversal continue into this element's instances and links.
            m_OnElementAction(m_ActiveDocument, elementId);
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId)
        {
        }

        #endregion Document and Element States

        #region Instance States and Links

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // Elements reported from here until OnLinkEnd belong to the linked document.
            m_ActiveDocument = node.GetDocument();
            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            m_ActiveDocument = m_HostDocument;
        }

        #endregion Instance States and Links

        #region Geometry

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            // Face data is never used, so faces are skipped.
            return RenderNodeAction.Skip;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnMaterial(MaterialNode node)
        {
        }

        public void OnPolymesh(PolymeshTopology node)
        {
        }

        #endregion Geometry
    }
}
