/*
 * Edits a seven-row flow calibration table of flow points and coefficients for the connected
 * meter. The constructor fills the boxes from GetFlowCalibsFromRegs, sorted by flow point. It
 * registers the window as mainViewModel._winCalib and as the single Instance, and subscribes to
 * connection and input-register events. Those events show live calibrated and uncalibrated flow,
 * and status 2 closes the window. Refresh asks the view model to download the table, and Upload
 * parses, sorts and cleans the rows before passing them to UploadFlowCalib. The Closed handler
 * undoes the registration and the subscriptions.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CytaVel
{
    /// <summary>
    /// Логика взаимодействия для FlowCalibWindow.xaml
    /// </summary>
    public partial class FlowCalibWindow : Window
    {
        /// <summary>
        /// Parallel arrays: index i of each array holds one calibration row, with the point in
        /// tbFlowPoints and the coefficient in tbFlowCoefs.
        /// </summary>
        TextBox[] tbFlowPoints;
        TextBox[] tbFlowCoefs;

        private MainViewModel mainViewModel;
        /// <summary>
        /// Lets only one window stay open: a new window closes the one registered here.
        /// </summary>
        public static FlowCalibWindow Instance;

        /// <summary>
        /// Returns a new array whose whole rows are ordered ascending by the given column. OrderBy
        /// is stable, so rows with equal keys keep their order. Example: rows (5,1.1), (0,1),
        /// (2,0.9) sorted by column 0 give (0,1), (2,0.9), (5,1.1).
        /// </summary>
        public static float[,] Sort2DArrayByColumn(float[,] array, int columnIndex)
        {
            var sortedRows = Enumerable.Range(0, array.GetLength(0))
                .Select(row => Enumerable.Range(0, array.GetLength(1)).Select(col => array[row, col]).ToArray())
                .ToArray()
                .OrderBy(row => row[columnIndex])
                .ToArray();

            float[,] result = new float[array.GetLength(0), array.GetLength(1)];
            for (int i = 0; i < sortedRows.Length; i++)
                for (int j = 0; j < sortedRows[i].Length; j++)
                    result[i, j] = sortedRows[i][j];
            return result;
        }

        /// <summary>
        /// Focusing the box by click or by keyboard selects all of its text, so typing replaces the
        /// old value.
        /// </summary>
        private void setTBInput(TextBox tb)
        {
            tb.GotKeyboardFocus += tb_GotKeyboardFocus;
            tb.PreviewMouseLeftButtonDown += tb_PreviewMouseLeftButtonDown;
        }

        private void tb_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
                textBox.SelectAll();
        }

        private void tb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                if (sender is TextBox tb)
                {
                    // A click on an unfocused box is swallowed and focus is set in code, so the
                    // mouse does not place the caret and undo the select-all done on focus.
                    if (!tb.IsKeyboardFocusWithin)
                    {
                        e.Handled = true;
                        tb.Focus();
                    }
                }
        }

        public FlowCalibWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();
            ProgressBarFlowCalibRefresh.Visibility = Visibility.Hidden;
            ProgressBarFlowCalibUpload.Visibility = Visibility.Hidden;

            this.mainViewModel = mainViewModel;
            // The loops below read seven rows and two columns from this table.
            var fc = mainViewModel.GetFlowCalibsFromRegs();
            mainViewModel._winCalib = this;
            tbFlowPoints = new TextBox[]
            {
                tbFlowCalibPoint1,
                tbFlowCalibPoint2,
                tbFlowCalibPoint3,
                tbFlowCalibPoint4,
                tbFlowCalibPoint5,
                tbFlowCalibPoint6,
                tbFlowCalibPoint7
            };
            tbFlowCoefs = new TextBox[]
            {
                tbFlowCalibCoef1,
                tbFlowCalibCoef2,
                tbFlowCalibCoef3,
                tbFlowCalibCoef4,
                tbFlowCalibCoef5,
                tbFlowCalibCoef6,
                tbFlowCalibCoef7
            };

            var sorted = Sort2DArrayByColumn(fc, 0);
            for (int i = 0; i < tbFlowPoints.Length; i++)
            {
                setTBInput(tbFlowPoints[i]);
                setTBInput(tbFlowCoefs[i]);
                tbFlowPoints[i].Text = sorted[i, 0].ToString();
                tbFlowCoefs[i].Text = sorted[i, 1].ToString();
            }

            setTBInput(tbFlowCalib);
            setTBInput(tbFlowUncalib);

            // Closing the old window runs its Closed handler, which clears Instance, so Instance
            // is set only afterwards; _winCalib already points here and is left alone by that
            // handler.
            if (Instance != null)
                Instance.Close();
            Instance = this;
            mainViewModel.OnConnectionChangedEvent += MainViewModel_OnConnectionChangedEvent;
            mainViewModel.OnInputRegsUpdatedEvent += MainViewModel_OnInputRegsUpdatedEvent;
        }

        private void MainViewModel_OnInputRegsUpdatedEvent()
        {
            Dispatcher.Invoke(() =>
            {
                // Both readings are multiplied by 3,600,000 and shown with two decimals; for
                // example, a reading of 0.0005 shows as 1800.00. Dispatcher.Invoke is needed
                // because the boxes may only be touched on the window's thread.
                float lastFlowUncalib = mainViewModel.MbRegManager.GetReg("mbr_lastFlowUncalib").AsFloat() * 1000 * 3600;
                float lastFlowCalib = mainViewModel.MbRegManager.GetReg("mbr_lastFlowCalib").AsFloat() * 1000 * 3600;
                tbFlowUncalib.Text = lastFlowUncalib.ToString("F2");
                tbFlowCalib.Text = lastFlowCalib.ToString("F2");
            });
        }

        private void MainViewModel_OnConnectionChangedEvent(int connectionStatus)
        {
            // Only status 2 closes the window.
            if (connectionStatus == 2)
            {
                Close();
            }
        }

        /// <summary>
        /// Without a connection nothing is requested. Otherwise the button stays disabled and the
        /// bar stays visible until DownloadFlowCalib calls back.
        /// </summary>
        private void BtnFlowCalibRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected)
            {
                ProgressBarFlowCalibRefresh.Visibility = Visibility.Hidden;
                return;
            }
            BtnFlowCalibRefresh.IsEnabled = false;
            ProgressBarFlowCalibRefresh.Visibility = Visibility.Visible;
            mainViewModel.DownloadFlowCalib(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    BtnFlowCalibRefresh.IsEnabled = true;
                    ProgressBarFlowCalibRefresh.Visibility = Visibility.Hidden;
                });
            });
        }

        private void BtnFlowCalibUpload_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected)
            {
                ProgressBarFlowCalibUpload.Visibility = Visibility.Hidden;
                return;
            }
            BtnFlowCalibUpload.IsEnabled = false;
            ProgressBarFlowCalibUpload.Visibility = Visibility.Visible;

            // One row per box pair: the flow point in column 0 and the coefficient in column 1.
            float[,] tbVal = new float[tbFlowPoints.Length, 2];
            for (int i = 0; i < tbFlowPoints.Length; i++)
            {
                // Parsing uses the current culture, the same culture the constructor and SetCoefs
                // use to format the values. An empty or malformed box stops the upload.
                if (!float.TryParse(tbFlowPoints[i].Text, out tbVal[i, 0]) || !float.TryParse(tbFlowCoefs[i].Text, out tbVal[i, 1]))
                {
                    BtnFlowCalibUpload.IsEnabled = true;
                    ProgressBarFlowCalibUpload.Visibility = Visibility.Hidden;
                    MsgBox.Show(this, "Неверное значение в строке " + (i + 1).ToString(), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            // Rows are sorted by flow point. Any positive point equal to the next point is then
            // zeroed, keeping its coefficient, and the table is sorted again. Example: points 0,
            // 10, 10, 20 become 0, 0, 10, 20.
            var sorted = Sort2DArrayByColumn(tbVal, 0);
            for (int i = 0; i < tbFlowPoints.Length - 1; i++)
            {
                if (sorted[i, 0] > 0 && sorted[i, 0] == sorted[i + 1, 0])
                {
                    sorted[i, 0] = 0;
                }
            }
            sorted = Sort2DArrayByColumn(sorted, 0);

            // The callback re-enables the button and hides the bar, whatever res is.
            mainViewModel.UploadFlowCalib((res) =>
            {
                Dispatcher.Invoke(() =>
                {
                    BtnFlowCalibUpload.IsEnabled = true;
                    ProgressBarFlowCalibUpload.Visibility = Visibility.Hidden;
                });
            }, sorted);
        }

        private void flowCalibForm_Closed(object sender, EventArgs e)
        {
            // A window opened meanwhile has already registered itself, and keeps its registration.
            if (mainViewModel._winCalib == this)
                mainViewModel._winCalib = null;
            // Unsubscribing stops the view model from calling into the closed window.
            mainViewModel.OnConnectionChangedEvent -= MainViewModel_OnConnectionChangedEvent;
            mainViewModel.OnInputRegsUpdatedEvent -= MainViewModel_OnInputRegsUpdatedEvent;
            Instance = null;
        }

        /// <summary>
        /// Writes the first seven rows of coefs into the boxes as given, without sorting. coefs
        /// needs at least seven rows and two columns, and like any TextBox access this must run on
        /// the window's thread.
        /// </summary>
        internal void SetCoefs(float[,] coefs)
        {
            for (int i = 0; i < tbFlowPoints.Length; i++)
            {
                tbFlowPoints[i].Text = coefs[i, 0].ToString();
                tbFlowCoefs[i].Text = coefs[i, 1].ToString();
            }
        }
    }
}
