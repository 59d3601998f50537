/*
 * Wraps any object for .NET Remoting, so a server can publish it and clients can reach it by
 * reference. Ping returns true only while remotedObject is set and DestroyedByServer is false.
 * InitializeLifetimeService sets a zero initial lease time, which gives the object an infinite
 * lease, so remoting never collects it for lack of calls.
 */
using System;
using System.Runtime.Remoting.Lifetime;
using System.Text;
using RalraRex.Utilities;

namespace RalraRex.InterApp.Remoting
{
	public class RemoteObject : MarshalByRefObject
	{
		public object remotedObject { get; set; }

		public bool DestroyedByServer { get; set; }

		public RemoteObject()
		{
		}

		public bool Ping()
		{
			try
			{
				StringBuilder stringBuilder = new StringBuilder();
				string str = "name unavailable";
				if (this.remotedObject != null)
				{
					str = this.remotedObject.ToString();
				}
				stringBuilder.Append(str + " : " + this.remotedObject);
				string value = (this.remotedObject == null) ? "null" : "alive";
				stringBuilder.Append(value);
				stringBuilder.Append(" | DestroyedByServer : " + this.DestroyedByServer.ToString());
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.REMOTING);
			}
			return this.remotedObject != null && !this.DestroyedByServer;
		}

		public override object InitializeLifetimeService()
		{
			ILease lease = null;
			try
			{
				lease = (ILease)base.InitializeLifetimeService();
				// Lease settings can be changed only while the lease is in its Initial state; in
				// any other state the lease is returned as it is.
				if (lease.CurrentState == LeaseState.Initial)
				{
					lease.SponsorshipTimeout = TimeSpan.Zero;
					lease.RenewOnCallTime = TimeSpan.Zero;
					try
					{
						lease.InitialLeaseTime = TimeSpan.Zero;
					}
					catch (Exception)
					{
					}
				}
				return lease;
			}
			catch (Exception)
			{
			}
			return lease ?? base.InitializeLifetimeService();
		}
	}
}
