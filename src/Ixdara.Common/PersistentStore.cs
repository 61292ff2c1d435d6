/*
 * Keeps one object of type T in a binary file and changes it through transactions, writing each
 * save to a temporary file before swapping it into place. The constructor first runs RecoverFiles
 * to settle any interrupted save, or to create a default T when no file exists, and then LoadRoot
 * to deserialize the primary file. CreateTransaction hands out the current root; committing a
 * read/write transaction serializes it back with SaveRoot, while ending one without commit reloads
 * the root from disk. TypeNameBinder resolves type names during deserialization, rewriting one
 * prefix and caching lookups. A single lock guards the transaction count and the root.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;

using GardaZo.POD.Logging;

using static Ixdara.Common.Testing.Exceptions;

namespace Ixdara.Common
{
    /// <summary>
    /// Resolves serialized type names against the assemblies loaded in the
    /// current application domain.
    /// </summary>
    internal sealed class TypeNameBinder : SerializationBinder
    {
        /// <summary>
        /// Snapshot of the assemblies loaded when the binder type is first used; assemblies loaded
        /// later are not searched.
        /// </summary>
        private static Assembly[] assemblies_;
        /// <summary>
        /// Shared by every binder instance, so a name resolved once is reused without scanning the
        /// assemblies again.
        /// </summary>
        private static ConcurrentDictionary<string, Type> types_;

        static TypeNameBinder()
        {
            types_ = new ConcurrentDictionary<string, Type>();
            assemblies_ = AppDomain.CurrentDomain.GetAssemblies();
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Names under the Zalledex. prefix resolve to the matching Ixdara. type, so files
            // holding such names still load.
            if (typeName.StartsWith("Zalledex."))
            {
                typeName = typeName.Replace("Zalledex.", "Ixdara.");
            }

            if (types_.ContainsKey(typeName))
            {
                return types_[typeName];
            }

            // The first assembly that defines the name wins; a name found nowhere returns null and
            // is not cached, so it is searched again next time.
            foreach (Assembly assembly in assemblies_)
            {
                Type type = assembly.GetType(typeName);
                if (type != null)
                {
                    types_[typeName] = type;
                    return types_[typeName];
                }
            }
            return null;
        }
    }

    public interface IPersistentStoreTransaction<T>:IDisposable
    {
        void Commit();
        T Root { get; set; }
    }

    /// <summary>
    /// Stores a root object on disk and updates it through transactions.
    /// </summary>
    public class PersistentStore<T> : GardaZo.POD.DisposableObject where T:new()
    {
        private static ClassLogger logger_ = new ClassLogger();

        /// <summary>
        /// RecoverFiles must run before LoadRoot so that a leftover temporary file is promoted or
        /// discarded before the primary file is opened.
        /// </summary>
        public PersistentStore(string name, string directory) {
            try {
                name_ = name;
                directory_ = directory;
                RecoverFiles();
                LoadRoot();
                logger_.LogDebug("PersistentStore '{0}' opened", name_);
            }
            catch {
                HandleConstructorException();
                throw;
            }
        }

        protected override void OnDispose()
        {
            lock (lockObject_)
            {
                if (transactionCount_ > 0)
                {
                    logger_.LogWarning("PersistentStore '{0}' closed with active transactions", name_);
                }
                else
                {
                    logger_.LogDebug("PersistentStore '{0}' closed", name_);
                }
            }
        }

        /// <summary>
        /// A store counts as present when either file exists, because RecoverFiles can promote a
        /// lone .tmp file to the primary file.
        /// </summary>
        public static bool IsPresent(string name, string directory)
        {
            string path = Path.Combine(directory, name + ".dat");

            if (!File.Exists(path))
            {
                path = Path.Combine(directory, name + ".tmp");
            }

            return File.Exists(path);
        }

        public IPersistentStoreTransaction<T> CreateTransaction()
        {
            return CreateTransaction(false);
        }

        /// <summary>
        /// The first transaction opened while none is active sets readOnlyMode_. Read-only
        /// transactions may then stack. A read-only request during a read/write transaction throws,
        /// and so does a read/write request while any transaction is open.
        /// </summary>
        public IPersistentStoreTransaction<T> CreateTransaction(bool readOnly)
        {
            ThrowOnDisposed();

            lock (lockObject_)
            {
                if (!readOnly && transactionCount_ == 0)
                {
                    readOnlyMode_ = false;
                }
                else if (readOnly && transactionCount_ == 0)
                {
                    readOnlyMode_ = true;
                }

                if (readOnly && !readOnlyMode_)
                {
                    throw new InvalidOperationException("read/write transaction is active");
                }

                if (!readOnly && transactionCount_ > 0)
                {
                    throw new InvalidOperationException("only one concurrent read/write transaction is permitted");
                }

                // Each increment is matched by one decrement in EndTransaction, reached from
                // Commit or from the transaction's Dispose.
                transactionCount_++;
                return new PersistentStoreTransaction(this, root_, readOnly);
            }
        }

        private void EndTransaction(PersistentStoreTransaction txn, bool keepChanges)
        {
            ThrowOnDisposed();

            lock (lockObject_)
            {
                // The count drops before saving, so a failed save still frees the transaction
                // slot.
                transactionCount_--;
                if (keepChanges)
                {
                    root_ = txn.Root;
                    try
                    {
                        SaveRoot();
                    }
                    catch
                    {
                        // After a failed save, RecoverFiles settles whatever files were left and
                        // LoadRoot reverts root_ to the disk copy before the exception propagates.
                        RecoverFiles();
                        LoadRoot();
                        throw;
                    }
                }
                else
                {
                    // Discarding reloads root_ from the primary file, replacing the in-memory root
                    // with the last saved state; read-only transactions end this way too.
                    LoadRoot();
                }
            }
        }

        private void LoadRoot()
        {
            BinaryFormatter serializer = new BinaryFormatter(null,
                new StreamingContext(StreamingContextStates.All));
            // Simple assembly style, together with the binder, lets a type resolve without an
            // exact match of the stored assembly version.
            serializer.AssemblyFormat = FormatterAssemblyStyle.Simple;
            serializer.Binder = new TypeNameBinder();

            using (Stream stream = new FileStream(PrimaryFile, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            {
                root_ = (T)serializer.Deserialize(stream);
                stream.Close();
            }
        }

        private void SaveRoot()
        {
            BinaryFormatter serializer = new BinaryFormatter(null,
                new StreamingContext(StreamingContextStates.All));
            serializer.AssemblyFormat = FormatterAssemblyStyle.Simple;
            serializer.Binder = new TypeNameBinder();

            // WriteThrough sends the writes to disk rather than only to the cache, so the
            // temporary file is complete before the primary file is removed.
            using (Stream stream = new FileStream(TemporaryFile, FileMode.Create,
                FileAccess.Write, FileShare.None, 8 * 1024, FileOptions.WriteThrough))
            {
                PersistentStoreSavePoint1.Simulate();
                serializer.Serialize(stream, root_);
                stream.Flush();
                stream.Close();
            }

            // If the process stops before the delete, both files exist and RecoverFiles drops the
            // temporary; after the delete but before the move, only the temporary exists and
            // RecoverFiles promotes it.
            PersistentStoreSavePoint2.Simulate();
            File.Delete(PrimaryFile);

            PersistentStoreSavePoint3.Simulate();
            File.Move(TemporaryFile, PrimaryFile);
        }

        private void RecoverFiles()
        {
            // Both files present means a save never reached its delete, so the primary is still
            // the last good copy. Only the temporary means the delete happened but the move did
            // not. Neither means a new store, which gets a default T saved at once.
            if (File.Exists(TemporaryFile))
            {
                if (File.Exists(PrimaryFile))
                {
                    File.Delete(TemporaryFile);
                    logger_.LogWarning("PersistentStore '{0}' has rolled back after write failure",
                        name_);
                }
                else
                {
                    File.Move(TemporaryFile, PrimaryFile);
                    logger_.LogWarning("PersistentStore '{0}' has recovered from incomplete write",
                        name_);
                }
            }
            else if (!File.Exists(PrimaryFile))
            {
                logger_.LogDebug("PersistentStore '{0}' created", name_);
                root_ = new T();
                SaveRoot();
            }
        }

        /// <summary>
        /// Per-transaction view of the root. Commit on a read-only transaction does nothing, so its
        /// Dispose still ends it; a committed read/write transaction skips EndTransaction in
        /// Dispose, so the count is lowered only once.
        /// </summary>
        private class PersistentStoreTransaction : GardaZo.POD.DisposableObject,
            IPersistentStoreTransaction<T>
        {
            private bool commit_ = false;
            private T root_;
            private bool readOnly_;
            private PersistentStore<T> store_;

            public PersistentStoreTransaction(PersistentStore<T> store, T root, bool readOnly)
            {
                store_ = store;
                root_ = root;
                readOnly_ = readOnly;
            }

            protected override void OnDispose()
            {
                if (!commit_)
                {
                    store_.EndTransaction(this, false);
                }
            }

            public void Commit()
            {
                ThrowOnDisposed();

                if (commit_)
                {
                    throw new InvalidOperationException("transaction is already committed");
                }
                if (!readOnly_)
                {
                    // commit_ is set before EndTransaction, so if the save throws, a later Dispose
                    // does not end the transaction a second time.
                    commit_ = true;
                    store_.EndTransaction(this, true);
                }
            }

            public T Root
            {
                get
                {
                    ThrowOnDisposed();
                    return root_;
                }
                set
                {
                    ThrowOnDisposed();
                    root_ = value;
                }
            }
        }

        /// <summary>
        /// The primary file is name.dat in the store directory; TemporaryFile uses name.tmp in the
        /// same directory, so File.Move stays within one directory.
        /// </summary>
        private string PrimaryFile
        {
            get { return Path.Combine(directory_, name_ + ".dat"); }
        }

        private string TemporaryFile
        {
            get { return Path.Combine(directory_, name_ + ".tmp"); }
        }

        /// <summary>
        /// Set by the first transaction opened while none were active; decides which further
        /// transactions are allowed.
        /// </summary>
        private bool readOnlyMode_;
        private T root_;
        private object lockObject_ = new object();
        private string name_;
        private string directory_;

        private int transactionCount_ = 0;
    }
}
