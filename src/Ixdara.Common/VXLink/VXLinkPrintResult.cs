using Ixdara.Common.IFSF;

namespace Ixdara.Common.VXLink
{
    /// <summary>
    /// The possible results of a printing function
    /// </summary>
    public enum VXLinkPrintResult
    {
        /// <summary>
        /// OK is first, so it is the default value of an unassigned VXLinkPrintResult.
        /// </summary>
        OK,
        PrinterError,
        NotReady,
    }
}
