namespace Ixdara.Vault.POSInterface.Internal
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Ixdara.Vault.Common.Internal;

    /// <summary>
    /// Runs the adapter as its own process.
    /// </summary>
    internal class ExternalAdapterContainer : IVaultAdapterContainer
    {
        /// <summary>
        /// Null until Start and after Dispose. ProcessID throws NullReferenceException at those
        /// times.
        /// </summary>
        private Process process_ = null;

        public void Start(AdapterArguments arguments, EventHandler onExitHandler)
        {
            string path = LaneServices.GetLatestAdapterPath(arguments.LaneIdentifier);

            process_ = new Process();
            process_.StartInfo.FileName = path;
            // Every argument is wrapped in double quotes and joined by spaces, e.g. [a, b c] gives
            // "a" "b c".
            process_.StartInfo.Arguments = "\"" + string.Join("\" \"", arguments.ToCommandLine) + "\"";
            // The adapter runs from its own folder, which is the Temp copy when a redirect
            // applies.
            process_.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
            process_.StartInfo.UseShellExecute = false;
            process_.EnableRaisingEvents = true;
            // not on the event's thread: the handler may dispose this container, which waits for the event
            process_.Exited += (sender, args) => ThreadPool.QueueUserWorkItem(state => onExitHandler(this, EventArgs.Empty));
            process_.Start();
        }

        public int ProcessID
        {
            get { return process_.Id; }
        }

        public bool IsRestartable
        {
            get { return true; }
        }

        /// <summary>
        /// Gives the adapter a few seconds to end, then kills it.
        /// </summary>
        public void Dispose()
        {
            if (process_ != null)
            {
                // Dispose sends no stop request itself. The adapter gets 5000 ms to exit on its
                // own before it is killed.
                if (!process_.WaitForExit(5000))
                {
                    process_.Kill();
                }
                process_.Dispose();
                process_ = null;
            }
        }
    }
}
