/*
 * Modal dialog that sends a picked date and time through MainViewModel.ChangeDateTime and reports
 * the result. SetViewModel must come before Init, because Init reads the current time and auth
 * level from the view model and resets the controls. The change button is enabled only at level 4
 * or higher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace CytaVel
{
    /// <summary>
    /// Interaction logic for DateTimeChangeWindow.xaml
    /// </summary>
    public partial class DateTimeChangeWindow : Window
    {
        MainViewModel   mainViewModel;

        public DateTimeChangeWindow()
        {
            InitializeComponent();

            // Both pickers use the ru-RU culture for showing and reading their values.
            XmlLanguage culture = XmlLanguage.GetLanguage( "ru-RU" );
            LocaleDatePicker1.Language = culture;
            LocaleDatePicker1.SelectedDate = DateTime.Now;

            TimePicker1.Language = culture;
        }

        public void SetViewModel(MainViewModel mainViewModel)
        {
            this.mainViewModel  = mainViewModel;

            // XAML bindings in this window resolve against the view model.
            this.DataContext    = this.mainViewModel;
        }

        public void Init()
        {
            ProgressBarDateTimeChg.Visibility   = Visibility.Hidden;

            TimePicker1.SelectedTime            = mainViewModel.CurrentTime;

            ButtonDateTimeChg.IsEnabled         = mainViewModel.AuthLvl >= 4;

            LocaleDatePicker1.SelectedDate      = DateTime.Now;
            ProgressBarDateTimeChg.Visibility   = Visibility.Hidden;
            LabelInfoDateTimeChg.Content        = "";
        }

        private void ButtonDateTimeChg_Click( object sender, RoutedEventArgs e )
        {
            // Without a connection the click does nothing.
            if (mainViewModel.IsConnected == false)
                return;

            LabelInfoDateTimeChg.Content        = "";
            ProgressBarDateTimeChg.Visibility   = Visibility.Visible;
            ButtonDateTimeChg.IsEnabled         = false;

            // Date and time go to the view model separately, as the pickers hold them, and either
            // may be null.
            mainViewModel.ChangeDateTime
            (
                LocaleDatePicker1.SelectedDate,
                TimePicker1.SelectedTime,

                ( int res ) =>
                {
                    // 0 means success. Any other result shows an error and leaves the dialog open
                    // for another try.
                    if (res == 0)
                    {
                        this.Dispatcher.Invoke
                        (
                            async () =>
                            {
                                LabelInfoDateTimeChg.Content        = "Успешно";
                                ProgressBarDateTimeChg.Visibility   = Visibility.Hidden;
                                ButtonDateTimeChg.IsEnabled         = true;
                                // Waits 500 ms without blocking the UI thread, so "Успешно" is
                                // shown before the dialog closes, unless the user closed it meanwhile.
                                await System.Threading.Tasks.Task.Delay(500);
                                if (IsVisible)
                                    DialogResult                    = true;
                            }
                        );
                    }
                    else
                    {
                        this.Dispatcher.Invoke
                        (
                            () =>
                            {
                                LabelInfoDateTimeChg.Content        = "Ошибка!";
                                ProgressBarDateTimeChg.Visibility   = Visibility.Hidden;
                                ButtonDateTimeChg.IsEnabled         = true;
                            }
                        );
                    }
                }
            );
        }
    }
}
