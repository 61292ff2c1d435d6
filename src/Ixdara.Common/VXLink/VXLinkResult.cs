using Ixdara.Common.IFSF;

namespace Ixdara.Common.VXLink
{
    /// <summary>
    /// The result values returned by the USC's Secure Transaction Processing service.
    /// </summary>
    /// <remarks>
    /// This enumeration is the same as IFSF_V4_TransactionResult, but provided for backward compatibility
    /// </remarks>
    public enum VXLinkResult
    {
        /// <summary>The transaction has been approved for the requested amount</summary>
        Approved,
        /// <summary>The transaction has been approved with a signature required</summary>
        ApprovedWithSig,
        /// <summary>The transaction has been cancelled</summary>
        TransactionCancelled,
        /// <summary>The transaction has been declined</summary>
        Declined,
        /// <summary>Not used</summary>
        SettledOK,
        /// <summary>Not used</summary>
        HostUnavailable,
        /// <summary>There is a fault (comms, server, etc) preventing the message from being processed</summary>
        SystemError,
        /// <summary>There is already a transaction in progress and a new one cannot be started</summary>
        TxInProgress,
        /// <summary>The terminal was busy and the message could not be processed</summary>
        Busy,
    }
}
