/*
 * Holds adapter settings: POS and lane identifiers, session and print ports, a merchant index, a
 * POS-controlled-printing flag and a library interface version. FromCommandLine and ToCommandLine
 * use the same positional array order, so one's output can be fed back to the other.
 * SessionIdentifier derives a key from the lane and POS identifiers.
 */
using System;

namespace Ixdara.Vault.Common.Internal
{
    public class AdapterArguments
    {
        /// <summary>
        /// This constructor sets the interface version to "v2".
        /// </summary>
        public AdapterArguments(string posIdentifier, string laneIdentifier, int sessionPort, int printPort, int merchantIndex, bool posControlledPrinting)
        {
            POSIdentifier = posIdentifier;
            LaneIdentifier = laneIdentifier;
            SessionPort = sessionPort;
            PrintPort = printPort;
            MerchantIndex = merchantIndex;
            POSControlledPrinting = posControlledPrinting;
            LibraryInterfaceVersion = LibraryInterfaceVersion2;
        }

        public AdapterArguments(string posIdentifier, string laneIdentifier, int sessionPort, int printPort, int merchantIndex, bool posControlledPrinting, string libraryInterfaceVersion)
        {
            POSIdentifier = posIdentifier;
            LaneIdentifier = laneIdentifier;
            SessionPort = sessionPort;
            PrintPort = printPort;
            MerchantIndex = merchantIndex;
            POSControlledPrinting = posControlledPrinting;
            LibraryInterfaceVersion = libraryInterfaceVersion;
        }

        public static AdapterArguments FromCommandLine(string[] args)
        {
            // Fewer than six arguments yields null rather than an exception, so callers must check
            // for it.
            if (args.Length < 6)
            {
                return null;
            }
            else if (args.Length == 6)
            {
                return new AdapterArguments(args[0], args[1], Int32.Parse(args[2]), Int32.Parse(args[3]), Int32.Parse(args[4]), Boolean.Parse(args[5]), LibraryInterfaceVersion1);
            }
            else
            {
                return new AdapterArguments(args[0], args[1], Int32.Parse(args[2]), Int32.Parse(args[3]), Int32.Parse(args[4]), Boolean.Parse(args[5]), args[6]);
            }
        }

        /// <summary>
        /// This always returns seven elements, so reading the array back through FromCommandLine
        /// takes the seven-argument branch and keeps the version. The flag is written as "True" or
        /// "False", which Boolean.Parse accepts.
        /// </summary>
        public string[] ToCommandLine
        {
            get
            {
                return new string[] { POSIdentifier, 
                    LaneIdentifier, 
                    SessionPort.ToString(), 
                    PrintPort.ToString(), 
                    MerchantIndex.ToString(), 
                    POSControlledPrinting.ToString(),
                    LibraryInterfaceVersion};
            }
        }

        public override string ToString()
        {
            // Unlike ToCommandLine, this is one space-separated string, which cannot be split back
            // reliably if an identifier contains a space.
            return String.Format("{0} {1} {2} {3} {4} {5} {6}", POSIdentifier,
                LaneIdentifier, SessionPort, PrintPort, MerchantIndex, POSControlledPrinting, LibraryInterfaceVersion);
        }

        public string POSIdentifier { get; private set; }
        public string LaneIdentifier { get; private set; }
        public int SessionPort { get; private set; }
        public int PrintPort { get; private set; }
        public int MerchantIndex { get; private set; }
        public bool POSControlledPrinting { get; private set; }

        public string SessionIdentifier
        {
            get 
            {
                // if we have multiple lane devices at a single address use
                // the POS identifier to distinguish between them
                if (POSIdentifier != DefaultPOSID)
                {
                    // For example, lane "L1" with POS "P2" gives "L1:P2". The comparison with
                    // "default" is case-sensitive, so "Default" still gets the suffix.
                    return String.Format("{0}:{1}", LaneIdentifier, POSIdentifier);
                }
                else
                {
                    // When the POS identifier is "default", the key is just the lane identifier.
                    return LaneIdentifier;
                }
            }
        }

        public const string DefaultPOSID = "default";
        public const string LibraryInterfaceVersion1 = "v1";
        public const string LibraryInterfaceVersion2 = "v2";
        public string LibraryInterfaceVersion { get; private set; }

        
    }
}
