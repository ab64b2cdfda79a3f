using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.TDMessage.Core
{
	/// <summary>
	/// Runs its tasks one at a time, in the order they were queued, on pool threads.
	/// </summary>
	public class OrderedTaskScheduler : TaskScheduler
	{
		public override int MaximumConcurrencyLevel => 1;

		protected override void QueueTask(Task task)
		{
			lock (m_Tasks)
			{
				m_Tasks.Enqueue(task);
				if (m_IsRunning) return;
				m_IsRunning = true;
			}

			ThreadPool.UnsafeQueueUserWorkItem(_ => RunTasks(), null);
		}

		private void RunTasks()
		{
			while (true)
			{
				Task task;
				lock (m_Tasks)
				{
					if (m_Tasks.Count == 0)
					{
						m_IsRunning = false;
						return;
					}

					task = m_Tasks.Dequeue();
				}

				TryExecuteTask(task);
			}
		}

		// Running a task inline would let it overtake the tasks queued before it.
		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

		protected override IEnumerable<Task> GetScheduledTasks()
		{
			lock (m_Tasks) return m_Tasks.ToArray();
		}

		private readonly Queue<Task> m_Tasks = new Queue<Task>();
		private bool m_IsRunning;
	}
}
