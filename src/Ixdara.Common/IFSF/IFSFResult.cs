namespace Ixdara.Common.IFSF
{
    /// <summary>
    /// The result codes returned by IFSF
    /// </summary>
    public static class IFSFResult
    {
        /// <summary>
        /// Each value is spelled exactly as its member name. These are const, so a changed value
        /// reaches other assemblies only once they are recompiled.
        /// </summary>
        public const string Success = "Success";
        public const string PartialFailure = "PartialFailure";
        public const string Failure = "Failure";
        public const string DeviceUnavailable = "DeviceUnavailable";
        public const string Aborted = "Aborted";
        public const string TimedOut = "TimedOut";
        public const string FormatError = "FormatError";
        public const string ParsingError = "ParsingError";
        public const string ValidationError = "ValidationError";
        public const string MissingMandatoryData = "MissingMandatoryData";
        public const string Busy = "Busy";
        public const string LoggedOut = "LoggedOut";
    }

    /// <summary>
    /// Textual alignment types that are used in data messages for the Print Custom Receipt call
    /// </summary>
    public enum IFSFTextAlignment
    {
        /// <summary>
        /// Print the text aligned to the left
        /// </summary>
        Left,
        /// <summary>
        /// Print the text aligned to the right
        /// </summary>
        Right,
        /// <summary>
        /// Print the text centred
        /// </summary>
        Center,
        /// <summary>
        /// Print the text justified (ends evenly distributed)
        /// </summary>
        Justified,
    }
}
