using System;

namespace CitySim.Simulation.Core
{
    /// <summary>One instant of the game calendar, as GameClock.At describes it.</summary>
    public struct GameDateTime
    {
        /// <summary>Whole days since founding.</summary>
        public long CalendarDay;
        public int Year;
        /// <summary>1-based.</summary>
        public int DayOfYear;
        /// <summary>1..12.</summary>
        public int Month;
        /// <summary>1-based day of the month.</summary>
        public int Day;
        public DayOfWeek Weekday;
        /// <summary>0..1 through the day; render only.</summary>
        public double DayFraction;
        public int Hour;
        public int Minute;

        public string MonthName => GameClock.MonthNames[Month - 1];

        public override string ToString()
        {
            return Day + " " + MonthName + " " + Year + " " + Hour.ToString("00") + ":" + Minute.ToString("00");
        }
    }
}
