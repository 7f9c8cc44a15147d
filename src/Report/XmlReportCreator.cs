/*
 * Builds an Excel workbook report with ClosedXML from a meter's archive, event, change and
 * settings data, and saves it to a file. CreateReport first narrows the input sequences through
 * SelectPeriod. It then calls one print method per enabled section. Each print method fills a
 * DataTable, adds it as a worksheet named after the table, and sets column widths and alignment.
 * An hourly, daily or monthly archive gets an extra possible-volume sheet only when one of its
 * initialized records carries a minimum-flow, temperature-limit or magnet flag. The settings sheet
 * is always added last, and the file is written only after every sheet has been built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CytaVel.Utils;
using System.Data;
using ClosedXML.Excel;
using System.Runtime.CompilerServices;
using static CytaVel.ArchLoader;

namespace CytaVel.Report
{
    /// <summary>
    /// Each section becomes one worksheet whose name is the table title. Within one workbook, every
    /// title built by the calls in CreateReport differs, so no two sheets clash.
    /// </summary>
    public class XmlReportCreator : BaseReportCreator
    {
        /// <summary>
        /// Sheets appear in call order: hourly, daily and monthly archives, each followed by its
        /// possible-volume sheet if needed, then events, changes and settings. The use* flags only
        /// switch sections on or off. The period arguments are passed on, but the print methods
        /// never read them.
        /// </summary>
        public override void CreateReport(
            string filename,
            IEnumerable<ArchGridViewModel> hours,
            IEnumerable<ArchGridViewModel> days,
            IEnumerable<ArchGridViewModel> months,
            IEnumerable<EventGridViewModel> events,
            IEnumerable<ChangeGridViewModel> changes,
            saved_settings_t settings,
            bool useSeparateEvents,
            bool useHour,
            bool useDay,
            bool useMonth,
            bool useEvents,
            bool useChanges,
            bool useExtraSettings,
            bool useAllPeriodData,
            DateTime dtRangeFrom, 
            DateTime dtRangeTo)
        {
            // The sequences are passed by ref, so SelectPeriod may replace them. Every later step,
            // including the error filters below, works on whatever it leaves in the variables.
            SelectPeriod(useAllPeriodData, dtRangeFrom, dtRangeTo, ref hours, ref days, ref months, ref events, ref changes);
            XLWorkbook wb = new XLWorkbook();
            if (useHour)
            {
                printArchExcel(wb, settings, hours, 0, useAllPeriodData, dtRangeFrom, dtRangeTo);
                // This is a lazy LINQ query over hours, so each Count(), First(), Last() or
                // ToArray() on it runs the filter again. A record with IsInited false is left out
                // even if its event bits are set. A record is kept if any one of the three flags
                // is set.
                var hoursError = hours.Where(p => p.IsInited && (p.Original.events & (ErrorCodes.EC_MIN_FLOW_EXCEEDED | ErrorCodes.EC_TEMPER_LIMIT_EXCEEDED | ErrorCodes.EC_MAGNETIC_ON)) != 0);
                // The possible-volume sheet is added only when at least one record matches. With
                // no matches, the workbook gets no sheet titled with "(возм. объем)" for hours.
                if (hoursError.Count() > 0)
                {
                    printArchEventsExcel(wb, settings, hoursError, 0, useAllPeriodData, dtRangeFrom, dtRangeTo);
                }
            }
            if (useDay)
            {
                // Same pattern as the hourly block, with archType 1 giving the daily title and the
                // day-only date format.
                printArchExcel(wb, settings, days, 1, useAllPeriodData, dtRangeFrom, dtRangeTo);
                var daysError = days.Where(p => p.IsInited && (p.Original.events & (ErrorCodes.EC_MIN_FLOW_EXCEEDED | ErrorCodes.EC_TEMPER_LIMIT_EXCEEDED | ErrorCodes.EC_MAGNETIC_ON)) != 0);
                if (daysError.Count() > 0)
                {
                    printArchEventsExcel(wb, settings, daysError, 1, useAllPeriodData, dtRangeFrom, dtRangeTo);
                }
            }
            if (useMonth)
            {
                // Same pattern with archType 2. Monthly dates always print day 01, because "01" in
                // the format is copied literally.
                printArchExcel(wb, settings, months, 2, useAllPeriodData, dtRangeFrom, dtRangeTo);
                var monthsError = months.Where(p => p.IsInited && (p.Original.events & (ErrorCodes.EC_MIN_FLOW_EXCEEDED | ErrorCodes.EC_TEMPER_LIMIT_EXCEEDED | ErrorCodes.EC_MAGNETIC_ON)) != 0);
                if (monthsError.Count() > 0)
                {
                    printArchEventsExcel(wb, settings, monthsError, 2, useAllPeriodData, dtRangeFrom, dtRangeTo);
                }
            }
            if (useEvents)
            {
                // With separate events, records split on IsAlarm. Non-alarm records go to type 0,
                // titled as the event log, and alarm records go to type 1, titled as alarms. The
                // two titles differ, so both sheets can coexist.
                if (useSeparateEvents)
                {
                    var eventsWork = events.Where(p => !p.Original.IsAlarm);
                    var eventsAlarm = events.Where(p => p.Original.IsAlarm);
                    printEventsExcel(wb, settings, eventsWork, 0, useAllPeriodData, dtRangeFrom, dtRangeTo);
                    printEventsExcel(wb, settings, eventsAlarm, 1, useAllPeriodData, dtRangeFrom, dtRangeTo);
                }
                else
                {
                    // Type 2 has the same title as type 0. This is safe only because the two
                    // branches exclude each other, so at most one sheet with that name is ever
                    // added.
                    printEventsExcel(wb, settings, events, 2, useAllPeriodData, dtRangeFrom, dtRangeTo);
                }
            }
            if (useChanges)
            {
                // The changes sheet has a fixed title and is added at most once per workbook.
                printChangesExcel(wb, settings, changes, useAllPeriodData, dtRangeFrom, dtRangeTo);
            }
            // Settings are always exported.
            printSettingsExcel(wb, settings, useExtraSettings);
            // SaveAs runs only after every print call has returned. Any exception thrown above
            // leaves no file written by this call.
            wb.SaveAs(filename);
        }
        /// <summary>
        /// archType selects the title and date format: 0 hourly, 1 daily, 2 monthly. Any other
        /// value leaves the title as just " архив" and every date cell empty. Any exception is
        /// passed on, so no workbook is saved without the sheet.
        /// </summary>
        private void printArchExcel(XLWorkbook wb, saved_settings_t settings, IEnumerable<ArchGridViewModel> list, int archType, bool useAllPeriodData, 
            DateTime dtRangeFrom, DateTime dtRangeTo)
        {
            // The title must be unique in the workbook. The hourly, daily and monthly prefixes
            // keep the three archive sheets apart.
            string title = "";
            switch (archType)
            {
                case 0: title = "Часовой"; break;
                case 1: title = "Суточный"; break;
                case 2: title = "Месячный"; break;
            }
            var ctrType = MainViewModel.GetCtrType(settings.ctrType);
            title += " архив";
            var fromDate = list.Count() == 0 ? "" : list.First().Date;
            var toDate = list.Count() == 0 ? "" : list.Last().Date;
            var SERIAL = settings.serialCPX.ToString();
            var POTREB = settings.potreb;
            var FIRMWARE_STR = FirmwareUtils.FirmwareToString(settings.fwVersion);
            var POVERKA_DATE = settings.poverkaDate.ToString();
            var ELECTRO_PLOMB = settings.electroPlomba.ToString() == "0";
            var GENERATED = settings.dateTime;
            // The list is copied to an array once, so the loop and the totals can index it by
            // position. entries[0] and entries[count - 1] are also read by position below.
            var entries = list.ToArray();
            try
            {
                // hasVwk is fixed to false, so the working-volume column and the eight-value rows
                // are skipped. Every row has seven values, in the same order as the seven columns
                // added here.
                bool hasVwk = false;
                DataSet dataset = new DataSet();
                DataTable tableArch = new DataTable();
                tableArch.Columns.Add("Дата");
                tableArch.Columns.Add("V ст., [м3]\r\n(за период)");
                if (hasVwk)
                {
                    tableArch.Columns.Add("V раб., [м3]\r\n(за период)");
                }
                tableArch.Columns.Add("Темп., [°С]");
                tableArch.Columns.Add("Абс. давл., [кПа]");
                tableArch.Columns.Add("Коэф. сжим.");
                tableArch.Columns.Add("V ст., [м3]\r\n(на начало периода)");
                tableArch.Columns.Add("V ст., [м3]\r\n(на конец периода)");
                tableArch.TableName = title;
                /// Расчёт итоговой строки.
                int count = entries.Count();
                DateTime date = new DateTime();
                // archSum is only an accumulator for the totals row, built on a default date and
                // an empty storedata_t. Its fields start from whatever storedata_t holds when new.
                ArchGridViewModel archSum = new ArchGridViewModel(date, new storedata_t());
                for (int i = 0; i < count; i++)
                {
                    // vstall is the cumulative standard volume at the end of the record's period,
                    // and vst is the volume within that period. Their difference is the reading at
                    // the period start. For example, vstall 1250.5 and vst 10.25 give a start
                    // value of 1240.25, printed as "1240.2500".
                    var vstall = entries[i].Original.vstall;
                    var vstart = vstall - entries[i].Original.vst;
                    string dateString = "";
                    switch (archType)
                    {
                        case 0:
                            date = DateTimeUtils.IsoToDateTime(entries[i].Original.key);
                            // The "00" after the hour is literal, so an hourly record at 14:37
                            // would still print as "14:00". The hour comes from the record key.
                            dateString = date.ToString("dd.MM.yyyy, HH:00");
                            break;
                        case 1:
                            date = DateTimeUtils.IsoToDateTime(entries[i].Original.key);
                            dateString = date.ToString("dd.MM.yyyy");
                            break;
                        case 2:
                            date = DateTimeUtils.IsoToDateTime(entries[i].Original.key);
                            dateString = date.ToString("01.MM.yyyy");
                            break;
                    }
                    if (hasVwk)
                    {
                        tableArch.Rows.Add(dateString, entries[i].Vst, entries[i].Vwk, entries[i].Temp, entries[i].Pres, entries[i].K, vstart.ToString("F4"), vstall.ToString("F4"));
                    }
                    else
                    {
                        tableArch.Rows.Add(dateString, entries[i].Vst, entries[i].Temp, entries[i].Pres, entries[i].K, vstart.ToString("F4"), vstall.ToString("F4"));
                    }
                    // Volumes are summed for the totals row. Temperature, pressure and
                    // compressibility are also summed here, but only so they can be averaged after
                    // the loop.
                    archSum.Original.vst += entries[i].Original.vst;
                    archSum.Original.v += entries[i].Original.v;
                    archSum.Original.t += entries[i].Original.t;
                    archSum.Original.p += entries[i].Original.p;
                    archSum.Original.ksgf += entries[i].Original.ksgf;
                }
                // The guard avoids dividing by zero and indexing an empty array. An empty list
                // yields a sheet with only the header row and no totals.
                if (count > 0)
                {
                    /// Расчёт показаний. Определяем диапазон.
                    var first_vstall = entries[0].Original.vstall;
                    // The oldest record's vstall minus its own vst is the reading at the start of
                    // the whole range. For example, with records newest-first, day 2 (vstall 120,
                    // vst 20) and day 1 (vstall 100, vst 15), the start value is 85, the end value
                    // is 120, and the total vst is 35.
                    var first_vst = entries[count - 1].Original.vstall - entries[count - 1].Original.vst;
                    // Temperature, pressure and compressibility are averages over the records, not
                    // sums. For example, temperatures 10, 12 and 14 sum to 36, and 36 / 3 gives
                    // 12.
                    var avg_t = archSum.Original.t / count;
                    var avg_p = archSum.Original.p / count;
                    var avg_ksgf = archSum.Original.ksgf / count;

                    string val_last_key = "";
                    string val_first_key = "";
                    switch (archType)
                    {
                        case 0:
                            // The oldest record is the last one; no totals element is in the list.
                            date = DateTimeUtils.IsoToDateTime(entries[count - 1].Original.key);
                            val_last_key = date.ToString("dd.MM.yyyy, HH:00");
                            date = DateTimeUtils.IsoToDateTime(entries[0].Original.key);
                            val_first_key = date.ToString("dd.MM.yyyy, HH:00");
                            break;
                        case 1:
                            date = DateTimeUtils.IsoToDateTime(entries[count - 1].Original.key);
                            val_last_key = date.ToString("dd.MM.yyyy");
                            date = DateTimeUtils.IsoToDateTime(entries[0].Original.key);
                            val_first_key = date.ToString("dd.MM.yyyy");
                            break;
                        case 2:
                            date = DateTimeUtils.IsoToDateTime(entries[count - 1].Original.key);
                            val_last_key = date.ToString("01.MM.yyyy");
                            date = DateTimeUtils.IsoToDateTime(entries[0].Original.key);
                            val_first_key = date.ToString("01.MM.yyyy");
                            break;
                    }
                    var vals = new string[0];
                    if (hasVwk)
                    {
                        // In the start and end columns, the date and the value share one cell,
                        // separated by a CRLF line break. Values use the same F4, F2 and F3
                        // precisions as the per-record columns.
                        tableArch.Rows.Add("ИТОГО", archSum.Original.vst.ToString("F4"), archSum.Original.v.ToString("F4"),
                                            avg_t.ToString("F2"), avg_p.ToString("F3"), avg_ksgf.ToString("F4"),
                                            val_last_key + "\r\n" + first_vst.ToString("F4"),
                                            val_first_key + "\r\n" + first_vstall.ToString("F4"));
                    }
                    else
                    {
                        // This totals row has seven values, matching the seven columns built while
                        // hasVwk is false.
                        tableArch.Rows.Add("ИТОГО", archSum.Original.vst.ToString("F4"),
                                            avg_t.ToString("F2"), avg_p.ToString("F3"), avg_ksgf.ToString("F4"),
                                            val_last_key + "\r\n" + first_vst.ToString("F4"),
                                            val_first_key + "\r\n" + first_vstall.ToString("F4"));
                    }
                }
                dataset.Tables.Add(tableArch);
                // The sheet is named after the table. Adding a second sheet with the same name
                // throws.
                var ws = wb.Worksheets.Add(tableArch, tableArch.TableName);
                // This sets a default width of 22 for all columns and centres every cell on the
                // sheet.
                ws.ColumnWidth = 22;
                ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            catch (Exception ex) { throw; }
        }
        /// <summary>
        /// This is called only from CreateReport, with records already filtered to those carrying
        /// at least one of the three event flags. In practice, the list is never empty here.
        /// </summary>
        private void printArchEventsExcel(XLWorkbook wb, saved_settings_t settings, IEnumerable<ArchGridViewModel> list, int archType, bool useAllPeriodData,
            DateTime dtRangeFrom, DateTime dtRangeTo)
        {
            string title = "";
            switch(archType)
            {
                case 0: title = "Часовой"; break;
                case 1: title = "Суточный"; break;
                case 2: title = "Месячный"; break;
            }
            var ctrType = MainViewModel.GetCtrType(settings.ctrType);
            // The suffix keeps this sheet's name apart from the plain archive sheet of the same
            // period, which CreateReport always adds first.
            title += " архив (возм. объем)";
            var fromDate = list.Count() == 0 ? "" : list.First().Date;
            var toDate = list.Count() == 0 ? "" : list.Last().Date;
            var SERIAL = settings.serialCPX.ToString();
            var POTREB = settings.potreb;
            var FIRMWARE_STR = FirmwareUtils.FirmwareToString(settings.fwVersion);
            var POVERKA_DATE = settings.poverkaDate.ToString();
            var ELECTRO_PLOMB = settings.electroPlomba.ToString() == "0";
            var GENERATED = settings.dateTime;
            var entries = list.ToArray();
            try
            {
                DataSet dataset = new DataSet();
                DataTable tableArch = new DataTable();
                tableArch.Columns.Add("Дата");
                tableArch.Columns.Add("Воздействие магнита, [c]");
                tableArch.Columns.Add("Выход за границы расхода, [c]");
                tableArch.Columns.Add("Выход за границы темп., [c]");
                tableArch.Columns.Add("Возм. объем, [м3]");
                tableArch.TableName = title;
                /// Расчёт итоговой строки.
                int count = entries.Count();
                DateTime date = new DateTime();
                ArchGridViewModel archSum = new ArchGridViewModel(date, new storedata_t());
                for (int i = 0; i < count; i++)
                {
                    string dateString = "";
                    switch (archType)
                    {
                        case 0:
                            date = DateTimeUtils.IsoToDateTime(entries[i].Original.key);
                            dateString = date.ToString("dd.MM.yyyy, HH:00");
                            break;
                        case 1:
                            date = DateTimeUtils.IsoToDateTime(entries[i].Original.key);
                            dateString = date.ToString("dd.MM.yyyy");
                            break;
                        case 2:
                            date = DateTimeUtils.IsoToDateTime(entries[i].Original.key);
                            dateString = date.ToString("01.MM.yyyy");
                            break;
                    }
                    // Overtime counts of zero are left blank, so only records with time spent
                    // outside limits show a number. The possible volume vsterr is always printed
                    // with four decimals, even when it is zero.
                    tableArch.Rows.Add(
                            dateString,
                            (entries[i].Original.magnetOvertime > 0 ? entries[i].Original.magnetOvertime.ToString() : string.Empty),
                            (entries[i].Original.flowOvertime > 0 ? entries[i].Original.flowOvertime.ToString() : string.Empty),
                            (entries[i].Original.tempOvertime > 0 ? entries[i].Original.tempOvertime.ToString() : string.Empty),
                            entries[i].Original.vsterr.ToString("F4")
                            );
                    // The totals sum the raw overtime seconds and vsterr over every listed record,
                    // blanks included as their zero values.
                    archSum.Original.magnetOvertime += entries[i].Original.magnetOvertime;
                    archSum.Original.flowOvertime += entries[i].Original.flowOvertime;
                    archSum.Original.tempOvertime += entries[i].Original.tempOvertime;
                    archSum.Original.vsterr += entries[i].Original.vsterr;
                }
                if (count > 0)
                {
                    // Unlike the record rows, the totals print zero sums as "0" rather than
                    // leaving the cell blank.
                    tableArch.Rows.Add("ИТОГО", archSum.Original.magnetOvertime.ToString(), archSum.Original.flowOvertime.ToString(), 
                                        archSum.Original.tempOvertime.ToString(), archSum.Original.vsterr.ToString("F4"));
                }
                dataset.Tables.Add(tableArch);
                var ws = wb.Worksheets.Add(tableArch, tableArch.TableName);
                // Width 40 leaves room for the long overtime headers.
                ws.ColumnWidth = 40;
                ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            catch (Exception ex) { throw; }
        }
        private void printEventsExcel(XLWorkbook wb, saved_settings_t settings, IEnumerable<EventGridViewModel> list, int eventsType, bool useAllPeriodData,
            DateTime dtRangeFrom, DateTime dtRangeTo)
        {
            string title = "";
            // Types 0 and 2 give the same title, and type 1 gives the alarm title. Any other value
            // leaves the title empty. CreateReport passes only 0, 1 or 2.
            switch (eventsType)
            {
                case 0:
                    title = "Журнал событий";
                    break;
                case 1:
                    title = "Алармы";
                    break;
                case 2:
                    title = "Журнал событий";
                    break;
            }
            var fromDate = list.Count() == 0 ? "" : list.First().Date;
            var toDate = list.Count() == 0 ? "" : list.Last().Date;
            var SERIAL = settings.serialCPX.ToString();
            var POTREB = settings.potreb;
            var FIRMWARE_STR = FirmwareUtils.FirmwareToString(settings.fwVersion);
            var POVERKA_DATE = settings.poverkaDate.ToString();
            var ELECTRO_PLOMB = settings.electroPlomba.ToString() == "0";
            var GENERATED = settings.dateTime;
            var entries = list.ToArray();
            try
            {
                DataSet dataset = new DataSet();
                DataTable tableGrid = new DataTable();
                tableGrid.Columns.Add("Дата и время");
                tableGrid.Columns.Add("Источник");
                tableGrid.Columns.Add("Старое значение");
                tableGrid.Columns.Add("Новое значение");
                tableGrid.Columns.Add("Статус");
                tableGrid.TableName = title;
                // Rows are copied in the given order, one per event, with their display strings.
                // There is no totals row.
                for (int i = 0; i < entries.Length; i++)
                {
                    // Five values per row match the five columns above, ending with Status.
                    tableGrid.Rows.Add(entries[i].Date, entries[i].Code, entries[i].OldVal, entries[i].NewVal, entries[i].Status);
                }
                dataset.Tables.Add(tableGrid);
                var ws = wb.Worksheets.Add(tableGrid, tableGrid.TableName);
                ws.ColumnWidth = 50;
                ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            }
            catch (Exception ex) { throw; }
        }
        private void printChangesExcel(XLWorkbook wb, saved_settings_t settings, IEnumerable<ChangeGridViewModel> list, bool useAllPeriodData,
            DateTime dtRangeFrom, DateTime dtRangeTo)
        {
            // The fixed title means this method can add its sheet to a workbook only once.
            string title = "Журнал изменений";
            var fromDate = list.Count() == 0 ? "" : list.First().Date;
            var toDate = list.Count() == 0 ? "" : list.Last().Date;
            var SERIAL = settings.serialCPX.ToString();
            var POTREB = settings.potreb;
            var FIRMWARE_STR = FirmwareUtils.FirmwareToString(settings.fwVersion);
            var POVERKA_DATE = settings.poverkaDate.ToString();
            var ELECTRO_PLOMB = settings.electroPlomba.ToString() == "0";
            var GENERATED = settings.dateTime;
            var entries = list.ToArray();
            try
            {
                DataSet dataset = new DataSet();
                DataTable tableGrid = new DataTable();
                tableGrid.Columns.Add("Дата и время");
                tableGrid.Columns.Add("Источник");
                tableGrid.Columns.Add("Старое значение");
                tableGrid.Columns.Add("Новое значение");
                tableGrid.TableName = title;
                for (int i = 0; i < entries.Length; i++)
                {
                    // Change records fill four columns. Unlike the event sheet, there is no Status
                    // column here.
                    tableGrid.Rows.Add(entries[i].Date, entries[i].Code, entries[i].OldVal, entries[i].NewVal);
                }
                dataset.Tables.Add(tableGrid);
                var ws = wb.Worksheets.Add(tableGrid, tableGrid.TableName);
                ws.ColumnWidth = 50;
                ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            }
            catch (Exception ex) { throw; }
        }
        /// <summary>
        /// This writes a two-column parameter/value table. Row order is the order of the drawLine
        /// calls, and the device-specific rows are appended only when useExtraSettings is set.
        /// </summary>
        private void printSettingsExcel(XLWorkbook wb, saved_settings_t settings, bool useExtraSettings)
        {
            try
            {
                DataTable tableSettings = new DataTable();
                // The local function captures tableSettings, so each call appends one row to it.
                // The columns are added before the first call, which is what makes the two-value
                // rows fit.
                void drawLine(string header, string value)
                {
                    tableSettings.Rows.Add(header, value);
                }
                tableSettings.Columns.Add("Параметр");
                tableSettings.Columns.Add("Значение");
                tableSettings.TableName = "Настройки";
                // Fixed-point precision differs per setting: F3 for pressure and flow, F4 for
                // compressibility, F2 for temperatures.
                drawLine("Условно-постоянное значение абсолютного давления, кПа", settings.p.ToString("F3"));
                drawLine("Условно-постоянное значение коэффициента сжимаемости", settings.ksgf.ToString("F4"));
                drawLine("Договорное значение расхода в стандартных условиях (С.У.), м³/ч", settings.limits.qcTerm.ToString("F3"));
                drawLine("Нижняя граница контроля измеренной температуры, °C", settings.limits.t_min.ToString("F2"));
                drawLine("Подстановочное значение темп. при выходе за нижнюю границу контроля, °C", settings.limits.terr_min.ToString("F2"));
                drawLine("Верхняя граница контроля измеренной температуры, °C", settings.limits.t_max.ToString("F2"));
                drawLine("Подстановочное значение темп. при выходе за верхнюю границу контроля, °C", settings.limits.terr_max.ToString("F2"));
                // Enum settings are cast to int and turned into display text by MainViewModel
                // lookups.
                drawLine("Действие при выходе температуры за нижний предел контроля", MainViewModel.GetCBTOption((int)settings.limits.tOptionMin));
                drawLine("Действие при выходе температуры за верхний предел контроля", MainViewModel.GetCBTOption((int)settings.limits.tOptionMax));
                drawLine("Действие при воздействии магнитом на счетный механизм", MainViewModel.GetCBMagnetOption((int)settings.limits.magnetOption));
                drawLine("Действие при выходе за минимальный расход", MainViewModel.GetCBFlowMinOption((int)settings.limits.flowMinOption));
                drawLine("Контрактный час", settings.contract_hour.ToString());
                drawLine("Контрактный день", settings.contractDay.ToString());
                drawLine("Период измерения температуры, сек", settings.temperMeasTime.ToString());
                // Flags map 0 to index 0 and any nonzero value to index 1. So only the first two
                // entries of the option arrays are ever read.
                drawLine("Дисплей всегда включен", MainViewModel.CBYesNo[settings.lcd_always_on == 0 ? 0 : 1]);
                drawLine("Автоматическая прокрутка меню дисплея", MainViewModel.CBOnOffStatesF[settings.rotate_menu == 0 ? 0 : 1]);
                drawLine("Показывать рабочий объем", MainViewModel.CBYesNo[settings.showVrab == 0 ? 0 : 1]);
                drawLine("Функция мониторинга газоанализатора", MainViewModel.CBOnOffStatesF[settings.monitorGas == 0 ? 0 : 1]);
                drawLine("Атмосферное давление измеряется", MainViewModel.CBYesNo[settings.patm_meas == 0 ? 0 : 1]);
                drawLine("Потребитель", settings.potreb);
                drawLine("Адрес установки", settings.potrebAddr);
                // Any nonzero value reads as enabled.
                drawLine("Отправка на сервер НЕО", settings.gprs_home_server_enabled == 0 ? "Отключена" : "Включена");
                // Trim() on a null host, PIN or USSD string would throw, and the report is not
                // saved.
                drawLine("Адрес сервера и порт", settings.gprs.host.Trim().Length == 0 ? "Отсутствует" : settings.gprs.host.Trim());
                drawLine("ПИН-код сим-карты", settings.gprs.pinCode.Trim().Length == 0 ? "Отсутствует" : settings.gprs.pinCode.Trim());
                drawLine("USSD команда баланса", settings.gprs.ussd.Trim().Length == 0 ? "Отсутствует" : settings.gprs.ussd.Trim());
                drawLine("Минимальный уровень сигнала", settings.gprs.gprsSignalLevelMin.ToString());
                drawLine("Минимальная температура отправки, °C", settings.gprs.gprsTempMin.ToString());
                drawLine("Записывать в журнал неудачные попытки отправки", MainViewModel.CBYesNo[settings.gprs_log_failed == 0 ? 0 : 1]);
                drawLine("Записывать в журнал успешные отправки", MainViewModel.CBYesNo[settings.gprs_log_success == 0 ? 0 : 1]);
                // The network mode value is passed as it stands to the lookup, with no mapping to
                // 0 or 1 first.
                drawLine("Использовать только сеть GPRS/2G", MainViewModel.GetGprsNetMode(settings.gprs_force_use_gprs));
                drawLine("Отправка на сервер MQTT", settings.gprs_mqtt_server_enabled == 0 ? "Отключена" : "Включена");
                // A host that is blank after trimming shows as absent. Otherwise, the trimmed text
                // is shown.
                drawLine("Адрес сервера и порт MQTT", settings.gprs.hostMqtt.Trim().Length == 0 ? "Отсутствует" : settings.gprs.hostMqtt.Trim());
                if (useExtraSettings)
                {
                    drawLine("Калибровочное сопротивление", settings.calResist.ToString());
                    drawLine("Коэффициент 1, л", settings.kimpC.ToString());
                    drawLine("Коэф. А объема одного оборота счетчика", settings.kimpA.ToString());
                    drawLine("Коэф. B объема одного оборота счетчика", settings.kimpB.ToString());
                    drawLine("Смещение температуры платы, °C", settings.tempInternalOffset.ToString());
                    drawLine("Калибровочный коэффициент при -30 °C", settings.coef0.ToString());
                    drawLine("Калибровочный коэффициент при 60 °C", settings.coef1.ToString());
                    drawLine("Порог чувствительности счетного механизма, м³/ч", settings.flowSense.ToString());
                    drawLine("Минимальное значение расхода С.У., м³/ч", settings.flowMin.ToString());
                    drawLine("Максимальное значение расхода С.У., м³/ч", settings.flowMax.ToString());
                    drawLine("Тип клапана", MainViewModel.GetValveType(settings.valveType));
                    drawLine("Полярность клапана", MainViewModel.GetValvePolType(settings.valvePolType));
                    drawLine("Максимальное время ожидания расхода при открытии клапана, с", settings.valveOpenTimerMax.ToString());
                    drawLine("Пороговое значение 0% емкости осн. батареи, В", settings.vbat1MinDetect.ToString("F1"));
                    drawLine("Пороговое значение 10% емкости осн. батареи, В", settings.vbat2MinDetect.ToString("F1"));
                    drawLine("Калибровка расхода", MainViewModel.CBOnOffStatesF[settings.useFlowCalib == 0 ? 0 : 1]);
                    // Seven calibration points are written, each as two rows: the uncalibrated
                    // measured flow, then the relative error. flowCalibcoefs must have at least
                    // seven rows and two columns, or indexing throws and no report is saved.
                    for (int i = 0; i < 7; i++)
                    {
                        drawLine($"Калибровка расхода. Изм.расход некалиб. Р.У.,л/ч. Точка {i + 1}", settings.flowCalibcoefs[i, 0].ToString());
                        drawLine($"Калибровка расхода. Отн. погрешность,%. Точка {i + 1}", settings.flowCalibcoefs[i, 1].ToString());
                    }
                    // Here, only a value of exactly 1 maps to index 1. Any other value, including
                    // 2, maps to index 0, unlike the zero/nonzero flags above.
                    drawLine("Ограничение попыток ввода пароля поставщика", MainViewModel.CBOnOffStatesS[settings.sup_pwd_change_limiter_enabled == 1 ? 1 : 0]);
                    drawLine("Регистрационный код", settings.regcode);
                    drawLine("Лицензия", settings.userlic);
                    drawLine("Статус лицензии", settings.licRegistered.ToString());
                    drawLine("Текущая измеренная температура, °C", settings.uncalibTemp.ToString("F3"));
                    drawLine("Температура платы при калибровке, °C", settings.tempInternalSaved.ToString("F3"));
                    drawLine("Текущая температура платы, °C", settings.tempInternal.ToString("F3"));
                    drawLine("Напряжение процессора, В", settings.vdda.ToString("F3"));
                    drawLine("Напряжение основной батареи, В", settings.mainBatteryVolt.ToString("F3"));
                }
                var ws = wb.Worksheets.Add(tableSettings, tableSettings.TableName);
                ws.ColumnWidth = 50;
                ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // These overrides come after the sheet-wide width of 50. Column 1 holds the long
                // parameter names and column 2 holds the values.
                ws.Column(1).Width = 80;
                ws.Column(2).Width = 40;
                // The loop walks from the last used row down to row 2, so the header in row 1
                // keeps the sheet-wide centring. Every parameter row becomes left-aligned. The
                // table always has rows, so LastRowUsed finds one.
                for (int row = ws.LastRowUsed().RowNumber(); row >= 2; row--)
                {
                    ws.Row(row).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                }
            }
            catch (Exception ex) { throw; }
        }
    }
}
