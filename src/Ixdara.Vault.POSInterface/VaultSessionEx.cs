/*
 * Runs a vault card adapter session for one POS and lane. Open and transaction work is queued on a
 * task pool, so callers can either block or use Begin/End pairs with completion callbacks. Only
 * one task can be outstanding: StartTask refuses a new task while the current one is unfinished,
 * and each End method waits on the current task and checks its type. Opening creates the adapter
 * proxy, and transactions send fields, wait for the reply and map it to a result. Sessions can be
 * cached per POS and lane, and a transaction after a scheduled 03:00 time recreates the adapter.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Resources;
using System.Reflection;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;
using GardaZo.POD;
using GardaZo.POD.Logging;
using GardaZo.POD.Utility;
using GardaZo.POD.Threading;
using Ixdara.Common;
using Ixdara.Vault.POSInterface.Internal;
using Ixdara.Vault.Common;
using Ixdara.Vault.Common.Internal;

namespace Ixdara.Vault.POSInterface
{
	#region VaultSessionEx

	public class VaultSessionEx : IDisposable
	{
		#region Private member variables, constructor and destructor

		/// <summary>
		/// Base for queued work: Execute runs OnExecute and counts any exception as failure.
		/// </summary>
		private abstract class Task
		{
			#region Private member variables

			private bool completed_ = false;
			private bool executedOK_;

			#endregion
			
			#region Base class methods

			protected Task()
			{}

			protected abstract bool OnExecute();

			protected abstract void FireCompleteEvent();
			
			#endregion

			#region Public methods - do not call externally!
				
			public void Execute()
			{ try
			  { executedOK_ = OnExecute(); }
				catch (Exception ex)
				{ logger_.LogDebug("Task execution failure - {0}", ex); executedOK_ = false; }
				// Completion is marked before the callback fires, so a handler that calls an End
				// method sees a finished task instead of waiting on itself forever.
				completed_ = true;
				FireCompleteEvent();
			}

			public bool ExecutedOK
			{ get { return executedOK_; } }
			
			/// <summary>
			/// Polls every 200 ms until the task completes or the timeout passes. TimeSpan.Zero
			/// gives an immediate check, and TimeSpan.MaxValue waits indefinitely because the
			/// elapsed time can never reach it.
			/// </summary>
			public bool WaitForCompletion(TimeSpan timeout)
			{ DateTime start = DateTime.UtcNow;
			  while(!completed_ && (DateTime.UtcNow - start) < timeout)
				{ Thread.Sleep(TimeSpan.FromMilliseconds(200)); }
				return completed_; }
			
			#endregion
		}

		private class InitialiseTask : Task
		{
			#region Private member variables

			private VaultSessionEx       session_;
			private VaultSessionOpenHandler handler_;

			#endregion

			#region Constructor
			
			public InitialiseTask(VaultSessionEx session, VaultSessionOpenHandler handler)
			{	session_ = session;
				handler_ = handler; }
	
			#endregion
		
			#region Overriden base class methods
				
			/// <summary>
			/// Replaces any existing proxy and starts the adapter. Failure only shows as an
			/// exception, which Execute turns into ExecutedOK being false.
			/// </summary>
			protected override bool OnExecute()
			{ if (session_.proxy_ != null) { session_.proxy_.Dispose(); }
			  session_.proxy_ = new VaultAdapterProxy(session_.posIdentifier_, session_.laneIdentifier_, session_.extendedPrintHandler_);
				session_.proxy_.StartAdapter();
				return true; }

			protected override void FireCompleteEvent()
			{ if (handler_ != null) { handler_(session_); } }
			
			#endregion
		}

		private class TransactionTask : Task
		{
			#region Private member variables

			private VaultSessionEx        session_;
			private VaultTransaction      transaction_;
			private VaultTxCompleteHandler handler_;
			/// <summary>
			/// True when a transaction is resent to complete it rather than submitted as new.
			/// </summary>
			private bool                  completeExisting_ = false;

			#endregion

			#region Constructor
			
			public TransactionTask(VaultSessionEx session, VaultTransaction transaction, bool completeExisting, VaultTxCompleteHandler handler)
			{	session_       = session;
				transaction_   = transaction;
				completeExisting_ = completeExisting;
				handler_       = handler; }
			
			#endregion
		
			#region Public properties
			
			public VaultTransaction Transaction
			{ get { return transaction_; } }

			#endregion
		
			#region Overriden base class methods
			
			/// <summary>
			/// Any recycle that is due runs first, so the request goes to the current proxy.
			/// </summary>
			protected override bool OnExecute()
			{ session_.RecycleSession();
				ProcessTransaction(completeExisting_);
      	// An in-doubt result is resent as a completion every 2.5 s until it resolves or
      	// ResetSession sets txInterrupted_.
      	if (session_.EnableAutoComplete) {
					while (transaction_.IsResultInDoubt && !session_.txInterrupted_)
					{ Thread.Sleep(TimeSpan.FromSeconds(2.5)); ProcessTransaction(true); }}
				return true; }

			private void ProcessTransaction(bool completeExisting)
			{ // Submit request to card system ...
			  FieldCollection inputFields;
			  // A completion restarts the transaction and sends its resend-response fields; a new
			  // request sends its normal input fields.
			  if (completeExisting)
			  { transaction_.Restart();
			    inputFields = transaction_.GetResendResponseFields(); }
			  else
			  { inputFields = transaction_.GetInputFields(); }

				// A failed send records Failure, and a null response records Unknown.
				if (session_.proxy_.SendRequest(inputFields))
				{ // Wait for response ...
				  FieldCollection outputFields = session_.proxy_.WaitForResponse(TimeSpan.MaxValue);
					if (outputFields != null)
					{ // We (may) have a result!
            // If the Result field is missing or Enum.Parse rejects its text, the result stays
            // Unknown.
            TransactionResult result = TransactionResult.Unknown;
            if (outputFields.HasField(VaultField.Result))
            { try { result = (TransactionResult)Enum.Parse(typeof(TransactionResult), outputFields.GetField<string>(VaultField.Result)); }
              catch {} }
					  transaction_.SetOutputFields(outputFields);

            // When completing, Busy and NoSession replies are recorded as Unknown, so a resend
            // answered Busy completes as Unknown. A new request keeps the parsed result.
            if (completeExisting)
            { switch (result)
              { case TransactionResult.Unknown:
                case TransactionResult.Busy  :
                case TransactionResult.NoSession: transaction_.CompleteTransaction(TransactionResult.Unknown); break;
                default                         : transaction_.CompleteTransaction(result); break; }}
            else
            { transaction_.CompleteTransaction(result); }}
          else
          { transaction_.CompleteTransaction(TransactionResult.Unknown);
          }}
        else
        { transaction_.CompleteTransaction(TransactionResult.Failure);
        }}

			protected override void FireCompleteEvent()
			{ if (handler_ != null) { handler_(session_, transaction_); } }
			
			#endregion
		}

		#endregion

		#region Static methods and variables

		/// <summary>
		/// Sessions opened by GetCachedSession, keyed by the normalised POS ID, a dot and the
		/// normalised lane ID. The dictionary itself is the lock.
		/// </summary>
		private static Dictionary<string, VaultSessionEx> cachedSessions_ = new Dictionary<string, VaultSessionEx>();

		private static ClassLogger logger_ = new ClassLogger();

		#endregion

		#region Private member variables

		private object       mutex_ = new object();
		/// <summary>
		/// The last task started. It stays here after it completes, so End methods can still read
		/// its result.
		/// </summary>
		private Task         currentTask_; 
		/// <summary>
		/// Non-null from Initialise until Dispose; Initialise uses it to refuse a second open.
		/// </summary>
		private TaskPool     taskpool_;
		private string       posIdentifier_;
		private string       laneIdentifier_;
		private PrintHandler printHandler_;
		private ExtendedPrintHandler extendedPrintHandler_;

		/// <summary>
		/// Non-null means the session is open. It is set by InitialiseTask or RecycleSession and
		/// cleared by Dispose.
		/// </summary>
		private VaultAdapterProxy proxy_;
		/// <summary>
		/// Set by ResetSession to end the auto-complete loop, and cleared when each transaction or
		/// completion begins.
		/// </summary>
		private bool txInterrupted_ = false;
		private DateTime recycleTime_ = DateTime.MaxValue;

		#endregion

		#region Construct/destruct

		public VaultSessionEx()
		{}

		~VaultSessionEx()
		{ if (taskpool_ != null) taskpool_.Dispose();
		  if (proxy_    != null) proxy_.Dispose(); }

		/// <summary>
		/// Waits for any current task without requiring an open session, then shuts down the pool
		/// and proxy. Setting both to null lets the object be opened again and makes
		/// GetCachedSession treat it as closed.
		/// </summary>
		public void Dispose()
		{ try { WaitForTask<Task>(TimeSpan.MaxValue, false); }
		  catch (Exception ex) { logger_.LogWarning("Failed to wait for task - {0}", ex); }
			lock(mutex_)
			{ if (taskpool_ != null) { taskpool_.Disable(); taskpool_.Dispose(); taskpool_ = null; }
			  if (proxy_ != null)
			{ logger_.LogDebug("Disposing session for lane '{0}'", laneIdentifier_);

				proxy_.Dispose(); proxy_ = null; }
			  GC.SuppressFinalize(this); }
    }

		#endregion

		#region Public methods

		/// <summary>
		/// Each overload starts initialisation and waits for it. The result is false if creating or
		/// starting the proxy threw.
		/// </summary>
		public bool Open(                                           )                                             { return Open(null, null, null,                 null); }
		public bool Open(ExtendedPrintHandler extendedPrintHandler)                                               { return Open(null, null, extendedPrintHandler, null); }
		public bool Open(string posIdentifier, string laneIdentifier, ExtendedPrintHandler extendedPrintHandler)  { BeginOpen(posIdentifier, laneIdentifier, extendedPrintHandler, null, null); return EndOpen(); }
		public bool Open(string posIdentifier, string laneIdentifier, ExtendedPrintHandler extendedPrintHandler, SessionConfiguration config) { BeginOpen(posIdentifier, laneIdentifier, extendedPrintHandler, config, null); return EndOpen(); }

		/// <summary>
		/// completionHandler runs once the initialisation task finishes, whether it succeeded or
		/// not.
		/// </summary>
		public void BeginOpen(VaultSessionOpenHandler completionHandler)                                                                                        { Initialise(null, null, null, null, null, completionHandler); }
		public void BeginOpen(Ixdara.Vault.Common.ExtendedPrintHandler extendedPrintHandler, VaultSessionOpenHandler completionHandler)                       { Initialise(null, null, null, extendedPrintHandler, null, completionHandler); }
		public void BeginOpen(string posIdentifier, string laneIdentifier, ExtendedPrintHandler extendedPrintHandler, SessionConfiguration config, VaultSessionOpenHandler completionHandler) { Initialise(posIdentifier, laneIdentifier, null, extendedPrintHandler, config, completionHandler); }

		/// <summary>
		/// No open check here, because the proxy only exists once this task has run. Throws if the
		/// current task is not an initialisation.
		/// </summary>
		public bool EndOpen()
		{ InitialiseTask task = WaitForTask<InitialiseTask>(TimeSpan.MaxValue, false);
		  return task.ExecutedOK; }

	  /// <summary>
	  /// Initialise sets this to true, so a value set before opening is overwritten.
	  /// </summary>
	  public bool EnableAutoComplete
		{ get;
			set; }

  	public TransactionResult ExecuteTransaction(VaultTransaction transaction)
		{ BeginExecuteTransaction(transaction, null);
			return EndExecuteTransaction(); }
		
		/// <summary>
		/// Throws if the session is not open or another task is unfinished. Lets the adapter
		/// process bring its window to the foreground, starts the transaction, then queues it as a
		/// new request.
		/// </summary>
		public void BeginExecuteTransaction(VaultTransaction transaction, VaultTxCompleteHandler completionHandler)
		{ lock (mutex_)
			{ ThrowOnNotOpen();
		    txInterrupted_ = false;
				WIN32.AllowSetForegroundWindow(proxy_.ProcessID);
				transaction.Start();
				TransactionTask task = new TransactionTask(this, transaction, false, completionHandler);
				StartTask(task); }}

		public TransactionResult EndExecuteTransaction()
		{ TransactionTask task = WaitForTask<TransactionTask>(TimeSpan.MaxValue);
		  return task.Transaction.Result; }

		public TransactionResult CompleteTransaction(VaultTransaction transaction)
		{ BeginCompleteTransaction(transaction, null);
			return EndCompleteTransaction(); }
		
		/// <summary>
		/// Unlike BeginExecuteTransaction, Start is not called, and the task resends the
		/// transaction to complete it.
		/// </summary>
		public void BeginCompleteTransaction(VaultTransaction transaction, VaultTxCompleteHandler completionHandler)
		{ lock (mutex_)
			{ ThrowOnNotOpen();
				txInterrupted_ = false;
				WIN32.AllowSetForegroundWindow(proxy_.ProcessID);
				TransactionTask task = new TransactionTask(this, transaction, true, completionHandler);
				StartTask(task); }}

		public TransactionResult EndCompleteTransaction()
		{ TransactionTask task = WaitForTask<TransactionTask>(TimeSpan.MaxValue);
		  return task.Transaction.Result; }

		/// <summary>
		/// Takes no lock. The flag ends the auto-complete loop after its current attempt.
		/// </summary>
		public void ResetSession()
		{ ThrowOnNotOpen();
      txInterrupted_ = true;
			proxy_.ResetAdapter(); }

		public static void ForceReconfiguration()
		{ ForceReconfiguration(null, null); }

		/// <summary>
		/// Validates and normalises the IDs as opening does, then deletes the stored configuration
		/// for that lane and POS; no session needs to be open.
		/// </summary>
		public static void ForceReconfiguration(string posID, string laneID)
		{ if (!ValidationServices.IsPOSIDValid(posID))   { throw new ArgumentException("POS ID must be 8 characters or less", "posIdentifier"); }
			if (!ValidationServices.IsLaneIDValid(laneID)) { throw new ArgumentException("Lane ID must be 40 characters or less", "laneIdentifier"); }
			posID  = ValidationServices.NormalisePOSID(posID);
			laneID = ValidationServices.NormaliseLaneID(laneID);

			LaneServices.DeleteConfiguration(laneID, posID); }

		public TransactionResult DisplayAdminMenu()
		{ BeginExecuteTransaction(new DisplayAdminMenuTransaction(), null);
			return EndExecuteTransaction(); }

		public TransactionResult ReprintReceipt()
		{ BeginExecuteTransaction(new ReprintReceiptTransaction(), null);
			return EndExecuteTransaction(); }

		public void BeginDisplayAdminMenu(VaultTxCompleteHandler completionHandler)
		{ BeginExecuteTransaction(new DisplayAdminMenuTransaction(), completionHandler); }
		
		public void BeginReprintReceipt(VaultTxCompleteHandler completionHandler)
		{ BeginExecuteTransaction(new ReprintReceiptTransaction(), completionHandler); }

		/// <summary>
		/// True only while the last started task is unfinished.
		/// </summary>
		public bool IsBusy
		{ get { lock (mutex_)
		        { bool busy = false;
							if (currentTask_ != null) { busy = !currentTask_.WaitForCompletion(TimeSpan.Zero); }
						  return busy; }}}
		
		public static void SetExternalUserInterfaceExecution(bool executeExternally)
		{ if (executeExternally) { VaultAdapterServices.UseExternalAdapter(); }
		  else                   { VaultAdapterServices.UseLocalAdapter(); }
		}
		
		/// <summary>
		/// Reuses the cached session only while its proxy is set, and otherwise opens a new one and
		/// caches it. For example, IDs P1 and L2 that normalisation leaves unchanged give the key
		/// P1.L2. Opening happens inside the cache lock, so other callers wait for it. On failure
		/// it returns null and leaves the cache unchanged. A reused session keeps the print handler
		/// and configuration it was first opened with.
		/// </summary>
		public static VaultSessionEx GetCachedSession(string posIdentifier, string laneIdentifier, ExtendedPrintHandler extendedPrintHandler, SessionConfiguration config)
		{ if (!ValidationServices.IsPOSIDValid(posIdentifier))   { throw new ArgumentException("POS ID must be 8 characters or less", "posIdentifier"); }
			if (!ValidationServices.IsLaneIDValid(laneIdentifier)) { throw new ArgumentException("Lane ID must be 40 characters or less", "laneIdentifier"); }
			string key = ValidationServices.NormalisePOSID(posIdentifier) + "." + ValidationServices.NormaliseLaneID(laneIdentifier);

			VaultSessionEx session = null;
			lock(cachedSessions_)
			{ if (cachedSessions_.ContainsKey(key))
			  { session = cachedSessions_[key];
				  if (session.proxy_ == null) { session = null; }
				} 
				if (session == null)
				{ session = new VaultSessionEx();
				  if (!session.Open(posIdentifier, laneIdentifier, extendedPrintHandler, config))
				  { logger_.LogError("Failed to open cached session for '{0}'", key);
				    session = null; }
					else
					{ logger_.LogDebug("Created cached session for '{0}'", key);
					  cachedSessions_[key] = session; }}}
			return session; }

		/// <summary>
		/// Each Dispose waits for that session's current task before the cache is cleared.
		/// </summary>
		public static void CloseAllCachedSessions()
		{ lock (cachedSessions_)
			{ foreach(VaultSessionEx session in cachedSessions_.Values)
				{ session.Dispose(); }			
			  cachedSessions_.Clear(); }}

		#endregion

		#region Private methods

		private void Initialise(string posIdentifier, string laneIdentifier, PrintHandler printHandler, ExtendedPrintHandler extendedPrintHandler, SessionConfiguration configuration, VaultSessionOpenHandler completionHandler)
		{ lock(mutex_)
		  { if (taskpool_ != null) { throw new InvalidOperationException("already open"); }
		    try
			  { // Validate ...
					// The pool is created before validation, so the Dispose in the catch clears it
					// again and a later open is not refused as already open. Dispose re-enters
					// mutex_, which the lock allows.
					taskpool_ = new TaskPool(1, "VaultSessionAsync");
				  if (!ValidationServices.IsPOSIDValid(posIdentifier))   { throw new ArgumentException("POS ID must be 8 characters or less", "posIdentifier"); }
				  if (!ValidationServices.IsLaneIDValid(laneIdentifier)) { throw new ArgumentException("Lane ID must be 40 characters or less", "laneIdentifier"); }
				  posIdentifier_  = ValidationServices.NormalisePOSID(posIdentifier);
				  laneIdentifier_ = ValidationServices.NormaliseLaneID(laneIdentifier);
				  logger_.LogDebug("Initialising session for lane '{0}'", laneIdentifier_);
					printHandler_ = printHandler;
					extendedPrintHandler_ = extendedPrintHandler;
				  EnableAutoComplete = true;

				  LaneServices.CreateLaneDirectoryStructure(laneIdentifier_);
					LaneServices.ClearDynamicConfiguration(laneIdentifier_, posIdentifier_);
					// The supplied configuration is written only after the clear for this lane and
					// POS.
					if (configuration != null) { LaneServices.WriteDynamicConfiguration(configuration, laneIdentifier_, posIdentifier_); }

				  InitialiseTask task = new InitialiseTask(this, completionHandler);
					StartTask(task); }
				catch (Exception ex)
				{ logger_.LogError("Unable to create Vault session - {0}", ex.Message);
				  Dispose();
				  throw; }}}
		
		/// <summary>
		/// Adapts printHandler_ to the extended signature by passing only the image and print type.
		/// </summary>
		private bool InternalExtendedPrintHandler(string printImage, PrintType printType, TransactionResult result, string cardPrefix)
		{
			return printHandler_(printImage, printType);
		}

    /// <summary>
    /// Removes every whitespace character, then truncates: " AB C D" with maxLen 3 becomes ABCD,
    /// then ABC. A null str makes Regex.Replace throw.
    /// </summary>
    private static string RemoveWhitespaceAndTruncate(string str, int maxLen)
    { Regex whitespaceExpr = new Regex(@"\s");
      string newStr = whitespaceExpr.Replace(str, "");
      if (newStr.Length > maxLen) { return newStr.Substring(0, maxLen); }
      else                        { return newStr; }}

		/// <summary>
		/// Only one task at a time: an unfinished current task makes this throw, and a finished one
		/// is simply replaced.
		/// </summary>
		private void StartTask(Task task)
		{ lock(mutex_)
			{ if (currentTask_ != null)
			  { if (!currentTask_.WaitForCompletion(TimeSpan.Zero))
				  { throw new InvalidOperationException("another task is still in progress"); }}
				currentTask_ = task;
				taskpool_.ScheduleTask(InternalExecuteTask, task); }}

		private T WaitForTask<T>(TimeSpan timeout) where T : Task
		{ return WaitForTask<T>(timeout, true); }

		/// <summary>
		/// Reads and type-checks the task under the lock but waits outside it, so IsBusy and
		/// StartTask are not blocked meanwhile. Returns null if there is no task or the timeout
		/// passes. WaitForTask&lt;Task&gt; accepts any task.
		/// </summary>
		private T WaitForTask<T>(TimeSpan timeout, bool mustBeOpen) where T : Task
		{ Task task = null;
		  lock(mutex_)
			{ if (mustBeOpen) { ThrowOnNotOpen(); }
				task = currentTask_;
				if (task != null)
				{ if (!(task is T)) { throw new InvalidOperationException("unexpected task type"); }}}
			if (task != null)
			{ if (!task.WaitForCompletion(timeout)) { task = null; }}
			return  (T)task; }

		private void InternalExecuteTask(Object arg)
		{ Task task = (Task)arg; task.Execute(); }

		/// <summary>
		/// Open means proxy_ is set, which only happens once initialisation has run.
		/// </summary>
		private void ThrowOnNotOpen()
		{ if (proxy_ == null) { throw new InvalidOperationException("session is not open"); }}

		/// <summary>
		/// The first call only schedules a time. A later call past that time recreates the proxy
		/// and schedules again. For example, a call at 14:20 on the 5th sets 03:00 on the 6th, and
		/// a transaction at 09:00 on the 6th recycles and sets 03:00 on the 7th.
		/// </summary>
		private bool RecycleSession()
		{ bool recycled = false;
		  if (recycleTime_ != DateTime.MaxValue)
		  { if (RealTimeClock.Now > recycleTime_)
			  { recycled = true;
					recycleTime_ = DateTime.MaxValue;
				  logger_.LogDebug("Automatically recycling session now");
					if (proxy_ != null) { proxy_.Dispose(); }
				  proxy_ = new VaultAdapterProxy(posIdentifier_, laneIdentifier_, extendedPrintHandler_);
					proxy_.StartAdapter(); }}
			
			if (recycleTime_ == DateTime.MaxValue)
			{ recycleTime_ = RealTimeClock.Now.AddDays(1);
			  // Keeps the date of now plus one day and sets the time to 03:00:00.
			  recycleTime_ = new DateTime(recycleTime_.Year, recycleTime_.Month, recycleTime_.Day, 3, 0, 0);
				logger_.LogDebug("Next recycle time is {0}", recycleTime_); }
			
			return recycled; }
		
		#endregion
	}
	#endregion
}
