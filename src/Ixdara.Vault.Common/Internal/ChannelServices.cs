/*
 * Shared framing constants: a 65536-byte size limit and two four-byte ASCII headers, "VS01" for
 * session messages and "VP01" for print messages.
 */
using GardaZo.POD;

namespace Ixdara.Vault.Common.Internal
{
    public static class ChannelServices
    {
        public const int MaxMessageSize = 65536; // 64k

        public static readonly ByteArray SessionMessageHeader = new ByteArray(new byte[] {(byte)'V', (byte)'S', (byte)'0', (byte)'1'});

        public static readonly ByteArray PrintMessageHeader = new ByteArray(new byte[] { (byte)'V', (byte)'P', (byte)'0', (byte)'1' });
    }
}
