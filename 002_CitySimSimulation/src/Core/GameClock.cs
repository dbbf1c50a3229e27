using System;

namespace CitySim.Simulation.Core
{
    /// <summary>
    /// The game clock: turns tick counts into calendar dates and speed indices into
    /// engine seconds. Data-driven (pace.clock.*, core.calendar.*).
    ///
    /// Time is integered. Ticks never visit floating point; the calendar arithmetic
    /// is integer only; the one float a consumer sees is DayFraction, which is render-only.
    /// </summary>
    public sealed class GameClock
    {
        /// <summary>
        /// Plain calendar year number; the integer leap-year rule below is applied to it directly.
        /// </summary>
        public readonly int FoundingYear;   // the first calendar year
        public readonly int TicksPerDay;
        public readonly double SecondsPerTickAtNormal;
        public readonly int[] Speeds;
        public readonly int DefaultSpeedIndex;

        public GameClock(int foundingYear, int ticksPerDay, double secondsPerTickAtNormal, int[] speeds, int defaultSpeedIndex)
        {
            // Every tick-to-date split divides by TicksPerDay, so zero or negative is refused at
            // construction.
            if (ticksPerDay <= 0) throw new ArgumentOutOfRangeException(nameof(ticksPerDay));
            FoundingYear = foundingYear;
            TicksPerDay = ticksPerDay;
            SecondsPerTickAtNormal = secondsPerTickAtNormal;
            // Copied so later writes to the caller's array cannot change the speed table.
            Speeds = (int[])speeds.Clone();
            DefaultSpeedIndex = defaultSpeedIndex;
        }

        /// <summary>Build from loaded GameData, founding the calendar at the caller-provided year.</summary>
        public static GameClock FromData(GameData d, int foundingYear)
        {
            return new GameClock(foundingYear,
                d.Int("core.calendar.ticks_per_day"),
                d.Number("pace.clock.seconds_per_tick_x1"),
                d.IntArray("pace.clock.speeds"),
                d.Int("pace.clock.default_speed_index"));
        }

        // --------------------------------- calendar ------------------------------------

        /// <summary>Gregorian leap-year rule</summary>
        public static bool IsLeap(int year)
        {
            return (year % 4 == 0 && year % 100 != 0) || year % 400 == 0;
        }

        public static int DaysInYear(int year)
        {
            return IsLeap(year) ? 365 + 1 : 365;
        }

        /// <param name="month">1..12</param>
        public static int DaysInMonth(int year, int month)
        {
            // Month outside 1..12 throws IndexOutOfRangeException on MonthDays.
            if (month == 2 && IsLeap(year)) return MonthDays[month - 1] + 1;
            return MonthDays[month - 1];
        }

        public static readonly string[] MonthNames = {
            "January", "February", "March", "April", "May", "June",
            "July", "August", "September", "October", "November", "December" };

        private static readonly int[] MonthDays = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        /// <summary>Weekday of January 1 of the given year (integer day count)</summary>
        public static DayOfWeek WeekdayOfJanuaryFirst(int year)
        {
            long a = year - 1;
            // Day count of all years before this one: 365 per year plus the Gregorian leap days.
            long d = (365L * a + a / 4L - a / 100L + a / 400L) % 7L; // days before Jan 1 of this year, modulo 7
            // Adding 1 makes January 1 of year 1 a Monday, so d = 0 gives DayOfWeek 1.
            return (DayOfWeek)((1L + d) % 7L); // 0=Sunday
        }

        // --------------------------------- speed ---------------------------------------

        /// <summary>Engine seconds one TICK occupies at the given speed</summary>
        public double SecondsPerTick(int speedIndex)
        {
            int s = Speeds[speedIndex];
            // A speed of zero or less means paused: one tick never elapses, and SecondsPerDay is
            // infinite as well.
            if (s <= 0) return double.PositiveInfinity; // Pause
            // Example: 0.5 s per tick at normal and speed 4 give 0.125 s per tick.
            return SecondsPerTickAtNormal / s;
        }

