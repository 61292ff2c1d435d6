/*
 * Holds printer command byte sequences and status masks, starting from the defaults shown, and
 * copies them into a session configuration dictionary as Printer.* entries.
 */
using System.Collections.Generic;

namespace Ixdara.Vault.Common
{
    public class VaultPrinterControlCodes
    {
        public byte[] StatusEnquiryCommand = { 0x10, 0x04, 0x02 };
        public byte[] BeginPrintJobCommand = { 0x1B, 0x40 };
        public byte[] EndPrintJobCommand = { 0x1B, 0x64, 0x04, 0x1D, 0x56, 0x00 };
        public byte CoverOpenMask = 0x04;
        public byte PaperOutMask = 0x20;
        public byte ExpectedStatus = 0x12;

        public void AddToConfig(Dictionary<string, string> config)
        {
            // Command sequences are stored as hex text through ByteArray.ToString, while the
            // single-byte masks below use byte.ToString and so appear as decimal text.
            config["Printer.StatusEnquiryCommand"] = new GardaZo.POD.ByteArray(StatusEnquiryCommand).ToString();
            config["Printer.BeginPrintJobCommand"] = new GardaZo.POD.ByteArray(BeginPrintJobCommand).ToString();
            config["Printer.EndPrintJobCommand"] = new GardaZo.POD.ByteArray(EndPrintJobCommand).ToString();
            config["Printer.CoverOpenMask"] = CoverOpenMask.ToString();
            config["Printer.PaperOutMask"] = PaperOutMask.ToString();
            config["Printer.ExpectedStatus"] = ExpectedStatus.ToString();
        }
    }
}
