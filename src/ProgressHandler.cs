using System.Diagnostics;
using System.Collections.Generic;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.ApplicationServices;
using ATFRevitGrpcInterface;
using System;
using System.Linq;


#pragma warning disable CS0162

namespace ATFRevitRCEHost
{
    /// <summary>
    /// An object of this class is used to maintain the state of the progress reported by Revit
    /// and to adjust and normalize the progress reporting using the ProgressMeter objects below
    /// </summary>
    class ProgressHandler : System.IDisposable
    {
        /// <summary>
        /// The Revit application with which the progress handler will register. We need this as class
        /// member in order to unregister when the RevitRCEHost task completes
        /// </summary>
        private Autodesk.Revit.ApplicationServices.Application m_revitApplication;

        /// <summary>
        /// The Revit broker process, if open, which will receive the Revit progress and any other
        /// trace messages.
        /// </summary>
        private Process m_brokerProcess;

        /// <summary>
        /// Used to record that we cancelled the current Revit task (doc.Open, doc.SaveAs, SynchronizeWithCentral)
        /// so that we can tell the difference between the task progress terminating because we cancelled it instead
        /// of because the current task completed successfully. In the latter case (task completed successfully)
        /// MANDATE repair will no longer be necessary if it arose in the first place and we set the flags accordingly.
        /// </summary>
        private bool m_bCurrentProcessCancelled = false;

        /// <summary>
        ///  Keep track of the last trace string we wrote out to the broker with Revit progress, so we don't repeatedly
        ///  write out trace strings that don't change, and overwhelm the Broker trace memory.
        /// </summary>
        private string m_oldProgressString = null;

        /// <summary>
        /// The progress style parameter passed by the Broker in its (event) call to Revit Cloud Worker
        /// </summary>
        private ProgressStyle ProgressStyle
        {
            // The style is kept on HostFailureProcessor, so setting it here also changes how
            // failures are reported.
            get { return HostFailureProcessor.ProgressStyle; }
            set { HostFailureProcessor.ProgressStyle = value; }
        }

        /// <summary>
        /// While the Revit progress API describes a nested list of progress messages, it is actually generating
        /// flat list for the same procedure, e.g.
        ///   Open Document
        ///     Loading 
        ///     Loading Building Elements
        ///     Initializing Graphics
        ///   Open Document
        /// This is modified since the task is reentrant and nests!
        /// 
        /// This list contains a list of the current captions so that we report any and all nestings
        /// correctly back to the Broker. Note that the Broker also has a similar algorithm to offset
        /// all progress when two Revit cloud workers are operative on the same task (such as early
        /// open and final open and save as).
        /// </summary>
        private List<String> m_Captions = new List<String>();

        /// <summary>
        /// The constructor initialize the member data and registers the progress handler with the Revit application.
        /// </summary>
        /// <param name="revitApplication">The Revit Application being started by this process - needed to register for Revit progress</param>
        /// <param name="brokerProcess">If already known, the Broker process (needed for checking if it is still running)</param>
        /// <param name="progressStyle">If already known, this determines the format of any later progress reporting by this progress handler</param>
        public ProgressHandler(Autodesk.Revit.ApplicationServices.Application revitApplication, Process brokerProcess, ProgressStyle progressStyle)
        {
            // RCE starting process has to provide a Revit Application object to track the Revit operations we are looking to control
            if (revitApplication == null)
            {
                // Both arguments are required; HasExited is read on every progress event.
                throw new ArgumentNullException("revitApplication");
            }
            if (brokerProcess == null)
            {
                throw new ArgumentNullException("brokerProcess");
            }

            // Attach Revit Progress handling event to the calling Revit Application object
            m_revitApplication = revitApplication;

            m_brokerProcess = brokerProcess;

            ProgressStyle = progressStyle;
            // The handler subscribes in the constructor, and Dispose must unsubscribe it or the
            // Application keeps a reference to this object.
            SetupHandler(true);
        }

