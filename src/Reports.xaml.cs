/*
 * Lets the user pick a report format, sections and a date range, asks where to save, then passes
 * these and the archive and journal results given at construction to a PDF or Excel report
 * creator. The format choice sets both the save filter and which creator runs, and any exception
 * from the creator is shown in a message box instead of leaving the click handler.
 */
using System;
using System.Windows;
using CytaVel.Report;
using Microsoft.Win32;

namespace CytaVel
{
    /// <summary>
    /// Makes a PDF or Excel report from the loaded archives and journals.
    /// </summary>
    public partial class Reports : Window
    {
        readonly ArchLoader.Results results;

        public Reports(ArchLoader.Results results)
        {
            InitializeComponent();
            this.results = results;
            dpFrom.SelectedDate = DateTime.Today.AddMonths(-1);
            dpTo.SelectedDate = DateTime.Today;
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            bool pdf = rbPdf.IsChecked == true;
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = pdf ? "PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx";
            dlg.DefaultExt = pdf ? "pdf" : "xlsx";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Title = "Сохранить отчёт";
            // A cancelled dialog gives false or null, so nothing is written.
            if (dlg.ShowDialog(this) != true) return;

            BaseReportCreator creator = pdf ? new PdfReportCreator() : new XmlReportCreator();
            try
            {
                // An empty date picker becomes DateTime.MinValue or MaxValue, so a missing bound
                // excludes nothing; a check box counts only when it is checked, not when it is
                // indeterminate.
                creator.CreateReport(dlg.FileName, results.Hours, results.Days, results.Months, results.Events, results.Changes,
                    results.Settings, chSeparateEvents.IsChecked == true, chHour.IsChecked == true, chDay.IsChecked == true,
                    chMonth.IsChecked == true, chEvents.IsChecked == true, chChanges.IsChecked == true,
                    chExtraSettings.IsChecked == true, chAllPeriod.IsChecked == true,
                    dpFrom.SelectedDate ?? DateTime.MinValue, dpTo.SelectedDate ?? DateTime.MaxValue);
                MsgBox.Show(this, "Отчёт сохранён: " + dlg.FileName, "Сообщение", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                MsgBox.Show(this, "Не удалось создать отчёт: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
