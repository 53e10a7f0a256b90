/*
 * Handles the failures Revit raises during a transaction. Warnings are logged and deleted, and
 * resolvable errors are resolved and committed. Other errors and document corruption are reported.
 * Reports go to the console error stream and, using the shared ProgressStyle, to the broker
 * through RceHostToBroker.
 */
using ATFRevitGrpcInterface;
using Autodesk.Revit.DB;
using System.Text;
using System.Collections.Generic;
using Console = System.Console;

namespace ATFRevitRCEHost
{
    internal class HostFailureProcessor : IFailuresProcessor
    {
        /// <summary>
        /// Shared by every instance and by the static helpers. Each broker message uses the style
        /// current when it is sent.
        /// </summary>
        public static ProgressStyle ProgressStyle { get; set; } = ProgressStyle.Relative;

        public void Dismiss(Document document)
        {
        }

        /// <summary>
        /// Check for failures, and log or report them or resolve them.
        /// </summary>
        public FailureProcessingResult ProcessFailures(FailuresAccessor failuresAccessor)
        {
            foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
            {
                IList<FailureResolutionType> attemptedResolutionTypes = failuresAccessor.GetAttemptedResolutionTypes(failure);
                // A failure that has already seen three resolution attempts is given up on. The
                // whole transaction rolls back, with the default text of
                // OperationCanceledException as the report, so resolve-and-commit cannot repeat
                // without end.
                if (attemptedResolutionTypes.Count >= 3)
                {
                    ReportError(new OperationCanceledException().Message);
                    return FailureProcessingResult.ProceedWithRollBack;
                }

                var failingElementIds = new List<ElementId>(failure.GetFailingElementIds());
                switch (failure.GetSeverity())
                {
                    case FailureSeverity.Warning:
                    {
                        LogWarning(failure, failingElementIds);
                        failuresAccessor.DeleteWarning(failure);
                    }
                    break;

                    case FailureSeverity.Error:
                    {
                        if (failuresAccessor.IsFailureResolutionPermitted(failure))
                        {
                            LogWarning(failure, failingElementIds);
                            // Resolves the error with its current resolution and returns at once,
                            // leaving later messages in this pass unhandled. Committing lets Revit
                            // check again, which is where the attempt count above applies.
                            failuresAccessor.ResolveFailure(failure);
                            return FailureProcessingResult.ProceedWithCommit;
                        }
                        else
                        {
                            // Unresolvable errors are only reported here; the loop goes on and
                            // ends with Continue.
                            ReportError(failure, failingElementIds);
                        }
                    }
                    break;

                    case FailureSeverity.DocumentCorruption:
                    {
                        var doc = failuresAccessor.GetDocument();
                        var docPath = doc.PathName;
                        // If the document has been saved this will be a File path.  Otherwise, we'll just dump the entire description
                        var filename = string.IsNullOrWhiteSpace(docPath) ? failure.GetDescriptionText() : Path.GetFileName(docPath);
                        // The exception is used only for its message, which is the text it was
                        // given.
                        ReportError(new InvalidDataException(filename).Message);
                    }
                    break;

                    default:
                    break;
                }
            }

            return FailureProcessingResult.Continue;
        }

        static void ReportError(FailureMessageAccessor failure, List<ElementId> failingElementIds)
        {
            ReportError(GetReportLine(failure, failingElementIds));
        }

        static void ReportError(string message)
        {
            using var red = TextColor.Red;
            Console.Error.WriteLine(message);

            RceHostToBroker.ErrorWriteLine(message, ProgressStyle);
        }

        static void LogWarning(FailureMessageAccessor failure, List<ElementId> failingElementIds)
        {
            using var yellow = TextColor.Yellow;
            var message = GetReportLine(failure, failingElementIds);
            Console.WriteLine(message);

            RceHostToBroker.WriteLine($"<Warning>{message}</Warning>", ProgressStyle);
        }

        static string GetReportLine(FailureMessageAccessor failure, List<ElementId> failingElementIds)
        {
            // Lists at most five ids, then "...". With seven ids printing as 1 to 7, the line
            // reads "<description> : 1, 2, 3, 4, 5, ...". With exactly five ids, it ends at the
            // fifth.
            const int numberOfElementsToReport = 5;
            var message = failure.GetDescriptionText();
            if (failingElementIds.Count == 0)
                return message;

            var report = new StringBuilder(message);
            report.Append(" : ");
            // True only before the first id, so the separator goes between items. A separator is
            // also appended before "...".
            var comma = true;
            for (var i = 0; i < failingElementIds.Count; i++)
            {
                if (!comma)
                    report.Append(", ");

                if (i == numberOfElementsToReport)
                {
                    report.Append("...");
                    break;
                }

                report.Append(failingElementIds[i]);
                comma = false;
            }

            return report.ToString();
        }
    }
}
