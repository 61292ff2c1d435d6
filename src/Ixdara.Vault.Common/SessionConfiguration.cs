/*
 * Collects session settings as string key/value pairs under dotted names such as "Printer.Port",
 * filled by the Set methods, and saves or loads them as a session-config XML file with one item
 * element per key. Each Set call overwrites the keys it names, so the last call wins.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO.Ports;

using GardaZo.POD;
using GardaZo.POD.Logging;

namespace Ixdara.Vault.Common
{
	/// <summary>
	/// Supplies session configuration information.
	/// </summary>
	public class SessionConfiguration
	{
		public SessionConfiguration()
		{
			this.Items = new Dictionary<string,string>();
		}

		private Dictionary<string,string> items_;
		public Dictionary<string, string> Items
		{ 
			get { return items_; }
			private set { items_ = value; }
		}

		public void SetPINPadAddress(string pinpadAddress)
		{
			Items["PINPad.NetworkAddress"] = pinpadAddress;
		}

		public void SetWindowPOS(int x, int y)
		{
			Items["Window.Left"] = x.ToString();
			Items["Window.Top"] = y.ToString();
		}

		public void SetWindowSize(bool smallWindow)
		{
			Items["Window.SmallWindow"] = smallWindow.ToString();
		}

		public void SetAcknowledgements(bool acknowledgeSuccess, TimeSpan successTimeout, TimeSpan failureTimeout)
		{
			Items["Acknowledgement.AckSuccess"] = acknowledgeSuccess.ToString();
			// Timeouts are stored as whole milliseconds; the cast drops any fraction, so 1.5 ms is
			// stored as "1".
			Items["Acknowledgement.SuccessTimeout"] = ((int)successTimeout.TotalMilliseconds).ToString();
			Items["Acknowledgement.FailureTimeout"] = ((int)failureTimeout.TotalMilliseconds).ToString();
		}

		public void SetWindowsPrinter(string printerName, int topMargin, int leftMargin)
		{
			if (printerName == null)
			{
				// A null name is stored as an empty string.
				printerName = "";
			}

			Items["Printer.Type"] = "Windows";
			Items["Printer.PrinterName"] = printerName;
			Items["Printer.TopMargin"] = topMargin.ToString();
			Items["Printer.LeftMargin"] = leftMargin.ToString();
		}

		public void SetSerialPrinter(string portName, int baudRate, Parity parity, int dataBits,
			StopBits stopBits, bool hardwareHandshaking, VaultPrinterControlCodes controlCodes)
		{
			Items["Printer.Type"] = "Serial";
			Items["Printer.Port"] = portName;
			Items["Printer.Baud"] = baudRate.ToString();
			Items["Printer.Parity"] = parity.ToString();
			Items["Printer.DataBits"] = dataBits.ToString();
			Items["Printer.StopBits"] = stopBits.ToString();

			if (hardwareHandshaking)
			{
				// True maps to the RequestToSend handshake and false to None, both stored by their
				// enum names.
				Items["Printer.Handshaking"] = Handshake.RequestToSend.ToString();
			}
			else
			{
				Items["Printer.Handshaking"] = Handshake.None.ToString();
			}

			if (controlCodes == null)
			{
				// When no codes are supplied, the default command bytes and masks are written.
				controlCodes = new VaultPrinterControlCodes();
			}
			controlCodes.AddToConfig(Items);
		}

		internal void WriteToFile(string path)
		{
			using (XmlTextWriter tw = new XmlTextWriter(path, Encoding.UTF8))
			{
				tw.WriteStartDocument();
				
				tw.WriteStartElement("session-config");

				// Items are written in the dictionary's enumeration order; the XML writer escapes
				// keys and values as needed.
				foreach (string key in Items.Keys)
				{
					tw.WriteStartElement("item");
					tw.WriteAttributeString("id", key);
					tw.WriteString(Items[key]);
					tw.WriteEndElement();				
				}

				tw.WriteEndElement();
				tw.WriteEndDocument();
			}
		}

		private static ClassLogger log_ = new ClassLogger();

		internal static SessionConfiguration ReadFromFile(string path)
		{
			SessionConfiguration config = null;
			SessionConfiguration result = new SessionConfiguration();
			try
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, loading does not fetch external resources such as DTDs that
				// the file refers to.
				doc.XmlResolver = null;
				doc.Load(path);

				// A root element with any other name makes the method return null rather than an
				// empty configuration.
				if (doc.DocumentElement.Name == "session-config")
				{
					foreach (XmlNode node in doc.DocumentElement.ChildNodes)
					{
						if (node.Name == "item")
						{
							// A missing id attribute throws here, and a repeated id throws from
							// Dictionary.Add; both land in the catch block.
							string id = node.Attributes["id"].Value;
							string val = node.InnerText;
							result.Items.Add(id, val);
						}
					}

					config = result;
				}
			}
			catch (Exception x)
			{
				// The failure is logged with the path and then rethrown, so callers still see the
				// original exception.
				log_.LogError("Failed to read config file '{0}' - {1}", path, x);
				throw;	
			}

			return config;
		}
	}
}
