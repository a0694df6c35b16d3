using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace GaldeBex
{
    class RepeatEventsHelper
    {
        private static int maxOccurences = 52;

        /// <summary>
        /// Throws ArgumentException for any type other than daily, weekly, monthly or MonthNth, so
        /// calling RecurrencePatternIsValid first avoids the throw.
        /// </summary>
        public static List<System.DateTime> GetRecurranceDates(RecurrencePattern pattern)
        {
            List<System.DateTime> recurrenceDates=null;
            
            switch (pattern.RecurrenceType)
            {
                case OlRecurrenceType.olRecursDaily: //Daily
                    recurrenceDates = GetDailyRecurrence(pattern);
                    break;
                case OlRecurrenceType.olRecursWeekly: //Weekly
                    recurrenceDates = GetWeeklyRecurrence(pattern);
                    break;
                case OlRecurrenceType.olRecursMonthly: //Monthly
                    recurrenceDates = GetMonthlyRecurrence(pattern);
                    break;
                case OlRecurrenceType.olRecursMonthNth: // MonthNth
                    recurrenceDates = GetMonthlyNthRecurrence(pattern);
                    break;
                default:
                    throw new ArgumentException("Unsupported operation: Cannot accept booking more than 52 weeks apart");
            }

            return recurrenceDates;
        }

        /// <summary>
        /// Returns false with a reason in feedback; the limits are 52 occurrences for daily and
        /// weekly and 12 for monthly.
        /// </summary>
        public static Boolean RecurrencePatternIsValid(RecurrencePattern pattern, out string feedback)
        {
            feedback = "Pattern OK";
            // One occurrence or fewer is treated as not recurring and fails before the type is
            // checked.
            if (pattern.Occurrences <= 1)
            {
                feedback = "RecurrencePattern is not recurring";
                return false;
            }

            Boolean isValid = true;
            switch (pattern.RecurrenceType)
            {
                case OlRecurrenceType.olRecursDaily: //Daily
                    if (pattern.Occurrences > maxOccurences)
                    {
                        feedback = "error olRecursDaily";
                        isValid = false;
                    }
                    break;
                case OlRecurrenceType.olRecursWeekly: //Weekly
                    if (pattern.Occurrences > maxOccurences)
                    {
                        feedback = "error olRecursWeekly";
                        isValid = false;
                    }
                    break;
                case OlRecurrenceType.olRecursMonthly: //Monthly
                    // lets limit Monthly schedule to a year, for now.. that should enough.
                    if (pattern.Occurrences > 12)
                    {
                        feedback = "error olRecursMonthly";
                        isValid = false;
                    }
                    break;
                case OlRecurrenceType.olRecursMonthNth: // MonthNth
                    // lets limit Monthly schedule to a year, for now.. that should enough.
                    if (pattern.Interval*pattern.Occurrences > 12)
                    {
                        feedback = "error olRecursMonthNth";
                        isValid = false;
                    }
                    break;
                default:
                    feedback = "Unsupported operation: Cannot accept booking more than 52 weeks apart";
                    isValid = false;
                    break;
            }

            return isValid;
        }

        private static List<DateTime> GetDailyRecurrence(RecurrencePattern pattern)
        {
            var dates = new List<DateTime>(pattern.Occurrences);

            // Seconds are dropped; only the date of PatternStartDate and the hour and minute of
            // StartTime are kept.
            var current = new DateTime(
                pattern.PatternStartDate.Year,
                pattern.PatternStartDate.Month,
                pattern.PatternStartDate.Day,
                pattern.StartTime.TimeOfDay.Hours, pattern.StartTime.TimeOfDay.Minutes, 0);

            for (int i = 0; i < pattern.Occurrences; ++i)
            {
                // With Interval 0 or less nothing is added, so the list comes back empty rather
                // than repeating one date forever.
                if (pattern.Interval > 0)
                {
                    dates.Add(current);
                    current = current.AddDays(pattern.Interval);
                }
            }

            return dates;            
        }

        private static List<DateTime> GetWeeklyRecurrence(RecurrencePattern pattern)
        {
            var dates = new List<DateTime>();

            var startingtDate = new DateTime(
                pattern.PatternStartDate.Year,
                pattern.PatternStartDate.Month,
                pattern.PatternStartDate.Day,
                pattern.StartTime.TimeOfDay.Hours, pattern.StartTime.TimeOfDay.Minutes, 0);

            // i is advanced only when a day matches the mask, so each pass scans one Sunday to
            // Saturday week and stops as soon as Occurrences dates are collected.
            for (int i = 0; i < pattern.Occurrences;)
            {
                // The first scan starts on the pattern start date itself and runs to the end of its
                // week; later scans start on a Sunday.
                var currentDate = startingtDate;
                for (int j = (int)currentDate.DayOfWeek; j < 7 && i < pattern.Occurrences; ++j)
                {
                    // DayOfWeek runs Sunday=0..Saturday=6, so 2^day gives the bit for that weekday
                    // in DayOfWeekMask; e.g. Wednesday is 3, giving 8.
                    int power = Convert.ToInt32(Math.Pow(2, (int)currentDate.DayOfWeek));
                    if ((power & (int)pattern.DayOfWeekMask) == power)
                    {
                        dates.Add(currentDate);
                        ++i;
                    }
                    currentDate = currentDate.AddDays(1);
                }
                // Scanned weeks are Interval weeks apart; with Interval 2, a start on Wednesday the
                // 3rd scans the 3rd-6th, then Sunday the 14th to the 20th.
                startingtDate = startingtDate.AddDays(7 * pattern.Interval - (int)startingtDate.DayOfWeek);
            }

            return dates;
        }

        private static List<DateTime> GetMonthlyRecurrence(RecurrencePattern pattern)
        {
            var dates = new List<DateTime>(pattern.Occurrences);

            var start = new DateTime(
                pattern.PatternStartDate.Year,
                pattern.PatternStartDate.Month,
                pattern.PatternStartDate.Day,
                pattern.StartTime.TimeOfDay.Hours, pattern.StartTime.TimeOfDay.Minutes, 0);
            var current = start;
            
            for (int i = 0; i < pattern.Occurrences; ++i)
            {
                if (pattern.Interval > 0)
                {
                    dates.Add(current);
                    // Counted from the start each time, so AddMonths clamps to the last day of a
                    // shorter month only for that month; e.g. Jan 31 gives Feb 29, then Mar 31.
                    current = start.AddMonths(pattern.Interval * (i + 1));
                }
            }

            return dates;            
        }

        private static List<DateTime> GetMonthlyNthRecurrence(RecurrencePattern pattern)
        {
            var dates = new List<DateTime>(pattern.Occurrences);

            var current = new DateTime(
                pattern.PatternStartDate.Year,
                pattern.PatternStartDate.Month,
                pattern.PatternStartDate.Day,
                pattern.StartTime.TimeOfDay.Hours, pattern.StartTime.TimeOfDay.Minutes, 0);
            
            for (int i = 0; i < pattern.Occurrences; ++i)
            {
                // The next date is the Instance-th day in DayOfWeekMask of the month Interval months
                // on, e.g. the second Tuesday; an Instance of 5 gives the last such day.
                if (pattern.Interval > 0)
                {
                    dates.Add(current);
                    var day = new DateTime(current.Year, current.Month, 1, current.Hour, current.Minute, 0).AddMonths(pattern.Interval);
                    for (int month = day.Month, found = 0; day.Month == month; day = day.AddDays(1))
                    {
                        if (((int)pattern.DayOfWeekMask & (1 << (int)day.DayOfWeek)) != 0 && ++found <= pattern.Instance)
                        {
                            current = day;
                        }
                    }
                }
            }

            return dates;            
        }
    }
}
