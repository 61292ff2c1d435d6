using System;
using Ixdara.Vault.POSInterface.Internal;

namespace Ixdara.Vault.POSInterface
{
    /// <summary>Event handler called after a transaction completes</summary>
	public delegate void VaultTxCompleteHandler(VaultSessionEx session, VaultTransaction transaction);
    /// <summary>Event handler called after a session is opened</summary>
	public delegate void VaultSessionOpenHandler(VaultSessionEx session);
}
namespace Ixdara.Vault.POSInterface.Internal
{
    /// <summary>Allows an adapter to be instantiated by a consuming process</summary>
    internal interface IVaultAdapterContainer : IDisposable
    {
        /// <summary>Start the adapter</summary>
        void Start(Ixdara.Vault.Common.Internal.AdapterArguments arguments, EventHandler onExitHandler);

        /// <summary>The ProcessID of the hosted process</summary>
        int ProcessID
        {
            // Only a getter is declared, so callers can read the process ID through this interface
            // but never set it.
            get;
        }

        /// <summary>Whether the adapter should automatically restart on failure</summary>
        bool IsRestartable
        {
            // Read-only here. Whether a restart is allowed is fixed by the implementing container,
            // not by callers.
            get;
        }
    }
    /// <summary>Reports the current state of the adapter</summary>
    public enum AdapterState
    {
        /// <summary>Adapter has not been started</summary>
        NotStarted,
        /// <summary>Adapter is in the process of starting</summary>
        Starting,
        /// <summary>Adapter did not respond within acceptable limits after starting</summary>
        StartTimedOut,
        /// <summary>Adapter is ready for use</summary>
        Operational,
        /// <summary>Adapter reported a start error (see AdapterInitResult)</summary>
        StartError,
    }
}