        /// <summary>Engine seconds one DAY occupies at the given speed</summary>
        public double SecondsPerDay(int speedIndex)
        {
            return SecondsPerTick(speedIndex) * TicksPerDay;
        }

        // --------------------------------- views ---------------------------------------

        /// <summary>Describe instant — integer day number plus minute of day</summary>
        public GameDateTime At(long ticks)
        {
            return At(ticks, 0.0);
        }

        /// <summary>Describe instant with a render-only fractional tick. NEVER alters simulation
        /// state; with no fraction the minute is floor(tickOfDay * 1440 / ticks_per_day).</summary>
        public GameDateTime At(long ticks, double tickFraction)
        {
            if (ticks < 0) throw new ArgumentOutOfRangeException(nameof(ticks));

            // Non-negative ticks, so division and remainder both floor.
            long day = ticks / TicksPerDay;
            long tickOfDay = ticks % TicksPerDay;

            // walk whole years from the founding year
            var t = new GameDateTime { CalendarDay = day };
            int year = FoundingYear;
            long rest = day;
            // Any 400 consecutive Gregorian years hold exactly 146097 days, whatever the start
            // year, so whole cycles are skipped before the year walk.
            long to = rest / 146097L; // 400-year cycles
            year += (int)(to * 400L);
            rest -= to * 146097L;
            // After the cycle skip this loop runs at most 400 times.
            while (rest >= DaysInYear(year)) { rest -= DaysInYear(year); year++; }
            t.Year = year;
            // DayOfYear is 1-based; rest stays 0-based for the month split.
            t.DayOfYear = (int)rest + 1;

            // split day-of-year into month/day
            int month = 1;
            int remaining = (int)rest;
            while (remaining >= DaysInMonth(year, month)) { remaining -= DaysInMonth(year, month); month++; }
            t.Month = month;
            t.Day = remaining + 1;
            // Weekday counts whole days from the founding year's January 1, so it does not depend
            // on the year walk above.
            t.Weekday = (DayOfWeek)(((int)WeekdayOfJanuaryFirst(FoundingYear) + day) % 7L);

            // minute of day: integer floor, or + render fraction floored into range
            int totalMinutes;
            if (tickFraction <= 0.0)
            {
                // Integer floor. Example: 48 ticks per day, tickOfDay 5 gives 5*1440/48 = 150
                // minutes, i.e. 02:30.
                totalMinutes = (int)(tickOfDay * 1440L / TicksPerDay);
                t.DayFraction = tickOfDay / (double)TicksPerDay;
            }
            else
            {
                double f = (tickOfDay + tickFraction) / TicksPerDay;
                // Keeps the minute below 1440, so Hour never reaches 24 and the date above stays
                // valid.
                if (f >= 1.0) f = 0.999999999; // clamp into same day, no overflow
                t.DayFraction = f;
                totalMinutes = (int)(f * 1440.0);
            }
            t.Hour = totalMinutes / 60;
            t.Minute = totalMinutes % 60;
            return t;
        }

        /// <summary>Tick at the start of the minute described.
        /// minute = floor(tick * 1440 / ticks_per_day) ⇒ tick = ceil(minute * ticks_per_day / 1440).</summary>
        public long TickAt(int year, int month, int day, int hour, int minute)
        {
            // Only the date is range-checked; the caller keeps hour in 0..23 and minute in 0..59.
            if (year < FoundingYear || month < 1 || month > 12 || day < 1 || day > DaysInMonth(year, month))
                throw new ArgumentOutOfRangeException("date");

            long days = 0;
            // Linear in the years since founding.
            for (int y = FoundingYear; y < year; y++) days += DaysInYear(y);
            for (int m = 1; m < month; m++) days += DaysInMonth(year, m);
            days += day - 1;

            long minutesInto = hour * 60 + minute; // 0..1439
            // Ceiling inverts the floor in At. Example: 48 ticks per day, minute 150 gives
            // (7200+1439)/1440 = 5, and At(5) shows 02:30 again.
            long intraDay = (minutesInto * TicksPerDay + (long)1440 - 1) / 1440; // ceil
            return days * TicksPerDay + intraDay;
        }
    }
}
