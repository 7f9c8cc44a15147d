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

        //Если установлена ошибка, возвращает ее
        public static string GetErrorCodesList(uint errors)
        {
            // Bit i is reported as code i+1, e.g. 5 gives "1, 3". No set bits gives an empty
            // string.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 32; ++i)
            {
                // int & uint is evaluated as long, so 1 << 31 still tests bit 31.
                if ((1 << i & errors) != 0)
                {
                    sb.Append((i + 1).ToString() + ", ");
                }
            }
            if (sb.Length > 0)
            {
                // Removes the trailing ", " after the last code.
                sb.Length -= 2;
            }
            return sb.ToString();
        }
    }
}
