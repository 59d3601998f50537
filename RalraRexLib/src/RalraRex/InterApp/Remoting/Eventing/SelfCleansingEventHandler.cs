/*
 * Keeps a list of event handlers that can be reached across remoting, and invokes them in turn.
 * Any handler whose call throws is dropped from the list. Adding ignores handlers already present.
 * All three methods lock the list itself, so adding, removing and firing never overlap on one
 * instance.
 */
using System;
using System.Collections.Generic;
using RalraRex.Utilities;

namespace RalraRex.InterApp.Remoting.Eventing
{
	[Serializable]
	public class SelfCleansingEventHandler<TEventArgs> : MarshalByRefObject where TEventArgs : EventArgs
	{
		public List<EventHandler<TEventArgs>> _delegates = new List<EventHandler<TEventArgs>>();

		public void addHandler(EventHandler<TEventArgs> handler)
		{
			lock (this._delegates)
			{
				try
				{
					if (!this._delegates.Contains(handler))
					{
						this._delegates.Add(handler);
					}
				}
				catch (Exception ex)
				{
					Logger.logMessage("error adding self cleansing handler", Logger.LogFile.REMOTING);
					Logger.logException(ex, Logger.LogFile.REMOTING);
				}
			}
		}

		public void removeHandler(EventHandler<TEventArgs> handler)
		{
			lock (this._delegates)
			{
				try
				{
					this._delegates.Remove(handler);
				}
				catch (Exception ex)
				{
					Logger.logMessage("error removing self cleansing handler", Logger.LogFile.REMOTING);
					Logger.logException(ex, Logger.LogFile.REMOTING);
				}
			}
		}

		public void fireEvent(object sender, TEventArgs args)
		{
			lock (this._delegates)
			{
				int count = this._delegates.Count;
				// Walks backwards so that RemoveAt(i) in the catch does not shift the indices
				// still to visit. For example, with three handlers, removing index 2 leaves 1 and
				// 0 where they were.
				for (int i = count - 1; i >= 0; i--)
				{
					try
					{
						this._delegates[i](sender, args);
					}
					catch (Exception ex)
					{
						Logger.logMessage("target of remote invocation threw an exception, removing delegate", Logger.LogFile.REMOTING);
						Logger.logException(ex, Logger.LogFile.REMOTING);
						this._delegates.RemoveAt(i);
					}
				}
			}
		}
	}
}
