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

            // Gives the date and time pickers Russian formatting whatever the system culture is.
            XmlLanguage culture = XmlLanguage.GetLanguage( "ru-RU" );
            LocaleDatePicker1.Language = culture;
            LocaleDatePicker1.SelectedDate = DateTime.Now;

            TimePicker1.Language = culture;
        }

        public void SetViewModel(MainViewModel mainViewModel)
        {
            this.mainViewModel  = mainViewModel;

            this.DataContext    = this.mainViewModel;
        }

        /// <summary>
        /// Call after SetViewModel, because it reads CurrentTime and AuthLvl from the view model.
        /// </summary>
        public void Init()
        {
            ProgressBarDateTimeChg.Visibility   = Visibility.Hidden;

            TimePicker1.SelectedTime            = mainViewModel.CurrentTime;

            ButtonDateTimeChg.IsEnabled         = mainViewModel.AuthLvl >= 4 ? true : false;

            LocaleDatePicker1.SelectedDate      = DateTime.Now;
            ProgressBarDateTimeChg.Visibility   = Visibility.Hidden;
            LabelInfoDateTimeChg.Content        = "";
            // This runs after the AuthLvl check, so the button always ends up enabled whatever the
            // level.
            ButtonDateTimeChg.IsEnabled         = true;
        }

        private void ButtonDateTimeChg_Click( object sender, RoutedEventArgs e )
        {
            if (mainViewModel.IsConnected == false)
                return;

            LabelInfoDateTimeChg.Content        = "";
            ProgressBarDateTimeChg.Visibility   = Visibility.Visible;
            ButtonDateTimeChg.IsEnabled         = false;

            mainViewModel.ChangeDateTime
            (
                LocaleDatePicker1.SelectedDate,
                TimePicker1.SelectedTime,

                ( int res ) =>
                {
                    // Here 0 means success, unlike the sign-in and password results, where 2 means
                    // success.
                    if (res == 0)
                    {
                        this.Dispatcher.Invoke
                        (
                            () =>
                            {
                                LabelInfoDateTimeChg.Content        = "Успешно";
                                ProgressBarDateTimeChg.Visibility   = Visibility.Hidden;
                                ButtonDateTimeChg.IsEnabled         = true;
                                // Blocks the UI thread for 500 ms so "Успешно" stays visible
                                // before the dialog closes.
                                System.Threading.Thread.Sleep(500);
                                DialogResult                        = true;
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
