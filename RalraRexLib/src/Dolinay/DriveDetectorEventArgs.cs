/*
 * Event data for a drive event: the drive string plus the Cancel and HookQueryRemove flags a
 * handler can set, both false by default.
 */
using System;
using System.Security.Permissions;

namespace Dolinay
{
	public class DriveDetectorEventArgs : EventArgs
	{
		public bool Cancel;
		public string Drive;
		public bool HookQueryRemove;

		public DriveDetectorEventArgs()
		{
			Cancel = false;
			Drive = "";
			HookQueryRemove = false;
		}
	}
}
