/*
 * Reports an asynchronous operation that is already finished, completed synchronously and has no
 * state.
 */
using System;
using System.Threading;

namespace Garbedor.Tools.ConsoleWrapper
{
	/// <summary>
	/// Fake of a real AsyncResult
	/// </summary>
	public class NullAsyncResult : IAsyncResult
	{
		#region IAsyncResult Members
		public bool IsCompleted
		{
			get
			{
				return true;
			}
		}

		public System.Threading.WaitHandle AsyncWaitHandle
		{
			get
			{
				// Each read makes a new event that is already signaled, so a wait on it returns at
				// once.
				return new ManualResetEvent(true);
			}
		}

		public object AsyncState
		{
			get
			{
				return null;
			}
		}

		public bool CompletedSynchronously
		{
			get
			{
				return true;
			}
		}
		#endregion
	}
}
