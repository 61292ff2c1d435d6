using Ixdara.Vault.Common;

namespace Ixdara.Vault.Common.Internal
{
	/// <summary>
	/// Static services that can be used throughout the library.
	/// </summary>
	public class MiscServices
	{
		public static void EnableConsoleLogging(bool enabled)
		{
			ConsoleLoggingEnabled = enabled;
		}

		private static bool consoleLoggingEnabled_ = false;
		public static bool ConsoleLoggingEnabled
		{
			get { return consoleLoggingEnabled_; }
			private set { consoleLoggingEnabled_ = value; }
		}

        static MiscServices()
		{
			MiscServices.ConsoleLoggingEnabled = false;
		}
	}
}
