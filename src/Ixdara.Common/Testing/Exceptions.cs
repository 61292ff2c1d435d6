using System;

namespace Ixdara.Common.Testing
{
    /// <summary>
    /// provides access to ExceptionSimulator objects for testing 
    /// purposes.
    /// </summary>
    public sealed class Exceptions
    {
        /// <summary>
        /// The private constructor means the class is used only through its static simulators. The
        /// fields are public, static and not readonly, so tests can replace them. Each simulator
        /// holds its own UnauthorizedAccessException instance, created once when the class is first
        /// used, so one checkpoint can be armed without affecting the other two.
        /// </summary>
        private Exceptions() { }
        /// <summary>
        /// exception simulator for Store.Save() when writing to checkpoint 1
        /// </summary>
        /// <remarks>
        /// This exception simulator allows unit and qualification testing 
        /// to inject a UnauthorizedAccessException into the save phase 
        /// of Store.Save() for either the master or the slave (depending 
        /// on the object on which Save() is called).  The injected exception 
        /// is checked for in the Store.Save() code, where FileStore.Write() 
        /// is performed.
        /// </remarks>
        public static GardaZo.POD.Testing.ExceptionSimulator PersistentStoreSavePoint1 = new GardaZo.POD.Testing.ExceptionSimulator(new System.UnauthorizedAccessException());

        /// <summary>
        /// exception simulator for Store.Save() when writing to checkpoint 2
        /// </summary>
        /// <remarks>
        /// See description for PersistentStoreSavePoint1.  This version of 
        /// the simulator is for the save checkpoint 2, where the value 
        /// of a given datum is updated (and then once committed the slave 
        /// will update to master).
        /// </remarks>
        public static GardaZo.POD.Testing.ExceptionSimulator PersistentStoreSavePoint2 = new GardaZo.POD.Testing.ExceptionSimulator(new System.UnauthorizedAccessException());

        /// <summary>
        /// exception simulator for Store.Save() when writing to checkpoint 3
        /// </summary>
        /// <remarks>
        /// See description for PersistentStoreSavePoint1.  This version of 
        /// the simulator is for the save checkpoint 3, where the master datum 
        /// is committed after writing to the slave.  This is the checkpoint 
        /// where the save could potentially become inconsistent (causing data loss).
        /// This makes this checkpoint the highest-risk situation to be handling.
        /// </remarks>
        public static GardaZo.POD.Testing.ExceptionSimulator PersistentStoreSavePoint3 = new GardaZo.POD.Testing.ExceptionSimulator(new System.UnauthorizedAccessException());
    }
}
