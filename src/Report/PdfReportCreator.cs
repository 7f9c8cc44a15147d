/*
 * Builds a multi-section PDF report from meter archive records, event and change logs and device
 * settings, using PDFsharp drawing. CreateReport narrows the input sequences to the chosen period,
 * then calls one print method per enabled section in a fixed order. A page counter is passed by
 * ref through every call, so numbering runs on across sections, and the settings table is always
 * added last. Each print method follows the same page pattern: add an A4 page, draw the
 * identifying header block and a title, add table rows until the next row would cross a fixed y
 * limit, draw the column rules and the signature footer, then start another page while records
 * remain. The two archive tables append a placeholder record that sums values as rows are drawn
 * and is printed last as a shaded totals row.
 */
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using CytaVel.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using static CytaVel.ArchLoader;

namespace CytaVel.Report
{
    /// <summary>
    /// Declares no fields, so every table's state lives in locals and in the page counter that
    /// CreateReport passes by ref to each print method.
    /// </summary>
    public class PdfReportCreator : BaseReportCreator
    {

        /// <summary>
        /// Builds the whole document in memory and writes it to filename once. Sections appear in
        /// this order: hourly, daily and monthly archives, each followed by its disturbed-volume
        /// table when it has matching records, then events, then changes, then settings. An empty
        /// but enabled section still produces one page with the table header and footer only,
        /// because every print method adds at least one page.
        /// </summary>
        public override void CreateReport(string filename,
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
            // Called before any of the print methods create an XFont, so the "Arial" fonts built
            // in them are looked up through this registration.
            ReportFontResolver.Register();
            // Every sequence goes in by ref, so all later code, including the disturbed-record
            // filters, works on whatever SelectPeriod leaves in these variables rather than on the
            // caller's originals.
            SelectPeriod(useAllPeriodData, dtRangeFrom, dtRangeTo, ref hours, ref days, ref months, ref events, ref changes);
            // Pages are appended in call order, so the order of the calls below is the page order
            // of the saved file.
            PdfDocument document = new PdfDocument();
            // Starts at 1 and is raised by one for each page drawn; since every print method takes
            // it by ref, the next section starts on the following number.
            int pageNum = 1;


            if (useHour)
            {
                // Archive type 0 selects the hourly title and the hour-precision date format
                // inside printArchPdf.
                printArchPdf(document, settings, hours, 0, useAllPeriodData, dtRangeFrom, dtRangeTo, ref pageNum);
                // A record counts as disturbed when it is initialised and its events mask has at
                // least one of the three flags set: the AND with the combined mask is non-zero as
                // soon as any single flag is present. A record with only the magnetic flag
                // qualifies; an uninitialised record never does, whatever its mask holds.
                IEnumerable<ArchGridViewModel> hoursDisturbed = hours.Where(p => p.IsInited && (p.Original.events & (ErrorCodes.EC_MIN_FLOW_EXCEEDED | ErrorCodes.EC_TEMPER_LIMIT_EXCEEDED | ErrorCodes.EC_MAGNETIC_ON)) != 0);
                // Unlike the archive table above, which is printed even when empty, the disturbed
                // table is only added when at least one record qualifies.
                if (hoursDisturbed.Count() > 0)
                    printArchEventsPdf(document, settings, hoursDisturbed, 0, useAllPeriodData, dtRangeFrom, dtRangeTo, ref pageNum);
            }

            if (useDay)
            {
                // Same two steps as the hourly block, with type 1 selecting the daily title and
                // date-only format.
                printArchPdf(document, settings, days, 1, useAllPeriodData, dtRangeFrom, dtRangeTo, ref pageNum);
                IEnumerable<ArchGridViewModel> daysDisturbed = days.Where(p => p.IsInited && (p.Original.events & (ErrorCodes.EC_MIN_FLOW_EXCEEDED | ErrorCodes.EC_TEMPER_LIMIT_EXCEEDED | ErrorCodes.EC_MAGNETIC_ON)) != 0);
                if (daysDisturbed.Count() > 0)
                    printArchEventsPdf(document, settings, daysDisturbed, 1, useAllPeriodData, dtRangeFrom, dtRangeTo, ref pageNum);
            }

            if (useMonth)
            {
                // Type 2 selects the monthly title; row dates in the print methods are then shown
                // as the first day of the month.
                printArchPdf(document, settings, months, 2, useAllPeriodData, dtRangeFrom, dtRangeTo, ref pageNum);
                IEnumerable<ArchGridViewModel> monthsDisturbed = months.Where(p => p.IsInited && (p.Original.events & (ErrorCodes.EC_MIN_FLOW_EXCEEDED | ErrorCodes.EC_TEMPER_LIMIT_EXCEEDED | ErrorCodes.EC_MAGNETIC_ON)) != 0);
                if (monthsDisturbed.Count() > 0)
                    printArchEventsPdf(document, settings, monthsDisturbed, 2, useAllPeriodData, dtRangeFrom, dtRangeTo, ref pageNum);
            }

            if (useEvents)
            {
                // With separate events, the journal is split into two tables by the alarm flag;
                // otherwise one combined table is printed.
                if (useSeparateEvents)
                {
                    // The two Where filters are complementary, so every event lands in exactly one
                    // of the two tables.
                    IEnumerable<EventGridViewModel> onlyEvents = events.Where(p => !p.Original.IsAlarm);
                    IEnumerable<EventGridViewModel> onlyAlarms = events.Where(p => p.Original.IsAlarm);

                    // Type 0 gives the event-journal title; both calls run even when one filter is
                    // empty, which still yields a page with only the table header.
                    printEventsPdf(document, settings, onlyEvents, 0, useAllPeriodData, dtRangeFrom, dtRangeTo, ref pageNum);
                    // Type 1 gives the alarms title for the alarm-only subset.
                    printEventsPdf(document, settings, onlyAlarms, 1, useAllPeriodData, dtRangeFrom, dtRangeTo, ref pageNum);
                }
                else
                {
                    // Type 2 prints the unsplit journal under the same title as type 0.
                    printEventsPdf(document, settings, events, 2, useAllPeriodData, dtRangeFrom, dtRangeTo, ref pageNum);
                }
            }

            if (useChanges)
            {
                // The change log has a single fixed layout, so no type code is passed.
                printChangesPdf(document, settings, changes, useAllPeriodData, dtRangeFrom, dtRangeTo, ref pageNum);
            }

            // Runs regardless of the section flags; useExtraSettings only adds extra rows to the
            // table.
            printSettingsPdf(document, settings, useExtraSettings, ref pageNum);



            // Save runs only after every section has been added. A section that fails passes its
            // exception on, so no incomplete file is written.
            document.Save(filename);
        }

