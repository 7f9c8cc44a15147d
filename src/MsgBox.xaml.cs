/*
 * A modal WPF message box that stands in for the standard MessageBox: the static Show overloads
 * fill in one new window's caption, text, icon and button labels, block in ShowDialog, then return
 * the DlgRes that the button handlers or the timer set before closing. ShowWithTimer adds a
 * countdown that is appended to the text, ticks once a second and closes the box with OK when it
 * reaches zero or when the caller's callback returns true.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace CytaVel
{
    public partial class MsgBox : Window
    {
        /// <summary>
        /// Only OK or Cancel is ever stored, even for YesNo, where the relabelled buttons still
        /// report OK and Cancel.
        /// </summary>
        public MessageBoxResult DlgRes { get; private set; }

        public MsgBox()
        {
            InitializeComponent();
        }

        public static MessageBoxResult Show(Window owner, string text, string caption, 
            MessageBoxButton button, MessageBoxImage image, Size boxSize)
        {
            MsgBox messagebox = new MsgBox();
            messagebox.Owner = owner;
            messagebox.Title = caption;
            messagebox.label.Text = text;

            // для сброса всех иконок при каждом вызове
            messagebox.imgInfo.Visibility = Visibility.Hidden;
            messagebox.imgError.Visibility = Visibility.Hidden;
            messagebox.imgWarn.Visibility = Visibility.Hidden;

            // Preset so that closing the window any other way, such as from the title bar, returns
            // Cancel.
            messagebox.DlgRes = MessageBoxResult.Cancel;

            // A zero or negative dimension keeps the size set in the XAML; the shorter overloads
            // pass Size(0, 0) for this.
            if (boxSize.Width > 0)
                messagebox.Width = boxSize.Width;
            if (boxSize.Height > 0)
                messagebox.Height = boxSize.Height;

            // иконки
            if (image == MessageBoxImage.Error) // или Hand или Stop
            {
                messagebox.imgError.Visibility = Visibility.Visible;
            }
            else if (image == MessageBoxImage.Information) // или Asterisk
            {
                messagebox.imgInfo.Visibility = Visibility.Visible;
            }
            else if (image == MessageBoxImage.Warning) // или Exclamation
            {
                messagebox.imgWarn.Visibility = Visibility.Visible;
            }

            if (button == MessageBoxButton.OK)
            {
                messagebox.BtnCancel.Visibility = Visibility.Hidden;
            }
            else if (button == MessageBoxButton.OKCancel)
            {
                messagebox.BtnCancel.Visibility = Visibility.Visible;
            }

            // Only the captions change here; Cancel's visibility is left as the XAML sets it.
            if (button == MessageBoxButton.YesNo)
            {
                messagebox.BtnOk.Content = "Да";
                messagebox.BtnCancel.Content = "Нет";
            }

            messagebox.ShowDialog();

            return messagebox.DlgRes;
        }

        public static MessageBoxResult Show(Window owner, string text, string caption,
            MessageBoxButton button, MessageBoxImage image)
        {
            // Passing a zero size keeps the window's default dimensions.
            return Show(owner, text, caption, button, image, new Size(0, 0));
        }

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            // A null owner leaves the dialog without a parent window.
            return Show(null, text, caption, button, image);
        }

        public static MessageBoxResult ShowWithTimer(Window owner, string text, string caption,
            MessageBoxButton button, MessageBoxImage image, Func<int, bool> cb, int waitInSec)
        {
            MsgBox messagebox = new MsgBox();
            messagebox.Owner = owner;
            messagebox.Title = caption;
            messagebox.label.Text = text;

            // для сброса всех иконок при каждом вызове
            messagebox.imgInfo.Visibility = Visibility.Hidden;
            messagebox.imgError.Visibility = Visibility.Hidden;
            messagebox.imgWarn.Visibility = Visibility.Hidden;

            messagebox.DlgRes = MessageBoxResult.Cancel;

            // иконки
            if (image == MessageBoxImage.Error) // или Hand или Stop
            {
                messagebox.imgError.Visibility = Visibility.Visible;
            }
            else if (image == MessageBoxImage.Information) // или Asterisk
            {
                messagebox.imgInfo.Visibility = Visibility.Visible;
            }
            else if (image == MessageBoxImage.Warning) // или Exclamation
            {
                messagebox.imgWarn.Visibility = Visibility.Visible;
            }

            if (button == MessageBoxButton.OK)
            {
                messagebox.BtnCancel.Visibility = Visibility.Hidden;
            }
            else if (button == MessageBoxButton.OKCancel)
            {
                messagebox.BtnCancel.Visibility = Visibility.Visible;
            }

            if (button == MessageBoxButton.YesNo)
            {
                messagebox.BtnOk.Content = "Да";
                messagebox.BtnCancel.Content = "Нет";
            }

            Timer timer = new Timer();
            timer.Interval = 1000; // посекундно
            timer.AutoReset = true; // одноразовый False, многоразовый True
            // Shared by the tick handler and the callback; it counts the ticks handled so far and
            // is passed to the callback.
            int timeElapsed = 0;

            // Shows the full remaining time before the first tick, formatted as minutes and
            // seconds, e.g. 90 gives "01:30".
            messagebox.Dispatcher.Invoke(() =>
            {
                string buf = text + " Осталось " + (waitInSec / 60).ToString("D2") + ":" + (waitInSec % 60).ToString("D2");
                messagebox.label.Text = buf;
            });

            // Elapsed fires on a thread-pool thread, so every change to the window goes through
            // Dispatcher.Invoke, which runs on the UI thread and waits for it.
            timer.Elapsed += delegate (object sender, ElapsedEventArgs e)
            {
                messagebox.Dispatcher.Invoke(() =>
                {
                    timeElapsed++;
                    // The decrement comes first, so with waitInSec = 3 the label reads 02 and then
                    // 01 seconds, and the third tick closes the box with OK; a value of 1 or less
                    // closes it on the first tick.
                    if (--waitInSec > 0)
                    {
                        string buf = text + " Осталось " + (waitInSec / 60).ToString("D2") + ":" + (waitInSec % 60).ToString("D2");
                        messagebox.label.Text = buf;
                    }
                    else
                    {
                        timer.Stop();
                        messagebox.DlgRes = MessageBoxResult.OK;
                        messagebox.Close();
                    }
                });
                // The callback runs on the timer thread, not the UI thread, with the number of
                // seconds elapsed; returning true closes the box early with OK.
                if(cb != null && cb(timeElapsed))
                {
                    messagebox.Dispatcher.Invoke(() =>
                    {
                        timer.Stop();
                        messagebox.DlgRes = MessageBoxResult.OK;
                        messagebox.Close();
                    });
                }
            };

            timer.Start();
            messagebox.ShowDialog();
            // Set before the timer is stopped so that a tick still running takes the closing
            // branch instead of writing a new countdown to the label.
            waitInSec = 0;
            timer.Stop();
            timer.Dispose();

            return messagebox.DlgRes;
        }

        /// <summary>
        /// Closing ends ShowDialog in the Show methods, which then read DlgRes.
        /// </summary>
        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            DlgRes = MessageBoxResult.OK;
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DlgRes = MessageBoxResult.Cancel;
            Close();
        }
    }
}
