/*
 * Checks a transactional store that keeps one serialisable root object, here a counter, under a
 * name in a per-test temp folder. Save and Load each open a fresh store and transaction, so values
 * are read back as they would be after a restart. Tests cover commit, dispose without commit, the
 * one-transaction-at-a-time rule, and recovery after a commit is broken at one of three points by
 * armed exception simulators.
 */
using System;
using System.IO;
using GardaZo.POD.Testing;
using Ixdara.Common;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    public class PersistentStoreTests : IDisposable
    {
        /// <summary>
        /// Serializable so that an instance can be stored as the root object.
        /// </summary>
        [Serializable]
        public class Counter
        {
            public int Value;
        }

        private readonly string directory_ = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));

        public PersistentStoreTests()
        {
            Directory.CreateDirectory(directory_);
        }

        public void Dispose()
        {
            Directory.Delete(directory_, true);
        }

        private void Save(int value)
        {
            // Store and transaction are both disposed at the end, so the next open starts from
            // what was committed.
            using (PersistentStore<Counter> store = new PersistentStore<Counter>("counter", directory_))
            using (IPersistentStoreTransaction<Counter> transaction = store.CreateTransaction())
            {
                transaction.Root = new Counter { Value = value };
                transaction.Commit();
            }
        }

        private int Load()
        {
            using (PersistentStore<Counter> store = new PersistentStore<Counter>("counter", directory_))
            using (IPersistentStoreTransaction<Counter> transaction = store.CreateTransaction(true))
            {
                return transaction.Root.Value;
            }
        }

        [Fact]
        public void ACommittedTransactionSurvivesReopening()
        {
            // IsPresent is false in the empty folder and true after the first commit.
            Assert.False(PersistentStore<Counter>.IsPresent("counter", directory_));

            Save(5);

            Assert.True(PersistentStore<Counter>.IsPresent("counter", directory_));
            Assert.Equal(5, Load());
        }

        [Fact]
        public void AnUncommittedTransactionChangesNothing()
        {
            Save(5);
            using (PersistentStore<Counter> store = new PersistentStore<Counter>("counter", directory_))
            {
                // The root is changed and the transaction disposed without Commit, so the change
                // is discarded and a later read on the same store still sees 5.
                using (IPersistentStoreTransaction<Counter> transaction = store.CreateTransaction())
                {
                    transaction.Root.Value = 6;
                }
                using (IPersistentStoreTransaction<Counter> transaction = store.CreateTransaction(true))
                {
                    Assert.Equal(5, transaction.Root.Value);
                }
            }
        }

        [Fact]
        public void OnlyOneReadWriteTransactionRunsAtATime()
        {
            using (PersistentStore<Counter> store = new PersistentStore<Counter>("counter", directory_))
            using (store.CreateTransaction())
            {
                // While a read-write transaction is open, a new transaction of either kind throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => store.CreateTransaction(true));
                Assert.Throws<InvalidOperationException>(() => store.CreateTransaction());
            }
            using (PersistentStore<Counter> store = new PersistentStore<Counter>("counter", directory_))
            using (IPersistentStoreTransaction<Counter> transaction = store.CreateTransaction())
            {
                transaction.Commit();
                // A second Commit on the same transaction also throws.
                Assert.Throws<InvalidOperationException>(() => transaction.Commit());
            }
        }

        [Theory]
        [InlineData(1, 5)]
        [InlineData(2, 5)]
        [InlineData(3, 6)]
        public void AnInterruptedSaveIsRecoveredOnReopening(int savePoint, int recovered)
        {
            // Each save point picks a simulator that, when armed, makes Commit throw
            // UnauthorizedAccessException at that stage.
            ExceptionSimulator simulator = savePoint == 1 ? Ixdara.Common.Testing.Exceptions.PersistentStoreSavePoint1
                : savePoint == 2 ? Ixdara.Common.Testing.Exceptions.PersistentStoreSavePoint2 : Ixdara.Common.Testing.Exceptions.PersistentStoreSavePoint3;
            Save(5);
            using (PersistentStore<Counter> store = new PersistentStore<Counter>("counter", directory_))
            {
                simulator.Armed = true;
                try
                {
                    using (IPersistentStoreTransaction<Counter> transaction = store.CreateTransaction())
                    {
                        transaction.Root = new Counter { Value = 6 };
                        Assert.Throws<UnauthorizedAccessException>(() => transaction.Commit());
                    }
                }
                finally
                {
                    // Disarming in finally keeps the simulator from breaking later commits.
                    simulator.Armed = false;
                }
                using (IPersistentStoreTransaction<Counter> transaction = store.CreateTransaction(true))
                {
                    // Per the inline data, breaks at points 1 and 2 leave 5 and a break at point 3
                    // leaves 6; the same value must be seen in the open store and again after
                    // reopening.
                    Assert.Equal(recovered, transaction.Root.Value);
                }
            }

            Assert.Equal(recovered, Load());
        }
    }
}
