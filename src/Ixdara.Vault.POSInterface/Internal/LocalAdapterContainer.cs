/*
 * Runs the adapter assembly in a new AppDomain based in the adapter's directory, on a background
 * thread. When the assembly returns or throws, the exit handler is queued to the thread pool.
 * Dispose waits up to five seconds for that thread, then unloads the domain. ProcessID is the
 * current process, because the adapter shares it.
 */
namespace Ixdara.Vault.POSInterface.Internal
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using GardaZo.POD.Logging;
    using Ixdara.Vault.Common.Internal;

    /// <summary>
    /// Runs the adapter inside this process, in its own AppDomain on its own thread.
    /// </summary>
    internal class LocalAdapterContainer : IVaultAdapterContainer
    {
        private AppDomain domain_ = null;
        private Thread thread_ = null;
        private ClassLogger logger_ = new ClassLogger();

        public void Start(AdapterArguments arguments, EventHandler onExitHandler)
        {
            string path = LaneServices.GetLatestAdapterPath(arguments.LaneIdentifier);
            string[] args = arguments.ToCommandLine;

            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = Path.GetDirectoryName(path);
            AppDomain domain = AppDomain.CreateDomain("VaultAdapter", null, setup);
            // The thread captures the local domain rather than domain_, so Dispose setting domain_
            // to null does not change what the thread runs.
            domain_ = domain;

            thread_ = new Thread(() =>
            {
                try
                {
                    // Blocks this thread until the adapter's entry point returns, passing args as
                    // its command line.
                    domain.ExecuteAssembly(path, args);
                }
                catch (Exception ex)
                {
                    logger_.LogWarning("Adapter ended with an exception - {0}", ex.Message);
                }
                // not on this thread: the handler may dispose this container, which waits for this thread
                ThreadPool.QueueUserWorkItem(state => onExitHandler(this, EventArgs.Empty));
            });
            thread_.Name = "VaultAdapter";
            // Background, so a running adapter does not keep the process alive on exit.
            thread_.IsBackground = true;
            thread_.Start();
        }

        public int ProcessID
        {
            get { return Process.GetCurrentProcess().Id; }
        }

        public bool IsRestartable
        {
            get { return true; }
        }

        /// <summary>
        /// Gives the adapter a few seconds to end, then unloads its AppDomain.
        /// </summary>
        public void Dispose()
        {
            if (thread_ != null)
            {
                thread_.Join(TimeSpan.FromSeconds(5));
            }
            if (domain_ != null)
            {
                try
                {
                    // If the unload fails, the failure is logged, and domain_ is still cleared so
                    // a later Dispose does not unload it again.
                    AppDomain.Unload(domain_);
                }
                catch (Exception ex)
                {
                    logger_.LogWarning("Failed to unload the adapter - {0}", ex.Message);
                }
                domain_ = null;
            }
        }
    }
}
