using System;
using System.IO;
using System.Windows.Forms;
using RalraRex.RemoteData;

namespace RalraRex
{
	public class StackCommon
	{
		public static double Timestamp(DateTime inputDate)
		{
			// The epoch here has DateTimeKind.Unspecified, so the subtraction uses raw ticks
			// against the UTC-converted input. An input already of kind Utc is not shifted, while
			// Unspecified is treated as local.
			TimeSpan t = (inputDate.ToUniversalTime() - new DateTime(1970,1,1,0,0,0));
			// Rounded to whole seconds, so sub-second precision is lost on a round trip.
			return Math.Round(t.TotalSeconds,0);
		}
		
		public static DateTime Timestamp(double inputTimeStamp)
		{
			try
			{
				// Unix epoch in UTC; e.g. 86400 gives 2 January 1970 00:00 UTC.
				return new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(inputTimeStamp);
			}
			catch (Exception){
				// Out-of-range timestamps, such as NaN or values past year 9999, make AddSeconds
				// throw, and the current time is returned in their place.
				return DateTime.UtcNow;
			}
		}

        public static TimeSpan localTimeToUTC(TimeSpan localTime)
        {
            // Today's date is used so the UTC offset, including daylight saving, is the one in
            // effect today; the same local time can map differently on other days.
            var dt = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, localTime.Hours, localTime.Minutes, localTime.Seconds);

            return dt.ToUniversalTime().TimeOfDay;
        }

		public static bool FileInUse(string path)
		{
			try
			{
				// A file that does not exist yet is not in use; opening it would create it.
				if (!File.Exists(path))
					return false;
				using(FileStream stream = new FileStream(path, FileMode.OpenOrCreate))
				{ }
				return false;
			}
			catch (Exception e)
			{
				// Any exception, not only a sharing violation, is reported as in use, so missing
				// permissions or bad paths also return true.
				if(e.Message.Contains("The process cannot access the file"))
					return true;
				else
					return true;
			}
		}

		public static String ucWords(String value)
		{
			try{
				// A null value throws here and is caught, so null yields an empty string.
				char[] array = value.ToCharArray();
				// Handle the first letter in the string.
				if (array.Length >= 1)
				{
					if (Char.IsLower(array[0]))
					{
						array[0] = Char.ToUpper(array[0]);
					}
				}
				// Scan through the letters, checking for spaces.
				// ... Uppercase the lowercase letters following spaces.
				for (int i = 1; i < array.Length; i++)
				{
					// Only a plain space counts as a word break; tabs, hyphens and newlines do
					// not, and letters already uppercase are left unchanged.
					if (array[i - 1] == ' ')
					{
						if (char.IsLower(array[i]))
						{
							array[i] = Char.ToUpper(array[i]);
						}
					}
				}
				return new String(array);
			}catch (Exception){
				return "";
			}
		}
	}
}