        /// <summary>
        /// Fills a two-column parameter/value table from the settings structure and draws it over
        /// as many pages as needed. The rows are first collected into a linked list, in the order
        /// of the AddParam calls, then copied into an array that the page loop reads by index.
        /// There are 32 base rows, and 71 when the extra block is included.
        /// </summary>
        private void printSettingsPdf(PdfDocument document, saved_settings_t settings, bool useExtraSettings, ref int pageNum)
        {
            // Appends at the tail, so the row order in the PDF is exactly the order of the calls
            // below.
            void AddParam(LinkedList<Tuple<string, string>> list, string param, string value)
            {
                list.AddLast(new Tuple<string, string>(param, value));
            }
            // The catch only rethrows with throw;, so the caller receives the original exception
            // and stack trace and CreateReport never reaches Save.
            try
            {
                LinkedList<Tuple<string, string>> first = new LinkedList<Tuple<string, string>>();
                // Numeric values are fixed-point formatted: F3 gives three decimals, so a pressure
                // of 101.325 prints as "101.325" and 100 as "100.000".
                AddParam(first, "Условно-постоянное значение абсолютного давления, кПа", settings.p.ToString("F3"));
                AddParam(first, "Условно-постоянное значение коэффициента сжимаемости", settings.ksgf.ToString("F4"));
                AddParam(first, "Договорное значение расхода в стандартных условиях (С.У.), м³/ч", settings.limits.qcTerm.ToString("F3"));
                AddParam(first, "Нижняя граница контроля измеренной температуры, °C", settings.limits.t_min.ToString("F2"));
                AddParam(first, "Подстановочное значение темп. при выходе за нижнюю границу контроля, °C", settings.limits.terr_min.ToString("F2"));
                AddParam(first, "Верхняя граница контроля измеренной температуры, °C", settings.limits.t_max.ToString("F2"));
                AddParam(first, "Подстановочное значение темп. при выходе за верхнюю границу контроля, °C", settings.limits.terr_max.ToString("F2"));
                // The enum options are cast to int and turned into display text by MainViewModel
                // lookups, so the PDF shows the same wording as the application's option lists.
                AddParam(first, "Действие при выходе температуры за нижний предел контроля", MainViewModel.GetCBTOption((int)settings.limits.tOptionMin));
                AddParam(first, "Действие при выходе температуры за верхний предел контроля", MainViewModel.GetCBTOption((int)settings.limits.tOptionMax));
                AddParam(first, "Действие при воздействии магнитом на счетный механизм", MainViewModel.GetCBMagnetOption((int)settings.limits.magnetOption));
                AddParam(first, "Действие при выходе за минимальный расход", MainViewModel.GetCBFlowMinOption((int)settings.limits.flowMinOption));
                AddParam(first, "Контрактный час", settings.contract_hour.ToString());
                AddParam(first, "Контрактный день", settings.contractDay.ToString());
                AddParam(first, "Период измерения температуры, сек", settings.temperMeasTime.ToString());
                // Any non-zero flag maps to index 1 and only zero maps to index 0, so a raw value
                // of 2 or 255 prints the same as 1.
                AddParam(first, "Дисплей всегда включен", MainViewModel.CBYesNo[settings.lcd_always_on == 0 ? 0 : 1]);
                AddParam(first, "Автоматическая прокрутка меню дисплея", MainViewModel.CBOnOffStatesF[settings.rotate_menu == 0 ? 0 : 1]);
                AddParam(first, "Показывать рабочий объем", MainViewModel.CBYesNo[settings.showVrab == 0 ? 0 : 1]);
                AddParam(first, "Функция мониторинга газоанализатора", MainViewModel.CBOnOffStatesF[settings.monitorGas == 0 ? 0 : 1]);
                AddParam(first, "Атмосферное давление измеряется", MainViewModel.CBYesNo[settings.patm_meas == 0 ? 0 : 1]);
                // Consumer name and address go into the table as stored, without trimming, unlike
                // the host, PIN and USSD strings below.
                AddParam(first, "Потребитель", settings.potreb);
                AddParam(first, "Адрес установки", settings.potrebAddr);
                // Server sending is shown as one of two fixed words chosen by zero versus
                // non-zero.
                AddParam(first, "Отправка на сервер НЕО", settings.gprs_home_server_enabled == 0 ? "Отключена" : "Включена");
                // The value is trimmed before both the emptiness test and display, so a host made
                // only of spaces prints the placeholder for an absent value.
                AddParam(first, "Адрес сервера и порт", settings.gprs.host.Trim().Length == 0 ? "Отсутствует" : settings.gprs.host.Trim());
                AddParam(first, "ПИН-код сим-карты", settings.gprs.pinCode.Trim().Length == 0 ? "Отсутствует" : settings.gprs.pinCode.Trim());
                AddParam(first, "USSD команда баланса", settings.gprs.ussd.Trim().Length == 0 ? "Отсутствует" : settings.gprs.ussd.Trim());
                AddParam(first, "Минимальный уровень сигнала", settings.gprs.gprsSignalLevelMin.ToString());
                AddParam(first, "Минимальная температура отправки, °C", settings.gprs.gprsTempMin.ToString());
                AddParam(first, "Записывать в журнал неудачные попытки отправки", MainViewModel.CBYesNo[settings.gprs_log_failed == 0 ? 0 : 1]);
                AddParam(first, "Записывать в журнал успешные отправки", MainViewModel.CBYesNo[settings.gprs_log_success == 0 ? 0 : 1]);
                // The network mode comes from MainViewModel without an int cast, so the lookup
                // takes the field as stored.
                AddParam(first, "Режим работы сети", MainViewModel.GetGprsNetMode(settings.gprs_force_use_gprs));



                // The MQTT pair follows the same zero/non-zero and trim-or-placeholder rules as
                // the server rows above.
                AddParam(first, "Отправка на сервер MQTT", settings.gprs_mqtt_server_enabled == 0 ? "Отключена" : "Включена");
                AddParam(first, "Адрес сервера и порт MQTT", settings.gprs.hostMqtt.Trim().Length == 0 ? "Отсутствует" : settings.gprs.hostMqtt.Trim());
                // The extra rows are appended after every base row, so enabling them only
                // lengthens the table and never reorders the earlier rows.
                if (useExtraSettings)
                {
                    // These calibration values use default ToString with no fixed format, so their
                    // decimals depend on the value and the current culture.
                    AddParam(first, "Калибровочное сопротивление", settings.calResist.ToString());
                    AddParam(first, "Коэффициент 1, л", settings.kimpC.ToString());
                    AddParam(first, "Коэф. А объема одного оборота счетчика", settings.kimpA.ToString());
                    AddParam(first, "Коэф. B объема одного оборота счетчика", settings.kimpB.ToString());
                    AddParam(first, "Смещение температуры платы, °C", settings.tempInternalOffset.ToString());
                    AddParam(first, "Калибровочный коэффициент при -30 °C", settings.coef0.ToString());
                    AddParam(first, "Калибровочный коэффициент при 60 °C", settings.coef1.ToString());
                    AddParam(first, "Порог чувствительности счетного механизма, м³/ч", settings.flowSense.ToString());
                    AddParam(first, "Минимальное значение расхода С.У., м³/ч", settings.flowMin.ToString());
                    AddParam(first, "Максимальное значение расхода С.У., м³/ч", settings.flowMax.ToString());
                    AddParam(first, "Тип клапана", MainViewModel.GetValveType(settings.valveType));
                    AddParam(first, "Полярность клапана", MainViewModel.GetValvePolType(settings.valvePolType));
                    AddParam(first, "Максимальное время ожидания расхода при открытии клапана, с", settings.valveOpenTimerMax.ToString());
                    // F1 keeps one decimal for the battery thresholds, so 3.45 is rounded to a
                    // single decimal digit.
                    AddParam(first, "Пороговое значение 0% емкости осн. батареи, В", settings.vbat1MinDetect.ToString("F1"));
                    AddParam(first, "Пороговое значение 10% емкости осн. батареи, В", settings.vbat2MinDetect.ToString("F1"));
                    AddParam(first, "Калибровка расхода", MainViewModel.CBOnOffStatesF[settings.useFlowCalib == 0 ? 0 : 1]);
                    // flowCalibcoefs is read as seven points with two values each: column 0 is the
                    // uncalibrated measured flow and column 1 the relative error, for point
                    // indices 0 through 6. The array must have at least seven rows and two
                    // columns, or this block throws and no file is saved.
                    AddParam(first, "Калибровка расхода. Изм.расход некалиб. Р.У.,л/ч. Точка 1", settings.flowCalibcoefs[0, 0].ToString());
                    AddParam(first, "Калибровка расхода. Отн. погрешность,%. Точка 1", settings.flowCalibcoefs[0, 1].ToString());
                    AddParam(first, "Калибровка расхода. Изм.расход некалиб. Р.У.,л/ч. Точка 2", settings.flowCalibcoefs[1, 0].ToString());
                    AddParam(first, "Калибровка расхода. Отн. погрешность,%. Точка 2", settings.flowCalibcoefs[1, 1].ToString());
                    AddParam(first, "Калибровка расхода. Изм.расход некалиб. Р.У.,л/ч. Точка 3", settings.flowCalibcoefs[2, 0].ToString());
                    AddParam(first, "Калибровка расхода. Отн. погрешность,%. Точка 3", settings.flowCalibcoefs[2, 1].ToString());
                    AddParam(first, "Калибровка расхода. Изм.расход некалиб. Р.У.,л/ч. Точка 4", settings.flowCalibcoefs[3, 0].ToString());
                    AddParam(first, "Калибровка расхода. Отн. погрешность,%. Точка 4", settings.flowCalibcoefs[3, 1].ToString());
                    AddParam(first, "Калибровка расхода. Изм.расход некалиб. Р.У.,л/ч. Точка 5", settings.flowCalibcoefs[4, 0].ToString());
                    AddParam(first, "Калибровка расхода. Отн. погрешность,%. Точка 5", settings.flowCalibcoefs[4, 1].ToString());
                    AddParam(first, "Калибровка расхода. Изм.расход некалиб. Р.У.,л/ч. Точка 6", settings.flowCalibcoefs[5, 0].ToString());
                    AddParam(first, "Калибровка расхода. Отн. погрешность,%. Точка 6", settings.flowCalibcoefs[5, 1].ToString());
                    AddParam(first, "Калибровка расхода. Изм.расход некалиб. Р.У.,л/ч. Точка 7", settings.flowCalibcoefs[6, 0].ToString());
                    AddParam(first, "Калибровка расхода. Отн. погрешность,%. Точка 7", settings.flowCalibcoefs[6, 1].ToString());
                    // Unlike the other switches, only a value of exactly 1 selects index 1; zero
                    // and every other value select index 0.
                    AddParam(first, "Ограничение попыток ввода пароля поставщика", MainViewModel.CBOnOffStatesS[settings.sup_pwd_change_limiter_enabled == 1 ? 1 : 0]);
                    AddParam(first, "Регистрационный код", settings.regcode);
                    AddParam(first, "Лицензия", settings.userlic);
                    // The license status is printed with its default ToString, so it shows the raw
                    // value rather than a looked-up label.
                    AddParam(first, "Статус лицензии", settings.licRegistered.ToString());
                    // These last five readings use F3, three decimals, for temperatures and
                    // voltages alike.
                    AddParam(first, "Текущая измеренная температура, °C", settings.uncalibTemp.ToString("F3"));
                    AddParam(first, "Температура платы при калибровке, °C", settings.tempInternalSaved.ToString("F3"));
                    AddParam(first, "Текущая температура платы, °C", settings.tempInternal.ToString("F3"));
                    AddParam(first, "Напряжение процессора, В", settings.vdda.ToString("F3"));
                    AddParam(first, "Напряжение основной батареи, В", settings.mainBatteryVolt.ToString("F3"));

                }
                // Fixed once before paging; currentRec is compared with it on every page to decide
                // when the table is complete.
                int totalParams = first.Count();
                // Copied to an array so each page can resume at currentRec by index where the
                // previous page stopped.
                Tuple<string, string>[] arrParams = first.ToArray();

                string reportTitle = "Настройки";
                string serial = settings.serialCPX.ToString();
                // The export stamp is time first, then date, both from the settings structure
                // rather than from the current clock.
                string exportTime = DateTimeUtils.IsoTimeToStr(settings.timeiso) + " " + DateTimeUtils.IsoDateToStr(settings.dateiso);


                // Предварительные вычисления размеров шрифтов
                XFont fontSmallCaps = new XFont("Arial", 8, XFontStyleEx.Regular);
                // The 10-point font is used only for the centred table title; the 8-point font
                // serves the header block, signature lines and page number.
                XFont font = new XFont("Arial", 10, XFontStyleEx.Regular);
                // Declared outside the page loop, so it carries the next row to print from one
                // page to the next.
                int currentRec = 0;
                bool repeat = true;
                // Each pass of this loop draws one complete page; it repeats until every row has
                // been placed.
                do
                {

                    PdfPage page = document.AddPage();
                    // The size is set before XGraphics is obtained for the page, so drawing and
                    // page.Width below use A4 dimensions.
                    page.Size = PdfSharp.PageSize.A4;
                    XGraphics gfx = XGraphics.FromPdfPage(page);
                    // Measuring "X" gives the line height used to step dy between header lines;
                    // only the Height of the result is used.
                    XSize sizeSmallCaps = gfx.MeasureString("X", fontSmallCaps);
                    XSize size = gfx.MeasureString("X", font);
                    double dx = 30f;
                    double dy = 30f;
                    // The caption width leaves a 30-point margin on each side; on an A4 page about
                    // 595 points wide this is 535, the same as the sum of the column widths.
                    double captionWidth = page.Width.Point - 60f;

                    // The left- and right-aligned strings share one rectangle, so the export stamp
                    // and the software version sit on the same line at opposite edges.
                    gfx.DrawString(" Время и дата выгрузки " + exportTime, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("ПО НЕО-Газ " + SoftwareSettings.G_ver + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    // The rule sits 2 points below the first line, and the following step of 1.7
                    // line heights leaves room for it.
                    gfx.DrawLine(new XPen(XColors.Black, 0.5), new XPoint(dx, dy + sizeSmallCaps.Height + 2f), new XPoint(dx + captionWidth, dy + sizeSmallCaps.Height + 2f));
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Потребитель - " + settings.potreb, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Заводской номер - " + serial + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 1.7f;

                    // The contract label is followed by nothing after the dash, while the right
                    // side shows the contract hour.
                    gfx.DrawString(" Договор - ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Контрактный час - " + settings.contract_hour.ToString() + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Адрес - " + settings.potrebAddr, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2f;

                    // The title is centred across the caption width and followed by a gap of 1.5
                    // title-line heights before the table.
                    gfx.DrawString(reportTitle, font, XBrushes.Gray, new XRect(dx, dy, captionWidth, size.Height), XStringFormats.TopCenter);
                    dy += size.Height * 1.5f;

                    // tableTopYpos is the running y of the next row and advances by each row
                    // height as rows are drawn.
                    double tableTopYpos = dy;

                    XStringFormat leftAlignForHeaders = new XStringFormat();
                    leftAlignForHeaders.LineAlignment = XLineAlignment.Near;
                    leftAlignForHeaders.Alignment = XStringAlignment.Near;

                    XStringFormat centerAlignForHeaders = new XStringFormat();
                    centerAlignForHeaders.LineAlignment = XLineAlignment.Center;
                    centerAlignForHeaders.Alignment = XStringAlignment.Center;

                    // The formatter wraps text inside a rectangle; the header cells use it so each
                    // label can be measured and centred vertically.
                    var textFormatter = new XTextFormatterEx2(gfx, new XTextFormatterEx2.LayoutOptions() { Spacing = 10, SpacingMode = XTextFormatterEx2.SpacingMode.Absolute });
                    textFormatter.Alignment = XParagraphAlignment.Center;
                    XFont headerFont = new XFont("Arial", 8, XFontStyleEx.Regular);
                    XFont footerFont = new XFont("Arial", 14, XFontStyleEx.Bold);

                    // 327 + 208 = 535 points, the full width between the page margins.
                    double[] columnWidthThousands = new double[] { 327f, 208 };
                    double columnsTotalWidthThousands = columnWidthThousands.Sum();
                    string[] headersThousands = new string[] { "Параметр", "Значение" };

                    double xstart = dx;

                    XBrush XBrush4Table = XBrushes.Black;
                    XPen XPen4TableHor = new XPen(XColors.Black, 0.5);
                    XPen XPen4TableVert = new XPen(XColors.Black, 0.5);
                    XPen XPen4TableGrid = new XPen(XColors.Black, 0.5);


                    // вывод шапки таблицы
                    int i = 0;
                    // Keeps the table's top y on this page; after the row loop it is turned into
                    // the table height for the vertical rules.
                    double ypos = tableTopYpos;
                    double lineByX = xstart;
                    bool moreRows = true;
                    // Every settings row, like the header row, is a fixed 17 points high.
                    double headerHeight = 17f;
                    // Draws the header row, then one data row per pass, until the page limit or
                    // the end of the list.
                    do
                    {
                        lineByX = xstart;
                        // i counts rows drawn on the current page and restarts at 0 on each page,
                        // so the column header repeats at the top of every page.
                        if (i == 0)
                        {
                            // The top rule of the table; the rule under each row is drawn after
                            // that row, so every row is closed below.
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                            for (int j = 0; j < headersThousands.Length; j++)
                            {
                                if (columnWidthThousands[j] != 0)
                                {
                                    XRect xRectH = new XRect(lineByX, tableTopYpos, columnWidthThousands[j], headerHeight);
                                    int linesFitted = -1;
                                    double heightH = 0;
                                    textFormatter.PrepareDrawString(headersThousands[j], headerFont, xRectH, out linesFitted, out heightH);
                                    // Centres the measured text block in the 17-point cell: a
                                    // 10-point tall label gets a 3.5-point offset from the top.
                                    double yHOffset = (headerHeight - heightH) / 2f;
                                    textFormatter.DrawString(headersThousands[j], headerFont, XBrush4Table,
                                        new XRect(lineByX, tableTopYpos + yHOffset, columnWidthThousands[j], heightH),
                                        XStringFormats.Center);
                                    lineByX += columnWidthThousands[j];
                                }
                            }
                            // Header and rows share the 17-point height, so the header moves the
                            // table down by one row.
                            tableTopYpos += headerHeight;
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                        }
                        // With no rows, the page keeps only the header row and then gets its rules
                        // and footer.
                        if (totalParams == 0)
                            break;
                        // The tuple's two parts become the cells of the parameter and value
                        // columns.
                        string[] curr = new string[] { arrParams[currentRec].Item1, arrParams[currentRec].Item2 };
                        lineByX = xstart;

                        for (int j = 0; j < headersThousands.Length; j++)
                        {
                            if (columnWidthThousands[j] != 0)
                            {
                                // Data cells are drawn with plain DrawString on one line in the
                                // fixed cell, with no wrapping or measurement as in the header.
                                gfx.DrawString(curr[j], headerFont, XBrush4Table,
                                      new XRect(lineByX, tableTopYpos, columnWidthThousands[j], headerHeight),
                                      XStringFormats.Center);

                                lineByX += columnWidthThousands[j];
                            }
                        }

                        // Moves down one fixed row and closes it with a horizontal rule.
                        tableTopYpos += headerHeight;
                        gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                        i++;
                        currentRec++;

                        // Another row is drawn only if it would end above y = 715. A row ending at
                        // 697 allows one more ending at 714; one ending at 700 stops the page,
                        // since 717 is not below 715.
                        moreRows = (tableTopYpos + headerHeight < 715f) && currentRec < totalParams;
                    } while (moreRows);

                    // вертикальные линии таблицы
                    ypos = tableTopYpos - ypos;
                    lineByX = xstart;
                    // The left border runs from the saved table top down to the last row's bottom.
                    gfx.DrawLine(XPen4TableGrid, lineByX, tableTopYpos - ypos, lineByX, tableTopYpos);
                    // Adds one vertical rule at the right edge of each non-zero-width column, the
                    // last one being the table's right border.
                    for (int j = 0; j < headersThousands.Length; j++)
                    {
                        if (columnWidthThousands[j] != 0)
                        {
                            lineByX += columnWidthThousands[j];
                            gfx.DrawLine(XPen4TableGrid, lineByX, tableTopYpos - ypos, lineByX, tableTopYpos);
                        }
                    }
                    // The page loop ends only after every row is drawn; when the page limit stops
                    // the table earlier, another page is added and continues from currentRec.
                    repeat = totalParams == 0 || (totalParams > 0 && currentRec == totalParams);
                    // The footer is anchored at y = 730 on every page, whatever the table height;
                    // the 715 row limit keeps rows above this rule.
                    dy = 730f;
                    gfx.DrawLine(new XPen(XColors.Black, 0.5), new XPoint(dx, dy), new XPoint(dx + captionWidth, dy));
                    dy += sizeSmallCaps.Height * 2.5f;
                    // The width of the first signature label sets the x of all three blank
                    // signature lines, so they line up in one column.
                    XSize tSize = gfx.MeasureString(" Представитель поставщика", fontSmallCaps);

                    gfx.DrawString(" Представитель поставщика", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2.5f;
                    gfx.DrawString(" Ответственный за учет", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2.5f;
                    gfx.DrawString(" Ответственный за прибор", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    // The page number shares the last signature line, aligned to the right edge.
                    gfx.DrawString("Страница " + pageNum.ToString() + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 2f;
                    // Raised after each page, so the caller's counter already holds the next
                    // section's first page number when this method returns.
                    pageNum++;
                } while (!repeat);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Draws the event journal, or one of its subsets, as a five-column table: date and time,
        /// source, old value, new value and status. Unlike the settings table, each row is measured
        /// first and grows to two line heights when any cell's text does not fit one, so rows are
        /// 17 or 34 points high.
        /// </summary>
        private void printEventsPdf(PdfDocument document, saved_settings_t settings, IEnumerable<EventGridViewModel> list, int eventsType, bool useAllPeriodData, DateTime dtRangeFrom, DateTime dtRangeTo, ref int pageNum)
        {
            try
            {

                // Counted before the array is made; the sequence is enumerated twice, for the
                // count and for the array.
                int totalRecs = list.Count();
                EventGridViewModel[] arr = list.ToArray();
                string reportTitle = "";
                // Codes 0 and 2 give the same title; any other code leaves the title empty.
                switch (eventsType)
                {
                    case 0 /* только события */:
                        reportTitle = "Журнал событий"; break;
                    case 1 /* только аларм */:
                        reportTitle = "Алармы"; break;
                    case 2 /* все */:
                        reportTitle = "Журнал событий"; break;
                }
                string serial = settings.serialCPX.ToString();
                // Each section builds its export stamp from the same two settings fields, so all
                // pages of a report show one time.
                string exportTime = DateTimeUtils.IsoTimeToStr(settings.timeiso) + " " + DateTimeUtils.IsoDateToStr(settings.dateiso);

                // Предварительные вычисления размеров шрифтов
                XFont fontSmallCaps = new XFont("Arial", 8, XFontStyleEx.Regular);
                XFont font = new XFont("Arial", 10, XFontStyleEx.Regular);
                // Carries across pages, so a page break resumes the journal at the first event not
                // yet drawn.
                int currentRec = 0;

                bool repeat = true;
                // One page per pass, repeating while events remain.
                do
                {

                    PdfPage page = document.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    XGraphics gfx = XGraphics.FromPdfPage(page);
                    XSize sizeSmallCaps = gfx.MeasureString("X", fontSmallCaps);
                    XSize size = gfx.MeasureString("X", font);
                    double dx = 30f;
                    double dy = 30f;
                    double captionWidth = page.Width.Point - 60f;

                    gfx.DrawString(" Время и дата выгрузки " + exportTime, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("ПО НЕО-Газ " + SoftwareSettings.G_ver + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    gfx.DrawLine(new XPen(XColors.Black, 0.5), new XPoint(dx, dy + sizeSmallCaps.Height + 2f), new XPoint(dx + captionWidth, dy + sizeSmallCaps.Height + 2f));
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Потребитель - " + settings.potreb, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Заводской номер - " + serial + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Договор - ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Контрактный час - " + settings.contract_hour.ToString() + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Адрес - " + settings.potrebAddr, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2f;

                    gfx.DrawString(reportTitle, font, XBrushes.Gray, new XRect(dx, dy, captionWidth, size.Height), XStringFormats.TopCenter);
                    dy += size.Height * 1.5f;

                    double tableTopYpos = dy;

                    XStringFormat leftAlignForHeaders = new XStringFormat();
                    leftAlignForHeaders.LineAlignment = XLineAlignment.Near;
                    leftAlignForHeaders.Alignment = XStringAlignment.Near;

                    XStringFormat centerAlignForHeaders = new XStringFormat();
                    centerAlignForHeaders.LineAlignment = XLineAlignment.Center;
                    centerAlignForHeaders.Alignment = XStringAlignment.Center;

                    // Spacing 10 is the absolute line distance used when a cell's text wraps to a
                    // second line.
                    var textFormatter = new XTextFormatterEx2(gfx, new XTextFormatterEx2.LayoutOptions() { Spacing = 10, SpacingMode = XTextFormatterEx2.SpacingMode.Absolute });
                    textFormatter.Alignment = XParagraphAlignment.Center;
                    XFont headerFont = new XFont("Arial", 8, XFontStyleEx.Regular);
                    XFont footerFont = new XFont("Arial", 14, XFontStyleEx.Bold);

                    // 85 + 230 + 80 + 80 + 60 = 535 points, filling the width between the margins.
                    double[] columnWidthThousands = new double[] { 85F, 230F, 80F, 80F, 60F };
                    double columnsTotalWidthThousands = columnWidthThousands.Sum();
                    string[] headersThousands = new string[] { "Дата и время", "Источник", "Старое значение", "Новое значение", "Статус" };

                    double xstart = dx;

                    XBrush XBrush4Table = XBrushes.Black;
                    XPen XPen4TableHor = new XPen(XColors.Black, 0.5);
                    XPen XPen4TableVert = new XPen(XColors.Black, 0.5);
                    XPen XPen4TableGrid = new XPen(XColors.Black, 0.5);


                    // вывод шапки таблицы
                    int i = 0;
                    double ypos = tableTopYpos;
                    double lineByX = xstart;
                    bool moreRows = true;
                    double headerHeight = 17f;
                    do
                    {
                        lineByX = xstart;
                        // Only the first pass on each page draws the column header, so it repeats
                        // at the top of every page.
                        if (i == 0)
                        {
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                            for (int j = 0; j < headersThousands.Length; j++)
                            {
                                if (columnWidthThousands[j] != 0)
                                {
                                    XRect xRectH = new XRect(lineByX, tableTopYpos, columnWidthThousands[j], headerHeight);
                                    int linesFitted = -1;
                                    double heightH = 0;
                                    textFormatter.PrepareDrawString(headersThousands[j], headerFont, xRectH, out linesFitted, out heightH);
                                    // The header labels are centred vertically in the 17-point
                                    // header row, like the settings table.
                                    double yHOffset = (headerHeight - heightH) / 2f;
                                    textFormatter.DrawString(headersThousands[j], headerFont, XBrush4Table,
                                        new XRect(lineByX, tableTopYpos + yHOffset, columnWidthThousands[j], heightH),
                                        XStringFormats.Center);

                                    lineByX += columnWidthThousands[j];
                                }
                            }
                            tableTopYpos += headerHeight;
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                        }
                        // An empty list leaves a page with the header row only, which then gets
                        // its rules and footer.
                        if (totalRecs == 0)
                            break;
                        string curDate = arr[currentRec].Date;
                        string msgCode = arr[currentRec].Code;
                        string oldVal = arr[currentRec].OldVal;
                        string newVal = arr[currentRec].NewVal;
                        string status = arr[currentRec].Status;
                        // The order of this array must match the headers and widths, since j
                        // indexes all three together.
                        string[] curr = new string[] { curDate, msgCode, oldVal, newVal, status };
                        lineByX = xstart;
                        // The row starts at one line height and can only grow in the measuring
                        // pass below.
                        double maxHeightRow = headerHeight;
                        for (int j = 0; j < headersThousands.Length; j++)
                        {
                            if (columnWidthThousands[j] != 0)
                            {
                                XRect xRectH = new XRect(lineByX, tableTopYpos, columnWidthThousands[j], headerHeight);
                                int linesFitted = -1;
                                double heightH = 0;
                                // Empty cells are skipped in both passes, so they never make a row
                                // taller and nothing is drawn for them.
                                if (curr[j].Length > 0)
                                {
                                    textFormatter.PrepareDrawString(curr[j], headerFont, xRectH, out linesFitted, out heightH);
                                    // A negative fitted-lines result is taken to mean the text fit
                                    // the single-line cell and keeps the row at 17; any other
                                    // result sets 34. The height is never more than 34, however
                                    // long the text.
                                    maxHeightRow = Math.Max(((linesFitted < 0 ? 1 : 2) * headerHeight), maxHeightRow);
                                }
                                lineByX += columnWidthThousands[j];
                            }
                        }
                        // The second pass draws each cell in a rectangle of the final row height,
                        // so all cells of a row share one height.
                        lineByX = xstart;
                        for (int j = 0; j < headersThousands.Length; j++)
                        {
                            if (columnWidthThousands[j] != 0 && curr[j].Length > 0)
                            {
                                XRect xRectH = new XRect(lineByX, tableTopYpos, columnWidthThousands[j], maxHeightRow);
                                int linesFitted = -1;
                                double heightH = 0;
                                textFormatter.PrepareDrawString(curr[j], headerFont, xRectH, out linesFitted, out heightH);
                                // Centres the text vertically: a 10-point block in a 34-point row
                                // is offset 12 points from the row top.
                                double yHOffset = (maxHeightRow - heightH) / 2f;
                                textFormatter.DrawString(curr[j], headerFont, XBrush4Table,
                                    new XRect(lineByX, tableTopYpos + yHOffset, columnWidthThousands[j], heightH),
                                    XStringFormats.Center);
                            }
                            lineByX += columnWidthThousands[j];
                        }
                        // Advances by the measured row height, 17 or 34, and closes the row with a
                        // rule.
                        tableTopYpos += maxHeightRow;
                        gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                        i++;
                        currentRec++;

                        // A row is started only when a wrapped 34-high row would still end above
                        // y = 715, clear of the signature rule at 730.
                        moreRows = (tableTopYpos + 2 * headerHeight < 715f) && currentRec < totalRecs;
                    } while (moreRows);

                    // вертикальные линии таблицы
                    ypos = tableTopYpos - ypos;
                    lineByX = xstart;
                    // The outer and column rules span from the saved table top to the last row,
                    // covering rows of mixed heights.
                    gfx.DrawLine(XPen4TableGrid, lineByX, tableTopYpos - ypos, lineByX, tableTopYpos);
                    for (int j = 0; j < headersThousands.Length; j++)
                    {
                        if (columnWidthThousands[j] != 0)
                        {
                            lineByX += columnWidthThousands[j];
                            gfx.DrawLine(XPen4TableGrid, lineByX, tableTopYpos - ypos, lineByX, tableTopYpos);
                        }
                    }
                    // Ends the page loop once every event is drawn or when the list is empty;
                    // otherwise another page continues from currentRec.
                    repeat = totalRecs == 0 || (totalRecs > 0 && currentRec == totalRecs);
                    // The footer rule is fixed at 730 on every page, below the 715 row limit.
                    dy = 730f;
                    gfx.DrawLine(new XPen(XColors.Black, 0.5), new XPoint(dx, dy), new XPoint(dx + captionWidth, dy));
                    dy += sizeSmallCaps.Height * 2.5f;
                    XSize tSize = gfx.MeasureString(" Представитель поставщика", fontSmallCaps);

                    gfx.DrawString(" Представитель поставщика", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2.5f;
                    gfx.DrawString(" Ответственный за учет", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2.5f;
                    gfx.DrawString(" Ответственный за прибор", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    // The page number is drawn on the last signature line and the counter is then
                    // raised for the next page or section.
                    gfx.DrawString("Страница " + pageNum.ToString() + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 2f;
                    pageNum++;
                } while (!repeat);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Draws the change log as a four-column table of date and time, source, old value and new
        /// value. Rows are sized and drawn exactly as in the event journal: measured against a
        /// single line, grown to 34 points when any cell does not fit, then drawn centred in the
        /// final height.
        /// </summary>
        private void printChangesPdf(PdfDocument document, saved_settings_t settings, IEnumerable<ChangeGridViewModel> list, bool useAllPeriodData, DateTime dtRangeFrom, DateTime dtRangeTo, ref int pageNum)
        {
            try
            {

                int totalRecs = list.Count();
                ChangeGridViewModel[] arr = list.ToArray();
                // The change log has one fixed title, with no type code.
                string reportTitle = "Журнал изменений";

                string serial = settings.serialCPX.ToString();
                string exportTime = DateTimeUtils.IsoTimeToStr(settings.timeiso) + " " + DateTimeUtils.IsoDateToStr(settings.dateiso);

                // Предварительные вычисления размеров шрифтов
                XFont fontSmallCaps = new XFont("Arial", 8, XFontStyleEx.Regular);
                XFont font = new XFont("Arial", 10, XFontStyleEx.Regular);
                // Carries the next change to draw across page breaks.
                int currentRec = 0;

                bool repeat = true;
                do
                {

                    PdfPage page = document.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    XGraphics gfx = XGraphics.FromPdfPage(page);
                    XSize sizeSmallCaps = gfx.MeasureString("X", fontSmallCaps);
                    XSize size = gfx.MeasureString("X", font);
                    double dx = 30f;
                    double dy = 30f;
                    double captionWidth = page.Width.Point - 60f;

                    gfx.DrawString(" Время и дата выгрузки " + exportTime, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("ПО НЕО-Газ " + SoftwareSettings.G_ver + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    gfx.DrawLine(new XPen(XColors.Black, 0.5), new XPoint(dx, dy + sizeSmallCaps.Height + 2f), new XPoint(dx + captionWidth, dy + sizeSmallCaps.Height + 2f));
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Потребитель - " + settings.potreb, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Заводской номер - " + serial + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Договор - ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Контрактный час - " + settings.contract_hour.ToString() + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Адрес - " + settings.potrebAddr, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2f;

                    gfx.DrawString(reportTitle, font, XBrushes.Gray, new XRect(dx, dy, captionWidth, size.Height), XStringFormats.TopCenter);
                    dy += size.Height * 1.5f;

                    double tableTopYpos = dy;

                    XStringFormat leftAlignForHeaders = new XStringFormat();
                    leftAlignForHeaders.LineAlignment = XLineAlignment.Near;
                    leftAlignForHeaders.Alignment = XStringAlignment.Near;

                    XStringFormat centerAlignForHeaders = new XStringFormat();
                    centerAlignForHeaders.LineAlignment = XLineAlignment.Center;
                    centerAlignForHeaders.Alignment = XStringAlignment.Center;

                    var textFormatter = new XTextFormatterEx2(gfx, new XTextFormatterEx2.LayoutOptions() { Spacing = 10, SpacingMode = XTextFormatterEx2.SpacingMode.Absolute });
                    textFormatter.Alignment = XParagraphAlignment.Center;
                    XFont headerFont = new XFont("Arial", 8, XFontStyleEx.Regular);
                    XFont footerFont = new XFont("Arial", 14, XFontStyleEx.Bold);

                    // Without the status column, the source column widens to 290 so the sum stays
                    // at 535 points: 85 + 290 + 80 + 80.
                    double[] columnWidthThousands = new double[] { 85F, 290F, 80F, 80F };
                    double columnsTotalWidthThousands = columnWidthThousands.Sum();
                    string[] headersThousands = new string[] {"Дата и время", "Источник", "Старое значение", "Новое значение"};

                    double xstart = dx;

                    XBrush XBrush4Table = XBrushes.Black;
                    XPen XPen4TableHor = new XPen(XColors.Black, 0.5);
                    XPen XPen4TableVert = new XPen(XColors.Black, 0.5);
                    XPen XPen4TableGrid = new XPen(XColors.Black, 0.5);


                    // вывод шапки таблицы
                    int i = 0;
                    double ypos = tableTopYpos;
                    double lineByX = xstart;
                    bool moreRows = true;
                    double headerHeight = 17f;
                    do
                    {
                        lineByX = xstart;
                        // The header is drawn on each page's first pass, so continued pages start
                        // with the column titles again.
                        if (i == 0)
                        {
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                            for (int j = 0; j < headersThousands.Length; j++)
                            {
                                if (columnWidthThousands[j] != 0)
                                {
                                    XRect xRectH = new XRect(lineByX, tableTopYpos, columnWidthThousands[j], headerHeight);
                                    int linesFitted = -1;
                                    double heightH = 0;
                                    textFormatter.PrepareDrawString(headersThousands[j], headerFont, xRectH, out linesFitted, out heightH);
                                    double yHOffset = (headerHeight - heightH) / 2f;
                                    textFormatter.DrawString(headersThousands[j], headerFont, XBrush4Table,
                                        new XRect(lineByX, tableTopYpos + yHOffset, columnWidthThousands[j], heightH),
                                        XStringFormats.Center);

                                    lineByX += columnWidthThousands[j];
                                }
                            }
                            tableTopYpos += headerHeight;
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                        }
                        // An empty change list still yields one page showing only the header and
                        // footer.
                        if (totalRecs == 0)
                            break;
                        string curDate = arr[currentRec].Date;
                        string msgCode = arr[currentRec].Code;
                        string oldVal = arr[currentRec].OldVal;
                        string newVal = arr[currentRec].NewVal;
                        // The array order must follow the header and width arrays, since the same
                        // index j selects all three.
                        string[] curr = new string[] { curDate, msgCode, oldVal, newVal };
                        lineByX = xstart;
                        // Starts at one line height; the measuring loop can raise it to 34.
                        double maxHeightRow = headerHeight;
                        for (int j = 0; j < headersThousands.Length; j++)
                        {
                            if (columnWidthThousands[j] != 0)
                            {
                                XRect xRectH = new XRect(lineByX, tableTopYpos, columnWidthThousands[j], headerHeight);
                                int linesFitted = -1;
                                double heightH = 0;
                                if (curr[j].Length > 0)
                                {
                                    // Measured against a one-line cell: a negative result keeps
                                    // 17, any other result raises the row to 34.
                                    textFormatter.PrepareDrawString(curr[j], headerFont, xRectH, out linesFitted, out heightH);
                                    maxHeightRow = Math.Max(((linesFitted < 0 ? 1 : 2) * headerHeight), maxHeightRow);
                                }
                                lineByX += columnWidthThousands[j];
                            }
                        }
                        lineByX = xstart;
                        for (int j = 0; j < headersThousands.Length; j++)
                        {
                            if (columnWidthThousands[j] != 0 && curr[j].Length > 0)
                            {
                                // The drawing pass uses the row height found above, so every cell
                                // in the row is centred in the same height.
                                XRect xRectH = new XRect(lineByX, tableTopYpos, columnWidthThousands[j], maxHeightRow);
                                int linesFitted = -1;
                                double heightH = 0;
                                textFormatter.PrepareDrawString(curr[j], headerFont, xRectH, out linesFitted, out heightH);
                                double yHOffset = (maxHeightRow - heightH) / 2f;
                                textFormatter.DrawString(curr[j], headerFont, XBrush4Table,
                                    new XRect(lineByX, tableTopYpos + yHOffset, columnWidthThousands[j], heightH),
                                    XStringFormats.Center);
                            }
                            lineByX += columnWidthThousands[j];
                        }
                        // Moves down by this row's actual height before closing it with a rule.
                        tableTopYpos += maxHeightRow;
                        gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                        i++;
                        currentRec++;

                        // Wrapped rows are 34 high, as in the event log.
                        moreRows = (tableTopYpos + 2 * headerHeight < 715f) && currentRec < totalRecs;
                    } while (moreRows);

                    // вертикальные линии таблицы
                    ypos = tableTopYpos - ypos;
                    lineByX = xstart;
                    // The left border and column rules run over the whole table drawn on this
                    // page.
                    gfx.DrawLine(XPen4TableGrid, lineByX, tableTopYpos - ypos, lineByX, tableTopYpos);
                    for (int j = 0; j < headersThousands.Length; j++)
                    {
                        if (columnWidthThousands[j] != 0)
                        {
                            lineByX += columnWidthThousands[j];
                            gfx.DrawLine(XPen4TableGrid, lineByX, tableTopYpos - ypos, lineByX, tableTopYpos);
                        }
                    }
                    // Another page is added until currentRec reaches the count; an empty list ends
                    // after one page.
                    repeat = totalRecs == 0 || (totalRecs > 0 && currentRec == totalRecs);
                    dy = 730f;
                    gfx.DrawLine(new XPen(XColors.Black, 0.5), new XPoint(dx, dy), new XPoint(dx + captionWidth, dy));
                    dy += sizeSmallCaps.Height * 2.5f;
                    XSize tSize = gfx.MeasureString(" Представитель поставщика", fontSmallCaps);

                    gfx.DrawString(" Представитель поставщика", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2.5f;
                    gfx.DrawString(" Ответственный за учет", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2.5f;
                    gfx.DrawString(" Ответственный за прибор", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Страница " + pageNum.ToString() + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 2f;
                    pageNum++;
                } while (!repeat);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        /// <summary>
        /// Draws an hourly, daily or monthly archive as an eight-column table and closes it with a
        /// totals row. A placeholder record is appended to the array; while data rows are drawn
        /// their volumes, temperature, pressure and compressibility are added into it, and when the
        /// loop reaches the placeholder it prints sums and averages instead of a data row. The
        /// running sums sit outside the page loop, so they cover the whole list across every page.
        /// </summary>
        private void printArchPdf(PdfDocument document, saved_settings_t settings, IEnumerable<ArchGridViewModel> list, int archType, bool useAllPeriodData, DateTime dtRangeFrom, DateTime dtRangeTo, ref int pageNum)
        {
            try
            {
                // Converted to an array first, so Length is the count and rows can be read by
                // index across pages.
                ArchGridViewModel[] arr = list.ToArray();
                int totalRecs = arr.Length;
                string reportTitle = "";

                // The archive type chooses the title here and the date format for each row and for
                // the totals row.
                switch (archType)
                {
                    case 0 /* часовой */: reportTitle = "Часовой"; break;
                    case 1 /* суточный */: reportTitle = "Суточный"; break;
                    case 2 /* месячный */: reportTitle = "Месячный"; break;
                }
                // Created with an empty storedata_t, so every sum starts at zero before the data
                // rows add into it.
                ArchGridViewModel totalRec = new ArchGridViewModel(new DateTime(), new storedata_t());
                // The placeholder is appended only to a non-empty list, so an empty archive gets
                // no totals row and ends after a header-only page.
                if (totalRecs > 0)
                {
                    // After the append, index totalRecs - 1 is the placeholder and index totalRecs
                    // - 2 is the last real record; the totals branch below relies on this.
                    arr = arr.Append(totalRec).ToArray();
                    totalRecs = arr.Length;
                }

                // Suffix added to every type title, so the default case would print the suffix
                // alone.
                reportTitle += " архив";

                string serial = settings.serialCPX.ToString();
                string exportTime = DateTimeUtils.IsoTimeToStr(settings.timeiso) + " " + DateTimeUtils.IsoDateToStr(settings.dateiso);


                // Предварительные вычисления размеров шрифтов
                XFont fontSmallCaps = new XFont("Arial", 8, XFontStyleEx.Regular);
                XFont font = new XFont("Arial", 10, XFontStyleEx.Regular);
                // Persists across pages, so data rows and the totals row are reached in order even
                // when split over several pages.
                int currentRec = 0;

                bool repeat = true;
                // One page per pass; the loop continues until currentRec passes the placeholder.
                do
                {

                    PdfPage page = document.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    XGraphics gfx = XGraphics.FromPdfPage(page);
                    XSize sizeSmallCaps = gfx.MeasureString("X", fontSmallCaps);
                    XSize size = gfx.MeasureString("X", font);
                    double dx = 30f;
                    double dy = 30f;
                    double captionWidth = page.Width.Point - 60f;

                    gfx.DrawString(" Время и дата выгрузки " + exportTime, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("ПО НЕО-Газ " + SoftwareSettings.G_ver + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    gfx.DrawLine(new XPen(XColors.Black, 0.5), new XPoint(dx, dy + sizeSmallCaps.Height + 2f), new XPoint(dx + captionWidth, dy + sizeSmallCaps.Height + 2f));
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Потребитель - " + settings.potreb, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Заводской номер - " + serial + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Договор - ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Контрактный час - " + settings.contract_hour.ToString() + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Адрес - " + settings.potrebAddr, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2f;

                    gfx.DrawString(reportTitle, font, XBrushes.Gray, new XRect(dx, dy, captionWidth, size.Height), XStringFormats.TopCenter);
                    dy += size.Height * 1.5f;

                    double tableTopYpos = dy;

                    XStringFormat leftAlignForHeaders = new XStringFormat();
                    leftAlignForHeaders.LineAlignment = XLineAlignment.Near;
                    leftAlignForHeaders.Alignment = XStringAlignment.Near;

                    XStringFormat centerAlignForHeaders = new XStringFormat();
                    centerAlignForHeaders.LineAlignment = XLineAlignment.Center;
                    centerAlignForHeaders.Alignment = XStringAlignment.Center;

                    // Spacing 15 gives wrapped text a 15-point line step, so two-line headers and
                    // two-line totals cells fill most of the 30-point cells.
                    var textFormatter = new XTextFormatterEx2(gfx, new XTextFormatterEx2.LayoutOptions() { Spacing = 15, SpacingMode = XTextFormatterEx2.SpacingMode.Absolute });
                    textFormatter.Alignment = XParagraphAlignment.Center;

                    XFont headerFont = new XFont("Arial", 8, XFontStyleEx.Regular);
                    XFont footerFont = new XFont("Arial", 14, XFontStyleEx.Bold);

                    // вывод шапки таблицы
                    double[] columnWidthThousands = new double[] { 85f, 80f, 0, 60f, 70f, 70, 85f, 85f };

                    double columnsTotalWidthThousands = columnWidthThousands.Sum();
                    // The embedded line breaks split each volume header over two lines, which the
                    // 30-point header height is sized for.
                    string[] headersThousands = new string[] {"Дата",
                                "V ст., [м3]\r\n(за период)",  "V раб., [м3]\r\n(за период)", "Темп., [°C]",
                                "Абс. давл., [кПа]", "Коэф. сжим.",
                                "V ст., [м3]\r\n(на начало периода)", "V ст., [м3]\r\n(на конец периода)" };

                    double xstart = dx;

                    XBrush XBrush4Table = XBrushes.Black;
                    XPen XPen4TableHor = new XPen(XColors.Black, 0.5);
                    XPen XPen4TableVert = new XPen(XColors.Black, 0.5);
                    XPen XPen4TableGrid = new XPen(XColors.Black, 0.5);

                    int i = 0;
                    double ypos = tableTopYpos;
                    // 30 points serves both the header row and the shaded totals row, while data
                    // rows are 17 points high.
                    double columnHeaderHeight = 30f;
                    // The space needed for the next row on the page; it becomes 30 once the next
                    // row is the totals row.
                    double nextRowHeight = 17f;
                    double lineByX = xstart;
                    bool moreRows = true;
                    do
                    {
                        lineByX = xstart;
                        // The header is drawn on each page's first pass, including a page that
                        // carries only the totals row.
                        if (i == 0)
                        {
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                            for (int j = 0; j < headersThousands.Length; j++)
                            {
                                if (columnWidthThousands[j] != 0)
                                {
                                    XRect xRectH = new XRect(lineByX, tableTopYpos, columnWidthThousands[j], columnHeaderHeight);
                                    int linesFitted = -1;
                                    double heightH = 0;
                                    textFormatter.PrepareDrawString(headersThousands[j], headerFont, xRectH, out linesFitted, out heightH);
                                    // Centres the one- or two-line header text in the 30-point
                                    // header cell.
                                    double yHOffset = (columnHeaderHeight - heightH) / 2f;

                                    textFormatter.DrawString(headersThousands[j], headerFont, XBrush4Table,
                                        new XRect(lineByX, tableTopYpos + yHOffset, columnWidthThousands[j], heightH),
                                    XStringFormats.Center);
                                    lineByX += columnWidthThousands[j];
                                }
                            }

                            tableTopYpos += columnHeaderHeight;
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                        }

                        // Only an empty archive reaches this, since any other has the placeholder
                        // appended; it leaves a header-only page.
                        if (totalRecs == 0)
                            break;

                        // Вывод результата агрегирования 
                        if (totalRecs > 0 && currentRec == totalRecs - 1)
                        {
                            // End reading of the first record, shown in the end-of-period totals
                            // cell.
                            double v1 = arr[0].Original.vstall;
                            // Start reading of the last real record, its cumulative volume minus
                            // its own period volume. With vstall 1250.5 and vst 3.25 it gives
                            // 1247.25.
                            double v2 = arr[totalRecs - 2].Original.vstall - arr[totalRecs - 2].Original.vst;
                            // The sum is divided by the number of real records, excluding the
                            // placeholder. Three records at 10, 12 and 14 °C give totalRecs = 4
                            // and an average of 36 / 3 = 12.
                            double avgTemp = (double)totalRec.Original.t / (totalRecs - 1);
                            double avgPres = (double)totalRec.Original.p / (totalRecs - 1);
                            double avgK = (double)totalRec.Original.ksgf / (totalRecs - 1);
                            string date = "";
                            string date2 = "";

                            // The totals dates follow the row formats: hour precision, day, or
                            // first day of the month. The last real record is paired with the
                            // start cell and the first record with the end cell.
                            switch (archType)
                            {
                                case 0/* часовой */: date = CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[totalRecs - 2].Original.key).ToString("dd.MM.yyyy, HH:00");
                                       date2 = CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[0].Original.key).ToString("dd.MM.yyyy, HH:00"); break;
                                case 1/* суточный */: date = CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[totalRecs - 2].Original.key).ToString("dd.MM.yyyy");
                                    date2 = CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[0].Original.key).ToString("dd.MM.yyyy"); break;
                                case 2/* месячный */: date = "01." + CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[totalRecs - 2].Original.key).ToString("MM.yyyy");
                                    date2 = "01." + CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[0].Original.key).ToString("MM.yyyy"); break;
                            }

                            // Holds one string per column, including the zero-width third column,
                            // which is skipped when drawing; its index order must match the
                            // headers.
                            string[] allValuesNew = new string[]
                 {"ИТОГО",
                totalRec.Original.vst.ToString("F4"),  totalRec.Original.v.ToString("F4"), avgTemp.ToString("F2"),
                   avgPres.ToString("F3"), avgK.ToString("F4"),
                date + "\r\n" + v2.ToString("F4"),
                date2 + "\r\n" + v1.ToString("F4")
                 };

                             // Restarts at the left margin so the totals cells line up under the
                             // columns.
                             lineByX = xstart;
                            for (int j = 0; j < headersThousands.Length; j++)
                            {
                                if (columnWidthThousands[j] != 0)
                                {
                                    // Each totals cell is a 30-point-high rectangle, so the
                                    // two-line start and end cells fit.
                                    XRect xRectH = new XRect(lineByX, tableTopYpos, columnWidthThousands[j], columnHeaderHeight);
                                    int linesFitted = -1;
                                    double heightH = 0;
                                    textFormatter.PrepareDrawString(allValuesNew[j], headerFont, xRectH, out linesFitted, out heightH);
                                    double yHOffset = (columnHeaderHeight - heightH) / 2f;
                                    XRect xRectDrawHeader = new XRect(lineByX, tableTopYpos + yHOffset, columnWidthThousands[j], heightH);
                                    // The cell is filled before the text is drawn, so the text
                                    // stays on top of the shading.
                                    gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(212, 170, 170)), xRectH);
                                    textFormatter.DrawString(allValuesNew[j], headerFont, XBrush4Table,
                                         xRectDrawHeader,
                                         XStringFormats.Center);
                                    lineByX += columnWidthThousands[j];
                                }
                            }

                           


                            // Drawn after the shading, which covers the rule under the previous
                            // row, so the top edge of the totals row is drawn again.
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                            tableTopYpos += columnHeaderHeight;
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                            // Moving past the placeholder makes currentRec equal the count, so the
                            // page loop ends after this page.
                            currentRec++;
                            // Leaves the row loop at once, since the totals row is always the last
                            // row of the table.
                            break;
                        }
                        // в конец этого запроса добавляем дополнительный отчетный элемент, содержащий сумму объемов за период и среднее между t, p и ksgf
                        totalRec.Original.vst += arr[currentRec].Original.vst;
                        // These sums run before the row is drawn and keep growing across pages,
                        // because the placeholder outlives the page loop.
                        totalRec.Original.v += arr[currentRec].Original.v;
                        totalRec.Original.t += arr[currentRec].Original.t;
                        totalRec.Original.p += arr[currentRec].Original.p;
                        totalRec.Original.ksgf += arr[currentRec].Original.ksgf;

                        // The row's end reading is its cumulative volume; the start reading is
                        // that minus its own period volume, so a record with vstall 1250.5 and vst
                        // 3.25 shows 1247.2500 and 1250.5000.
                        double v_1 = arr[currentRec].Original.vstall;
                        double v_2 = v_1 - arr[currentRec].Original.vst;
                        string curDate = "";

                        // The custom formats keep the 0 and 1 characters literal, so hourly rows
                        // show minutes as 00 and monthly rows always show day 01.
                        switch (archType)
                        {
                            case 0/* часовой */: curDate = CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[currentRec].Original.key).ToString("dd.MM.yyyy, HH:00"); break;
                            case 1/* суточный */: curDate = CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[currentRec].Original.key).ToString("dd.MM.yyyy"); break;
                            case 2/* месячный */: curDate = CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[currentRec].Original.key).ToString("01.MM.yyyy"); break;
                        }

                        // The period values come as the view model's preformatted strings, while
                        // the start and end readings are formatted here with F4.
                        string[] curr31 = new string[] { curDate, arr[currentRec].Vst, arr[currentRec].Vwk, arr[currentRec].Temp, arr[currentRec].Pres, arr[currentRec].K,
                                                                                       v_2.ToString("F4"), v_1.ToString("F4") };


                   lineByX = xstart;
                        for (int j = 0; j < headersThousands.Length; j++)
                        {
                            if (columnWidthThousands[j] != 0)
                            {
                                // Data cells use plain single-line DrawString in a 17-point cell,
                                // without the wrapping formatter.
                                gfx.DrawString(curr31[j], headerFont, XBrush4Table,
                                      new XRect(lineByX, tableTopYpos, columnWidthThousands[j], 17),
                                      XStringFormats.Center);
                                lineByX += columnWidthThousands[j];
                            }
                        }

              
                        // Every data row is 17 points high, whatever its content.
                        tableTopYpos += 17;
                       
                        gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                        i++;
                        currentRec++;

                        // When the next index is the placeholder, the check below reserves 30
                        // points, so the totals row is never started below the page limit.
                        if (currentRec == totalRecs - 1)
                        {
                            nextRowHeight = columnHeaderHeight;
                        }
                        // With a 725 limit a data row ending at 700 allows another 17-point row
                        // ending at 717, but not the 30-point totals row, since 730 is not below
                        // 725; then the totals move to a fresh page under a repeated header.
                        moreRows = (tableTopYpos + nextRowHeight < 725f) && currentRec < totalRecs;
                    } while (moreRows);

                    // вертикальные линии таблицы
                    ypos = tableTopYpos - ypos;
                    lineByX = xstart;
                    // The left border covers the header and every row drawn on this page.
                    gfx.DrawLine(XPen4TableGrid, lineByX, tableTopYpos - ypos, lineByX, tableTopYpos);
                    // Skips the zero-width column, so no double rule appears where it sits.
                    for (int j = 0; j < headersThousands.Length; j++)
                    {
                        if (columnWidthThousands[j] != 0)
                        {
                            lineByX += columnWidthThousands[j];
                            gfx.DrawLine(XPen4TableGrid, lineByX, tableTopYpos - ypos, lineByX, tableTopYpos);
                        }
                    }
                    // The loop ends once the totals row is drawn, or at once for an empty archive;
                    // a page that stopped before the totals leads to another page.
                    repeat = totalRecs == 0 || (totalRecs > 0 && currentRec == totalRecs);
                    // The footer rule sits at 730, just below the 725 row limit used by this
                    // table.
                    dy = 730f;
                    gfx.DrawLine(new XPen(XColors.Black, 0.5), new XPoint(dx, dy), new XPoint(dx + captionWidth, dy));
                    dy += sizeSmallCaps.Height * 2.5f;
                    XSize tSize = gfx.MeasureString(" Представитель поставщика", fontSmallCaps);

                    gfx.DrawString(" Представитель поставщика", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2.5f;
                    gfx.DrawString(" Ответственный за учет", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2.5f;
                    gfx.DrawString(" Ответственный за прибор", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Страница " + pageNum.ToString() + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 2f;
                    // Raised after each page, so the next section continues the numbering.
                    pageNum++;
                } while (!repeat);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Draws the disturbed-volume table for an archive: per record the magnet, flow and
        /// temperature error durations and the disturbed volume, ending with a shaded totals row.
        /// It uses the same placeholder record as the main archive table, but sums only these four
        /// fields. The header has two levels, with a shared caption spanning the three duration
        /// columns.
        /// </summary>
        private void printArchEventsPdf(PdfDocument document, saved_settings_t settings, IEnumerable<ArchGridViewModel> list, int archType, bool useAllPeriodData, DateTime dtRangeFrom, DateTime dtRangeTo, ref int pageNum)
        {
            try
            {
                // The caller passes only records with an error flag set, but this method does not
                // filter again.
                ArchGridViewModel[] arr = list.ToArray();
                int totalRecs = arr.Length;
                string reportTitle = "";

                switch (archType)
                {
                    case 0 /* часовой */: reportTitle = "Часовой"; break;
                    case 1 /* суточный */: reportTitle = "Суточный"; break;
                    case 2 /* месячный */: reportTitle = "Месячный"; break;
                }
                // The placeholder starts with an empty storedata_t, so the duration and volume
                // sums begin at zero.
                ArchGridViewModel totalRec = new ArchGridViewModel(new DateTime(), new storedata_t());
                // Appended only for a non-empty list, so index totalRecs - 1 is the totals row and
                // an empty list gives a header-only page.
                if (totalRecs > 0)
                {
                    arr = arr.Append(totalRec).ToArray();
                    totalRecs = arr.Length;
                }

                // Every archive type gets the disturbed-volume suffix after its type title.
                reportTitle += " архив (возмущенный объем)";

                string serial = settings.serialCPX.ToString();
                string exportTime = DateTimeUtils.IsoTimeToStr(settings.timeiso) + " " + DateTimeUtils.IsoDateToStr(settings.dateiso);


                // Предварительные вычисления размеров шрифтов
                XFont fontSmallCaps = new XFont("Arial", 8, XFontStyleEx.Regular);
                XFont font = new XFont("Arial", 10, XFontStyleEx.Regular);
                // Carries the position over page breaks, so the totals row follows the last data
                // row even on a later page.
                int currentRec = 0;

                bool repeat = true;
                do
                {

                    PdfPage page = document.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    XGraphics gfx = XGraphics.FromPdfPage(page);
                    XSize sizeSmallCaps = gfx.MeasureString("X", fontSmallCaps);
                    XSize size = gfx.MeasureString("X", font);
                    double dx = 30f;
                    double dy = 30f;
                    double captionWidth = page.Width.Point - 60f;

                    gfx.DrawString(" Время и дата выгрузки " + exportTime, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("ПО НЕО-Газ " + SoftwareSettings.G_ver + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    gfx.DrawLine(new XPen(XColors.Black, 0.5), new XPoint(dx, dy + sizeSmallCaps.Height + 2f), new XPoint(dx + captionWidth, dy + sizeSmallCaps.Height + 2f));
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Потребитель - " + settings.potreb, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Заводской номер - " + serial + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Договор - ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Контрактный час - " + settings.contract_hour.ToString() + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 1.7f;

                    gfx.DrawString(" Адрес - " + settings.potrebAddr, fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2f;

                    gfx.DrawString(reportTitle, font, XBrushes.Gray, new XRect(dx, dy, captionWidth, size.Height), XStringFormats.TopCenter);
                    dy += size.Height * 1.5f;

                    double tableTopYpos = dy;

                    XStringFormat leftAlignForHeaders = new XStringFormat();
                    leftAlignForHeaders.LineAlignment = XLineAlignment.Near;
                    leftAlignForHeaders.Alignment = XStringAlignment.Near;

                    XStringFormat centerAlignForHeaders = new XStringFormat();
                    centerAlignForHeaders.LineAlignment = XLineAlignment.Center;
                    centerAlignForHeaders.Alignment = XStringAlignment.Center;

                    // Spacing 15 matches the main archive table's line step for wrapped text.
                    var textFormatter = new XTextFormatterEx2(gfx, new XTextFormatterEx2.LayoutOptions() { Spacing = 15, SpacingMode = XTextFormatterEx2.SpacingMode.Absolute });
                    textFormatter.Alignment = XParagraphAlignment.Center;

                    XFont headerFont = new XFont("Arial", 8, XFontStyleEx.Regular);
                    XFont footerFont = new XFont("Arial", 14, XFontStyleEx.Bold);

                    // вывод шапки таблицы
                    double[] columnWidthThousands = new double[] { 85f,  112,  113,     112,   113 };

                    // Date and volume headers fill the full 34-point two-level header; the three
                    // duration headers take only the lower 17 points.
                    var columnHeaderHeightArr = new double[] { 34, 17, 17, 17, 34 };
                    // The duration headers start 17 points down, leaving the top half for the
                    // shared caption drawn after this loop.
                    var columnHeaderOffsetArr = new double[] {  0, 17, 17, 17,  0 };

                    // 85 + 112 + 113 + 112 + 113 = 535 points, the full width between the margins.
                    double columnsTotalWidthThousands = columnWidthThousands.Sum();

                    string[] headersThousands = new string[] {"Дата",  "Воздействие магнита",  "Выход за границы расхода",  "Выход за границы темп.",
                                 "Возм. объем, [м3]" };


                    double xstart = dx;

                    XBrush XBrush4Table = XBrushes.Black;
                    XPen XPen4TableHor = new XPen(XColors.Black, 0.5);
                    XPen XPen4TableVert = new XPen(XColors.Black, 0.5);
                    XPen XPen4TableGrid = new XPen(XColors.Black, 0.5);

                    // Counts rows drawn on the current page, so i == 0 marks the first pass where
                    // the two-level header is drawn.
                    int i = 0;
                    double ypos = tableTopYpos;
                    double lineByX = xstart;
                    bool moreRows = true;
                    // Height of every data row and of the totals row.
                    double rowHeight = 17f;
                    // Space reserved for the next row; raised to 34 once the next row is the
                    // totals row.
                    double columnHeaderHeight = 17f;
                    do
                    {
                        lineByX = xstart;
                        // The two-level header is redrawn at the top of every page.
                        if (i == 0)
                        {
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                            for (int j = 0; j < headersThousands.Length; j++)
                            {
                                if (columnWidthThousands[j] != 0)
                                {
                                    // Each header cell uses its own height and offset, placing the
                                    // duration labels in the lower half and the other two across
                                    // both halves.
                                    XRect xRectH = new XRect(lineByX, tableTopYpos + columnHeaderOffsetArr[j], columnWidthThousands[j], columnHeaderHeightArr[j]);
                                    int linesFitted = -1;
                                    double heightH = 0;
                                    textFormatter.PrepareDrawString(headersThousands[j], headerFont, xRectH, out linesFitted, out heightH);
                                    // Centres each label within its own cell height, 34 or 17.
                                    double yHOffset = (columnHeaderHeightArr[j] - heightH) / 2f;
                                    textFormatter.DrawString(headersThousands[j], headerFont, XBrush4Table,
                                        new XRect(lineByX, tableTopYpos + yHOffset + columnHeaderOffsetArr[j], columnWidthThousands[j], heightH),
                                        XStringFormats.Center);
                                    lineByX += columnWidthThousands[j];
                                }
                            }

                            // рисуем общий заголовок
                            XRect xRectMaster = new XRect(xstart + columnWidthThousands[0], tableTopYpos, columnWidthThousands[1] + columnWidthThousands[2] + columnWidthThousands[3], columnHeaderHeightArr[1]);
                            // The shared caption spans columns 1 to 3 in the top 17 points, in the
                            // space the offsets left free.
                            int linesFittedMaster = -1;
                            double heightMaster = 0;
                            string txtHeaderMaster = "Длительность ошибки, [с]";
                            textFormatter.PrepareDrawString(txtHeaderMaster, headerFont, xRectMaster, out linesFittedMaster, out heightMaster);
                            // Centres the caption vertically in the 17-point upper band.
                            double yMasterOffset = (columnHeaderHeightArr[1] - heightMaster) / 2f;
                            textFormatter.DrawString(txtHeaderMaster, headerFont, XBrush4Table,
                                new XRect(xstart + columnWidthThousands[0], tableTopYpos + yMasterOffset, columnWidthThousands[1] + columnWidthThousands[2] + columnWidthThousands[3], columnHeaderHeightArr[1]),
                                XStringFormats.Center);

                            // рисуем горизонтальную линию
                            gfx.DrawLine(XPen4TableVert, xstart + columnWidthThousands[0], tableTopYpos + columnHeaderHeightArr[3], xstart + columnsTotalWidthThousands - columnWidthThousands[4], tableTopYpos + columnHeaderHeightArr[3]);

                            // Moves the table top below the full 34-point header; the fourth entry
                            // is the full-height one.
                            tableTopYpos += columnHeaderHeightArr[4];
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                        }
                        // Only an empty list reaches this, since any other has the placeholder
                        // appended.
                        if (totalRecs == 0)
                            break;

                        // Вывод результата агрегирования 
                        if (totalRecs > 0 && currentRec == totalRecs - 1)
                        {
                            // Sums below zero are shown as an empty cell; the disturbed volume
                            // always shows with four decimals.
                            string[] allValuesNew = new string[]
                 {"ИТОГО",
                totalRec.Original.magnetOvertime >= 0 ? totalRec.Original.magnetOvertime.ToString() : String.Empty,  totalRec.Original.flowOvertime >= 0 ? totalRec.Original.flowOvertime.ToString() : String.Empty, totalRec.Original.tempOvertime >= 0 ? totalRec.Original.tempOvertime.ToString() : String.Empty,
              totalRec.Original.vsterr.ToString("F4"),
                 };

                            lineByX = xstart;
                            for (int j = 0; j < headersThousands.Length; j++)
                            {
                                if (columnWidthThousands[j] != 0)
                                {
                                    // Unlike the main archive totals, this totals row keeps the
                                    // 17-point data row height, as every value fits on one line.
                                    XRect xRectH = new XRect(lineByX, tableTopYpos, columnWidthThousands[j], rowHeight);
                                    int linesFitted = -1;
                                    double heightH = 0;
                                    textFormatter.PrepareDrawString(allValuesNew[j], headerFont, xRectH, out linesFitted, out heightH);
                                    double yHOffset = (rowHeight - heightH) / 2f;
                                    XRect xRectDrawHeader = new XRect(lineByX, tableTopYpos + yHOffset, columnWidthThousands[j], heightH);
                                    // Shading goes in before the text so the text stays visible on
                                    // the fill.
                                    gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(212, 170, 170)), xRectH);
                                    textFormatter.DrawString(allValuesNew[j], headerFont, XBrush4Table,
                                         xRectDrawHeader,
                                         XStringFormats.Center);
                                    lineByX += columnWidthThousands[j];
                                }
                            }



                            // Redrawn after the shading, which covers the rule closing the
                            // previous row.
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                            tableTopYpos += rowHeight;
                            gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                            // Stepping past the placeholder makes currentRec equal the count,
                            // ending the page loop after this page.
                            currentRec++;
                            break;
                        }
                        // Sums run before the row is drawn and carry across pages, so the totals
                        // cover every record in the list.
                        totalRec.Original.vsterr += arr[currentRec].Original.vsterr;
                        // The overtime fields are unsigned, so every value is shown and counted.
                        totalRec.Original.magnetOvertime += arr[currentRec].Original.magnetOvertime;
                        totalRec.Original.flowOvertime += arr[currentRec].Original.flowOvertime;
                        totalRec.Original.tempOvertime += arr[currentRec].Original.tempOvertime;

                        string curDate = "";

                        // The literal 0 and 1 in the formats fix hourly minutes at 00 and monthly
                        // days at 01.
                        switch (archType)
                        {
                            case 0/* часовой */: curDate = CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[currentRec].Original.key).ToString("dd.MM.yyyy, HH:00"); break;
                            case 1/* суточный */: curDate = CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[currentRec].Original.key).ToString("dd.MM.yyyy"); break;
                            case 2/* месячный */: curDate = CytaVel.Utils.DateTimeUtils.IsoToDateTime(arr[currentRec].Original.key).ToString("01.MM.yyyy"); break;
                        }

                        // A duration below zero prints as an empty cell; the disturbed volume is
                        // always printed with F4.
                        string[] curr31 = new string[] { curDate,   arr[currentRec].Original.magnetOvertime >= 0 ? arr[currentRec].Original.magnetOvertime.ToString() : String.Empty,
                  arr[currentRec].Original.flowOvertime >= 0 ? arr[currentRec].Original.flowOvertime.ToString() : String.Empty,
                  arr[currentRec].Original.tempOvertime >= 0 ? arr[currentRec].Original.tempOvertime.ToString() : String.Empty,
                 
                   arr[currentRec].Original.vsterr.ToString("F4")
                };


                        lineByX = xstart;
                        for (int j = 0; j < headersThousands.Length; j++)
                        {
                            if (columnWidthThousands[j] != 0)
                            {
                                // Single-line cells in the fixed 17-point row height, without
                                // wrapping.
                                gfx.DrawString(curr31[j], headerFont, XBrush4Table,
                                      new XRect(lineByX, tableTopYpos, columnWidthThousands[j], rowHeight),
                                      XStringFormats.Center);
                                lineByX += columnWidthThousands[j];
                            }
                        }

                        // Every data row adds 17 points and is closed by a rule.
                        tableTopYpos += 17;
                        gfx.DrawLine(XPen4TableVert, xstart, tableTopYpos, xstart + columnsTotalWidthThousands, tableTopYpos);
                        i++;
                        currentRec++;

                        // When the placeholder is next, the limit check below reserves 34 points
                        // instead of 17.
                        if (currentRec == totalRecs - 1)
                        {
                            columnHeaderHeight = 34f;
                        }
                        // With the 725 limit, a row ending at 700 allows another 17-point row but
                        // not the 34-point reservation for totals, since 734 is not below 725; the
                        // totals then go to a new page under a repeated header.
                        moreRows = (tableTopYpos + columnHeaderHeight < 725f) && currentRec < totalRecs;
                    } while (moreRows);

                    // вертикальные линии таблицы
                    ypos = tableTopYpos - ypos;
                    lineByX = xstart;
                    gfx.DrawLine(XPen4TableGrid, lineByX, tableTopYpos - ypos, lineByX, tableTopYpos);
                    // Sets how far below the table top each column rule starts: the rules after
                    // columns 1 and 2 start 17 points down so they do not cut the shared caption,
                    // while the rules after columns 0 and 3 enclose it at full height.
                    var separatorTop = new double[] { 0, 17, 17, 0, 0 };
                    for (int j = 0; j < headersThousands.Length; j++)
                    {
                        if (columnWidthThousands[j] != 0)
                        {
                            lineByX += columnWidthThousands[j];
                            // Each rule starts at the table top plus its column's offset and runs
                            // to the last row.
                            gfx.DrawLine(XPen4TableGrid, lineByX, tableTopYpos - ypos + separatorTop[j], lineByX, tableTopYpos);
                        }
                    }
                    // The page loop stops after the totals row or at once for an empty list;
                    // otherwise a new page continues at currentRec.
                    repeat = totalRecs == 0 || (totalRecs > 0 && currentRec == totalRecs);
                    dy = 730f;
                    gfx.DrawLine(new XPen(XColors.Black, 0.5), new XPoint(dx, dy), new XPoint(dx + captionWidth, dy));
                    dy += sizeSmallCaps.Height * 2.5f;
                    XSize tSize = gfx.MeasureString(" Представитель поставщика", fontSmallCaps);

                    gfx.DrawString(" Представитель поставщика", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2.5f;
                    gfx.DrawString(" Ответственный за учет", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    dy += sizeSmallCaps.Height * 2.5f;
                    gfx.DrawString(" Ответственный за прибор", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("________________________/______________________/", fontSmallCaps, XBrushes.Gray, new XRect(dx + tSize.Width + 10, dy, captionWidth - tSize.Width - 10, sizeSmallCaps.Height), XStringFormats.TopLeft);
                    gfx.DrawString("Страница " + pageNum.ToString() + " ", fontSmallCaps, XBrushes.Gray, new XRect(dx, dy, captionWidth, sizeSmallCaps.Height), XStringFormats.TopRight);
                    dy += sizeSmallCaps.Height * 2f;
                    // Raised after every page, so the caller's counter points at the next free
                    // page number.
                    pageNum++;
                } while (!repeat);
            }
            catch (Exception e)
            {
                throw;
            }
        }
    }
}
