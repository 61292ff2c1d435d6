/*
 * Drives the session class as a POS would, end to end. Each test opens a session for one POS on a
 * fresh lane, which installs and starts the adapter, then runs transactions and checks results,
 * receipt fields and the lines passed to the print callback. Sessions are tracked so Dispose can
 * close them before deleting the lane root, and received lines are added under a lock in case the
 * callback runs on another thread. Parallel runs are disabled for the assembly because the lane
 * root, adapter mode and log streams are shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ixdara.Vault.Common;
using Ixdara.Vault.Common.Internal;
using Ixdara.Vault.POSInterface;
using Xunit;

// the tests share the lane root, the adapter mode and the log streams: one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdara.Vault.POSInterface.Tests
{
    /// <summary>
    /// VaultSessionEx as a POS calls it, against the stand-in adapter that the library installs and starts.
    /// </summary>
    public class SessionTests : IDisposable
    {
        private const string POS = "POS1";
        private readonly string lane_ = "TEST-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly List<string> receipts_ = new List<string>();
        /// <summary>
        /// Every session a test creates is kept here so Dispose closes it even when the test fails
        /// partway.
        /// </summary>
        private readonly List<VaultSessionEx> sessions_ = new List<VaultSessionEx>();

        /// <summary>
        /// Sessions are closed before the lane root is deleted, so the folder is removed only after
        /// they are done with it.
        /// </summary>
        public void Dispose()
        {
            foreach (VaultSessionEx session in sessions_)
            {
                session.Dispose();
            }
            if (Directory.Exists(LaneServices.GetLaneRoot(lane_)))
            {
                Directory.Delete(LaneServices.GetLaneRoot(lane_), true);
            }
        }

        /// <summary>
        /// Records print type, result, card prefix and image as one pipe-joined line, then returns
        /// true as a successful print.
        /// </summary>
        private bool Print(string printImage, PrintType printType, TransactionResult result, string cardPrefix)
        {
            lock (receipts_)
            {
                receipts_.Add(string.Format("{0}|{1}|{2}|{3}", printType, result, cardPrefix, printImage));
            }
            return true;
        }

        /// <summary>
        /// The session is listed before Open is called, so a failed open is still disposed; a false
        /// result fails the test at once.
        /// </summary>
        private VaultSessionEx Open(SessionConfiguration config = null)
        {
            VaultSessionEx session = new VaultSessionEx();
            sessions_.Add(session);
            Assert.True(session.Open(POS, lane_, Print, config));
            return session;
        }

        [Fact]
        public void OpenInstallsAndStartsTheAdapter()
        {
            VaultSessionEx session = Open();

            Assert.True(File.Exists(LaneServices.GetLatestAdapterPath(lane_)));
            // A second Open on an open session throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => session.Open(POS, lane_, Print));
            Assert.Equal(TransactionResult.Success, session.ExecuteTransaction(new CashOutTransaction("T1", 10m)));
        }

        [Fact]
        public void BeginOpenCallsItsHandler()
        {
            VaultSessionEx session = new VaultSessionEx();
            sessions_.Add(session);
            ManualResetEvent opened = new ManualResetEvent(false);

            // The handler only sets the event, and EndOpen then gives the open result; thirty
            // seconds allows for installing and starting the adapter.
            session.BeginOpen(POS, lane_, Print, null, s => opened.Set());

            Assert.True(opened.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.True(session.EndOpen());
        }

        [Fact]
        public void OpenNormalisesTheIDsAndWritesTheConfiguration()
        {
            SessionConfiguration config = new SessionConfiguration();
            config.SetPINPadAddress("127.0.0.1:4000");
            VaultSessionEx session = new VaultSessionEx();
            sessions_.Add(session);

            // The spaced POS ID is normalised to "POS1", so the configuration ends up under the
            // name used to read it back.
            Assert.True(session.Open(" P O S1 ", lane_, Print, config));

            Assert.Equal("127.0.0.1:4000", LaneServices.ReadDynamicConfiguration(lane_, POS).Items["PINPad.NetworkAddress"]);
        }

        [Fact]
        public void OpenRefusesAPOSIDOfNineCharacters()
        {
            // Nine characters exceed the eight allowed, and Open throws ArgumentException rather
            // than returning false.
            Assert.Throws<ArgumentException>(() => new VaultSessionEx().Open("POS123456", lane_, Print));
        }

        [Fact]
        public void CashOutIsApprovedUpToTheLimitAndDeclinedAbove()
        {
            VaultSessionEx session = Open();
            // 500 is approved and 500.01 declined, which puts the limit at exactly 500. The
            // approved result echoes the currency, has a six-character auth code and the expected
            // PAN, and its receipt shows the amount with two decimals.
            CashOutTransaction approved = new CashOutTransaction("C1", 500m);
            approved.TransactionCurrency = "AUD";
            CashOutTransaction declined = new CashOutTransaction("C2", 500.01m);

            Assert.Equal(TransactionResult.Success, session.ExecuteTransaction(approved));
            Assert.Equal(TransactionResult.Failure, session.ExecuteTransaction(declined));

            Assert.Equal("APPROVED", approved.TxInfo.ResultText);
            Assert.Equal("AUD", approved.TxInfo.TxCurrency);
            Assert.Equal(6, approved.TxInfo.AuthCode.Length);
            Assert.Equal("4564456445644564", approved.CardInfo.PAN);
            Assert.Contains("500.00", approved.TxInfo.ReceiptImage);
            Assert.Equal("DECLINED", declined.TxInfo.ResultText);
        }

        [Fact]
        public void RefundSendsItsSaleItems()
        {
            VaultSessionEx session = Open();
            // Three units totalling 30 print as "3 x 10.00 30.00", and adding a general goods item
            // of 5 brings the receipt amount to 35.00; a plain refund of 501 is declined.
            RefundTransaction approved = new RefundTransaction("R1", new SaleItem("WIDGET", "EA", 3m, 30m));
            approved.SaleItems.Add(SaleItem.GeneralGoodsAndServices(5m));
            RefundTransaction declined = new RefundTransaction("R2", 501m);

            Assert.Equal(TransactionResult.Success, session.ExecuteTransaction(approved));
            Assert.Equal(TransactionResult.Failure, session.ExecuteTransaction(declined));

            Assert.Contains("WIDGET 3 x 10.00 30.00", approved.TxInfo.ReceiptImage);
            Assert.Contains("AMOUNT XXX 35.00", approved.TxInfo.ReceiptImage);
        }

        [Fact]
        public void TheMatchingCardRestrictionIsApplied()
        {
            VaultSessionEx session = Open();
            CashOutTransaction transaction = new CashOutTransaction("CR1", 10m);
            // The card starts with 4564, so the "5" prefix does not match and the second
            // restriction, which permits nothing, is applied: the transaction fails and
            // CardRestrictionApplied is that same object.
            transaction.CardRestrictions.Add(new CardRestriction("5", PermittedTransactionType.Any));
            transaction.CardRestrictions.Add(new CardRestriction("4564", PermittedTransactionType.None));

            Assert.Equal(TransactionResult.Failure, session.ExecuteTransaction(transaction));
            Assert.Same(transaction.CardRestrictions[1], transaction.CardRestrictionApplied);
        }

        [Fact]
        public void TheReceiptsReachThePrintHandler()
        {
            VaultSessionEx session = Open();

            // One cash out gives exactly one customer receipt, whose prefix field holds the first
            // six digits of the PAN.
            session.ExecuteTransaction(new CashOutTransaction("P1", 20m));

            string receipt = Assert.Single(receipts_);
            Assert.StartsWith("CustomerReceipt|Success|456445|", receipt);
            Assert.Contains("TXID P1", receipt);
        }

        [Fact]
        public void MerchantTransactionsRun()
        {
            VaultSessionEx session = Open();
            session.ExecuteTransaction(new CashOutTransaction("M1", 20m));
            session.ExecuteTransaction(new RefundTransaction("M2", 5m));
            CardSwipeTransaction swipe = new CardSwipeTransaction();
            SettlementCutoverTransaction settlement = new SettlementCutoverTransaction();
            UploadOfflineTransaction upload = new UploadOfflineTransaction();

            // These merchant transactions take no amount: the swipe returns track 2 data, and the
            // settlement receipt counts the cash out and the refund run before it.
            Assert.Equal(TransactionResult.Success, session.ExecuteTransaction(swipe));
            Assert.Equal(TransactionResult.Success, session.ExecuteTransaction(settlement));
            Assert.Equal(TransactionResult.Success, session.ExecuteTransaction(upload));

            Assert.Equal(";4564456445644564=3012101?", swipe.Track2Data);
            Assert.Contains("CASH OUT    1        20.00", settlement.SettlementReceipt);
            Assert.Contains("REFUND      1         5.00", settlement.SettlementReceipt);
            Assert.NotNull(upload.Receipt);
        }

        [Fact]
        public void GenericTransactionsSendTheirOwnFields()
        {
            VaultSessionEx session = Open();
            // A generic transaction sends only the fields set on it; a known TxType is processed
            // like the typed class, an unknown one fails, and results come back in OutputFields.
            GenericVaultTransaction cashOut = new GenericVaultTransaction("G1");
            cashOut.InputFields.SetField(VaultField.TxType, "CashOutTransaction");
            cashOut.InputFields.SetField(VaultField.TxID, "G1");
            cashOut.InputFields.SetField(VaultField.CashAmount, 15m);
            GenericVaultTransaction unknown = new GenericVaultTransaction("G2");
            unknown.InputFields.SetField(VaultField.TxType, "NoSuchTransaction");

            Assert.Equal(TransactionResult.Success, session.ExecuteTransaction(cashOut));
            Assert.Equal(TransactionResult.Failure, session.ExecuteTransaction(unknown));

            Assert.Equal("APPROVED", cashOut.OutputFields.GetField<string>(VaultField.ResultText));
        }

        [Fact]
        public void CompleteTransactionGivesTheResultAgain()
        {
            VaultSessionEx session = Open();
            // A cash out of 600 is declined. CompleteTransaction with its ID gives that result
            // again without printing another receipt, and an ID never used gives InvalidTxID.
            session.ExecuteTransaction(new CashOutTransaction("D1", 600m));
            UnknownVaultTransaction finished = new UnknownVaultTransaction("D1");
            UnknownVaultTransaction unknown = new UnknownVaultTransaction("D2");

            Assert.Equal(TransactionResult.Failure, session.CompleteTransaction(finished));
            Assert.Equal(TransactionResult.InvalidTxID, session.CompleteTransaction(unknown));

            Assert.Equal("DECLINED", finished.TxInfo.ResultText);
            Assert.Single(receipts_);
        }

        [Fact]
        public void AdminMenuAndReprintRun()
        {
            VaultSessionEx session = Open();
            session.ExecuteTransaction(new CashOutTransaction("A1", 20m));

            // The reprint sends the last receipt again, so the two recorded lines are identical,
            // and the admin menu adds none.
            Assert.Equal(TransactionResult.Success, session.DisplayAdminMenu());
            Assert.Equal(TransactionResult.Success, session.ReprintReceipt());

            Assert.Equal(2, receipts_.Count);
            Assert.Equal(receipts_[0], receipts_[1]);
        }

        [Fact]
        public void ATransactionRunsAfterResetSession()
        {
            VaultSessionEx session = Open();

            session.ResetSession();

            Assert.Equal(TransactionResult.Success, session.ExecuteTransaction(new CashOutTransaction("X1", 20m)));
        }

        [Fact]
        public void ForceReconfigurationDeletesTheConfigurationFiles()
        {
            // Both the First and the Latest configuration files are written directly, and
            // ForceReconfiguration removes them without any session being open.
            LaneServices.CreateLaneDirectoryStructure(lane_);
            string first = Path.Combine(LaneServices.GetLaneConfigDirectory(lane_), LaneServices.GetLaneConfigName(POS, DataFileVersion.First) + ".dat");
            string latest = Path.Combine(LaneServices.GetLaneConfigDirectory(lane_), LaneServices.GetLaneConfigName(POS) + ".dat");
            File.WriteAllText(first, "config");
            File.WriteAllText(latest, "config");

            VaultSessionEx.ForceReconfiguration(POS, lane_);

            Assert.False(File.Exists(first));
            Assert.False(File.Exists(latest));
        }

        [Fact]
        public void CachedSessionsAreSharedUntilClosed()
        {
            // The cache returns the same session for the same POS and lane until it is disposed,
            // and a new one after that. Once CloseAllCachedSessions has run, the new session
            // refuses work with InvalidOperationException.
            VaultSessionEx session = VaultSessionEx.GetCachedSession(POS, lane_, Print, null);

            Assert.Same(session, VaultSessionEx.GetCachedSession(POS, lane_, Print, null));
            session.Dispose();
            VaultSessionEx reopened = VaultSessionEx.GetCachedSession(POS, lane_, Print, null);
            Assert.NotSame(session, reopened);
            VaultSessionEx.CloseAllCachedSessions();

            Assert.Throws<InvalidOperationException>(() => reopened.ExecuteTransaction(new CashOutTransaction("K1", 1m)));
        }

        [Fact]
        public void IsBusyWhileATransactionRuns()
        {
            VaultSessionEx session = Open();
            VaultTransaction completed = null;

            // IsBusy is true straight after BeginExecuteTransaction. EndExecuteTransaction returns
            // the result, after which IsBusy is false and the callback has received the
            // transaction.
            session.BeginExecuteTransaction(new CashOutTransaction("B1", 20m), (s, t) => completed = t);
            Assert.True(session.IsBusy);
            Assert.Equal(TransactionResult.Success, session.EndExecuteTransaction());

            Assert.False(session.IsBusy);
            Assert.Equal("B1", completed.TxID);
        }

        [Fact]
        public void TheExternalAdapterRunsAsItsOwnProcessUntilDisposed()
        {
            // The setting is static, so finally turns it off to keep later tests running the
            // adapter in-process.
            VaultSessionEx.SetExternalUserInterfaceExecution(true);
            try
            {
                VaultSessionEx session = Open();
                Assert.Equal(TransactionResult.Success, session.ExecuteTransaction(new CashOutTransaction("E1", 20m)));
                // Disposing the session is expected to make the separate adapter process exit
                // within ten seconds.
                Process adapter = FindAdapterProcess();

                session.Dispose();

                Assert.True(adapter.WaitForExit(10000));
            }
            finally
            {
                VaultSessionEx.SetExternalUserInterfaceExecution(false);
            }
        }

        /// <summary>
        /// Finds the adapter process of this test's lane by its command line.
        /// </summary>
        private Process FindAdapterProcess()
        {
            // Scans the Linux /proc tree: each numeric folder is a process ID and its cmdline file
            // holds that process's arguments, matched on the adapter executable name and this
            // lane's ID.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(dir), out pid))
                {
                    // A process can exit between the listing and the read, so the IOException is
                    // skipped and the scan goes on.
                    try
                    {
                        string commandLine = File.ReadAllText(Path.Combine(dir, "cmdline"));
                        if (commandLine.Contains("Zalledex.Vault.Adapter.exe") && commandLine.Contains(lane_))
                        {
                            return Process.GetProcessById(pid);
                        }
                    }
                    catch (IOException)
                    {
                        // the process ended
                    }
                }
            }
            // Without a match the adapter is not running for this lane, and the test fails here.
            throw new InvalidOperationException("no adapter process for " + lane_);
        }
    }
}
