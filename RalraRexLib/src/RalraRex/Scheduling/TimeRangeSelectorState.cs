/*
 * Holds whether a daily time range is active, with its start and end times. It converts to and
 * from a string of three '|'-separated parts that carries UTC times of day, and the string
 * constructor can turn those times into local time.
 */
namespace RalraRex.Scheduling
{
    using System;

    public class TimeRangeSelectorState
    {
        #region Public Properties

        public bool enabled { get; set; }

        public TimeSpan startTime { get; set; }

        public TimeSpan endTime { get; set; }

        #endregion

        #region Constructors and Destructors

        public TimeRangeSelectorState(bool enabled, TimeSpan start, TimeSpan end)
        {
            this.enabled = enabled;
            this.startTime = start;
            this.endTime = end;
        }

        public TimeRangeSelectorState(string stateStr, bool extractTimespanAsLocal)
        {
            string[] toks = stateStr.Split('|');

            // With fewer than three parts every property stays at its default: disabled, with both
            // times zero.
            if (toks.Length < 3)
            {
                // invalid string
                return;
            }

            TimeSpan tmpTimespan;

            // A part that does not parse leaves that time at zero, and the other parts are still
            // read.
            if (TimeSpan.TryParse(toks[(int)TimeRangeStateStrIndices.startTime].Trim(), out tmpTimespan))
            {
                if (extractTimespanAsLocal)
                {
                    this.startTime = this.getLocalTime(tmpTimespan);
                }
                else
                {
                    this.startTime = tmpTimespan;
                }
            }

            if (TimeSpan.TryParse(toks[(int)TimeRangeStateStrIndices.endTime].Trim(), out tmpTimespan))
            {
                if (extractTimespanAsLocal)
                {
                    this.endTime = this.getLocalTime(tmpTimespan);
                }
                else
                {
                    this.endTime = tmpTimespan;
                }
            }

            try
            {
                // Only the exact text "1" enables the range; anything else disables it.
                this.enabled = toks[(int)TimeRangeStateStrIndices.enabled] == "1" ? true : false;
            }
            catch (Exception)
            {
                this.enabled = false;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The DateTime built here has unspecified kind, which ToLocalTime treats as UTC. Using
        /// today's UTC date makes the offset today's, including daylight saving. Days and
        /// milliseconds of the span are dropped.
        /// </summary>
        private TimeSpan getLocalTime(TimeSpan utcTimeSpan)
        {
            DateTime utcDateTime = new DateTime(
                DateTime.UtcNow.Year, 
                DateTime.UtcNow.Month, 
                DateTime.UtcNow.Day, 
                utcTimeSpan.Hours, 
                utcTimeSpan.Minutes, 
                utcTimeSpan.Seconds);

            return utcDateTime.ToLocalTime().TimeOfDay;
        }

        public string getStateString()
        {
            // A TimeSpan prints as hh:mm:ss, so an enabled range from 16:00 to 18:00 becomes
            // "16:00:00|18:00:00|1".
            return string.Format("{0}|{1}|{2}", this.startTime, this.endTime, this.enabled ? 1 : 0);
        }

        #endregion
    }
}
