/*
 * Dialog that logs a user in at a chosen access type and changes a password, passing the entered
 * values to MainViewModel and reacting to a result callback. SetViewModel must be called before
 * any button is used. SetSupPwdParams supplies the retry-display switch and the remaining-attempt
 * count for the support type. Each request shows a progress bar and disables its button. The
 * callback marshals UI updates through the Dispatcher, and a successful result sets DialogResult,
 * which closes the modal window.
 */
using CytaVel.Modbus;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CytaVel
{
    /// <summary>
    /// Interaction logic for AuthWindow.xaml
    /// </summary>
    public partial class AuthWindow : Window
    {
        private MainViewModel   mainViewModel;
        /// <summary>
        /// The remaining-attempts text is shown only when this equals 1.
        /// </summary>
        private int             supRetryChangeEnabled;
        /// <summary>
        /// Remaining support-password attempts as shown in the label. Each rejected support login
        /// decrements it locally; it is not re-read from the device.
        /// </summary>
        private int             supRetryCtr;

        public AuthWindow()
        {
            InitializeComponent();

            ProgressBarAuth.Visibility      = Visibility.Hidden;
            ProgressBarAuthChg.Visibility   = Visibility.Hidden;
        }

        public void SetViewModel(MainViewModel mainViewModel)
        {
            this.mainViewModel = mainViewModel;
        }

        public void SetSupPwdParams(int supRetryChangeEnabled, int supRetryCtr)
        {
            this.supRetryChangeEnabled = supRetryChangeEnabled;
            this.supRetryCtr = supRetryCtr;
        }

        private void ButtonAuth_Click(object sender, RoutedEventArgs e)
        {
            // Without a connection the click does nothing and shows no message.
            if (mainViewModel.IsConnected == false)
                return;

            // Index 0 is the password-less type, and its password box is disabled in
            // cbAuth1_SelectionChanged, so only higher indexes need a non-empty password.
            if ((cbAuth1.SelectedIndex > 0) && (AuthPwd1.Password.Length == 0))
            {
                LabelInfo.Content       = "Пароль не может быть пустым!";
                LabelInfo.Visibility    = Visibility.Visible;
                return;
            }

            LabelInfo.Content       = "";
            ProgressBarAuth.Visibility  = Visibility.Visible;
            // The button stays disabled until the callback runs, so a second request cannot start
            // while one is pending.
            ButtonAuth.IsEnabled    = false;

            // The visible text of the selected ComboBoxItem is sent as the type, so renaming an
            // item in XAML changes the request.
            string type             = (cbAuth1.SelectedItem as ComboBoxItem).Content.ToString();

            mainViewModel.AuthUser
            (
                type,
                AuthPwd1.Password,
                ( int res, int reqAccessLevel) =>
                {
                    // Result 2 means accepted and 9 means the attempt limit is reached. Any other
                    // value is treated as a wrong password.
                    if ( res == 2 )
                    {
                        // The level is stored on the view model on the callback's thread, before
                        // the UI update is dispatched.
                        mainViewModel.CurrentAuthLvl = MainViewModel.GetAuthLevel( reqAccessLevel );

                        this.Dispatcher.Invoke
                        (
                            () =>
                            {
                                LabelInfo.Content           = "Успешно";
                                LabelInfo.Visibility        = Visibility.Visible;
                                ProgressBarAuth.Visibility  = Visibility.Hidden;
                                AuthPwd1.Clear();
                                ButtonAuth.IsEnabled        = true;
                                // Blocks the UI thread for 500 ms before setting DialogResult
                                // closes the dialog.
                                System.Threading.Thread.Sleep(500);
                                DialogResult                = true;
                            }
                        );
                    }
                    else if ( res == 9 )
                    {
                        this.Dispatcher.Invoke
                        (
                            () =>
                            {
                                LabelInfo.Content           = "Превышен лимит попыток ввода пароля!";
                                LabelInfo.Visibility        = Visibility.Visible;
                                ProgressBarAuth.Visibility  = Visibility.Hidden;
                                AuthPwd1.Clear();
                                ButtonAuth.IsEnabled        = true;
                            }
                        );
                    }
                    else
                    {
                        this.Dispatcher.Invoke
                        (
                            () =>
                            {
                                LabelInfo.Content           = "Неверный пароль!";

                                // For index 2, marked support, with retry display on, the counter
                                // is decremented before printing. With 3 attempts left, one wrong
                                // entry shows "Осталось попыток: 2".
                                if (cbAuth1.SelectedIndex == 2)//support
                                    if (supRetryChangeEnabled == 1)
                                        LabelInfo.Content = "Неверный пароль! Осталось попыток: " + (--supRetryCtr).ToString();

                                LabelInfo.Visibility        = Visibility.Visible;
                                ProgressBarAuth.Visibility  = Visibility.Hidden;
                                AuthPwd1.Clear();
                                ButtonAuth.IsEnabled        = true;
                            }
                        );
                    }
                }
            );
        }

        private void ButtonPwdChg_Click(object sender, RoutedEventArgs e)
        {
            if (mainViewModel.IsConnected == false)
                return;

            // Only the both-empty case is caught here; if just one field is empty, the mismatch
            // check below rejects it.
            if ((AuthNewPwd1.Password.Length == 0) && (AuthNewPwd2.Password.Length == 0))
            {
                LabelInfoChg.Content = "Пароль не может быть пустым!";
                return;
            }

            if (AuthNewPwd1.Password != AuthNewPwd2.Password)
            {
                LabelInfoChg.Content = "Пароли не совпадают!";
                return;
            }

            LabelInfoChg.Content            = "";
            ProgressBarAuthChg.Visibility   = Visibility.Visible;
            ButtonPwdChg.IsEnabled          = false;

            mainViewModel.PwdChange
            (
                cbAuthChange. SelectedIndex,
                AuthNewPwd1.  Password,

                ( MBReg reg ) =>
                {
                    // The result register reads 2 on success; any other value is shown as an
                    // error.
                    if ( reg.AsInt() == 2 )
                    {
                        this.Dispatcher.Invoke
                        (
                            () =>
                            {
                                // In both branches the register is written back to 0 on the UI
                                // thread, after its value has been read.
                                reg.SetInt16( 0 );

                                LabelInfoChg.Content            = "Успешно";
                                ProgressBarAuthChg.Visibility   = Visibility.Hidden;
                                AuthNewPwd1.Clear();
                                AuthNewPwd2.Clear();
                                ButtonPwdChg.IsEnabled          = true;
                                System.Threading.Thread.Sleep(500);
                                DialogResult                    = true;
                                Close();
                            }
                        );
                    }
                    else
                    {
                        this.Dispatcher.Invoke
                        (
                            () =>
                            {
                                reg.SetInt16( 0 );

                                LabelInfoChg.Content            = "Ошибка!";
                                ProgressBarAuthChg.Visibility   = Visibility.Hidden;
                                AuthNewPwd1.Clear();
                                AuthNewPwd2.Clear();
                                ButtonPwdChg.IsEnabled          = true;
                            }
                        );
                    }
                }
            );
        }

        /// <summary>
        /// Enter in the password box runs the same path as the button, and marking the event
        /// handled stops it from routing further.
        /// </summary>
        private void AuthPwd1_KeyDown( object sender, KeyEventArgs e )
        {
            if ( e.Key == Key.Return )
            {
                e.Handled = true;
                ButtonAuth_Click( sender, e );
            }
        }

        private void cbAuth1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still building the window,
            // before AuthPwd1 exists.
            if (AuthPwd1 == null)
                return;

            AuthPwd1.IsEnabled = cbAuth1.SelectedIndex != 0;

            // Selecting index 2 shows the attempt counter only when retry display is enabled. Any
            // other type hides the info label, which takes earlier messages out of view.
            if (cbAuth1.SelectedIndex == 2)
            {
                if (supRetryChangeEnabled == 1)
                {
                    LabelInfo.Visibility = Visibility.Visible;
                    LabelInfo.Content = "Осталось попыток: " + supRetryCtr.ToString();
                }
                else
                {
                    LabelInfo.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                LabelInfo.Visibility = Visibility.Hidden;
            }
        }
    }
}
