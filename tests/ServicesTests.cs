/*
 * Unit checks of small helpers: card restriction prefix matching, the round trip of adapter
 * arguments through a command line, and validation and normalisation of POS and lane IDs.
 */
using System;
using Ixdara.Vault.Common;
using Ixdara.Vault.Common.Internal;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void CardRestrictionsTakeOneToSixDigitsAndMatchByPrefix()
        {
            // A restriction holds a one-to-six-digit prefix and a PAN matches when it starts with
            // that prefix, so the shorter "4564" cannot match. Surrounding spaces are trimmed,
            // while seven digits or a blank prefix throw ArgumentException.
            CardRestriction restriction = new CardRestriction("456445", PermittedTransactionType.OnlineOnly);

            Assert.True(restriction.Matches("4564456445644564"));
            Assert.False(restriction.Matches("4564"));
            Assert.False(restriction.Matches("5564456445644564"));
            Assert.True(new CardRestriction("4", PermittedTransactionType.Any).Matches("4111"));
            Assert.True(new CardRestriction(" 4564 ", PermittedTransactionType.Any).Matches("4564456445644564"));
            Assert.Throws<ArgumentException>(() => new CardRestriction("4564456", PermittedTransactionType.Any));
            Assert.Throws<ArgumentException>(() => new CardRestriction(" ", PermittedTransactionType.Any));
        }

        [Fact]
        public void AdapterArgumentsGoToTheCommandLineAndBack()
        {
            // The full constructor gives version 2, whose session identifier joins lane and POS as
            // "LANE1:POS1". The six-string list with POS "default" and zero ports reads as version
            // 1, with the lane alone as its identifier.
            AdapterArguments arguments = new AdapterArguments("POS1", "LANE1", 4000, 4001, 2, true);

            AdapterArguments back = AdapterArguments.FromCommandLine(arguments.ToCommandLine);
            AdapterArguments version1 = AdapterArguments.FromCommandLine(new[] { "default", "LANE1", "4000", "0", "0", "False" });

            Assert.Equal(arguments.ToString(), back.ToString());
            Assert.Equal(AdapterArguments.LibraryInterfaceVersion2, back.LibraryInterfaceVersion);
            Assert.Equal("LANE1:POS1", back.SessionIdentifier);
            Assert.Equal(AdapterArguments.LibraryInterfaceVersion1, version1.LibraryInterfaceVersion);
            Assert.Equal("LANE1", version1.SessionIdentifier);
            Assert.False(version1.POSControlledPrinting);
            // Too few arguments give null rather than an exception.
            Assert.Null(AdapterArguments.FromCommandLine(new[] { "POS1", "LANE1" }));
        }

        [Fact]
        public void IDsAreValidatedAndNormalised()
        {
            // Spaces are removed before the length check, so " P O S 1 2 3 4 5 " counts as eight
            // characters and passes, while nine fail; lane IDs are accepted up to 40 characters.
            Assert.True(ValidationServices.IsPOSIDValid(" P O S 1 2 3 4 5 "));
            Assert.False(ValidationServices.IsPOSIDValid("POS123456"));
            Assert.True(ValidationServices.IsLaneIDValid(new string('L', 40)));
            Assert.False(ValidationServices.IsLaneIDValid(new string('L', 41)));
            Assert.Equal("POS12345", ValidationServices.NormalisePOSID(" P O S 1 2 3 4 5 "));
            // A null or whitespace POS ID becomes "default", and a null lane ID becomes the
            // machine name.
            Assert.Equal("default", ValidationServices.NormalisePOSID(null));
            Assert.Equal("default", ValidationServices.NormalisePOSID(" \t"));
            Assert.Equal(Environment.MachineName, ValidationServices.NormaliseLaneID(null));
            Assert.Equal("LANE1", ValidationServices.NormaliseLaneID(" LANE 1 "));
        }
    }
}
