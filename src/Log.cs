/*
 * Buffers log messages from any thread and writes them on the UI thread. Each append queues its
 * text and schedules ProcessMessageQueue. That method drains the queue into the Visual Studio
 * output pane when the settings ask for it, and otherwise into an in-memory text whose changes
 * raise LogTextChanged. The pane is created lazily by InitializeOutputLog. While Visual Studio is
 * not loaded, queued messages wait for a later drain.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// Manages a buffered logging interface that writes messages to both a VS output window and the internal log text.
    /// </summary>
    internal sealed class Log
    {
        private readonly IBuildTool m_tool;
        /// <summary>
        /// Filled from any thread and emptied only on the UI thread.
        /// </summary>
        private readonly ConcurrentQueue<string> m_messages = new ConcurrentQueue<string>();
        private readonly StringBuilder m_logText = new StringBuilder();
        private IVsOutputWindowPane m_outputLog;

        public event EventHandler LogTextChanged;

        public Log(IBuildTool tool)
        {
            m_tool = tool;
        }

        private bool InitializeOutputLog()
        {
            if (m_outputLog != null)
            {
                return true;
            }

            if (!m_tool.Settings.UseVisualStudioOutputLog)
            {
                return true;
            }

            // Returning false makes callers skip their work, which leaves queued messages in
            // place.
            if (!m_tool.Package.IsVisualStudioLoaded) return false;

            m_outputLog = m_tool.Package.GetOutputPane(GuidList.guidOutputPane, "Garvotia AutoBuild");
            m_outputLog.SetName("GarvotiaAutoBuild");
            return true;
        }

        /// <summary>
        /// Attempts to set the Status Message in VS to the new status message.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        [StringFormatMethod("format")]
        public bool ShowStatusMessage(string format, params object[] args)
        {
            try
            {
                var status = m_tool.GetVsService<SVsStatusbar, IVsStatusbar>();
                status.IsFrozen(out int frozen);
                // A frozen status bar is left untouched and the call returns false. Any exception,
                // such as one from a bad format string, also gives false.
                if (frozen == 1) return false;
                status.SetText(string.Format(format, args));
                return true;
            }
            catch
            {
                return false;
            }
        }

        [StringFormatMethod("format")]
        public void AppendLine(string format, params object[] args)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(format, args);
            sb.AppendLine();
            // The formatted text goes to the plain Append(string) overload, so braces inside it
            // are not read as format items a second time.
            Append(sb.ToString());
        }

        [StringFormatMethod("format")]
        public void Append(string format, params object[] args)
        {
            DoAppend(String.Format(format, args));
        }

        public void Append(string message)
        {
            DoAppend(message);
        }

        public void Clear()
        {
            DoClear();
        }

        private void DoClear()
        {
            // Off the UI thread, the call reposts itself at background priority and returns at
            // once.
            if (!ThreadHelper.CheckAccess())
            {
                ThreadHelper.Generic.BeginInvoke(DispatcherPriority.Background, DoClear);
                return;
            }

            if (!InitializeOutputLog()) return;

            // Clear any queued messages.
            while (!m_messages.IsEmpty)
                m_messages.TryDequeue(out _);

            // Only the active target is cleared: the pane when it is in use, otherwise the
            // in-memory text, which also raises LogTextChanged.
            if (m_outputLog != null && m_tool.Settings.UseVisualStudioOutputLog)
            {
                m_outputLog.Clear();
            }
            else
            {
                m_logText.Clear();
                OnLogTextChanged();
            }
        }

        public string LogText => m_logText.ToString();

        private void DoAppend(string message)
        {
            // We always want to enqueue the message, since it may not actually happen right away
            m_messages.Enqueue(message);

            // Schedule the write on the UI thread
            ThreadHelper.Generic.BeginInvoke(ProcessMessageQueue);
        }

        private void ProcessMessageQueue()
        {
            // If the pane cannot be made yet, messages stay queued until a later append schedules
            // another drain.
            if (!InitializeOutputLog()) return;

            bool somethingWasDone = false;
            while (!m_messages.IsEmpty)
            {
                // Pull the next message out of the queue
                if (!m_messages.TryDequeue(out string message)) continue;

                if (string.IsNullOrEmpty(message)) continue;

                if (m_outputLog != null && m_tool.Settings.UseVisualStudioOutputLog)
                {
                    m_outputLog.OutputString(message);
                }
                else
                {
                    m_logText.Append(message);
                    somethingWasDone = true;
                }
            }

            // The event fires once per drain, and only when the in-memory text grew; it never
            // fires for writes to the pane, and empty or null messages are skipped.
            if (somethingWasDone)
            {
                OnLogTextChanged();
            }
        }

        private void OnLogTextChanged()
        {
            LogTextChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