        /// <summary>
        /// Initialize or void the progress handler's subscription to the Revit bus - depending upon the connect value
        /// </summary>
        /// <param name="connect">If true, the handler will subscribe to the Revit application's progress bus. Otherwise it will unsubscribe.</param>
        private void SetupHandler(bool connect)
        {
            if (connect)
            {
                // Set event handler - triggered before any progress is indicated
                m_revitApplication.ProgressChanged += OnProgressChanged;
            }
            else
            {
                m_revitApplication.ProgressChanged -= OnProgressChanged;
            }
        }

        /// <summary>
        /// The event handler triggered every time Revit decides that it is reasonable to report another step of Revit progress
        /// This event handler is "protected" in that it checks to see if the Broker parent process is still running, and if not
        /// it tries to Cancel the current Revit progress step (open, save as, sync with central), forcing the task to terminate
        /// (if the current step is cancellable at all). If the step was cancelled, a flag is raised so that the next step
        /// (Revit Progress Finished) does not mistakenly interpret the Revit task as GoodDocumentResult if the Cancel succeeded.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnProgressChanged(object sender, ProgressChangedEventArgs args)
        {
            // If our broker process is terminated, then we need to cancel the current task IF it is Cancellable under at this time
            if (!m_bCurrentProcessCancelled && m_brokerProcess.HasExited && args.Cancellable)
            {
                // Attempt to cancel the current process since the parent process, namely the Broker has exited
                args.Cancel();
                // Captions are cleared because the nesting can no longer be tracked once the
                // broker is gone.
                m_Captions.Clear();
                m_bCurrentProcessCancelled = true;
                return;
            }

            // If not cancelled, but our parent process has terminated, then we can no longer trace to it (or it can't read the trace)
            if (m_brokerProcess.HasExited)
            {
                // As the current process indicates Finished (perhaps due to success or error), this will let us determine
                // if it was the cancellation just terminating the process and assume instead it completed successfully (whether or not it
                // did result in a GoodDocumentResult
                if (args.Stage == ProgressStage.Finished)
                {
                    // A Finished stage resets the flag, so the next task can be cancelled again.
                    m_bCurrentProcessCancelled = false;
                }
                m_Captions.Clear();
                return;
            }

            // Revit progress reporting can nest Started/Finished, but generates a flat list of Started messages
            // The broker progress handler expects the same nesting that Revit reports so that normalization
            // of progress can be accomplished. Hence we make the hierarchy of previous messages for each Started
            // clear for the Revit Cloud Worker, and then re-generate the same tree for the Broker
            if (ProgressStyle == ProgressStyle.DoNotReport)
            {
                return;
            }
            // Started pushes a caption and Finished pops one; a Finished with no captions left is
            // ignored rather than failing.
            int iCount = m_Captions.Count;
            switch (args.Stage)
            {
                case ProgressStage.CaptionChanged:
                    if (iCount > 0)
                    {
                        // Only the innermost caption is replaced; with no open level the change is
                        // dropped.
                        m_Captions[iCount - 1] = args.Caption;
                    }
                    break;

                case ProgressStage.Started:
                    m_Captions.Add(args.Caption);
                    break;

                case ProgressStage.Finished:
                    if (iCount > 0)
                    {
                        m_Captions.RemoveAt(iCount - 1);
                    }
                    // Finished returns without reporting, so the parent caption appears again only
                    // at the next caption or start.
                    return;

                case ProgressStage.RangeChanged:
                case ProgressStage.PositionChanged:
                case ProgressStage.UserCancelled:
                    return;
            }
            ReportProgress();
        } // OnProgressChanged

