using System.Collections;
using Obrinex.Spectroscopy;
using Obrinex.Unix;

namespace Obrinex.SGS.Common
{
	/// <summary>
	/// FIFO queue for Obrinex.Spectroscopy.Spectrum objects.
	/// </summary>
	public class SpectrumQueue
	{
		readonly Queue queue;

		/// <summary>
		/// Maximum queue length.
		/// </summary>
		public int MaxQueueCount { get; set; } = 20;


		/// <summary>
		/// Constructor.
		/// </summary>
		public SpectrumQueue()
		{
			// At this point MaxQueueCount is the initializer value 20. It only sets the starting
			// capacity; Enqueue reads the limit on each call, so changing the property later
			// changes the limit.
			queue = Queue.Synchronized(new Queue(MaxQueueCount));
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="max_queue_count">Maximum queue length</param>
		public SpectrumQueue(int max_queue_count)
		{
			// A negative value makes the Queue constructor throw ArgumentOutOfRangeException.
			MaxQueueCount = max_queue_count;
			queue = System.Collections.Queue.Synchronized(new Queue(MaxQueueCount));
		}

		/// <summary>
		/// Add a Spectrum to the queue. Raises an exception when the queue length gets larger than MaxQueueCount.
		/// </summary>
		public void Enqueue(Spectrum spectrum)
		{
			// IsActive starts false, so spectra are dropped without notice until it is set true.
			if (IsActive == false)
			{
				return;
			}

			// With the limit at 20, the 21st spectrum throws and is not added.
			if (Count >= MaxQueueCount)
			{
				throw new System.OverflowException(string.Format(Catalog.GetString("The maximum waiting queue length {0} would be exceeded."), MaxQueueCount));
			}

			queue.Enqueue(spectrum);
		}

		/// <summary>
		/// Return and remove a Spectrum from the queue.
		/// </summary>
		public Spectrum Dequeue()
		{
			// Throws InvalidOperationException when the queue is empty.
			return (Spectrum)queue.Dequeue();
		}

		/// <summary>
		/// Sets the capacity to the actual number of elements in the queue.
		/// </summary>
		public void TrimToSize()
		{
			queue.TrimToSize();
		}

		/// <summary>
		/// Number of elements in the queue.
		/// </summary>
		public int Count { get => queue.Count; }

		/// <summary>
		/// Is the queue active, i.e. does it accept new spectra?
		/// </summary>
		public bool IsActive { get; set; }
	}
}
