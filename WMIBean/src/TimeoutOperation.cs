/*
 * Runs the subclass's DoWork either inline or on a pool thread with a polled timeout, and records
 * any failure message in Error instead of throwing. The worker's completion callback and the
 * timeout loop both end the wait, one by clearing isRunning and the other by setting isCancelled.
 */
using System;
using System.Threading;

namespace WMIBean
{
	public abstract class TimeoutOperation : IDisposable
	{
		#region Properties
		public bool IsRunning
		{
			get { return isRunning; }
		}
		public string Error
		{
			get { return error; }
		}

		public int TimeoutMiliseconds
		{
			get { return timeoutMiliseconds; }
			set	{	timeoutMiliseconds = value;	}
		}
		#endregion

		protected abstract void DoWork();

		protected bool isRunning = false;
		protected bool isCancelled = false;
		protected int timeoutMiliseconds = 0;
		protected string error = "";

		public TimeoutOperation(int timeoutMiliseconds)
		{
			this.timeoutMiliseconds = timeoutMiliseconds;
		}

		private delegate void DoWorkDelegate();

		public void Cancel()
		{
			isCancelled = true;
		}

		private void AsyncCallback(IAsyncResult ar)
		{
			try
			{
				((DoWorkDelegate)ar.AsyncState).EndInvoke(ar);
			}
			catch (Exception e)
			{
				error = e.Message;
			}
			isRunning = false;
		}

		public void Start()
		{
			// Cancellation is never reset, so once cancelled or timed out an instance will not
			// start again.
			if (!isRunning && !isCancelled)
			{
				try
				{
					isRunning = true;

					if (timeoutMiliseconds > 0)
					{
						DoWorkDelegate d = new DoWorkDelegate(DoWork);
						d.BeginInvoke(new AsyncCallback(AsyncCallback), d);

						int delay = 0;
						// Polls every 100 ms, so a 250 ms timeout trips after the fourth sleep, at
						// about 400 ms. Cancelling only ends this wait; DoWork keeps running.
						while (isRunning && !isCancelled)
						{
							Thread.Sleep(100);

							if (delay >= timeoutMiliseconds)
							{
								error = "Timed out";
								Cancel();
							}
							delay += 100;
						}//end while

					}	//end seconds timeout
					else
					{
						DoWork();
					}
				}
				catch (Exception e)
				{
					error = e.Message;
				}
				finally
				{
					isRunning = false;
				}
			}
		}

		public void Dispose()
		{
			Cancel();
		}
	}
}
