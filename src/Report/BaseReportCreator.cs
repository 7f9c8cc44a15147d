/*
 * Defines the base for report writers: one abstract CreateReport, plus static helpers that
 * subclasses use. CreateReport receives all archive, event and change rows, the saved settings,
 * and flags for which sections to include. SelectPeriod narrows those row lists to a day range
 * before writing. GetErrorCodesList turns an error bit mask into readable code numbers.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using CytaVel.Utils;

using ClosedXML.Excel;
using System.Windows;

namespace CytaVel.Report
{
    public abstract class BaseReportCreator
    {
        public abstract void CreateReport(string filename,
            IEnumerable<ArchGridViewModel> hours,
            IEnumerable<ArchGridViewModel> days,
            IEnumerable<ArchGridViewModel> months,
            IEnumerable<EventGridViewModel> events,
            IEnumerable<ChangeGridViewModel> changes,
            ArchLoader.saved_settings_t settings,
            bool useSeparateEvents,
            bool useHour,
            bool useDay,
            bool useMonth,
            bool useEvents,
            bool useChanges,
            bool useExtraSettings,
            bool useAllPeriodData,
            DateTime dtRangeFrom,
            DateTime dtRangeTo);

        /// <summary>
        /// Unless useAllPeriodData is set, keeps of each list only the rows dated on a day from
        /// dtRangeFrom to dtRangeTo, both days included, so every section and its totals come
        /// from those rows.
        /// </summary>
        protected static void SelectPeriod(bool useAllPeriodData, DateTime dtRangeFrom, DateTime dtRangeTo,
            ref IEnumerable<ArchGridViewModel> hours, ref IEnumerable<ArchGridViewModel> days,
            ref IEnumerable<ArchGridViewModel> months, ref IEnumerable<EventGridViewModel> events,
            ref IEnumerable<ChangeGridViewModel> changes)
        {
            if (useAllPeriodData) return;
            // Dates as yyyymmdd; an archive key is yyyymmddhh.
            uint from = DateTimeUtils.DateTimeToIso(dtRangeFrom.Year, dtRangeFrom.Month, dtRangeFrom.Day);
            uint to = DateTimeUtils.DateTimeToIso(dtRangeTo.Year, dtRangeTo.Month, dtRangeTo.Day);
            bool inPeriod(uint date) => date >= from && date <= to;
            // An archive key carries the hour in its last two digits, so dividing by 100 leaves
            // the yyyymmdd date that the bounds compare against; events and changes already store
            // that date. ToList fixes each result so later enumerations don't run the filter
            // again.
            hours = hours.Where(p => inPeriod(p.Original.key / 100)).ToList();
            days = days.Where(p => inPeriod(p.Original.key / 100)).ToList();
            months = months.Where(p => inPeriod(p.Original.key / 100)).ToList();
            events = events.Where(p => inPeriod(p.Original.date)).ToList();
            changes = changes.Where(p => inPeriod(p.Original.date)).ToList();
        }

        //Если установлена ошибка, возвращает ее
        public static string GetErrorCodesList(uint errors)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 32; ++i)
            {
                // Bit i maps to code i + 1, so a mask of 5 (bits 0 and 2) gives "1, 3" and a mask
                // of zero gives an empty string.
                if ((1 << i & errors) != 0)
                {
                    sb.Append((i + 1).ToString() + ", ");
                }
            }
            if (sb.Length > 0)
            {
                // Drops the trailing ", " left after the last code.
                sb.Length -= 2;
            }
            return sb.ToString();
        }
    }
}
