namespace Ixdara.Vault.POSInterface.Internal
{
    /// <summary>
    /// Chooses how the adapter runs: inside this process (the default) or as its own process.
    /// </summary>
    internal static class VaultAdapterServices
    {
        /// <summary>
        /// Process-wide. The choice applies to every container created afterwards, not to ones
        /// already running.
        /// </summary>
        private static bool useExternalAdapter_ = false;

        /// <summary>
        /// Runs the adapter inside this process, in its own AppDomain.
        /// </summary>
        public static void UseLocalAdapter()
        {
            useExternalAdapter_ = false;
        }

        /// <summary>
        /// Runs the adapter as its own process.
        /// </summary>
        public static void UseExternalAdapter()
        {
            useExternalAdapter_ = true;
        }

        /// <summary>
        /// Creates a container of the chosen kind.
        /// </summary>
        public static IVaultAdapterContainer CreateContainer()
        {
            // Read at each creation, so a change takes effect the next time a container is started
            // or restarted.
            if (useExternalAdapter_)
            {
                return new ExternalAdapterContainer();
            }
            else
            {
                return new LocalAdapterContainer();
            }
        }
    }
}