        /// <summary>
        /// This function is responsible for reporting Revit Progress upwards to the ULog in the Broker
        /// It deals with situations where the Revit Cloud Workers work on the same file where multiple
        /// progress threads indicate independently the same operations simultaneously - which cannot be
        /// correctly accommodated by the original HostInBroker relaying.
        /// </summary>
        private void ReportProgress()
        {
            // if nesting is two or more deep, combine them to get the correct context for the ULog trace
            string selectedProgress = string.Join(" : ", m_Captions.GetRange(0, Math.Min(m_Captions.Count, 2)));
            // Unchanged text is not sent again, which keeps repeated caption events from flooding
            // the broker.
            if (selectedProgress != m_oldProgressString)
            {
                RceHostToBroker.WriteLine(selectedProgress, ProgressStyle);
                m_oldProgressString = selectedProgress;
            }
        }
 
        /// <summary>
        /// Close off the progress handler - unhooking it from the Revit progress events - when the Revit Cloud worker has terminated.
        /// </summary>
        public void Dispose()
        {
            SetupHandler(false);
        }

        /// <summary>
        /// Maps a nested position range onto a share of 0 to 100 percent, with each child taking
        /// the parent's remaining span.
        /// </summary>
        public class ProgressMeter
        {
            public const double cMaxPercent = 100.0;
            public const double cScale = 1.0;
            public const double cCloseThreshold = 0.1;

            // Parent and leaf (open child) progress meters
            public ProgressMeter Parent { get; private set; } 
            public ProgressMeter OpenChild { get; private set; } 
            public int LowerRange { get; private set; }
            public int UpperRange { get; private set; }
            public int CurrentPosition { get; private set; }
            public double LowerPercent { get; private set; }
            public double UpperPercent { get; private set; }
            public double CurrentPercent { get; private set; }
            public double StepPercent { get; private set; }

            public ProgressMeter(ProgressMeter parent, int lowerRange, int upperRange)
            {
                if ((Parent = parent) != null)
                {
                    Parent.OpenChild = this;
                    // A negative StepPercent marks the parent's step size as stale, so its next
                    // moveTo recomputes the step from its current position.
                    Parent.StepPercent = -1.0;
                }
                LowerRange = lowerRange;
                UpperRange = upperRange;
                CurrentPosition = LowerRange;
                LowerPercent = (Parent == null) ? 0.0 : Parent.CurrentPercent;
                // With cScale at 1.0 a child covers from the parent's current percent up to the
                // parent's upper percent, for example 40 to 100.
                UpperPercent = (Parent == null) ? cMaxPercent : (Parent.UpperPercent - LowerPercent) * cScale + LowerPercent;
                CurrentPercent = LowerPercent;
                // Equal lower and upper ranges make this a division by zero, which gives infinity
                // or NaN rather than throwing.
                StepPercent = (UpperPercent - LowerPercent) / (UpperRange - LowerRange);
            }

            public double moveTo(int position)
            {
                if (StepPercent < 0.0)
                {
                    // After a reset the remaining percent is spread over the remaining positions:
                    // 40% left over 8 positions gives 5% each, and a position at or past
                    // UpperRange gives 0.
                    StepPercent = (position < UpperRange) ? (UpperPercent - CurrentPercent) / (UpperRange - position) : 0.0;
                    CurrentPosition = position;
                }
                CurrentPercent += StepPercent * (position - CurrentPosition);
                CurrentPosition = position;
                if (Parent != null)
                {
                    // Only the parent's percent is updated, so its position and step size are left
                    // unchanged.
                    Parent.CurrentPercent = CurrentPercent; // Do not call moveTo(), because updateRange() might be calling
                }
                return CurrentPercent;                 // and moveTo() will directly update the Parent's CurrentPosition
            }

            public double updateRange(int lowerRange, int upperRange, int position)
            {
                StepPercent = -1.0;
                LowerRange = lowerRange;
                UpperRange = upperRange;
                CurrentPosition = position;
                return moveTo(position);
            }

            public double close()
            {
                // A meter that has moved through no more than 10% of its span keeps its current
                // percent; otherwise it jumps to UpperRange.
                return ((CurrentPercent - LowerPercent) / (UpperPercent - LowerPercent) <= cCloseThreshold) ?
                    CurrentPercent : moveTo(UpperRange);
            }
        } // ProgressMeter
    } // ProgressHandler
} // ATFRevitRCEHost
