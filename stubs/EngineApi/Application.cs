// Stand-in for the CAD engine's API (product, application, progress events): a plain engine whose
// documents live in memory and are read from and written to an XML document file.
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

[assembly: InternalsVisibleTo("ATFRevitRCEHost.Tests")]

namespace Autodesk.Revit
{
    public sealed class Product
    {
        private LanguageType m_language = LanguageType.English_USA;
        private Application? m_application;

        public static Product GetInstalledProduct() => new();

        public Application Application => m_application ?? throw new InvalidOperationException("The product is not started");

        public void SetPreferredLanguage(LanguageType language) => m_language = language;

        public void Init() => m_application = new Application(m_language);

        public void Exit()
        {
            foreach (var document in m_application?.OpenDocuments.ToList() ?? new List<Document>())
            {
                document.Close(false);
            }
            m_application = null;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        Unknown = -1,
        English_USA = 0,
        German,
        Spanish,
        French,
        Italian,
        Dutch,
        Chinese_Simplified,
        Chinese_Traditional,
        Japanese,
        Korean,
        Russian,
        Czech,
        Polish,
        Hungarian,
        Brazilian_Portuguese,
        English_GB,
    }

    public sealed class Application
    {
        private const string DefaultDocument =
            "<Document Units=\"Metric\" Family=\"false\">" +
            "<Location EastWest=\"0\" NorthSouth=\"0\" Elevation=\"0\" Angle=\"0\" Latitude=\"0\" Longitude=\"0\" Place=\"\"/>" +
            "<Element Id=\"1\" Class=\"ViewFamilyType\" Name=\"3D View\" ViewFamily=\"ThreeDimensional\"/>" +
            "<Element Id=\"2\" Class=\"ProjectInfo\" Name=\"Project Information\"/>" +
            "</Document>";

        private int m_newDocuments;

        internal Application(LanguageType language) => Language = language;

        public LanguageType Language { get; }

        public event EventHandler<ProgressChangedEventArgs>? ProgressChanged;

        internal List<IFailuresProcessor> FailuresProcessors { get; } = new();

        internal List<Document> OpenDocuments { get; } = new();

        public void RegisterFailuresProcessor(IFailuresProcessor processor) => FailuresProcessors.Add(processor);

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions options)
        {
            // The options are ignored in this stub, including DetachFromCentralOption, which Revit
            // applies when it opens a workshared file.
            var path = Path.GetFullPath(modelPath.Path);
            var document = WithProgress("Open " + Path.GetFileName(path), "Loading elements", () => ReadDocument(path));
            OpenDocuments.Add(document);
            return document;
        }

        /// <summary>
        /// A new project from the template file, or from the default project when the name is empty.
        /// </summary>
        public Document NewProjectDocument(string templateFileName)
        {
            var root = string.IsNullOrEmpty(templateFileName) ? System.Xml.Linq.XElement.Parse(DefaultDocument) : Document.ReadFile(templateFileName);
            return NewDocument(root, false, "Project");
        }

        public Document NewFamilyDocument(string templateFileName)
        {
            return NewDocument(Document.ReadFile(templateFileName), true, "Family");
        }

        private Document NewDocument(System.Xml.Linq.XElement root, bool family, string title)
        {
            root.SetAttributeValue("Family", family ? "true" : "false");
            var document = new Document(this, root, string.Empty, title + ++m_newDocuments);
            OpenDocuments.Add(document);
            return document;
        }

        internal Document ReadDocument(string path) => new(this, Document.ReadFile(path), path, Path.GetFileNameWithoutExtension(path));

        /// <summary>
        /// Runs a long operation between a Started and a Finished progress event. A cancel ends it.
        /// </summary>
        internal T WithProgress<T>(string caption, string step, Func<T> work)
        {
            RaiseProgress(ProgressStage.Started, caption);
            RaiseProgress(ProgressStage.CaptionChanged, step);
            var result = work();
            RaiseProgress(ProgressStage.Finished, caption);
            return result;
        }

        internal void RaiseProgress(ProgressStage stage, string caption)
        {
            var args = new ProgressChangedEventArgs(stage, caption);
            ProgressChanged?.Invoke(this, args);
            if (args.Cancelled)
            {
                throw new OperationCanceledException(caption + " was cancelled");
            }
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public enum ProgressStage
    {
        Started,
        RangeChanged,
        PositionChanged,
        CaptionChanged,
        UserCancelled,
        Finished,
    }

    public sealed class ProgressChangedEventArgs : EventArgs
    {
        internal ProgressChangedEventArgs(ProgressStage stage, string caption)
        {
            Stage = stage;
            Caption = caption;
        }

        public ProgressStage Stage { get; }
        public string Caption { get; }
        public bool Cancellable => Stage != ProgressStage.Finished;
        internal bool Cancelled { get; private set; }

        public void Cancel() => Cancelled = Cancellable;
    }
}
