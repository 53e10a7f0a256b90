// Stand-in for the CAD engine's API: the failures that a commit posts, and the accessor through which
// a registered failures processor handles them.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Models the failures a commit posts: each message keeps a severity, failing element ids and
    /// whether it can be resolved, and the accessor hands out copies of its lists, deletes only
    /// warnings and resolves only resolvable messages, recording a Default resolution and dropping
    /// the message.
    /// </summary>
    public enum FailureSeverity
    {
        None,
        Warning,
        Error,
        DocumentCorruption,
    }

    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithCommit,
        WaitForUserInput,
        ProceedWithRollBack,
    }

    public enum FailureResolutionType
    {
        Invalid,
        Default,
        DeleteElements,
    }

    public interface IFailuresProcessor
    {
        void Dismiss(Document document);

        FailureProcessingResult ProcessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureMessageAccessor
    {
        private readonly string m_description;
        private readonly FailureSeverity m_severity;
        private readonly List<ElementId> m_failingElementIds;

        internal FailureMessageAccessor(string description, FailureSeverity severity, IEnumerable<ElementId> failingElementIds, bool resolvable = false)
        {
            m_description = description;
            m_severity = severity;
            m_failingElementIds = failingElementIds.ToList();
            Resolvable = resolvable;
        }

        internal bool Resolvable { get; }

        internal List<FailureResolutionType> AttemptedResolutions { get; } = new();

        public string GetDescriptionText() => m_description;

        public FailureSeverity GetSeverity() => m_severity;

        public ICollection<ElementId> GetFailingElementIds() => m_failingElementIds.ToList();
    }

    public class FailuresAccessor
    {
        private readonly Document m_document;
        private readonly List<FailureMessageAccessor> m_messages;

        internal FailuresAccessor(Document document, IEnumerable<FailureMessageAccessor> messages)
        {
            m_document = document;
            m_messages = messages.ToList();
        }

        public Document GetDocument() => m_document;

        public IList<FailureMessageAccessor> GetFailureMessages() => m_messages.ToList();

        public IList<FailureResolutionType> GetAttemptedResolutionTypes(FailureMessageAccessor failure) => failure.AttemptedResolutions.ToList();

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning)
            {
                throw new ArgumentException("Only a warning can be deleted.", nameof(failure));
            }
            m_messages.Remove(failure);
        }

        public bool IsFailureResolutionPermitted(FailureMessageAccessor failure) => failure.Resolvable;

        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (!failure.Resolvable)
            {
                throw new InvalidOperationException("The failure has no resolution.");
            }
            failure.AttemptedResolutions.Add(FailureResolutionType.Default);
            m_messages.Remove(failure);
        }
    }
}
