/*
 * Decides when scheduled backups are due and when they should pause. It reads settings strings
 * that encode chosen days of the month, chosen nth weekdays, a daily start time and a pause
 * window. nextBackupDue does the main work: it returns the nearer of the first month-day match and
 * the first weekday match that falls after the last backup, at the user's start time. BackupDue
 * and scheduledDaysDateRange both rely on it. The weekday helpers number days from Monday as 0 to
 * Sunday as 6. When nothing matches, the result stays at the 9999-12-01 sentinel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyteRix.GlobalSettings;
using Newtonsoft.Json;

namespace RalraRex.Scheduling{
	public static class AdvancedBackupScheduling{
		static public bool BackupDue(DateTime forDateTime){
			string monthDaySelection = Settings.GetSetting (Settings.SettingKey.MonthDaySelectionState).value;
			string weekDaySelection = Settings.GetSetting (Settings.SettingKey.WeekDaySelectionState).value;
			bool ignoreLastBackup = false;

			// The backup is due only when the next due moment is strictly earlier than
			// forDateTime, so the 9999 sentinel never triggers one.
			if (nextBackupDue (forDateTime, weekDaySelection, monthDaySelection, ignoreLastBackup) < forDateTime)
				return true;

			return false;
		}

		static public bool BackupShouldPause(){
			TimeRangeSelectorState state = new TimeRangeSelectorState(Settings.GetSetting (Settings.SettingKey.BackupAutoPauseSelection).value, false);

			if ( state.enabled ){
				// Compares UTC time of day against the pause window, with both bounds exclusive.
				if ( state.startTime < DateTime.UtcNow.TimeOfDay && state.endTime > DateTime.UtcNow.TimeOfDay )
					return true;
			}

			return false;
		}


		static public BackupShouldResumeResult BackupShouldResume(){
			BackupShouldResumeResult result = new BackupShouldResumeResult ();
			result.shouldResume = false;

			TimeRangeSelectorState state = new TimeRangeSelectorState(Settings.GetSetting (Settings.SettingKey.BackupAutoPauseSelection).value, false);
			result.pausingEnabled = state.enabled;

			// With pausing disabled, shouldResume stays false. When enabled, it is true only
			// outside the pause window.
			if ( state.enabled ){
				if ( state.startTime < DateTime.UtcNow.TimeOfDay && state.endTime > DateTime.UtcNow.TimeOfDay )
					result.shouldResume = false;
				else
					result.shouldResume = true;
			}

			return result;
		}


		static public TimeSpan getUserStartTime(){
			TimeSpan startTime = new TimeSpan (0,0,0);
			TimeSpan output;

			// A zero or negative stored time keeps midnight. A value that does not parse is
			// overwritten in settings with "00:00:00".
			if (TimeSpan.TryParse (Settings.GetSetting (Settings.SettingKey.BackupStartTime).value, out output)) {
				if ( output.Ticks > 0)
					startTime = output;
			} else
				Settings.SetValue (Settings.SettingKey.BackupStartTime, startTime.ToString ());

			return startTime;
		}


		static public DateTime nextBackupDue(DateTime dt, string weekDayStateStr, string monthDayStateStr, bool ignoreLastBackupTime = false){
			TimeSpan startTime = getUserStartTime();
			DateTime monthDayMatch = new DateTime (9999,12,1);
			DateTime weekDayDueMatch = new DateTime (9999,12,1);

			// Used when no parsable last-backup timestamp is stored.
			DateTime lastBackupDateTime = dt.AddDays(-10); // anything before now, will do

			if (ignoreLastBackupTime) {
				// Just before midnight of the day being checked, so that day's own start time, midnight
				// included, still counts as a match when building a calendar range.
				lastBackupDateTime = new DateTime(dt.Year, dt.Month, dt.Day).AddTicks(-1);
			} else {
				double rawTimestamp = 0;
				if (double.TryParse (Settings.GetSetting (Settings.SettingKey.LastBackupTimeTimestamp).value, out rawTimestamp))
					lastBackupDateTime = StackCommon.Timestamp (rawTimestamp);
			}


			MonthDayStateList monthDayStates = getMonthDayStates (monthDayStateStr);
			try{
				// check today first
				if ( monthDayStates.Count >= dt.Day ){
					// The last-day flag matches the final day of any month, whatever the list
					// holds for that index.
					if ( (monthDayStates.lastDayChecked && isLastDayOfMonth(dt)) || monthDayStates[dt.Day-1] ) {
						// determine if worth pursuing - has start time passed, and has last backup time passed also?
						DateTime thisMonthDayMatch = new DateTime (dt.Year, dt.Month, dt.Day, startTime.Hours,startTime.Minutes, startTime.Seconds);
						// Today counts only if today's start moment is later than the last backup.
						if ( thisMonthDayMatch > lastBackupDateTime ){
							// this qualifies for month day match
							// do not test this day weeks state, because today is fairly chosen as a valid month day
							return thisMonthDayMatch;
						}
					}
				}
			}catch(Exception){}

			// go forward max 2 months, easy algorithm, at best case scenario will mean two iterations
			try{
				// AddDays runs before each test, so the first candidate is tomorrow. 62 steps
				// cover at least two full months. An index past the list's end throws, and the
				// catch ends the forward search at that day.
				DateTime forwardDt = new DateTime( dt.Year, dt.Month, dt.Day, startTime.Hours, startTime.Minutes, startTime.Seconds );
				for ( int count = 0; count < 62; count++ ){
					forwardDt = forwardDt.AddDays ( 1 );
					if ( (monthDayStates.lastDayChecked && isLastDayOfMonth( forwardDt )) || monthDayStates[forwardDt.Day-1] ) {
						if (forwardDt > lastBackupDateTime) {
							monthDayMatch = forwardDt;
							break;
						}
					}
				}
			}catch(Exception){}


			// check today's week
			List<List<bool>> weekDayStates = getWeekDayStates ( weekDayStateStr );
			int dayOfweek = getDayOfWeek ( dt );
			// Midnight of dt, so each candidate below is rebuilt at the start time.
			DateTime forwardSearcher = dt - dt.TimeOfDay;

			// The loop stops at the first weekday match after the last backup, as the month-day
			// search does; the limit is an iteration count starting from the day of week, not a
			// count of days.
			for ( int i = dayOfweek; i < 60 && weekDayDueMatch > lastBackupDateTime; i++ ){
				// Each pass re-derives the weekday, its occurrence number in the month and whether
				// it is the last occurrence.
				int weekDay = getDayOfWeek ( forwardSearcher );
				int nth = nthWeekDayOccurance ( forwardSearcher );
				bool lastDayOccuranceMonth = isLastWeekDayOccuranceInMonth ( forwardSearcher );
				DateTime candidate = new DateTime ( forwardSearcher.Year, forwardSearcher.Month, forwardSearcher.Day, startTime.Hours, startTime.Minutes, startTime.Seconds);
				try{
					// Rows are occurrences and columns are weekdays: the second Tuesday reads row
					// 1, column 1. A missing row or column throws, and only this test is skipped.
					if ( weekDayStates [nth - 1] [weekDay] && candidate > lastBackupDateTime ) {
						weekDayDueMatch = candidate;
						break;
					}
				}catch(Exception){}

				// or to include the last week occurance of the week day
				try{
					// Row 4 also marks the last occurrence. In a month with four Tuesdays, a
					// fifth-Tuesday selection matches on the fourth Tuesday.
					if ( lastDayOccuranceMonth && weekDayStates[ 4 ][ weekDay ] && candidate > lastBackupDateTime ){
						weekDayDueMatch = candidate;
						break;
					}
				}catch(Exception){}

				forwardSearcher = forwardSearcher.AddDays ( 1 );
			}

			// Picks whichever match is earlier. If neither rule matched, the 9999 sentinel is
			// returned.
			if ( weekDayDueMatch <= monthDayMatch )
				return weekDayDueMatch;
			return monthDayMatch;
		}


		static public DateTime[] scheduledDaysDateRange(DateTime dtStart, DateTime dtEnd, string weekDayStateStr, string monthDayStateStr, bool withTime){
			List<DateTime> outcome = new List<DateTime> ();
			// iterate every day, per a calculation
			for (DateTime day = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day); day >= dtStart.Date && day <= dtEnd; day = day.AddDays(1)) {
				// Passing true treats the last backup as one tick before that day's midnight, so
				// stored backup history has no effect on the range.
				DateTime nextBack = nextBackupDue(day, weekDayStateStr, monthDayStateStr, true);

				// Keeps a day only when its own schedule falls on it. Example: for Monday 3rd, a
				// next due on Tuesday 4th means the 3rd is not listed.
				if (nextBack.ToString ("yyyyMMdd") == day.ToString ("yyyyMMdd")) {
					if (!withTime)
						nextBack = new DateTime (nextBack.Year, nextBack.Month, nextBack.Day, 0, 0, 0);
					outcome.Add (nextBack);
				}
			}
			return outcome.ToArray ();
		}

		/// <summary>
		/// Same exclusive bounds as BackupShouldPause, but uses dt's time of day instead of the
		/// current UTC time.
		/// </summary>
		static public bool shouldPauseBackup(DateTime dt){
			TimeRangeSelectorState timeSelection = new TimeRangeSelectorState (Settings.GetSetting (Settings.SettingKey.BackupAutoPauseSelection).value, false);

			if (!timeSelection.enabled)
				return false;

			if (dt.TimeOfDay > timeSelection.startTime && dt.TimeOfDay < timeSelection.endTime)
				return true;

			return false;
		}

		static public bool isLastWeekOfMonth(DateTime dt){
			int dayOfWeek = getDayOfWeek ( dt );
			return dt.Month != dt.Month && dayOfWeek < getDayOfWeek ( dt );
		}

		/// <summary>
		/// Remaps .NET's Sunday = 0 numbering: Monday 1 becomes 0, and Sunday 0 becomes -1 and is
		/// then set to 6.
		/// </summary>
		static public int getDayOfWeek(DateTime dt){
			int dayOfWeek = (int)dt.DayOfWeek;
			dayOfWeek = dayOfWeek - 1;
			if (dayOfWeek == -1)
				dayOfWeek = 6;
			return dayOfWeek;
		}

		/// <summary>
		/// Day 1 is always week 1, and each later Monday starts a new week. For a month starting on
		/// Wednesday, the 6th (a Monday) returns 2.
		/// </summary>
		static public int getWeekOfMonth(DateTime date){
			DateTime beginningOfMonth = new DateTime(date.Year, date.Month, 1);
			int count = 0;

			while(date.Date >= beginningOfMonth.Date)
			{
				if (getDayOfWeek(beginningOfMonth) == 0 || count == 0)
					count++;
				beginningOfMonth = beginningOfMonth.AddDays(1);
			}
			return count;
		}

		/// <summary>
		/// Counts same-weekday days from the 1st up to dt. If the 1st is a Tuesday, the 15th
		/// returns 3.
		/// </summary>
		static public int nthWeekDayOccurance(DateTime dt){
			int dayOfWeek = getDayOfWeek( dt );
			int count = 0;

			for (DateTime beginningOfMonth = new DateTime (dt.Year, dt.Month, 1); beginningOfMonth <= dt; beginningOfMonth = beginningOfMonth.AddDays (1)) {
				if ( getDayOfWeek ( beginningOfMonth ) == dayOfWeek )
					count++;
			}

			return count;
		}

		static public bool isLastWeekDayOccuranceInMonth ( DateTime dt ){
			int nthOccurance = nthWeekDayOccurance ( dt );
			if (nthOccurance == occurancesOfWeekDayInMonth (dt))
				return true;
			return false;
		}

		/// <summary>
		/// Returns 4 or 5 for any weekday.
		/// </summary>
		static public int occurancesOfWeekDayInMonth ( DateTime dt ){
			DateTime beginningOfMonth = new DateTime (dt.Year, dt.Month, 1);
			int occurancesFound = 0;
			int weekDayChecking = getDayOfWeek ( dt );

			for (; beginningOfMonth.Month == dt.Month; beginningOfMonth = beginningOfMonth.AddDays (1)) {
				if ( getDayOfWeek ( beginningOfMonth ) == weekDayChecking )
					occurancesFound++;
			}

			return occurancesFound;
		}

		static public bool isLastDayOfMonth ( DateTime dt ){
			if (dt.AddDays (1).Month != dt.Month)
				return true;
			return false;
		}

		/// <summary>
		/// Rows are split on '|' and items on ','. Only an exact "1" is true. A null string is
		/// caught and yields an empty list.
		/// </summary>
		static public List<List<bool>> getWeekDayStates(string state){
			List<List<bool>> outcome = new List<List<bool>> ();

			try{
				string[] rows = state.Split (new char[]{ '|' });
				foreach( string row in rows ){
					string[] booled = row.Split ( new char[]{ ','} );
					List<bool> week = new List<bool>();
					outcome.Add ( week );
					foreach( string item in booled){
						try{
							week.Add (item=="1"?true:false);
						}catch(Exception){}
					}
				}
			}catch(Exception){}

			return outcome;
		}

		/// <summary>
		/// Expects a form like "1,0,1|l=1". Any string that does not have exactly two '|' parts
		/// returns an empty list with lastDayChecked false.
		/// </summary>
		static public MonthDayStateList getMonthDayStates(string state){
			MonthDayStateList outcome = new MonthDayStateList ();

			try{
				string[] components = state.Split (new char[]{ '|' });
				if (components.Length != 2)
					return outcome;
				string lastCheckedState = components [1].Replace ("l=", "");

				string[] booled = components[0].Split ( new char[]{ ','} );
				for ( int i = 0; i < booled.Length; i++){
					try{
						outcome.Add( booled [ i ].Trim () == "1" ? true : false);
					}catch(Exception){}
				}
				outcome.lastDayChecked = (lastCheckedState == "1") ? true : false;
			}catch(Exception){}
			
			return outcome;
		}
	}


	/// <summary>
	/// Index i holds the selection for day i+1 of the month. lastDayChecked selects the month's
	/// final day separately.
	/// </summary>
	public class MonthDayStateList : List<bool>{
		public bool lastDayChecked { get; set; }

		public MonthDayStateList () : base(){}
	}

	public class BackupShouldResumeResult{
		/// <summary>
		/// Lets callers tell "pausing is off" apart from "still inside the window", since
		/// shouldResume is false in both cases.
		/// </summary>
		public bool pausingEnabled {get; set; }
		public bool shouldResume { get; set; }
	}
}
