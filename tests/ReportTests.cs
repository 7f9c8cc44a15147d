/*
 * Builds real PDF and Excel report files in the temp folder from a small fixed set of archive
 * rows, journals and settings. It then opens them with PdfSharp and ClosedXML to check which
 * pages, sheets, totals and dates came out. Each test writes to a file named by a new Guid and
 * deletes it in finally, so a failed assertion leaves no file behind. Journals and Settings build
 * fresh data for each call, while Hours is one static list that all the tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using CytaVel.Modbus;
using CytaVel.Report;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;
using static CytaVel.ArchLoader;

namespace CytaVel.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Key is the record's hour as yyyymmddhh, which IsoToDateTime turns into its date. v
        /// copies vst, and magnetOvertime is 120 only when an event code is given.
        /// </summary>
        static ArchGridViewModel Row(uint key, double vstall, double vst, uint events = 0) =>
            new ArchGridViewModel(Utils.DateTimeUtils.IsoToDateTime(key),
                new storedata_t { key = key, vstall = vstall, vst = vst, v = vst, t = 15, p = 101.3, ksgf = 0.998, events = events, magnetOvertime = events != 0 ? 120u : 0 });

        // Newest first, as the device gives them.
        static readonly List<ArchGridViewModel> Hours = new List<ArchGridViewModel>
        {
            Row(2024031511, 1003.0, 1.0, (uint)ErrorCodes.EC_MAGNETIC_ON), Row(2024031510, 1002.0, 1.0), Row(2024031509, 1001.0, 1.0),
        };

        static (List<EventGridViewModel>, List<ChangeGridViewModel>) Journals()
        {
            MBRegManager mgr = new MBRegManager();
            var events = new List<EventGridViewModel>
            {
                new EventGridViewModel(new event_t { date = 20240315, time = 93000, code = 2, status = 1 }, new DateTime(2024, 3, 15, 9, 30, 0), mgr),
                new EventGridViewModel(new event_t { date = 20240315, time = 94000, code = 9, status = 1 }, new DateTime(2024, 3, 15, 9, 40, 0), mgr),
            };
            // The change is stamped 09:50 on 15.03.2024, the text that the day-filter test looks
            // for.
            var changes = new List<ChangeGridViewModel>
            {
                new ChangeGridViewModel(new change_t { date = 20240315, time = 95000, reg = 0x9C50, oldVal = 10, newVal = 12 }, new DateTime(2024, 3, 15, 9, 50, 0), mgr),
            };
            return (events, changes);
        }

        static saved_settings_t Settings() => new saved_settings_t { potreb = "Иванов", dateiso = 20240315, timeiso = 120000, serialCPX = 12345 };

        [Fact]
        public void PdfReportHasAPageForEachSection()
        {
            var (events, changes) = Journals();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            try
            {
                // The range MinValue to MaxValue takes in every record's date.
                new PdfReportCreator().CreateReport(file, Hours, Hours, Hours, events, changes, Settings(),
                    true, true, false, false, true, true, true, true, DateTime.MinValue, DateTime.MaxValue);
                using var doc = PdfReader.Open(file, PdfDocumentOpenMode.Import);
                // Hours, their disturbed-volume page, events, alarms, changes, three of settings.
                Assert.Equal(8, doc.PageCount);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ExcelReportHasItsSheetsAndATotalsRowDatedByTheOldestRecord()
        {
            var (events, changes) = Journals();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            try
            {
                new XmlReportCreator().CreateReport(file, Hours, Hours.Take(1), Hours, events, changes, Settings(),
                    false, true, true, false, true, true, false, true, DateTime.MinValue, DateTime.MaxValue);
                using var wb = new XLWorkbook(file);
                List<string> names = wb.Worksheets.Select(w => w.Name).ToList();
                Assert.Contains("Часовой архив", names);
                Assert.Contains("Суточный архив", names);
                Assert.DoesNotContain("Месячный архив", names);
                // The totals row is the last used row. Hours is newest first, so the period runs
                // from the last row, 09:00, in column 6 to the first row, 11:00, in column 7.
                IXLRow total = wb.Worksheet("Часовой архив").RowsUsed().Last();
                Assert.Equal("ИТОГО", total.Cell(1).GetString());
                Assert.StartsWith("15.03.2024, 09:00", total.Cell(6).GetString());
                Assert.StartsWith("15.03.2024, 11:00", total.Cell(7).GetString());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ExcelReportLeavesOutTheChangeLogWhenItsBoxIsOff()
        {
            var (events, changes) = Journals();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            try
            {
                // Only the section flags differ from the fuller Excel report, and they leave out
                // the change journal sheet while keeping the event journal.
                new XmlReportCreator().CreateReport(file, Hours, Hours, Hours, events, changes, Settings(),
                    false, false, false, false, true, false, false, true, DateTime.MinValue, DateTime.MaxValue);
                using var wb = new XLWorkbook(file);
                Assert.Contains(wb.Worksheets, w => w.Name == "Журнал событий");
                Assert.DoesNotContain(wb.Worksheets, w => w.Name == "Журнал изменений");
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Walks a parsed content stream and returns every string operand. Sequences and operators
        /// are searched through their children, and other objects give nothing.
        /// </summary>
        static IEnumerable<string> PdfStrings(CObject obj) => obj switch
        {
            CString str => new[] { str.Value },
            CSequence seq => seq.SelectMany(PdfStrings),
            COperator op => op.Operands.SelectMany(PdfStrings),
            _ => Enumerable.Empty<string>(),
        };

        [Fact]
        public void ReportsWithoutAllDataHoldOnlyTheRowsOfTheChosenDays()
        {
            var (events, changes) = Journals();
            // An extra change two days before the chosen day, which both reports must leave out.
            changes.Add(new ChangeGridViewModel(new change_t { date = 20240313, time = 80000, reg = 0x9C50, oldVal = 9, newVal = 10 }, new DateTime(2024, 3, 13, 8, 0, 0), new MBRegManager()));
            // Daily rows for the 15th and the 14th; the 14th also carries the magnet event code.
            var days = new List<ArchGridViewModel> { Row(2024031500, 1003.0, 2.0), Row(2024031400, 1001.0, 2.0, (uint)ErrorCodes.EC_MAGNETIC_ON) };
            // From and to are the same day, so only the 15th is in range.
            var day = new DateTime(2024, 3, 15);
            string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            string xlsx = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            try
            {
                new PdfReportCreator().CreateReport(pdf, Hours, days, Hours, events, changes, Settings(),
                    false, false, true, false, false, true, false, false, day, day);
                new XmlReportCreator().CreateReport(xlsx, Hours, days, Hours, events, changes, Settings(),
                    false, false, true, false, false, true, false, false, day, day);
                using var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
                using var wb = new XLWorkbook(xlsx);
                // The same checks run on the PDF's text strings and on the Excel cells' text.
                foreach (var texts in new[]
                {
                    doc.Pages.Cast<PdfSharp.Pdf.PdfPage>().SelectMany(p => PdfStrings(ContentReader.ReadContent(p))).ToList(),
                    wb.Worksheets.SelectMany(w => w.CellsUsed()).Select(c => c.GetString()).ToList(),
                })
                {
                    // The date and the 09:50 change must match a text item whole, while any item
                    // that merely contains the 14th or the 13th fails the test.
                    Assert.Contains("15.03.2024", texts);
                    Assert.Contains("15.03.2024 09:50:00", texts);
                    Assert.DoesNotContain(texts, t => t.Contains("14.03.2024") || t.Contains("13.03.2024"));
                }
            }
            finally
            {
                File.Delete(pdf);
                File.Delete(xlsx);
            }
        }
    }
}
