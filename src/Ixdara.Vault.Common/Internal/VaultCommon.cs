using System.Net.Sockets;
using Ixdara.Vault.Common.Internal;

namespace Ixdara.Vault.Common.Internal
{
    /// <summary>
    /// Comparing members numerically keeps them in version order only while new versions are added
    /// before Latest.
    /// </summary>
    public enum DataFileVersion
    {
        First,
        V295,
        Latest,
    }
    /// <summary>
    /// OK is zero, so a default AdapterInitResult reads as success.
    /// </summary>
    public enum AdapterInitResult
    {
        /// <summary>Start was successful</summary>
        OK,
        Restart,
        /// <summary>Config was cancelled by user</summary>
        ConfigCancelled,
        /// <summary>Config failed</summary>
        ConfigFailed,
        /// <summary>Issue with the data files</summary>
        CorruptDataFiles,
        /// <summary>Network was unavailable</summary>
        NetworkError,
    }
}
