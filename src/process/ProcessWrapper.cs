/*
 * Wraps a System.Diagnostics.Process whose standard input, output and error are redirected,
 * forwarding each non-null output or error line to OnOutputLine or OnErrorLine and the exit event
 * to OnExit, which subclasses override along with Start and Stop. initProcess must run before
 * Start or SetArguments: the four-argument constructor calls it, while a subclass using the
 * parameterless constructor must call it itself. Write, WriteLine, SendControlC and Kill return
 * quietly when there is no process or it has exited, and Kill releases the process so later calls
 * to these do nothing.
 */
using talratec.rdaa.log;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace talratec.rdaa.process
{
    public abstract class ProcessWrapper : IProcess
    {
        /// <summary>
        /// A fresh MainLogger unless the constructor is given one; that one is set before
        /// initProcess, so the creation log line goes to it.
        /// </summary>
        protected readonly ILogger logger = new MainLogger();

        protected ProcessWrapper(string fileName, string commandLineArguments, string workingDirectory) : this(fileName, commandLineArguments, workingDirectory, new MainLogger())
        {
        }

        protected ProcessWrapper(string fileName, string commandLineArguments, string workingDirectory, ILogger logger)
        {
            this.logger = logger;
            initProcess(fileName, commandLineArguments, workingDirectory);
        }

        protected ProcessWrapper()
        {

        }

        private Process m_Process;

        protected void initProcess(string fileName, string commandLineArguments, string workingDirectory)
        {
            m_Process = new Process();
            logger.Log("PROCESS: /{0}/ is being created with command line arguments : /{1}/", fileName, commandLineArguments);

            m_Process.StartInfo = new ProcessStartInfo()
            {
                FileName = fileName,
                Arguments = commandLineArguments,
                WorkingDirectory = workingDirectory,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Without EnableRaisingEvents the Exited event, and so OnExit, would never fire.
            m_Process.EnableRaisingEvents = true;
            m_Process.OutputDataReceived += OnOutputDataReceived;
            m_Process.ErrorDataReceived += OnErrorDataReceived;
            m_Process.Exited += OnProcessExited;
        }

        /// <summary>
        /// Takes effect only for a Start that comes after it.
        /// </summary>
        protected void SetArguments(string arguments)
        {
            m_Process.StartInfo.Arguments = arguments;
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            OnExit();
        }

        private void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null line marks the end of the redirected stream, so it is not passed on.
            if (e.Data != null)
            {
                OnOutputLine(e.Data);
            }
        }

        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
               OnErrorLine(e.Data);
            }
        }

        public virtual void Start()
        {
            m_Process.Start();
            // AutoFlush sends each Write straight to the child instead of holding it in a buffer;
            // the two Begin calls start the asynchronous reads that raise the data events.
            m_Process.StandardInput.AutoFlush = true;
            m_Process.BeginErrorReadLine();
            m_Process.BeginOutputReadLine();
        }


        public void Write(string format, params object[] arguments)
        {
            if (m_Process == null || m_Process.HasExited) return;
            m_Process.StandardInput.Write(format, arguments);
        }

        public void WriteLine(string format, params object[] arguments)
        {
            if (m_Process == null || m_Process.HasExited) return;
            m_Process.StandardInput.WriteLine(format, arguments);
        }

        public void SendControlC()
        {
            if (m_Process == null || m_Process.HasExited) return;
            try
            {
                // Ctrl+C raises SIGINT (2) in a console child; a process that has just ended is
                // ignored.
                kill(m_Process.Id, 2);
            }
            catch (Exception)
            {
            }
        }

        public void Kill()
        {
            if (m_Process == null || m_Process.HasExited) return;
            m_Process.Kill();
            // The wait raises Exited, so OnExit still runs before the process is released.
            m_Process.WaitForExit(1000);
            m_Process.Dispose();
            m_Process = null;
        }

        /// <summary>
        /// Binds to kill in the C library; SendControlC ignores its return value.
        /// </summary>
        [DllImport("libc")]
        private static extern int kill(int pid, int sig);

        /// <summary>
        /// The base Stop, line hooks and exit hook do nothing; subclasses supply the behaviour.
        /// </summary>
        public virtual void Stop()
        {
        }
        protected virtual void OnOutputLine(string line)
        {
        }

        protected virtual void OnErrorLine(string line)
        {
        }
        protected virtual void OnExit()
        {
        }

    }
}
