using System.Text;
using GardaZo.POD;
using GardaZo.POD.Encoders;
using Ixdara.Common;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    public class EncodersTests
    {
        [Fact]
        public void Crc32OfCheckStringIsStandard()
        {
            Assert.Equal(0xCBF43926u, CRC32.Compute(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
