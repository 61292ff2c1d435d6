// STAND-IN: this program stands in for the Vault adapter and the card terminal behind it, which are
// another program and a device. It speaks the adapter's side of the protocol that VaultAdapterProxy
// implements and answers each request from a stand-in terminal (Terminal.cs).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using GardaZo.POD;
using GardaZo.POD.Encoders;
using Ixdara.Vault.Common;
using Ixdara.Vault.Common.Internal;

namespace Zalledex.Vault.Adapter
{
    /// <summary>
    /// The adapter's channels to the POS: the session channel for requests and the print channel for receipts.
    /// </summary>
    public class Program
    {
        private AdapterArguments arguments_;
        private Terminal terminal_;

        public Program(AdapterArguments arguments)
        {
            arguments_ = arguments;
            terminal_ = new Terminal(Print);
        }

        /// <summary>
        /// Runs until the POS sends the shutdown command or drops the session channel.
        /// </summary>
        public static void Main(string[] args)
        {
            AdapterArguments arguments = AdapterArguments.FromCommandLine(args);
            if (arguments == null)
            {
                Console.Error.WriteLine("usage: Zalledex.Vault.Adapter posID laneID sessionPort printPort merchantIndex posControlledPrinting [version]");
                return;
            }
            new Program(arguments).Run();
        }

        /// <summary>
        /// Reports a good start on the session channel, then answers each request on it.
        /// </summary>
        public void Run()
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", arguments_.SessionPort))
                {
                    NetworkStream stream = client.GetStream();
                    stream.WriteByte((byte)AdapterInitResult.OK);

                    ByteArray header;
                    while ((header = ReadExactly(stream, 4)) != null)
                    {
                        int length = (int)IntegerEncoder.Decode(header, 4, NumberEncoding.MSB);
                        if (length == 0)
                        {
                            break;    // the shutdown command
                        }
                        ByteArray body = ReadExactly(stream, length);
                        if (body == null)
                        {
                            break;
                        }

                        FieldCollection response = terminal_.Process(new FieldCollection(new MemoryStream(body.Bytes)));

                        MemoryStream buffer = new MemoryStream();
                        response.Write(buffer);
                        stream.Write(IntegerEncoder.Encode(buffer.Length, 4, NumberEncoding.MSB).Bytes, 0, 4);
                        stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
                    }
                }
            }
            catch (IOException)
            {
                // the POS dropped the session channel
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine("Vault adapter stand-in: session channel failed - {0}", ex.Message);
            }
        }

        /// <summary>
        /// Sends a receipt on the print channel, when the POS has one.
        /// </summary>
        /// <returns>True if the POS printed it.</returns>
        private bool Print(string receipt, PrintType printType, TransactionResult result, string pan)
        {
            if (arguments_.PrintPort == 0)
            {
                return false;
            }

            using (TcpClient client = new TcpClient("127.0.0.1", arguments_.PrintPort))
            {
                NetworkStream stream = client.GetStream();
                ByteArray message = new ByteArray(new byte[] { (byte)printType, (byte)result });
                message.Append(Encoding.UTF8.GetBytes(pan.Substring(0, 6).PadRight(6)));
                message.Append(Encoding.UTF8.GetBytes(receipt));
                stream.Write(message.Bytes, 0, message.Count);
                client.Client.Shutdown(SocketShutdown.Send);

                ByteArray answer = ReadExactly(stream, 1);
                return answer != null && answer[0] == byte.MaxValue;
            }
        }

        /// <summary>
        /// Reads count bytes, or returns null at the end of the stream.
        /// </summary>
        private static ByteArray ReadExactly(Stream stream, int count)
        {
            ByteArray bytes = new ByteArray(count);
            int read = 0;
            while (read < count)
            {
                int thisRead = stream.Read(bytes.Bytes, read, count - read);
                if (thisRead == 0)
                {
                    return null;
                }
                read += thisRead;
            }
            return bytes;
        }
    }
}
