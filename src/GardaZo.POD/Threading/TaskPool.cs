using System;
using System.Collections.Generic;
using System.Threading;

namespace GardaZo.POD.Threading
{
	/// <summary>
	/// Runs scheduled tasks in order on its own named background threads.
	/// </summary>
	public class TaskPool : IDisposable
	{
		private Queue<KeyValuePair<WaitCallback, object>> tasks_ = new Queue<KeyValuePair<WaitCallback, object>>();
		private object lockObject_ = new object();
		private bool enabled_ = true;
		private bool disposed_ = false;

		public TaskPool(int threads, string name)
		{
			for (int i = 0; i < threads; ++i)
			{
				Thread thread = new Thread(Run);
				thread.Name = string.Format("{0}-{1}", name, i);
				thread.IsBackground = true;
				thread.Start();
			}
		}

		/// <summary>
		/// Queues a task to run on the pool.
		/// </summary>
		/// <exception cref="InvalidOperationException">The pool is disabled or disposed.</exception>
		public void ScheduleTask(WaitCallback task, object state)
		{
			lock (lockObject_)
			{
				if (!enabled_ || disposed_)
				{
					throw new InvalidOperationException("task pool does not accept tasks");
				}
				tasks_.Enqueue(new KeyValuePair<WaitCallback, object>(task, state));
				// Wakes one waiting worker for each queued task.
				Monitor.Pulse(lockObject_);
			}
		}

		/// <summary>
		/// Refuses further tasks; queued ones still run.
		/// </summary>
		public void Disable()
		{
			lock (lockObject_)
			{
				enabled_ = false;
			}
		}

		/// <summary>
		/// Ends the pool's threads once their current tasks end; queued tasks are dropped.
		/// </summary>
		public void Dispose()
		{
			lock (lockObject_)
			{
				disposed_ = true;
				tasks_.Clear();
				// PulseAll wakes every worker so each one sees disposed_ and returns.
				Monitor.PulseAll(lockObject_);
			}
		}

		private void Run()
		{
			while (true)
			{
				KeyValuePair<WaitCallback, object> task;
				lock (lockObject_)
				{
					while (tasks_.Count == 0 && !disposed_)
					{
						Monitor.Wait(lockObject_);
					}
					// Checked after waiting, so a disposed worker exits even if tasks were queued
					// in the meantime.
					if (disposed_)
					{
						return;
					}
					task = tasks_.Dequeue();
				}
				// Runs outside the lock so other workers can keep dequeuing. With several threads,
				// tasks start in queue order but may overlap. An exception from a task is not
				// caught here, and an unhandled exception on a thread ends the process.
				task.Key(task.Value);
			}
		}
	}
}
