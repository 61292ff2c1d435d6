using System;
using System.Globalization;
using Ixdara.Vault.Common;
using Ixdara.Vault.POSInterface;

namespace VaultPosExample
{
    /// <summary>
    /// Does what a POS does: opens a session for a POS and lane, runs a cash out for the amount
    /// on the command line and a refund, and prints the receipts the adapter sends.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            decimal amount = args.Length > 0 ? decimal.Parse(args[0], CultureInfo.InvariantCulture) : 20.00m;

            using (VaultSessionEx session = new VaultSessionEx())
            {
                if (!session.Open("POS1", "EXAMPLE-LANE", PrintReceipt))
                {
                    Console.WriteLine("Failed to open the session");
                    return 1;
                }

                CashOutTransaction cashOut = new CashOutTransaction("EX-" + DateTime.Now.Ticks, amount);
                session.ExecuteTransaction(cashOut);
                Report("Cash out", cashOut);

                RefundTransaction refund = new RefundTransaction("EX-" + DateTime.Now.Ticks, new SaleItem("WIDGET", "EA", 2m, amount / 2));
                session.ExecuteTransaction(refund);
                Report("Refund", refund);
            }
            return 0;
        }

        private static bool PrintReceipt(string printImage, PrintType printType, TransactionResult result, string cardPrefix)
        {
            Console.WriteLine("--- {0} ({1}, card {2}) ---", printType, result, cardPrefix);
            Console.WriteLine(printImage);
            return true;
        }

        private static void Report(string name, FinancialTransaction transaction)
        {
            Console.WriteLine("{0}: {1} - {2} - card {3}", name, transaction.Result, transaction.TxInfo.ResultText, transaction.CardInfo.PAN);
        }
    }
}
