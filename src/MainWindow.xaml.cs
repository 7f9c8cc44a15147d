/*
 * Drives the main window of a Bluetooth Modbus device tool. The constructor hides the tab headers
 * so a column of radio buttons selects tabs, disables device buttons, creates MainViewModel and
 * makes it the DataContext. Most button handlers return unless a device is connected and AuthLvl
 * reaches a threshold. They then disable their button and call a view model operation with a local
 * callback that re-enables it through Dispatcher.Invoke, since callbacks can arrive off the UI
 * thread. Archive reading and firmware updates add start, progress and finish callbacks that drive
 * a progress bar and text. Helpers on one shared HttpClient fetch a license key and check the
 * server for newer firmware and bootloader images.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using CytaVel.Modbus;
using CytaVel.Utils;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace CytaVel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// 
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and used as the DataContext; every handler reaches the
        /// device through it.
        /// </summary>
        MainViewModel mainViewModel;
        /// <summary>
        /// rbNames and tabItems are parallel: entry i of one belongs to entry i of the other.
        /// RadioButtonMain_Checked and tabControlMain_SelectionChanged both rely on that order.
        /// </summary>
        RadioButton[] rbNames = null;
        TabItem[] tabItems = null;
        /// <summary>
        /// False while InitializeComponent runs, so handlers fired by XAML defaults return before
        /// the arrays and the view model exist.
        /// </summary>
        bool inited = false;
        /// <summary>
        /// Mirrors the last value passed to SetVolRabVisible.
        /// </summary>
        public bool VolRabVisState = true;
        /// <summary>
        /// LCD test pattern, toggled between 0 and 1 by BtnLcdTest_Click.
        /// </summary>
        int testLcd = 0;

        /// <summary>
        /// Hooks both handlers, so a mouse click into the box focuses it and selects all text
        /// instead of placing the caret.
        /// </summary>
        void setTBInput(TextBox tb)
        {
            tb.GotKeyboardFocus += tb_GotKeyboardFocus;
            tb.PreviewMouseLeftButtonDown += tb_PreviewMouseLeftButtonDown;
        }

        public MainWindow()
        {
            InitializeComponent();
            rbNames = new RadioButton[] { RbMain1, RbMain2, RbMain3, RbMain4, RbMain5, RbMain6, RbMain7, RbMain8 };
            tabItems = new TabItem[] { tabMain1, tabMain2, tabMain3, tabMain4, tabMain5, tabMain6, tabMain7, tabMain8 };

            // Zero-width tab headers leave the radio buttons as the only visible way to switch
            // tabs.
            foreach (TabItem ti in tabItems)
            {
                ti.Width = 0;
            }

            // Set before RbMain1 is checked, so RadioButtonMain_Checked runs fully and selects
            // tabMain1.
            inited = true;

            RbMain1.IsChecked = true;
            // Tabs 4 and 7 get neither a visible radio button nor enabled content.
            RbMain4.Visibility = Visibility.Collapsed;
            RbMain7.Visibility = Visibility.Collapsed;
            tabMain4.IsEnabled = false;
            tabMain7.IsEnabled = false;

            /* hide progressbars */
            ProgressBarSettingsRefresh.Visibility = Visibility.Hidden;
            ProgressBarSettingsUpload.Visibility = Visibility.Hidden;

            ProgressBarSysRefresh.Visibility = Visibility.Hidden;
            ProgressBarSysUpload.Visibility = Visibility.Hidden;

            ProgressBarGprsRefresh.Visibility = Visibility.Hidden;
            ProgressBarGprsUpload.Visibility = Visibility.Hidden;

            ProgressBarPovRefresh.Visibility = Visibility.Hidden;
            ProgressBarPovUpload.Visibility = Visibility.Hidden;

            ProgressBarArch.Visibility = Visibility.Hidden;
            /* disable settings download button*/
            BtnSettingsRefresh.IsEnabled = false;
            // Device buttons start disabled. BtnAuth_Click enables several of them again by access
            // level.
            BtnSettingsUpload.IsEnabled = false;
            BtnSysRefresh.IsEnabled = false;
            BtnArchLoad.IsEnabled = false;
            ppBtnArchCustom.IsEnabled = false;
            BtnSysUpload.IsEnabled = false;
            /* disable calibrate button */
            BtnFlowCalibCoef.IsEnabled = false;

            /* GPRS disable download/upload buttons*/
            BtnGprsRefresh.IsEnabled = false;
            BtnGprsUpload.IsEnabled = false;
            BtnMqttSetup.IsEnabled = false;
            BtnGprsTestConnection.IsEnabled = false;
            BtnGprsTestBalance.IsEnabled = false;
            BtnGprsGetIp.IsEnabled = false;

            /* Poverka disable downdload/upload buttons */
            BtnPovRefresh.IsEnabled = false;
            BtnPovUpload.IsEnabled = false;

            /* Valve commands */
            BtnValveClose.IsEnabled = false;
            BtnValveOpen.IsEnabled = false;

            tbProgressInfo.Visibility = Visibility.Hidden;
            tbProgressInfo.Text = ""; 

            lblBatStatus.Visibility = Visibility.Hidden;

            /*Create ModBus Connector and register data provider */
            mainViewModel = new MainViewModel(this);
            mainViewModel.ProcessSettingsTab(BtnSettingsUpload.IsEnabled);
            mainViewModel.ProcessGprsSettingsTab(BtnGprsUpload.IsEnabled);

            // Bindings in the XAML resolve against the view model only from this assignment on.
            DataContext = mainViewModel;

            promConfigVer.Text = "Номер версии " + SoftwareSettings.G_name + ": " + SoftwareSettings.G_ver + " (" + DateTimeUtils.IsoDateToStr(SoftwareSettings.G_verDate) + ")";
            Title = "Программное обеспечение НЕО-Газ v." + SoftwareSettings.G_ver;
            
            /* allow select all in textboxes on tab focus */
            //settings
            setTBInput(tbSetupPa);
            setTBInput(tbSetupKsgf);
            setTBInput(tbSetupQc);
            setTBInput(tbSetupTLimMin);
            setTBInput(tbSetupTmin);
            setTBInput(tbSetupTLimMax);
            setTBInput(tbSetupTmax);
            setTBInput(tbSetupConHour);
            setTBInput(tbSetupConDay);
            setTBInput(tbSetupPotreb);
            setTBInput(tbSetupLocation);
            //gprs
            setTBInput(tbApnName);
            setTBInput(tbApnUser);
            setTBInput(tbApnPwd);
            setTBInput(tbServerAddrPort);
            setTBInput(tbServerAddrPortMqtt);
            setTBInput(tbPinCode);
            setTBInput(tbUssd);
            setTBInput(tbGprsMinSignal);
            setTBInput(tbGprsMinTemp);
            // poverka
            setTBInput(tbPovMinTime);
            setTBInput(tbPovMinVol);
            // system           
            setTBInput(tbCalibResist);
            setTBInput(tbKimpC);
            setTBInput(tbKimpA);
            setTBInput(tbKimpB);
            setTBInput(tbSetupQcSense);
            setTBInput(tbSetupQcMin);
            setTBInput(tbSetupQcMax);
            setTBInput(tbCtrSerialNum);
            setTBInput(tbSetupTokBase);
            setTBInput(tbSetupTokDisp);
            setTBInput(tbSetupTokBleActive);
            setTBInput(tbSetupTokBleSleep);
            setTBInput(tbSetupGprsSendMax);
            setTBInput(tbSetupBatCap);
            setTBInput(tbTempInternalOffset);
            setTBInput(tbRtcDiff);


            // The extra archive columns and the parameter row start hidden.
            SetVolRabVisible(false);
        }


        /// <summary>
        /// Columns 5 and 6 of the hour, day and month grids and row 2 of CurParamsGrid are toggled
        /// together, so these indexes depend on the column and row order in the XAML. The row gets
        /// a height of 32 or 0 instead of being collapsed.
        /// </summary>
        public void SetVolRabVisible(bool visible)
        {
            VolRabVisState = visible;

            gridArchHour.Columns[5].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            gridArchHour.Columns[6].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

            gridArchDay.Columns[5].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            gridArchDay.Columns[6].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

            gridArchMonth.Columns[5].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            gridArchMonth.Columns[6].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

            CurParamsGrid.RowDefinitions[2].Height = new GridLength(visible ? 32 : 0);
        }


        /// <summary>
        /// Finds the sender's position in rbNames by Name and selects the tab at the same index. A
        /// radio button not in the array selects nothing.
        /// </summary>
        private void RadioButtonMain_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            if (rb == null) return;
            if (!inited) return;

            for (int i = 0; i < rbNames.Length; i++)
            {
                if (rb.Name.CompareTo(rbNames[i].Name) == 0)
                {
                    tabControlMain.SelectedItem = tabItems[i];
                    tabItems[i].IsSelected = true;
                    break;
                }
            }
        }

        /// <summary>
        /// One client, reused for every license and firmware request.
        /// </summary>
        private HttpClient httpClient = new HttpClient();
        /// <summary>
        /// These hold the user's custom APN, login and password while a preset operator fills the
        /// boxes. They are written back when the last, custom item is chosen again.
        /// </summary>
        private string savedGprsApn = "";
        private string savedGprsUser = "";
        private string savedGprsPwd = "";

        /// <summary>
        /// Works as a toggle: if GPRS is working, the click cancels it; otherwise it starts a test.
        /// In both cases OnFinished re-enables the button on the UI thread.
        /// </summary>
        private void BtnGprsTestConnection_Click(object sender, RoutedEventArgs e)
        {
            void OnFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnGprsTestConnection.IsEnabled = true;
                });
            }

            if (!mainViewModel.IsConnected) return;

            BtnGprsTestConnection.IsEnabled = false;

            if (mainViewModel.IsGprsWorking())
            {
                mainViewModel.GprsSendCancel(OnFinished);
            }
            else
            {
                mainViewModel.SendTestGprs(OnFinished); 
            }
            
        }

        /// <summary>
        /// Runs through Invoke because loader callbacks can arrive on other threads. It clears all
        /// five result collections so a new load never mixes with earlier rows, relabels the load
        /// button for cancelling, and keeps report and save off.
        /// </summary>
        private void OnStartArch()
        {
            this.Dispatcher.Invoke(() =>
            {
                tbProgressInfo.Text = "";
                ProgressBarArch.Value = 0;

                tbProgressInfo.Visibility = Visibility.Visible;
                ProgressBarArch.Visibility = Visibility.Visible;

                mainViewModel.ItemsArchHour.Clear();
                mainViewModel.ItemsArchDay.Clear();
                mainViewModel.ItemsArchMonth.Clear();
                mainViewModel.ItemsEvent.Clear();
                mainViewModel.ItemsChange.Clear();

                BtnArchLoad.Content = "Отмена";
                BtnArchReport.IsEnabled = false;
                BtnArchSave.IsEnabled = false;

            });
        }

        private void OnUpdateArch(double loadedCnt, double maxCnt, ArchLoader.LoadingContent loadingContent)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Percent of the current section. Example: 30 of 120 records gives 25.
                ProgressBarArch.Value = (loadedCnt / maxCnt) * 100;

                // Only the grid of the section being loaded is refreshed, because its rows are
                // added to the bound collection in place.
                switch (loadingContent)
                {
                    case ArchLoader.LoadingContent.hourData:
                        tbProgressInfo.Text = "Часовые архивы: " + (Int32)loadedCnt + " / " + (Int32)maxCnt;
                        gridArchHour.Items.Refresh();
                        break;

                    case ArchLoader.LoadingContent.dayData:
                        tbProgressInfo.Text = "Суточные архивы: " + (Int32)loadedCnt + " / " + (Int32)maxCnt;
                        gridArchDay.Items.Refresh();
                        break;

                    case ArchLoader.LoadingContent.monthData:
                        tbProgressInfo.Text = "Месячные архивы: " + (Int32)loadedCnt + " / " + (Int32)maxCnt;
                        gridArchMonth.Items.Refresh();
                        break;

                    case ArchLoader.LoadingContent.eventData:
                        tbProgressInfo.Text = "Журнал событий: " + (Int32)loadedCnt + " / " + (Int32)maxCnt;
                        gridEvents.Items.Refresh();
                        break;

                    case ArchLoader.LoadingContent.changeData:
                        tbProgressInfo.Text = "Журнал изменений: " + (Int32)loadedCnt + " / " + (Int32)maxCnt;
                        gridChanges.Items.Refresh();
                        break;
                }
            });
        }

        /// <summary>
        /// Success enables save and report. Failure drops the partial rows from every collection
        /// and refreshes all five grids, so nothing half-loaded stays on screen.
        /// </summary>
        private void OnFinishArch(bool res, int status)
        {
            this.Dispatcher.Invoke(() =>
            {

                ProgressBarArch.Visibility = Visibility.Hidden;
                ProgressBarArch.Value = 0;
                tbProgressInfo.Text = "";
                tbProgressInfo.Visibility = Visibility.Visible;

                BtnArchLoad.Content = "Считать";

                if (res)
                {
                    BtnArchSave.IsEnabled = true;
                    BtnArchReport.IsEnabled = true;
                    MsgBox.Show(this, "Загрузка завершена!", "Сообщение", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                }
                else
                {
                    BtnArchSave.IsEnabled = false;
                    BtnArchReport.IsEnabled = false;

                    // StopMsgShown limits the abort box to one per load; BtnArchLoad_Click resets
                    // it.
                    if(mainViewModel.ArchLoader.StopMsgShown == false)
                    {
                        mainViewModel.ArchLoader.StopMsgShown = true;
                        MsgBox.Show(this, "Загрузка прервана!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }

                    mainViewModel.ItemsArchHour.Clear();
                    mainViewModel.ItemsArchDay.Clear();
                    mainViewModel.ItemsArchMonth.Clear();
                    mainViewModel.ItemsEvent.Clear();
                    mainViewModel.ItemsChange.Clear();

                    gridArchHour.Items.Refresh();
                    gridArchDay.Items.Refresh();
                    gridArchMonth.Items.Refresh();
                    gridEvents.Items.Refresh();
                    gridChanges.Items.Refresh();
                }

            });
        }

        /// <summary>
        /// Copies the five toggle states into the loader before ProcessArchLoad, so only the chosen
        /// sections are read. The three callbacks update the progress row and the grids.
        /// </summary>
        private void BtnArchLoad_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            mainViewModel.ArchLoader.StopMsgShown = false;
            
            mainViewModel.ArchLoader.DoLoadHour = ButtonArchHour.IsChecked.Value;
            mainViewModel.ArchLoader.DoLoadDay = ButtonArchDay.IsChecked.Value;
            mainViewModel.ArchLoader.DoLoadMonth = ButtonArchMonth.IsChecked.Value;
            mainViewModel.ArchLoader.DoLoadEvents = ButtonJrnEv.IsChecked.Value;
            mainViewModel.ArchLoader.DoLoadChanges = ButtonJrnCh.IsChecked.Value;

            mainViewModel.ProcessArchLoad(OnStartArch, OnUpdateArch, OnFinishArch);
        }

        private void BtnArchReport_Click(object sender, RoutedEventArgs e)
        {
            // The report is built from the loader's current results, whether they were read from
            // the device or opened from a file.
            Reports rprt = new Reports(mainViewModel.ArchLoader.GetResults());
            rprt.Owner = this;
            rprt.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            rprt.ShowDialog();
        }

        private void BtnArchOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Транспортный файл (*.neot)|*.neot";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Title = "Открыть транспортный файл";
            dlg.DefaultExt = "neot";

            // A null and a false dialog result both mean no file was chosen.
            bool? dlgRes = dlg.ShowDialog(this);
            if (dlgRes == null) return;

            if (dlgRes == false) return;

            // Report and save follow the outcome: disabled when the file could not be loaded,
            // enabled otherwise.
            if (mainViewModel.LoadArchives(dlg.FileName) == false)
            {
                MsgBox.Show(this, "Не удалось открыть файл " + dlg.FileName, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                BtnArchReport.IsEnabled = false;
                BtnArchSave.IsEnabled = false;
                return;
            }

            BtnArchReport.IsEnabled = true;
            BtnArchSave.IsEnabled = true;
        }

        private void BtnArchSave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Транспортный файл (*.neot)|*.neot";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Title = "Сохранить транспортный файл";
            dlg.DefaultExt = "neot";

            bool? dlgRes = dlg.ShowDialog(this);
            if (dlgRes == null) return;

            if (dlgRes == false) return;

            // Only a failed save is reported; a successful one shows nothing.
            if (mainViewModel.SaveArchives(dlg.FileName) == false)
            {
                MsgBox.Show(this, "Не удалось сохранить файл " + dlg.FileName, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Connects or disconnects depending on IsConnected. Each branch logs its own errors, and
        /// the outer catch logs failures of the IsConnected check itself. mainWindow_Closing calls
        /// this with null arguments, which it never reads.
        /// </summary>
        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.LogMessage("BtnConnect_Click enter");
                /* on connect button pressed */
                if (mainViewModel.IsConnected == false)
                {
                    /* open broadcast and select serial  */
                    try
                    {
                        Logger.LogMessage("BtnConnect: try to open BleSelector");
                        // The selector is modal and starts from the current send-part size. Its
                        // SelectedDevice stays null when nothing is picked, and then no connection
                        // is made.
                        BleSelector com = new BleSelector(mainViewModel.BleSendPartSize);
                        com.Owner = this;
                        com.ShowDialog();
                        
                        Logger.LogMessage("BtnConnect: BleSelector closed");

                        // The name is kept apart from the device and is later used in the
                        // disconnect log line.
                        Windows.Devices.Bluetooth.BluetoothLEDevice bleDevice = com.SelectedDevice;
                        string bleName = com.SelectedDeviceName;

                        if (bleDevice != null)
                        {
                            Logger.LogMessage("BtnConnect: try connect to: " + bleDevice.Name + " " + bleDevice.DeviceId + " " + com.SelectedBleSendPartSize);
                            mainViewModel.SelectedBleName = bleName;
                            mainViewModel.SelectedBleDevice = bleDevice;
                            mainViewModel.BleSendPartSize = com.SelectedBleSendPartSize;
                            mainViewModel.Connect(bleDevice, ModbusBase.MBState.mbOk);
                        }
                    }
                    catch (Exception err)
                    {
                        Logger.LogMessage("BtnConnect: on connect error: " + err.Message);
                        Logger.LogMessage(err.StackTrace);
                    }
                }
                else
                {
                    /* close connection */
                    try
                    {
                        Logger.LogMessage("BtnConnect: Close connection to " + mainViewModel.SelectedBleName);
                        // A null device closes the current connection.
                        mainViewModel.Connect(null, ModbusBase.MBState.mbOk);
                    }
                    catch (Exception err)
                    {
                        Logger.LogMessage("BtnConnect: on disconnect error: " + err.Message);
                        Logger.LogMessage(err.StackTrace);
                    }
                }
                Logger.LogMessage("BtnConnect_Click exit");
            }
            catch(Exception err)
            {
                Logger.LogMessage("mainViewModel.IsConnected check failed");
                Logger.LogMessage(err.StackTrace);
            }
        }

        private void cbPort_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }


        /// <summary>
        /// Disables the button and shows the bar; the callback restores both on the UI thread.
        /// Local functions like BtnSysRefreshed may be used before their declaration.
        /// </summary>
        private void BtnSysRefresh_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected) return;

            ProgressBarSysRefresh.Visibility = Visibility.Visible;
            BtnSysRefresh.IsEnabled = false;

            mainViewModel.DownloadSysSettings(BtnSysRefreshed);

            void BtnSysRefreshed()
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysRefresh.IsEnabled = true;
                    ProgressBarSysRefresh.Visibility = Visibility.Hidden;
                });
            }
        }

        private void BtnSysUpload_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            BtnSysUpload.IsEnabled = false;
            ProgressBarSysUpload.Visibility = Visibility.Visible;

            // UploadParsed catches number parsing errors raised while the upload starts, and calls
            // BtnSysUploaded(false) so the button and bar are restored.
            UploadParsed(() => mainViewModel.UploadSysSettings(BtnSysUploaded), BtnSysUploaded);

            void BtnSysUploaded(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysUpload.IsEnabled = true;
                    ProgressBarSysUpload.Visibility = Visibility.Hidden;
                    // After every system upload, whether it succeeded or not, the registration
                    // code is read again without a callback.
                    mainViewModel.DownloadRegCode(null);
                });
            }
        }
        /// <summary>
        /// The button stays disabled until DownloadRegCode reports back through BtnRegCodeReaded.
        /// </summary>
        private void BtnRegCodeRead_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            BtnRegCodeRead.IsEnabled = false;

            mainViewModel.DownloadRegCode(BtnRegCodeReaded);

            void BtnRegCodeReaded(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnRegCodeRead.IsEnabled = true;
                });
            }
        }
        /// <summary>
        /// Writes the code shown in the license box. BtnLicCodeGetHttp_Click also calls this
        /// directly after it fills that box.
        /// </summary>
        private void BtnLicCodeWrite_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            BtnLicCodeWrite.IsEnabled = false;

            mainViewModel.UploadLicCode(BtnLicCodeWrited);

            void BtnLicCodeWrited(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnLicCodeWrite.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Returns the body on success. Any failure, including a non-success status thrown by
        /// EnsureSuccessStatusCode, is caught and returned as text that starts with the error
        /// prefix and the exception message; callers tell errors apart by that prefix. onFinished
        /// runs in both cases before the return, on whatever thread resumes the await, and must not
        /// be null.
        /// </summary>
        internal async Task<string> SendGetRequestAsync(string url, Action<bool> onFinished)
        {
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                string responseText = await response.Content.ReadAsStringAsync();
                onFinished.Invoke(true);
                return responseText;
            }
            catch (Exception ex)
            {
                onFinished.Invoke(false);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Any failure yields an empty array instead of an exception. Callers pass that array to
        /// the firmware loader unchanged.
        /// </summary>
        private async Task<byte[]> SendGetRequestFwAsync(string url)
        {
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsByteArrayAsync();

            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
        }


        /// <summary>
        /// Reverses the four bytes: 0x11223344 becomes 0x44332211. The same BitConverter splits and
        /// rejoins the bytes, so the result does not depend on the machine's byte order.
        /// </summary>
        UInt32 ReverseUint32(UInt32 v)
        {
            byte[] bytes = BitConverter.GetBytes(v);
            byte tmp;
            tmp = bytes[0];
            bytes[0] = bytes[3];
            bytes[3] = tmp;

            tmp = bytes[1];
            bytes[1] = bytes[2];
            bytes[2] = tmp;

            UInt32 res = BitConverter.ToUInt32(bytes, 0);

            return res;
        }

        /// <summary>
        /// Runs the request on a pool thread, and every control access goes back through the
        /// Dispatcher. The app id and the device values from the view model form the query. The
        /// answer is JSON with error, message and key fields.
        /// </summary>
        private async void BtnLicCodeGetHttp_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            BtnLicCodeGetHttp.IsEnabled = false;
            
            await Task.Run(async () => {

                try
                {
                    string appId = TokenStorage.GetAppId();
                    string regKey = mainViewModel.GetRegKeyHex();
                    string imei = mainViewModel.GetImei();
                    string procId = mainViewModel.GetProcId();
                    string deviceNum = mainViewModel.GetDeviceNum();
                    string deviceType = mainViewModel.GetDeviceType();
                    string msg = mainViewModel.GetMessageForRegCode();
                    

                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    long timestamp = now.ToUnixTimeSeconds();
                    // crc is the Unix time, a dot, and the hex MD5 of the registration key, a
                    // dash, the same time and a fixed suffix.
                    string md5 = ModbusBase.ByteArrayToString(MD5.CreateMD5(regKey + "-" + timestamp.ToString() + "neo"));
                    string crc = timestamp.ToString() + "." + md5;

                    string url = "https://device-portal.example/api/keys.php?appId=" + appId + "&licKey=" + regKey + "&imei=" + imei + "&procId=" + procId + "&deviceNum=" + deviceNum + "&deviceType=" + deviceType + "&crc=" + crc + "&message=" + msg;

                    // The button is re-enabled from the request callback on success and on
                    // failure. A failed request returns error text that is not JSON, so Parse
                    // throws and the catch below shows the parse-error status.
                    JObject jsonObj = JObject.Parse(await SendGetRequestAsync(url, (res) => {
                        this.Dispatcher.Invoke(() => {
                            BtnLicCodeGetHttp.IsEnabled = true;
                        });
                    }));


                    int error = ArchLoader.GetValue<int>(jsonObj["error"], -1);
                    string msgStr = ArchLoader.GetValue<string>(jsonObj["message"], "");
                    string key = ArchLoader.GetValue<string>(jsonObj["key"], "");

                    // Any error value other than 0 puts the server message in the status label and
                    // in a box, and nothing is written.
                    if (error != 0)
                    {
                        this.Dispatcher.Invoke(() => {
                            tbLicStatus.Content = "Ошибка: " + msgStr;
                            MsgBox.Show(this, msgStr, "Ошибка регистрации", MessageBoxButton.OK, MessageBoxImage.Hand);
                        });
                        return;
                    }

                    string[] parts = key.Split('-');
                    // The key must hold exactly five dash-separated groups; anything else only
                    // sets the status label.
                    if (parts.Length != 5)
                    {
                        this.Dispatcher.Invoke(() => {
                            tbLicStatus.Content = "Статус: ошибка парсинга ключа от сервера";
                        });
                        return;
                    }

                    UInt32[] win = new UInt32[5];
                    // Each group is read as hex and byte-reversed. Example: group 11223344 becomes
                    // 0x44332211. A group that is not hex throws FormatException, which the catch
                    // below handles.
                    for(int i = 0; i < 5; i++)
                    {
                        win[i] = Convert.ToUInt32(parts[i], 16);
                        win[i] = ReverseUint32(win[i]);
                    }
                    // string.Join writes the UInt32 values in decimal, so 0x44332211 appears as
                    // 1144201745.
                    string tireModArray = string.Join("-", win);

                    // The converted code goes into tbLicCode and is written at once through
                    // BtnLicCodeWrite_Click, which does its own connection check.
                    this.Dispatcher.Invoke(() => {
                        tbLicCode.Text = tireModArray;
                        BtnLicCodeWrite_Click(this, null);
                    });

                }
                catch (Exception ex)
                {
                    this.Dispatcher.Invoke(() => {
                        tbLicStatus.Content = "Статус: ошибка парсинга ответа от сервера";
                    });
                    // Only the status label changes on screen; the exception text goes to the
                    // console.
                    Console.WriteLine("Invalid response " + ex.Message);
                }

            });
        }


        /// <summary>
        /// Needs access level 8. The button stays disabled until ErrorsResetFinish runs. That
        /// happens after SysErrorsReset when MsgBox.Show returns OK, or at once with false for any
        /// other result.
        /// </summary>
        private void BtnSysErrorsReset_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysErrorsReset.IsEnabled = false;

            if (MsgBox.Show(this, "Вы уверены, что хотите сбросить системные ошибки?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.SysErrorsReset(ErrorsResetFinish);
            }
            else
                ErrorsResetFinish(false);

            void ErrorsResetFinish(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysErrorsReset.IsEnabled = true;
                });
            }

        }
        /// <summary>
        /// When disconnected, the bar is hidden and nothing is sent.
        /// </summary>
        private void BtnGprsRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected)
            {
                ProgressBarGprsRefresh.Visibility = Visibility.Hidden;
                return;
            }

            BtnGprsRefresh.IsEnabled = false;
            ProgressBarGprsRefresh.Visibility = Visibility.Visible;

            mainViewModel.DownloadGprsSettings(BtnGprsRefreshed);

            void BtnGprsRefreshed()
            {
                this.Dispatcher.Invoke(() => {
                    BtnGprsRefresh.IsEnabled = true;
                    ProgressBarGprsRefresh.Visibility = Visibility.Hidden;
                });
            }
        }

        private void BtnGprsUpload_Click(object sender, RoutedEventArgs e)
        {

            // Writing GPRS settings needs access level 4, the same level that BtnAuth_Click uses
            // to enable this button.
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 4) return;

            BtnGprsUpload.IsEnabled = false;
            ProgressBarGprsUpload.Visibility = Visibility.Visible;

            mainViewModel.UploadGprsSettings(BtnGprsUploaded);

            void BtnGprsUploaded(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnGprsUpload.IsEnabled = true;
                    ProgressBarGprsUpload.Visibility = Visibility.Hidden;
                });
            }
        }

        private void BtnSettingsRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected)
            {
                ProgressBarSettingsRefresh.Visibility = Visibility.Hidden;
                return;
            }

            BtnSettingsRefresh.IsEnabled = false;
            ProgressBarSettingsRefresh.Visibility = Visibility.Visible;

            mainViewModel.DownloadSettings(ProcessSettingsRefreshed);

            void ProcessSettingsRefreshed()
            {
                this.Dispatcher.Invoke(() => {
                    BtnSettingsRefresh.IsEnabled = true;
                    ProgressBarSettingsRefresh.Visibility = Visibility.Hidden;
                });
            }
        }

        private void BtnSettingsUpload_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected)
            {
                ProgressBarSettingsUpload.Visibility = Visibility.Hidden;
                return;
            }

            BtnSettingsUpload.IsEnabled = false;
            ProgressBarSettingsUpload.Visibility = Visibility.Visible;

            // Parse errors end the upload through BtnSettingsUploaded(false), which restores the
            // button and bar.
            UploadParsed(() => mainViewModel.UploadSettings(BtnSettingsUploaded), BtnSettingsUploaded);

            void BtnSettingsUploaded(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSettingsUpload.IsEnabled = true;
                    ProgressBarSettingsUpload.Visibility = Visibility.Hidden;
                });
            }
        }

        /// <summary>
        /// Runs the modal login, then sets buttons from the new AuthLvl: 2 for archive reading, 4
        /// for settings and GPRS uploads, 8 for system upload and flow calibration. GPRS settings
        /// are then read again, and both tabs are reprocessed with the new upload states.
        /// </summary>
        private void BtnAuth_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            AuthWindow wind = new AuthWindow();
            wind.SetViewModel(mainViewModel);
            // The sup_pwd limiter flag and retry counter registers are passed to the dialog as
            // ints from the register manager.
            wind.SetSupPwdParams(mainViewModel.MbRegManager.GetReg("mb_sup_pwd_change_limiter_enabled").AsInt(), 
                                 mainViewModel.MbRegManager.GetReg("mbr_sup_pwd_retry_ctr").AsInt());
            wind.ShowDialog();


            BtnSettingsUpload.IsEnabled = mainViewModel.AuthLvl >= 4;
            BtnSysUpload.IsEnabled = mainViewModel.AuthLvl >= 8;
            BtnFlowCalibCoef.IsEnabled = mainViewModel.AuthLvl >= 8;
            BtnGprsUpload.IsEnabled = mainViewModel.AuthLvl >= 4;
            BtnArchLoad.IsEnabled = mainViewModel.AuthLvl >= 2;
            ppBtnArchCustom.IsEnabled = mainViewModel.AuthLvl >= 2;
            mainViewModel.DownloadGprsSettings(null);
            mainViewModel.ProcessSettingsTab(BtnSettingsUpload.IsEnabled);
            mainViewModel.ProcessGprsSettingsTab(BtnGprsUpload.IsEnabled);
            
        }

        /// <summary>
        /// Clicking the device time opens the clock dialog, which needs level 4. Init runs after
        /// SetViewModel.
        /// </summary>
        private void curDateTime_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 4) return;
            DateTimeChangeWindow dtc = new DateTimeChangeWindow();
            dtc.SetViewModel(mainViewModel);
            dtc.Init();
            dtc.ShowDialog();
        }

        /// <summary>
        /// Needs level 8. No button is disabled here, so UploadParsed gets a null callback and only
        /// shows a parse error.
        /// </summary>
        private void BtnSystemTempIntOffset_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            if (MsgBox.Show(this, "Вы уверены, что хотите установить смещение температуры платы?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                UploadParsed(() => mainViewModel.TempIntOffset(null), null);
            }
        }

        /// <summary>
        /// Only one calibration window at a time: while FlowCalibWindow.Instance is set, the click
        /// does nothing. The window is modeless, owned by this one and shown in the taskbar.
        /// </summary>
        private void BtnFlowCalibCoef_Click(object sender, RoutedEventArgs e)
        {

            if (FlowCalibWindow.Instance == null)
            {
                FlowCalibWindow wind = new FlowCalibWindow(mainViewModel);
                wind.Owner = this;
                wind.ShowActivated = true;
                wind.ShowInTaskbar = true;
                wind.Show();
            }

        }

        private void BtnSysMeasAdc_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            BtnSysMeasAdc.IsEnabled = false;

            mainViewModel.ForceMeasTemp(BtnMeasAdcFinished);

            void BtnMeasAdcFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysMeasAdc.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Point 0 is sent for the -30 calibration; BtnSysCalib60_Click sends point 1 for +60.
        /// </summary>
        private void BtnSysCalib30_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysCalib30.IsEnabled = false;


            if (MsgBox.Show(this, "Подтвердите действие: Калибровать -30", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.CalibrateTemp(0, BtnSysCalib30Finished);
            }
            else
                BtnSysCalib30Finished(false);

            void BtnSysCalib30Finished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysCalib30.IsEnabled = true;
                });
            }
        }

        private void BtnSysCalib60_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysCalib60.IsEnabled = false;

            if (MsgBox.Show(this, "Подтвердите действие: Калибровать +60", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                // Point 1 is the +60 calibration; the rest mirrors BtnSysCalib30_Click.
                mainViewModel.CalibrateTemp(1, BtnSysCalib60Finished);
            }
            else
                BtnSysCalib60Finished(false);

            void BtnSysCalib60Finished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysCalib60.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Needs level 8. The prompt warns that the memory reset takes several minutes.
        /// </summary>
        private void BtnFactoryReset_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnFactoryReset.IsEnabled = false;

            if (MsgBox.Show(this, "Вы уверены, что хотите сбросить память вычислителя? Это займет несколько минут", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.FactoryReset(BtnFactoryResetSent);
            }
            else
                BtnFactoryResetSent(false);

            void BtnFactoryResetSent(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnFactoryReset.IsEnabled = true;
                });
            }
        }

        private void BtnStatReset_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;
            BtnStatReset.IsEnabled = false;



            // Any result other than OK runs BtnStatResetSent(false) at once, so the button is
            // enabled again without sending anything.
            if (MsgBox.Show(this, "Вы уверены, что хотите сбросить статистику?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.StatReset(BtnStatResetSent);
            }
            else
                BtnStatResetSent(false);

            void BtnStatResetSent(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnStatReset.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Clearing errors needs only level 4, while the system error reset needs 8.
        /// </summary>
        private void BtnErrorsReset_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 4) return;
            BtnErrorsReset.IsEnabled = false;

            if (MsgBox.Show(this, "Вы уверены, что хотите сбросить ошибки?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.ErrorsReset(BtnErrorsResetSent);
            }
            else
                BtnErrorsResetSent(false);

            void BtnErrorsResetSent(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnErrorsReset.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Battery reset has the lowest gate, level 1, and asks for no confirmation.
        /// </summary>
        private void BtnBatReset_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 1) return;

            BtnBatReset.IsEnabled = false;
            // The reset is sent at once; BtnBatResetSent re-enables the button.
            mainViewModel.BatteryReset(BtnBatResetSent);

            void BtnBatResetSent(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnBatReset.IsEnabled = true;
                });
            }
        }


        /// <summary>
        /// The last item is the custom entry, and only then are the boxes editable. When leaving
        /// it, the typed values go into savedGprs* before a preset overwrites them; choosing it
        /// again restores them. Example: custom values typed, item 0 chosen (values saved, preset
        /// shown), last item chosen (values restored).
        /// </summary>
        private void cbApn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(!inited) return;
            
            tbApnName.IsReadOnly = cbApn.SelectedIndex != cbApn.Items.Count - 1;
            tbApnUser.IsReadOnly = cbApn.SelectedIndex != cbApn.Items.Count - 1;
            tbApnPwd.IsReadOnly = cbApn.SelectedIndex != cbApn.Items.Count - 1;
            
            // gprsLastOperatorIndex still holds the previous selection here. It is updated only
            // after saving.
            if (gprsLastOperatorIndex == cbApn.Items.Count - 1)
            {
                savedGprsApn = tbApnName.Text;
                savedGprsUser = tbApnUser.Text;
                savedGprsPwd = tbApnPwd.Text;
            }
            
            gprsLastOperatorIndex = cbApn.SelectedIndex;

            // Items 0 to 2 are fixed presets; every other index gets the saved custom values.
            if(cbApn.SelectedIndex == 0)
            {
                tbApnName.Text = "internet.beeline.ru";
                tbApnUser.Text = "beeline";
                tbApnPwd.Text = "beeline";
            }
            else if(cbApn.SelectedIndex == 1)
            {
                tbApnName.Text = "internet";
                tbApnUser.Text = "gdata";
                tbApnPwd.Text = "gdata";
            }
            else if(cbApn.SelectedIndex == 2)
            {
                tbApnName.Text = "internet.mts.ru";
                tbApnUser.Text = "mts";
                tbApnPwd.Text = "mts";
            }
            else
            {
                tbApnName.Text = savedGprsApn;
                tbApnUser.Text = savedGprsUser;
                tbApnPwd.Text = savedGprsPwd;
            }
        }

        /// <summary>
        /// Starts at -1, so the first selection never overwrites the saved values.
        /// </summary>
        private int gprsLastOperatorIndex = -1;

        /// <summary>
        /// Selects the preset whose three values match the boxes, or else the custom item 3. Custom
        /// values are saved before SelectedIndex changes, because the selection handler writes the
        /// saved values back into the boxes for the custom item; this keeps the shown values. Index
        /// 3 assumes the combo has four items, so that it equals the Items.Count - 1 test in
        /// cbApn_SelectionChanged.
        /// </summary>
        internal void UpdateGprsOperator()
        {
            if(tbApnName.Text == "internet.beeline.ru" && tbApnUser.Text == "beeline" && tbApnPwd.Text == "beeline")
            {
                cbApn.SelectedIndex = 0;
            }
            else if(tbApnName.Text == "internet" && tbApnUser.Text == "gdata" && tbApnPwd.Text == "gdata")
            {
                cbApn.SelectedIndex = 1;
            }
            else if(tbApnName.Text == "internet.mts.ru" && tbApnUser.Text == "mts" && tbApnPwd.Text == "mts")
            {
                cbApn.SelectedIndex = 2;
            }
            else
            {
                savedGprsApn = tbApnName.Text;
                savedGprsUser = tbApnUser.Text;
                savedGprsPwd = tbApnPwd.Text;
                cbApn.SelectedIndex = 3;
                gprsLastOperatorIndex = 3;
            }
        }


        /// <summary>
        /// A restart needs level 4 and confirmation.
        /// </summary>
        private void BtnSoftRestart_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 4) return;

            BtnSoftRestart.IsEnabled = false;

            if (MsgBox.Show(this, "Произвести перезапуск системы?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.SoftRestart(BtnSoftRestarted);
            }
            else
                BtnSoftRestarted(false);

            void BtnSoftRestarted(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSoftRestart.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Loads a local .nfb image into FwLoader. On success the file name and image info are
        /// shown and the server update buttons are hidden, so the next update uses this file
        /// through BtnDoUpdate.
        /// </summary>
        private void BtnUpdatesOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Файл прошивки счетчика (*.nfb)|*.nfb";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Title = "Открыть файл прошивки счетчика из файла";
            dlg.DefaultExt = "nfb";

            bool? dlgRes = dlg.ShowDialog(this);
            if (dlgRes == null) return;

            if (dlgRes == false) return;

            try
            {
                // Open may throw on an unreadable file. The box shows the file name and message,
                // and nothing else changes.
                mainViewModel.FwLoader.Open(dlg.FileName);
            }
            catch(Exception ex)
            {
                MsgBox.Show(this, "Ошибка чтения файла " + dlg.FileName + ": " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // A file that opens but fails validation is rejected, leaving the info and file name
            // boxes as they were.
            if(mainViewModel.FwLoader.IsValid == false)
            {
                MsgBox.Show(this, "Неверный формат файла " + dlg.FileName, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            FirmwareLoader.Info fwInfo = mainViewModel.FwLoader.GetInfo(false);
            
            tbFwInfo.Text = fwInfo.ToString();
            tbUpdateFilename.Text = dlg.FileName;

            BtnDoUpdateSrvMain.Visibility = Visibility.Collapsed;
            BtnDoUpdateSrvBoot.Visibility = Visibility.Collapsed;
        }

        private void BtnDoUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            // An empty file name means no valid local image has been opened yet.
            if (tbUpdateFilename.Text.Length == 0)
            {
                return;
            }

            // The callbacks passed are the class methods below, which work on BtnDoUpdate. The
            // server buttons pass their own local versions.
            mainViewModel.ProcessUpgrade(OnStartUpdate, OnUpdateUpdate, OnFinishUpdate, OnError, mainViewModel.FwLoader);
        }


        /// <summary>
        /// Poll for the timed box: only when timeElapsed is a multiple of 10 (0, 10, 20...) is the
        /// connection checked and its result returned; otherwise the result is false.
        /// </summary>
        private bool OnTimerToUpdate(int timeElapsed)
        {
            if (timeElapsed % 10 == 0)
            {
                return mainViewModel.CheckConnection();
            }
            return false;
        }

        /// <summary>
        /// Relabels the update button for cancelling. Open and check are disabled so the loaded
        /// image cannot be replaced during the transfer.
        /// </summary>
        private void OnStartUpdate()
        {
            this.Dispatcher.Invoke(() =>
            {
                tbUpdateProgressInfo.Text = "";
                ProgressBarUpdate.Value = 0;

                tbUpdateProgressInfo.Visibility = Visibility.Visible;
                ProgressBarUpdate.Visibility = Visibility.Visible;

                BtnDoUpdate.Content = "Отмена";

                BtnUpdatesOpen.IsEnabled = false;
                BtnCheckUpdates.IsEnabled = false;

            });
        }

        private void OnUpdateUpdate(double loadedCnt, double maxCnt)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Byte progress. Example: 16384 of 65536 gives 25.
                ProgressBarUpdate.Value = (loadedCnt / maxCnt) * 100;

                tbUpdateProgressInfo.Text = "Идет загрузка прошивки: " + (Int32)loadedCnt + " / " + (Int32)maxCnt + " байт";

            });
        }

        /// <summary>
        /// On success the bar turns indeterminate while the device applies the image, and a timed
        /// box polled by OnTimerToUpdate with limit 70 is shown. After the box the bar is reset and
        /// ShowUpdateInfoOnConnect is set. Failure shows the abort box. Both paths re-enable open
        /// and check.
        /// </summary>
        private void OnFinishUpdate(bool res, int status)
        {
            this.Dispatcher.Invoke(() =>
            {
                ProgressBarUpdate.IsIndeterminate = false;
                ProgressBarUpdate.Value = 0;
                tbUpdateProgressInfo.Text = "";
                tbUpdateProgressInfo.Visibility = Visibility.Visible;

                BtnDoUpdate.Content = "Обновить";

                if (res)
                {
                    FirmwareLoader.Info fwInfo = mainViewModel.FwLoader.GetInfo(false);

                    ProgressBarUpdate.IsIndeterminate = true;
                    tbUpdateProgressInfo.Text = "Обновление прошивки. Пожалуйста подождите...";

                    // A main image closes the connection before the wait box, and the box asks the
                    // user to reconnect afterwards. A bootloader image keeps the connection open.
                    if(fwInfo.isBoot == false)
                    {
                        mainViewModel.Connect(null, ModbusBase.MBState.mbOk);
                        MsgBox.ShowWithTimer(this, "Идет обновление. Это займет несколько минут, после завершения переподключитесь к прибору.", "Обновление прошивки. Пожалуйста подождите. ", MessageBoxButton.OK, MessageBoxImage.Asterisk, OnTimerToUpdate, 70);
                    }
                    else
                    {
                        MsgBox.ShowWithTimer(this, "Идет обновление загрузчика. Это займет несколько минут.", "Обновление прошивки загрузчика. Пожалуйста подождите. ", MessageBoxButton.OK, MessageBoxImage.Asterisk, OnTimerToUpdate, 70);
                        mainViewModel.requestUpdateStatus(); /* update procedure will not start automatically, request to leave bootloader manually */
                    }


                    ProgressBarUpdate.Value = 0;
                    ProgressBarUpdate.IsIndeterminate = false;

                    ProgressBarUpdate.Visibility = Visibility.Hidden;
                    BtnDoUpdate.Content = "Обновить";
                    tbUpdateProgressInfo.Text = "";

                    mainViewModel.ShowUpdateInfoOnConnect = true;
                }
                else
                {
                    MsgBox.Show(this, "Загрузка прервана!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                BtnUpdatesOpen.IsEnabled = true;
                BtnCheckUpdates.IsEnabled = true;

                ProgressBarUpdate.Visibility = Visibility.Hidden;

            });
        }

        /// <summary>
        /// Restores the controls and shows the loader's text for the status code, cast to UInt16.
        /// </summary>
        private void OnError(int status)
        {
            this.Dispatcher.Invoke(() =>
            {
                BtnDoUpdate.Content = "Обновить";
                ProgressBarUpdate.Value = 0;
                ProgressBarUpdate.IsIndeterminate = false;

                ProgressBarUpdate.Visibility = Visibility.Hidden;

                tbUpdateProgressInfo.Visibility = Visibility.Visible;
                tbUpdateProgressInfo.Text = "Статус обновления: " + FirmwareLoader.GetUpdateStatus((UInt16)status);

                BtnUpdatesOpen.IsEnabled = true;
                BtnCheckUpdates.IsEnabled = true;

            });
        }


        private void ImgAboutLink_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // UseShellExecute lets the shell open the address in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor-site.example/about/") { UseShellExecute = true });
        }

        /// <summary>
        /// Needs level 2. testLcd alternates, so the first click sends 1, the next 0, and so on.
        /// </summary>
        private void BtnLcdTest_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 2) return;

            BtnLcdTest.IsEnabled = false;
            testLcd++;
            testLcd %= 2;

            mainViewModel.SysTestLcd(testLcd, BtnLcdTestReaded);

            void BtnLcdTestReaded(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnLcdTest.IsEnabled = true;
                });
            }
        }


        /// <summary>
        /// Only rows with events open a description, built from the row's Original record. The
        /// modal dialog opens at this window's top-left corner. The day and hour grids below do the
        /// same.
        /// </summary>
        private void gridArchMonth_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ArchGridViewModel archData = gridArchMonth.SelectedItem as ArchGridViewModel;
            if (archData == null) return;
            if(archData.Events != 0)
            {
                EventsDescriptionWindow dlg = new EventsDescriptionWindow(MainViewModel.GetArchErrorsString(archData.Original));
                dlg.Owner = this;
                dlg.Left = this.Left;
                dlg.Top = this.Top;
                dlg.ShowDialog();
            }
        }

        private void gridArchDay_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ArchGridViewModel archData = gridArchDay.SelectedItem as ArchGridViewModel;
            if (archData == null) return;
            if (archData.Events != 0)
            {
                EventsDescriptionWindow dlg = new EventsDescriptionWindow(MainViewModel.GetArchErrorsString(archData.Original));
                dlg.Owner = this;
                dlg.Left = this.Left;
                dlg.Top = this.Top;
                dlg.ShowDialog();
            }
        }

        private void gridArchHour_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ArchGridViewModel archData = gridArchHour.SelectedItem as ArchGridViewModel;
            if (archData == null) return;
            if (archData.Events != 0)
            {
                EventsDescriptionWindow dlg = new EventsDescriptionWindow(MainViewModel.GetArchErrorsString(archData.Original));
                dlg.Owner = this;
                dlg.Left = this.Left;
                dlg.Top = this.Top;
                dlg.ShowDialog();
            }
        }

        private void BtnPovRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected)
            {
                ProgressBarPovRefresh.Visibility = Visibility.Hidden;
                return;
            }

            BtnPovRefresh.IsEnabled = false;
            ProgressBarPovRefresh.Visibility = Visibility.Visible;

            mainViewModel.DownloadPoverkaSettings(BtnPovRefreshed);

            void BtnPovRefreshed()
            {
                this.Dispatcher.Invoke(() => {
                    BtnPovRefresh.IsEnabled = true;
                    ProgressBarPovRefresh.Visibility = Visibility.Hidden;
                });
            }
        }

        private void BtnPovUpload_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected)
            {
                ProgressBarPovUpload.Visibility = Visibility.Hidden;
                return;
            }

            BtnPovUpload.IsEnabled = false;
            ProgressBarPovUpload.Visibility = Visibility.Visible;

            // Parse errors end the upload through BtnPovUploaded(false).
            UploadParsed(() => mainViewModel.UploadPoverkaSettings(BtnPovUploaded), BtnPovUploaded);

            void BtnPovUploaded(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnPovUpload.IsEnabled = true;
                    ProgressBarPovUpload.Visibility = Visibility.Hidden;
                });

            }
        }

        /// <summary>
        /// Outside the verification mode the click calls SetPoverkaMode; inside it,
        /// PoverkaFlagCounter. updPovModeGui sets this button's label from the device state.
        /// </summary>
        private void BtnPovStart_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected)
            {
                return;
            }

            BtnPovStart.IsEnabled = false;

            if (mainViewModel.PovMode)
                mainViewModel.PoverkaFlagCounter(BtnPovStarted);
            else
                mainViewModel.SetPoverkaMode(BtnPovStarted);

            void BtnPovStarted(bool res)
            {
                this.Dispatcher.Invoke(() =>
                {
                    BtnPovStart.IsEnabled = true;

                });
            }
        }

        /// <summary>
        /// Sends a manual stop; BtnPovStopped re-enables the button.
        /// </summary>
        private void BtnPovStop_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected)
            {
                return;
            }

            BtnPovStop.IsEnabled = false;

            mainViewModel.PoverkaManualStop(BtnPovStopped);

            void BtnPovStopped(bool res)
            {
                this.Dispatcher.Invoke(() =>
                {
                    BtnPovStop.IsEnabled = true;

                });
            }
        }

        /// <summary>
        /// A connected window disconnects on close through the connect handler, with null arguments
        /// it does not read.
        /// </summary>
        private void mainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (mainViewModel.IsConnected == false)
            {
                return;
            }

            BtnConnect_Click(sender, null);
        }

        private void cbPort_DropDownOpened(object sender, EventArgs e)
        {
            System.Console.WriteLine("cbPort_DropDownOpened");
        }

        /// <summary>
        /// Runs whenever a box gains keyboard focus, by keyboard or by mouse, and selects all its
        /// text.
        /// </summary>
        private void tb_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                tb.SelectAll();
            }
        }

        /// <summary>
        /// First click into an unfocused box: marking it handled stops the click from placing the
        /// caret and clearing the selection, and Focus then triggers tb_GotKeyboardFocus. Clicks in
        /// a box that is already focused pass through normally.
        /// </summary>
        private void tb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if(e.ChangedButton == MouseButton.Left)
            {
                TextBox tb = sender as TextBox;
                if (tb != null)
                {
                    if (!tb.IsKeyboardFocusWithin)
                    {
                        e.Handled = true;
                        tb.Focus();                    
                    }
                }
            }
        }

        /// <summary>
        /// Fills the Qc minimum, maximum and sense boxes from the view model tables at the selected
        /// index, so each table needs one entry per combo item. The null checks cover events fired
        /// during InitializeComponent, before those boxes exist.
        /// </summary>
        private void cbCtrType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;

            if (comboBox != null)
            {
                int selectedIndex = comboBox.SelectedIndex;

                if(tbSetupQcMin != null)
                    tbSetupQcMin.Text = MainViewModel.QcMin[selectedIndex];

                if (tbSetupQcMax != null)
                    tbSetupQcMax.Text = MainViewModel.QcMax[selectedIndex];

                if (tbSetupQcSense != null)
                    tbSetupQcSense.Text = MainViewModel.QcSense[selectedIndex];
            }
        }


        /// <summary>
        /// Also guarded by inited. Parse errors show a box, and there is no button to restore.
        /// </summary>
        private void BtnSystemRtcCalibApply_Click(object sender, RoutedEventArgs e)
        {
            if (!inited) return;

            if (!mainViewModel.IsConnected) return;
            UploadParsed(() => mainViewModel.RtcCalibSendCoef(), null);
        }

        /// <summary>
        /// The uploads parse their boxes as they start. A box that is empty or holds no number
        /// is reported, and the upload ends at once through onFinished.
        /// </summary>
        private void UploadParsed(Action upload, Action<bool> onFinished)
        {
            try
            {
                // Only FormatException and OverflowException are caught; any other exception goes
                // up to the caller.
                upload();
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                MsgBox.Show(this, "Неверное значение: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                onFinished?.Invoke(false);
            }
        }

        /// <summary>
        /// Needs level 8. It clears archives and journals after confirmation, which the prompt says
        /// takes minutes.
        /// </summary>
        private void BtnSysArchReset_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysArchReset.IsEnabled = false;

            if (MsgBox.Show(this, "Вы уверены, что хотите очистить архивы и журналы? Это займет несколько минут", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.ArchivesReset(BtnSysArchResetFinished);
            }
            else
                BtnSysArchResetFinished(false);

            void BtnSysArchResetFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysArchReset.IsEnabled = true;
                });
            }
        }

        private void BtnGprsTestBalance_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            BtnGprsTestBalance.IsEnabled = false;

            mainViewModel.SendTestGprsBalance(BtnGprsTestBalanceFinished);

            void BtnGprsTestBalanceFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnGprsTestBalance.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// The tokens dialog gets the app id and the current SwToken. After it closes, SwToken is
        /// replaced by the dialog's value however it was closed. Errors are only logged.
        /// </summary>
        private void BtnTokens_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.LogMessage("BtnTokens_Click open tokens form");
                TokensForm dlg = new TokensForm();
                dlg.Owner = this;
                string ID = TokenStorage.GetAppId();
                dlg.SetID(ID);
                dlg.SetLocalTokenInfo(mainViewModel.SwToken);
                dlg.ShowDialog();
                Logger.LogMessage("BtnTokens_Click tokens form closed");
                mainViewModel.SwToken = dlg.GetLocalTokenInfo();
            }
            catch(Exception err)
            {
                Logger.LogMessage("BtnTokens_Click error: " + err.Message);
                Logger.LogMessage(err.StackTrace);
            }
        }

        /// <summary>
        /// Pairs line i of ivStatsName with line i of ivStats, tab separated, after a header of
        /// device time and model. Extra lines of the longer text are dropped. Example: names A and
        /// B with value 1 only gives one row, A, a tab, then 1.
        /// </summary>
        private void BtnStatCopy_Click(object sender, RoutedEventArgs e)
        {                 
            string[] values = ivStats.Text.Split(new string[] {System.Environment.NewLine}, StringSplitOptions.None);
            string[] names = ivStatsName.Text.Split(new string[] {System.Environment.NewLine}, StringSplitOptions.None);
            // CRLF breaks inside the time become spaces, and inside the model a comma and space,
            // keeping the header on one line.
            string sVal = mainViewModel.DeviceDateTime.Replace("\r\n", " ") + " " + mainViewModel.DeviceModelAndNum.Replace("\r\n", ", ") + System.Environment.NewLine;

            for (int i = 0; i < names.Length && i < values.Length; i++)
            {
                sVal = sVal + names[i] + "\t" + values[i] + System.Environment.NewLine;
            }
            // The whole block replaces the clipboard text.
            Clipboard.SetText(sVal);
        }

        private void mainWindow_Closed(object sender, EventArgs e)
        {
            if (SoftwareSettings.G_EnableLog) Logger.LogMessage("NEO-Config closed. Version: " + SoftwareSettings.G_ver + " " + SoftwareSettings.G_verDate.ToString());
        }


        /// <summary>
        /// Needs level 16. On success the returned retry count is shown; a failed reset changes
        /// nothing on screen.
        /// </summary>
        private void BtnSystemSupRetryCtrReset_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 16) return;

            if (MsgBox.Show(this, "Вы уверены, что хотите сбросить счетчик оставшихся попыток авторизации Поставщика?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.SupPwdRetryCtrReset(SupPwdRetryCtrResetFin);

                void SupPwdRetryCtrResetFin(bool res, int retry)
                {
                    if(res == true)
                    {
                        this.Dispatcher.Invoke(() => {
                            tbSupPwdRetryCtr.Text = retry.ToString();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Calls ForceMeasTemp like BtnSysMeasAdc_Click, but restores its own button.
        /// </summary>
        private void BtnSysMeasAdcBat_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            BtnSysMeasAdcBat.IsEnabled = false;

            mainViewModel.ForceMeasTemp(BtnMeasAdcFinished);

            void BtnMeasAdcFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysMeasAdcBat.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Main battery calibration, level 8: point 0 here and point 1 in
        /// BtnSysCalibMainBat1_Click. The prompts name 3.3 V and 3.6 V.
        /// </summary>
        private void BtnSysCalibMainBat0_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysCalibMainBat0.IsEnabled = false;


            if (MsgBox.Show(this, "Подтвердите действие: Калибровать Основную батарею в точке 3.3В", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.CalibrateMainBat(0, BtnSysCalibMainBat0Finished);
            }
            else
                BtnSysCalibMainBat0Finished(false);

            void BtnSysCalibMainBat0Finished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysCalibMainBat0.IsEnabled = true;
                });
            }
        }

        private void BtnSysCalibMainBat1_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysCalibMainBat1.IsEnabled = false;

            if (MsgBox.Show(this, "Подтвердите действие: Калибровать Основную батарею в точке 3.6В", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.CalibrateMainBat(1, BtnSysCalibMainBat1Finished);
            }
            else
                BtnSysCalibMainBat1Finished(false);

            void BtnSysCalibMainBat1Finished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysCalibMainBat1.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// The same two-point pattern for the reserve battery, through CalibrateResBat.
        /// </summary>
        private void BtnSysCalibResBat0_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysCalibResBat0.IsEnabled = false;


            if (MsgBox.Show(this, "Подтвердите действие: Калибровать резервную батарею в точке 3.3В", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.CalibrateResBat(0, BtnSysCalibResBat0Finished);
            }
            else
                BtnSysCalibResBat0Finished(false);

            void BtnSysCalibResBat0Finished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysCalibResBat0.IsEnabled = true;
                });
            }
        }

        private void BtnSysCalibResBat1_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysCalibResBat1.IsEnabled = false;

            if (MsgBox.Show(this, "Подтвердите действие: Калибровать резервную батарею в точке 3.6В", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.CalibrateResBat(1, BtnSysCalibResBat1Finished);
            }
            else
                BtnSysCalibResBat1Finished(false);

            void BtnSysCalibResBat1Finished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysCalibResBat1.IsEnabled = true;
                });
            }
        }


        /// <summary>
        /// Resets the temperature channel coefficients. The two handlers after it do the same for
        /// the main and reserve battery channels.
        /// </summary>
        private void BtnSysCalibTempReset_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysCalibTempReset.IsEnabled = false;

            if (MsgBox.Show(this, "Подтвердите действие: Сбросить калибровочные коэффициенты канала температуры?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.CalibTempReset(BtnSysCalibTempResetFinished);
            }
            else
                BtnSysCalibTempResetFinished(false);

            void BtnSysCalibTempResetFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysCalibTempReset.IsEnabled = true;
                });
            }
        }

        private void BtnSysCalibMainBatReset_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysCalibMainBatReset.IsEnabled = false;

            if (MsgBox.Show(this, "Подтвердите действие: Сбросить калибровочные коэффициенты канала основной батареи?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.CalibMainBatReset(BtnSysCalibMainBatResetFinished);
            }
            else
                BtnSysCalibMainBatResetFinished(false);

            void BtnSysCalibMainBatResetFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysCalibMainBatReset.IsEnabled = true;
                });
            }
        }

        private void BtnSysCalibResBatReset_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 8) return;

            BtnSysCalibResBatReset.IsEnabled = false;

            if (MsgBox.Show(this, "Подтвердите действие: Сбросить калибровочные коэффициенты канала резервной батареи?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.CalibResBatReset(BtnSysCalibResBatResetFinished);
            }
            else
                BtnSysCalibResBatResetFinished(false);

            void BtnSysCalibResBatResetFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnSysCalibResBatReset.IsEnabled = true;
                });
            }
        }




        /// <summary>
        /// Valve actions need level 4 and confirmation. Action 0 is sent for open, and
        /// BtnValveClose_Click sends 1 for close.
        /// </summary>
        private void BtnValveOpen_Click(object sender, RoutedEventArgs e)
        {

            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 4) return;
            BtnValveOpen.IsEnabled = false;


            if (MsgBox.Show(this, "Подтвердите действие: Открыть клапан?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.DoValveAction(ValveActionFinished, 0);
            }
            else
                ValveActionFinished(false);

            void ValveActionFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnValveOpen.IsEnabled = true;
                });
            }
        }

        private void BtnValveClose_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected || mainViewModel.AuthLvl < 4) return;
            BtnValveClose.IsEnabled = false;


            if (MsgBox.Show(this, "Подтвердите действие: Закрыть клапан?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                mainViewModel.DoValveAction(ValveActionFinished, 1);
            }
            else
                ValveActionFinished(false);

            void ValveActionFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnValveClose.IsEnabled = true;
                });
            }
        }

        private void BtnMqttSetup_Click(object sender, RoutedEventArgs e)
        {
            // The window is made first: the answer callback fills it through _winMqtt.
            MqttSettings wind = new MqttSettings(mainViewModel);
            wind.Owner = this;
            wind.ShowActivated = true;
            wind.ShowInTaskbar = true;
            // The download starts before ShowDialog blocks. Its callback's dispatcher body is
            // empty, so completion changes nothing here.
            mainViewModel.DownloadMqttSettings(BtnMqttSetupDwnld);
            wind.ShowDialog();

            void BtnMqttSetupDwnld()
            {
                this.Dispatcher.Invoke(() => {
                    
                });
            }
            
        }

        /// <summary>
        /// Keeps the radio buttons in step when a tab is selected some other way. The IsChecked
        /// test skips buttons already checked. Setting it runs RadioButtonMain_Checked, which
        /// selects the same tab again.
        /// </summary>
        private void tabControlMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(!inited) return;

            for (int i = 0; i < tabItems.Length; i++)
            {
                if(tabItems[i].IsSelected)
                {
                    if(rbNames[i].IsChecked != true)
                    {
                        rbNames[i].IsChecked = true;
                    }
                }
            }
        }

        /// <summary>
        /// The pressure label follows the check box: checked gives the excess-pressure text,
        /// unchecked the absolute-pressure text.
        /// </summary>
        private void chbPAtmMeas_Checked(object sender, RoutedEventArgs e)
        {
            lblSetupPa.Text = "Условно-постоянное значение избыточного давления";
        }

        private void chbPAtmMeas_Unchecked(object sender, RoutedEventArgs e)
        {
            lblSetupPa.Text = "Условно-постоянное значение абсолютного давления";
        }

        /// <summary>
        /// On a pool thread, asks the server for the latest main and boot versions and shows at
        /// most one update button. Each answer has the form version;length. CheckUpdatesFinished
        /// runs after each of the two requests and re-enables the check button.
        /// </summary>
        private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            BtnCheckUpdates.IsEnabled = false;
            await Task.Run(async () => {

                try
                {
                    string url = "https://device-portal.example/api/getActualFw.php";

                    string response = await SendGetRequestAsync(url, CheckUpdatesFinished);

                    url = "https://device-portal.example/api/getActualBoot.php";

                    string responseBoot = await SendGetRequestAsync(url, CheckUpdatesFinished);


                    // Failed requests are recognised by the error prefix from SendGetRequestAsync.
                    // Either failure hides both buttons and stops.
                    if (response.Contains("Ошибка"))
                    {
                        this.Dispatcher.Invoke(() => {
                            tbFwInfo.Text = "Ошибка соединения с сервером: " + response;
                            BtnDoUpdateSrvMain.Visibility = Visibility.Collapsed;
                            BtnDoUpdateSrvBoot.Visibility = Visibility.Collapsed;
                        });
                        return;
                    }

                    if(responseBoot.Contains("Ошибка"))
                    {
                        this.Dispatcher.Invoke(() => {
                            tbFwInfo.Text = "Ошибка соединения с сервером: " + responseBoot;
                            BtnDoUpdateSrvMain.Visibility = Visibility.Collapsed;
                            BtnDoUpdateSrvBoot.Visibility = Visibility.Collapsed;
                        });
                        return;
                    }

                    string[] verLen = response.Split(';');

                    bool showMainBtn = false;
                    // An answer without exactly one ';' skips the main check and leaves the text
                    // as it was.
                    if (verLen.Count() == 2)
                    {
                        UInt32 fullVersion = mainViewModel.MbRegManager.GetReg("mbr_fullVersion").AsUInt32();
                        UInt32 srvVer = 0;
                        UInt32 srvVerLength = 0;
                        // TryParse leaves 0 for a part that does not parse, which the checks below
                        // treat as nothing on the server.
                        UInt32.TryParse(verLen[0], out srvVer);
                        UInt32.TryParse(verLen[1], out srvVerLength);

                        /* download new version */
                        if (srvVer != 0 && srvVer > fullVersion && srvVerLength != 0)
                        {
                            // Downloads only when the server version is nonzero, newer than
                            // mbr_fullVersion, and has a nonzero length. Example: with device 100,
                            // the answer 105;20000 downloads, while 100;20000 reports the
                            // installed version as current. crc is built as in the license
                            // request, from the version text instead of the key.
                            DateTimeOffset now = DateTimeOffset.UtcNow;
                            long timestamp = now.ToUnixTimeSeconds();
                            string md5 = ModbusBase.ByteArrayToString(MD5.CreateMD5(verLen[0] + "-" + timestamp.ToString() + "neo"));
                            string crc = timestamp.ToString() + "." + md5;
                            string urlFwApp = "https://device-portal.example/api/getFwApp.php?vers=" + verLen[0] + "&crc=" + crc;

                            byte[] responseBytesFw = await SendGetRequestFwAsync(urlFwApp);

                            // A failed download passes an empty array to Open.
                            mainViewModel.FwLoaderSrvMain.Open(responseBytesFw);
                        }

                        // Invoke runs synchronously, so showMainBtn set inside it is seen by the
                        // check at the end.
                        this.Dispatcher.Invoke(() =>
                        {
                            if (srvVer > fullVersion)
                            {
                                tbFwInfo.Text = "Доступна новая прошивка: " + Environment.NewLine + mainViewModel.FwLoaderSrvMain.GetInfo(false).ToString();
                                showMainBtn = true;
                            }
                            else if(srvVer == 0 || srvVerLength == 0)
                            {
                                tbFwInfo.Text = "Обновлений нет на сервере";
                                BtnDoUpdateSrvMain.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                tbFwInfo.Text = "Установлена актуальная версия прошивки";
                                BtnDoUpdateSrvMain.Visibility = Visibility.Collapsed;
                            }
                        });

                    }

                    string[] bootVerLen = responseBoot.Split(';');
                    if (bootVerLen.Count() == 2)
                    {
                        UInt32 bootVersion = mainViewModel.MbRegManager.GetReg("mbr_bootVer").AsUInt32();
                        UInt32 srvVer = 0;
                        UInt32 srvVerLength = 0;
                        UInt32.TryParse(bootVerLen[0], out srvVer);
                        UInt32.TryParse(bootVerLen[1], out srvVerLength);

                        /* download new version */
                        if (srvVer > bootVersion)
                        {
                            // The boot image downloads whenever its version is above mbr_bootVer,
                            // without the zero and length tests used for the main image.
                            DateTimeOffset now = DateTimeOffset.UtcNow;
                            long timestamp = now.ToUnixTimeSeconds();
                            string md5 = ModbusBase.ByteArrayToString(MD5.CreateMD5(bootVerLen[0] + "-" + timestamp.ToString() + "neo"));
                            string crc = timestamp.ToString() + "." + md5;
                            string urlFwBoot = "https://device-portal.example/api/getBootApp.php?vers=" + bootVerLen[0] + "&crc=" + crc;

                            byte[] responseBytesBoot = await SendGetRequestFwAsync(urlFwBoot);

                            mainViewModel.FwLoaderSrvBoot.Open(responseBytesBoot);
                        }

                        // A newer bootloader wins: its text replaces the main text, its button is
                        // shown, and the main button is hidden and cleared from showMainBtn.
                        this.Dispatcher.Invoke(() =>
                        {
                            if (srvVer > bootVersion)
                            {
                                // FirmwareToString formats the numeric version. The size is the
                                // length from the server answer.
                                tbFwInfo.Text = "Доступен новый загрузчик: " + Environment.NewLine + "Версия: " + FirmwareUtils.FirmwareToString(srvVer) + Environment.NewLine + "Размер: " + srvVerLength + " байт";
                                BtnDoUpdateSrvBoot.Visibility = Visibility.Visible;
                                showMainBtn = false;
                                BtnDoUpdateSrvMain.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                BtnDoUpdateSrvBoot.Visibility = Visibility.Collapsed;
                            }
                        });

                    }

                    // The main button appears only when the main check found a newer version and
                    // no newer bootloader was found.
                    if (showMainBtn == true)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            BtnDoUpdateSrvMain.Visibility = Visibility.Visible;
                            BtnDoUpdateSrvBoot.Visibility = Visibility.Collapsed;
                        });
                    }

                }
                catch (Exception err)
                {
                    // Any exception in the checks shows its message in tbFwInfo; the check button
                    // was already re-enabled by CheckUpdatesFinished if a request completed.
                    this.Dispatcher.Invoke(() =>
                    {
                        tbFwInfo.Text = "Ошибка запроса " + err.Message;
                    });
                    Console.WriteLine("Invalid response check updates" + err.Message);
                }



            });

            void CheckUpdatesFinished(bool res)
            {
                this.Dispatcher.Invoke(() => {
                    BtnCheckUpdates.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Sends the downloaded boot image in FwLoaderSrvBoot. The local callbacks share names with
        /// the class methods and are the ones passed, so this button, not BtnDoUpdate, shows the
        /// cancel label and gets its label back.
        /// </summary>
        private void BtnDoUpdateSrvBoot_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            if (mainViewModel.FwLoaderSrvBoot.IsValid == false)
            {
                return;
            }

            mainViewModel.ProcessUpgrade(OnStartUpdate, OnUpdateUpdate, OnFinishUpdate, OnError, mainViewModel.FwLoaderSrvBoot);

            void OnStartUpdate()
            {
                this.Dispatcher.Invoke(() =>
                {
                    tbUpdateProgressInfo.Text = "";
                    ProgressBarUpdate.Value = 0;

                    tbUpdateProgressInfo.Visibility = Visibility.Visible;
                    ProgressBarUpdate.Visibility = Visibility.Visible;

                    BtnDoUpdateSrvBoot.Content = "Отмена";

                    BtnUpdatesOpen.IsEnabled = false;
                    BtnCheckUpdates.IsEnabled = false;                  

                });
            }

            void OnUpdateUpdate(double loadedCnt, double maxCnt)
            {
                this.Dispatcher.Invoke(() =>
                {
                    ProgressBarUpdate.Value = (loadedCnt / maxCnt) * 100;

                    tbUpdateProgressInfo.Text = "Идет загрузка прошивки: " + (Int32)loadedCnt + " / " + (Int32)maxCnt + " байт";

                });
            }

            void OnFinishUpdate(bool res, int status)
            {
                this.Dispatcher.Invoke(() =>
                {
                    ProgressBarUpdate.IsIndeterminate = false;
                    ProgressBarUpdate.Value = 0;
                    tbUpdateProgressInfo.Text = "";
                    tbUpdateProgressInfo.Visibility = Visibility.Visible;

                    BtnDoUpdateSrvBoot.Content = "Обновить загрузчик";

                    if (res)
                    {                        
                        FirmwareLoader.Info fwInfo = mainViewModel.FwLoaderSrvBoot.GetInfo(false);

                        ProgressBarUpdate.IsIndeterminate = true;
                        tbUpdateProgressInfo.Text = "Обновление прошивки. Пожалуйста подождите...";

                        if (fwInfo.isBoot == false)
                        {
                            mainViewModel.Connect(null, ModbusBase.MBState.mbOk);
                            MsgBox.ShowWithTimer(this, "Идет обновление. Это займет несколько минут, после завершения переподключитесь к прибору.", "Обновление прошивки. Пожалуйста подождите. ", MessageBoxButton.OK, MessageBoxImage.Asterisk, OnTimerToUpdate, 70);
                        }
                        else
                        {
                            MsgBox.ShowWithTimer(this, "Идет обновление загрузчика. Это займет несколько минут.", "Обновление прошивки загрузчика. Пожалуйста подождите. ", MessageBoxButton.OK, MessageBoxImage.Asterisk, OnTimerToUpdate, 70);
                            mainViewModel.requestUpdateStatus(); /* update procedure will not start automatically, request to leave bootloader manually */
                        }

                        ProgressBarUpdate.Value = 0;
                        ProgressBarUpdate.IsIndeterminate = false;

                        ProgressBarUpdate.Visibility = Visibility.Hidden;
                        BtnDoUpdateSrvBoot.Content = "Обновить загрузчик";
                        tbUpdateProgressInfo.Text = "";

                        mainViewModel.ShowUpdateInfoOnConnect = true;
                    }
                    else
                    {
                        MsgBox.Show(this, "Загрузка прервана!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }

                    BtnUpdatesOpen.IsEnabled = true;
                    BtnCheckUpdates.IsEnabled = true;

                    ProgressBarUpdate.Visibility = Visibility.Hidden;

                });
            }

            void OnError(int status)
            {
                this.Dispatcher.Invoke(() =>
                {
                    BtnDoUpdateSrvBoot.Content = "Обновить загрузчик";
                    ProgressBarUpdate.Value = 0;
                    ProgressBarUpdate.IsIndeterminate = false;

                    ProgressBarUpdate.Visibility = Visibility.Hidden;

                    tbUpdateProgressInfo.Visibility = Visibility.Visible;
                    tbUpdateProgressInfo.Text = "Статус обновления: " + FirmwareLoader.GetUpdateStatus((UInt16)status);

                    BtnUpdatesOpen.IsEnabled = true;
                    BtnCheckUpdates.IsEnabled = true;

                });
            }
        }
        /// <summary>
        /// The same flow for FwLoaderSrvMain, with its local callbacks working on
        /// BtnDoUpdateSrvMain.
        /// </summary>
        private void BtnDoUpdateSrvMain_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected) return;

            if (mainViewModel.FwLoaderSrvMain.IsValid == false)
            {
                return;
            }

            mainViewModel.ProcessUpgrade(OnStartUpdate, OnUpdateUpdate, OnFinishUpdate, OnError, mainViewModel.FwLoaderSrvMain);

            void OnStartUpdate()
            {
                this.Dispatcher.Invoke(() =>
                {
                    tbUpdateProgressInfo.Text = "";
                    ProgressBarUpdate.Value = 0;

                    tbUpdateProgressInfo.Visibility = Visibility.Visible;
                    ProgressBarUpdate.Visibility = Visibility.Visible;

                    BtnDoUpdateSrvMain.Content = "Отмена";

                    BtnUpdatesOpen.IsEnabled = false;
                    BtnCheckUpdates.IsEnabled = false;

                });
            }

            void OnUpdateUpdate(double loadedCnt, double maxCnt)
            {
                this.Dispatcher.Invoke(() =>
                {
                    ProgressBarUpdate.Value = (loadedCnt / maxCnt) * 100;

                    tbUpdateProgressInfo.Text = "Идет загрузка прошивки: " + (Int32)loadedCnt + " / " + (Int32)maxCnt + " байт";

                });
            }

            void OnFinishUpdate(bool res, int status)
            {
                this.Dispatcher.Invoke(() =>
                {
                    ProgressBarUpdate.IsIndeterminate = false;
                    ProgressBarUpdate.Value = 0;
                    tbUpdateProgressInfo.Text = "";
                    tbUpdateProgressInfo.Visibility = Visibility.Visible;

                    BtnDoUpdateSrvMain.Content = "Обновить";

                    if (res)
                    {

                        FirmwareLoader.Info fwInfo = mainViewModel.FwLoaderSrvMain.GetInfo(false);

                        ProgressBarUpdate.IsIndeterminate = true;
                        tbUpdateProgressInfo.Text = "Обновление прошивки. Пожалуйста подождите...";

                        if (fwInfo.isBoot == false)
                        {
                            mainViewModel.Connect(null, ModbusBase.MBState.mbOk);
                            MsgBox.ShowWithTimer(this, "Идет обновление. Это займет несколько минут, после завершения переподключитесь к прибору.", "Обновление прошивки. Пожалуйста подождите. ", MessageBoxButton.OK, MessageBoxImage.Asterisk, OnTimerToUpdate, 70);
                        }
                        else
                        {
                            MsgBox.ShowWithTimer(this, "Идет обновление загрузчика. Это займет несколько минут.", "Обновление прошивки загрузчика. Пожалуйста подождите. ", MessageBoxButton.OK, MessageBoxImage.Asterisk, OnTimerToUpdate, 70);
                            mainViewModel.requestUpdateStatus(); /* update procedure will not start automatically, request to leave bootloader manually */
                        }


                        ProgressBarUpdate.Value = 0;
                        ProgressBarUpdate.IsIndeterminate = false;

                        ProgressBarUpdate.Visibility = Visibility.Hidden;
                        BtnDoUpdateSrvMain.Content = "Обновить прошивку";
                        tbUpdateProgressInfo.Text = "";

                        mainViewModel.ShowUpdateInfoOnConnect = true;
                    }
                    else
                    {
                        MsgBox.Show(this, "Загрузка прервана!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }

                    BtnUpdatesOpen.IsEnabled = true;
                    BtnCheckUpdates.IsEnabled = true;

                    ProgressBarUpdate.Visibility = Visibility.Hidden;

                });
            }

            void OnError(int status)
            {
                this.Dispatcher.Invoke(() =>
                {
                    BtnDoUpdateSrvMain.Content = "Обновить прошивку";
                    ProgressBarUpdate.Value = 0;
                    ProgressBarUpdate.IsIndeterminate = false;

                    ProgressBarUpdate.Visibility = Visibility.Hidden;

                    tbUpdateProgressInfo.Visibility = Visibility.Visible;
                    tbUpdateProgressInfo.Text = "Статус обновления: " + FirmwareLoader.GetUpdateStatus((UInt16)status);

                    BtnUpdatesOpen.IsEnabled = true;
                    BtnCheckUpdates.IsEnabled = true;

                });
            }
        }

        /// <summary>
        /// The lambda only re-enables the button; the result itself is not shown here.
        /// </summary>
        private void BtnGprsGetIp_Click(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.IsConnected)
            {
                return;
            }

            BtnGprsGetIp.IsEnabled = false;

            mainViewModel.SendTestGprsGetIp((res)=> {
                this.Dispatcher.Invoke(() => {
                    BtnGprsGetIp.IsEnabled = true;
                });
            });
        }
    }
}
