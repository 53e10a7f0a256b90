/*
 * Hidden window that starts the web host passed in when it loads. Given a process id, it closes
 * itself once that process has exited. Loading blocks until the host has started and then prints
 * "READY." to the console. The form owns the timer and the watched process and releases them in
 * Dispose.
 */
using ATFRevitGrpcInterface;
using Microsoft.AspNetCore.Builder;
using System.ComponentModel;
using System.Diagnostics;
using System.Timers;
using Console = System.Console;

namespace ATFRevitRCEHost
{
    internal sealed class Form1 : Form
    {
        private readonly WebApplication m_host;
        private readonly Process? m_ExternalProcess;

        private System.Timers.Timer? m_Timer;

        private IContainer? components;

        internal Form1(WebApplication host, int pid)
        {
            InitializeComponent();

            m_host = host;
            // A pid of 0 means there is no process to watch. If FindProcess returns null, the form
            // stays open with no timer.
            if (pid != 0)
            {
                m_ExternalProcess = Utilities.FindProcess(pid);
                if (m_ExternalProcess != null)
                    SetupTimer();
            }
        }

        private void SetupTimer()
        {
            m_Timer = new System.Timers.Timer(1000.0);
            // Raises Elapsed on the form's thread, which Close needs.
            m_Timer.SynchronizingObject = this;
            m_Timer.Elapsed += (_, __) =>
            {
                // https://learn.microsoft.com/en-us/dotnet/api/system.diagnostics.process.hasexited
                // This method determines the exited state by using the process handle, which is opened with the SYNCHRONIZE access right.
                // This method instructs the .NET Framework's lower-level code to automatically update an inner hasExited flag when it detects that the associated process has terminated.
                if (m_ExternalProcess == null || m_ExternalProcess.HasExited)
                {
                    // Stops the timer before Close so no further tick runs against a closing form.
                    m_Timer.AutoReset = false;
                    m_Timer.Enabled = false;
                    Close();
                }
            };
            m_Timer.AutoReset = true;
            m_Timer.Enabled = true;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Blocks the form's thread until the server has started, so "READY." is printed only
            // after the pipe can take calls.
            StartHost().Wait();
            Console.WriteLine("READY.");
            Console.WriteLine();
        }

        private async Task StartHost()
        {
            // Goes on off the form's thread, which Form1_Load blocks while it waits.
            await m_host.StartAsync().ConfigureAwait(false);
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            // The form is never meant to be seen, so it is hidden as soon as it is first shown.
            Visible = false;
            ShowInTaskbar = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
            {
                m_Timer?.Dispose();
                m_ExternalProcess?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(214, 33);
            Name = "Form1";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "Form1";
            Load += Form1_Load;
            Shown += Form1_Shown;
            ResumeLayout(false);
        }
    }
}
