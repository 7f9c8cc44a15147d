/*
 * Manages the Bluetooth LE Modbus link to the meter and the bound status text shown in the main
 * window. Connect works as a toggle. When nothing is connected and a device is given, it opens the
 * ASCII link, confirms it by reading the full-version register, starts the Modbus thread, sets the
 * connected flag, enables the date/time timer and loads the device settings. When already
 * connected, it logs out, stops the loaders and the thread, closes the link and disables the
 * controls. ConnectionStatusCB turns link-state callbacks into status text and reuses the
 * disconnect path for state -2. The remaining helpers turn error bitmasks, verification states and
 * auth-level codes into display strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using CytaVel.Modbus;

namespace CytaVel
{
    public partial class MainViewModel : ViewModelBase
    {
        #region UiElements
        /// <summary>
        /// Appends one label for bit bitIdx. The label is txt, or the 1-based bit number when txt
        /// is empty. A bit set in errors appends "label, ". A bit set only in errorsSaved appends
        /// "label*, ". A bit clear in both leaves res unchanged. For example, bitIdx 3 with errors
        /// 0 and errorsSaved 8 appends "4*, ".
        /// </summary>
        private static string CheckBitError(string res, int bitIdx, uint errors, uint errorsSaved, string txt)
        {
            bool hasError = ((errors & (1 << bitIdx)) != 0);
            bool wasError = ((errorsSaved & (1 << bitIdx)) != 0);
            if (hasError)
            {
                res += (txt.Length == 0 ? (bitIdx + 1).ToString() : txt) + ", ";
            }
            else if (wasError)
            {
                res += (txt.Length == 0 ? (bitIdx + 1).ToString() : txt) + "*, ";
            }
            return res;
        }
        /// <summary>
        /// Builds a comma-separated list from bits 0 to 8 (shown as 1 to 9), bit 26 (shown as 27),
        /// and bits 28 and 29 with fixed labels. For example, errors 0b101 and errorsSaved 0b1010
        /// give "1, 2*, 3, 4*": bits 0 and 2 are current, while bits 1 and 3 are only in the saved
        /// mask.
        /// </summary>
        private string GetActiveErrorsNums(uint errors, uint errorsSaved)
        {
            string res = "";
            for (int i = 0; i < 9; i++)
            {
                res = CheckBitError(res, i, errors, errorsSaved, "");
            }
            res = CheckBitError(res, 26, errors, errorsSaved, "");
            res = CheckBitError(res, 28, errors, errorsSaved, "У");
            res = CheckBitError(res, 29, errors, errorsSaved, "P");
            // Each appended label ends with ", ", so the last two characters are cut. When no bit
            // matched, res stays empty and is returned as is.
            if (res.Length > 0)
            {
                res = res.Remove(res.Length - 2);
            }
            return res;
        }
        /// <summary>
        /// A disabled mode returns the disabled text whatever povState holds. States 0 to 4 map to
        /// fixed phrases, and any other value is shown in angle brackets, so 7 gives "&lt;7&gt;".
        /// </summary>
        private string GetPovStateStr(bool povMode, int povState)
        {
            if (!povMode) return "отключен";
            if (povState == 0) return "нажмите \"Старт\"";
            if (povState == 1) return "ожидание старта";
            if (povState == 2) return "идет измерение";
            if (povState == 3) return "ожидание стопа";
            if (povState == 4) return "завершено";
            return $"<{povState}>";
        }

        /// <summary>
        /// Runs on a timer thread. Once the controller reports no connection, the timer switches
        /// itself off and clears the shown device time, so polling stops until Connect enables the
        /// timer again.
        /// </summary>
        private void DateTimeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!mbController.getConnected())
            {
                dateTimeTimer.Enabled = false;
                DeviceDateTime = "";
                return;
            }
            requestDateTimeAndStates();
        }
        /// <summary>
        /// Acts as a start/stop toggle on the shared archLoader. A load in progress is stopped with
        /// true; otherwise a new load starts with the configured hour, day, month, event and change
        /// counts. The work runs through Task.Run, so the caller returns before the loader is
        /// touched.
        /// </summary>
        internal void ProcessArchLoad(Action onStart, Action<double, double, ArchLoader.LoadingContent> onUpdate, Action<bool, int> onFinish)
        {
            Task.Run(() => {
                if (archLoader.IsLoading)
                {
                    archLoader.Stop(true);
                }
                else
                {
                    archLoader.StartLoad(
                        onStart,
                        onUpdate,
                        onFinish,
                        archHoursCount,
                        archDaysCount,
                        archMonthsCount,
                        eventsCount,
                        changesCount
                        );
                }
            });
        }
        /// <summary>
        /// Same toggle as ProcessArchLoad, but for the firmware loader passed in. A running load is
        /// stopped, otherwise a load is started with the four callbacks.
        /// </summary>
        internal void ProcessUpgrade(Action onStart, Action<double, double> onUpdate, Action<bool, int> onFinish, Action<int> onAfterFinish, FirmwareLoader fwldr)
        {
            Task.Run(() => {
                if (fwldr.IsLoading)
                {
                    fwldr.Stop();
                }
                else
                {
                    fwldr.StartLoad(
                        onStart,
                        onUpdate,
                        onFinish,
                        onAfterFinish
                        );
                }
            });
        }
        /// <summary>
        /// Only the single-bit codes 1, 2, 4, 8 and 16 have names. Any other value, including a
        /// combination such as 3, falls through to "Уровень &lt;n&gt;". The disconnect branch of
        /// Connect passes 1 to show the not-authorized level.
        /// </summary>
        public static string GetAuthLevel(int lvlType)
        {
            switch (lvlType)
            {
                case 1:
                {
                    return "Не авторизован";
                }
                case 2:
                {
                    return "Пользователь";
                }
                case 4:
                {
                    return "Поставщик";
                }
                case 8:
                {
                    return "Сервисный центр";
                }
                case 16:
                {
                    return "Производитель";
                }
            }
            return "Уровень <" + lvlType.ToString() + ">";
        }
        /// <summary>
        /// Each bound property below stores its value through the base class SetProperty.
        /// DeviceDateTime is also written from the timer thread in DateTimeTimer_Elapsed.
        /// </summary>
        public string DeviceDateTime
        {
            get { return _deviceDateTime; }
            set { SetProperty(ref _deviceDateTime, value); }
        }
        public string DeviceModelAndNum
        {
            get { return _deviceModelAndNum; }
            set { SetProperty(ref _deviceModelAndNum, value); }
        }
        public string TbrVstall
        {
            get { return _tbrVstall; }
            set { SetProperty(ref _tbrVstall, value); }
        }
        public string TbrVall
        {
            get { return _tbrVall; }
            set { SetProperty(ref _tbrVall, value); }
        }
        public string TbrVsterrall
        {
            get { return _tbrVsterrall; }
            set { SetProperty(ref _tbrVsterrall, value); }
        }
        public string TbrFlow
        {
            get { return _tbrflow; }
            set { SetProperty(ref _tbrflow, value); }
        }
        public string TbrTempCalib
        {
            get { return _tbrTempCalib; }
            set { SetProperty(ref _tbrTempCalib, value); }
        }
        public string TbrPres
        {
            get { return _tbrPres; }
            set { SetProperty(ref _tbrPres, value); }
        }
        public string TbrKsgf
        {
            get { return _tbrKsgf; }
            set { SetProperty(ref _tbrKsgf, value); }
        }
        public string TbrElPlomba
        {
            get { return _tbrElPlomba; }
            set { SetProperty(ref _tbrElPlomba, value); }
        }
        public string TbrValveState
        {
            get { return _tbrValveState; }
            set { SetProperty(ref _tbrValveState, value); }
        }
        public string DeviceErrors
        {
            get { return _deviceErrors; }
            set { SetProperty(ref _deviceErrors, value); }
        }
        
        public string DeviceBatOst
        {
            get { return _deviceBatOst; }
            set { SetProperty(ref _deviceBatOst, value); }
        }
        public string DeviceErrorsEx
        {
            get { return _deviceErrorsEx; }
            set { SetProperty(ref _deviceErrorsEx, value); }
        }
        public string DeviceErrorsTooltip
        {
            get { return _deviceErrorsTooltip; }
            set { SetProperty(ref _deviceErrorsTooltip, value); }
        }
        public string ServerSendStatus
        {
            get { return _serverSendStatus; }
            set { SetProperty(ref _serverSendStatus, value); }
        }
        public string CurrentAuthLvl
        {
            get { return _currentAuthLvl; }
            set { SetProperty(ref _currentAuthLvl, value); }
        }
        public DateTime CurrentTime
        {
            get { return _currentTime; }
            set { SetProperty(ref _currentTime, value); }
        }

        /// <summary>
        /// user_data must hold a boxed int, or the cast throws. State 1 shows the connected text
        /// and colour, and 0 shows the lost text and colour; both make the lower status label
        /// visible. Any other value clears the text and hides the label. The label is changed
        /// through Dispatcher.Invoke because WPF controls may only be touched on their owning
        /// thread.
        /// </summary>
        public void ConnectionStatusCB(Modbus.MBPacket request, Modbus.MBPacket answer, object user_data)
        {
            int state = (int)user_data;
            if (state == 1)
            {
                ConnectStatus = "Соединение установлено";
                ConnectColor = connectedColor;
                _win.Dispatcher.Invoke(() =>
                {
                    _win.lblDownConStatus.Visibility = Visibility.Visible;
                });
            }
            else if (state == 0)
            {
                ConnectStatus = "Соединение потеряно";
                ConnectColor = disconnectedColor;
                _win.Dispatcher.Invoke(() =>
                {
                    _win.lblDownConStatus.Visibility = Visibility.Visible;
                });
            }
            else
            {
                ConnectStatus = "";
                _win.Dispatcher.Invoke(() =>
                {
                    _win.lblDownConStatus.Visibility = Visibility.Hidden;
                });
            }
            // -2 has already passed through the else branch, so the text is cleared first. Connect
            // gets a null device and a non-ok state, so its connect branch is skipped, and the
            // disconnect branch runs only if the controller still reports a connection.
            if (state == -2)
            {
                Connect(null, ModbusBase.MBState.mbPortClosed);
            }
        }


        /// <summary>
        /// Reads the full-version register twice with a 300 ms timeout. The first result is
        /// discarded and only the second decides the return value. Both replies are added to the
        /// same answers list.
        /// </summary>
        internal bool CheckConnection()
        {
            List<Modbus.MBReg> regs = new List<MBReg>();
            Modbus.MBReg fullVersion = mbRegManager.GetReg("mbr_fullVersion");
            regs.Add(fullVersion);
            List<MBPacket> answers = new List<MBPacket>();
            Modbus.ModbusBase.MBState state = Modbus.ModbusUtils.SendPacketsSync(mbController, mbController.getAddress(), ModbusFunction.mbReadInputRegs, regs, answers, 300);
            Modbus.ModbusBase.MBState state1 = Modbus.ModbusUtils.SendPacketsSync(mbController, mbController.getAddress(), ModbusFunction.mbReadInputRegs, regs, answers, 300);
            if (Modbus.ModbusBase.MBState.mbOk == state1)
            {
                Console.WriteLine("received ok 2");
                return true;
            }
            else
            {
                Console.WriteLine("received failed 2");
                return false;
            }
        }
        /// <summary>
        /// The whole body runs synchronously on the UI thread through Dispatcher.Invoke, so the
        /// caller waits through the synchronous reads, the initial loads and the 500 ms pause on
        /// disconnect. The state argument selects the connect path only when it is mbOk.
        /// </summary>
        internal void Connect(Windows.Devices.Bluetooth.BluetoothLEDevice device, Modbus.ModbusBase.MBState state = Modbus.ModbusBase.MBState.mbOk)
        {
            _win.Dispatcher.Invoke(() =>
            {
                // Connecting needs both no current connection and an ok state. A null device
                // returns without changing anything.
                if (!mbController.getConnected() && state == ModbusBase.MBState.mbOk)
                {
                    if (null == device)
                    {
                        return;
                    }

                    Logger.LogMessage("Going to ConnectAscii");
                    // When the ASCII link cannot be opened, the device object is disposed and an
                    // error box is shown. The connected flag and the timer are left untouched.
                    if (!mbController.ConnectAscii(device, BleSendPartSize))
                    {
                        Logger.LogMessage("ConnectAscii failed. Dispose and return.");
                        device.Dispose();
                        Logger.LogMessage("ConnectAscii failed. Dispose and return. Done");
                        MsgBox.Show(_win, "Не удалось установить BLE соединение", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    
                    List<Modbus.MBReg> regs = new List<MBReg>();
                    Modbus.MBReg fullVersion = mbRegManager.GetReg("mbr_fullVersion");
                    regs.Add(fullVersion);
                    List<MBPacket> answers = new List<MBPacket>();
                    Modbus.ModbusBase.MBState state1 = Modbus.ModbusBase.MBState.mbReadFailed;
                    int attempt = 0;
                    // Up to 6 attempts, because the post-increment check lets attempt run 0..5.
                    // Each attempt sends the version request twice, and only the second reply's
                    // state counts.
                    do
                    {
                        Modbus.ModbusUtils.SendPacketsSync(mbController, mbController.getAddress(), ModbusFunction.mbReadInputRegs, regs, answers, 100);
                        state1 = Modbus.ModbusUtils.SendPacketsSync(mbController, mbController.getAddress(), ModbusFunction.mbReadInputRegs, regs, answers, 100);
                        if (Modbus.ModbusBase.MBState.mbOk == state1)
                        {
                            break;
                        }
                    } while (attempt++ < 5);
                    if (Modbus.ModbusBase.MBState.mbOk == state1)
                    {
                        Console.WriteLine("received ok");
                        // The version is read back from the register manager's mbr_fullVersion
                        // entry after the successful exchange.
                        uint deviceVersion = mbRegManager.GetReg("mbr_fullVersion").AsUInt32();
                        // The update check is dispatched from a background thread instead of being
                        // called directly, so it waits for the UI thread rather than running
                        // inside this connect sequence.
                        new Thread(() => {
                            _win.Dispatcher.Invoke(() =>
                            {
                                CheckFirmwareUpdates(false, false, deviceVersion);
                            });
                        }) { IsBackground = true }.Start();
                            
                        // An authentication packet is queued only when a stored token is
                        // non-empty.
                        if (SwToken.token.Length > 0)
                        {
                            SendAndAuthToken(SwToken.token);
                        }
                    }
                    else
                    {
                        // After six failed attempts, the half-open link is closed and the method
                        // returns before the Modbus thread, the connected flag or the timer are
                        // set up.
                        Console.WriteLine("received failed");
                        mbController.Disconnect();
                        MsgBox.Show(_win, "Нет соединения со счетчиком", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // The order matters. The thread starts first, then the connected flag is set,
                    // and only then is the timer enabled. A tick that found getConnected false
                    // would switch the timer straight back off.
                    mbController.StartModbusThreadASCII(device, BleSendPartSize, device.Name);
                    mbController.setConnected(true);
                    dateTimeTimer.Enabled = true;
                    BtnConnectName = "Отключиться";
                    ConnectStatus = "Соединение установлено";
                    _win.lblDownConStatus.Visibility = Visibility.Visible;
                    // Any exception from the initial downloads is only logged. The connection
                    // stays up and the buttons below are still enabled.
                    try
                    {
                        DownloadSysSettings(null);
                        DownloadSettings(null);
                        DownloadPoverkaSettings(null);
                        DownloadRegCode(null);
                        DownloadGprsSettings(null);
                        requestDateTimeAndStates();
                        // ShowUpdateInfoOnConnect works once: it is cleared before the update
                        // status is requested, so later connects skip this request until it is set
                        // again.
                        if (ShowUpdateInfoOnConnect)
                        {
                            ShowUpdateInfoOnConnect = false;
                            requestUpdateStatus();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogMessage("Connect establish failed on inital data load: " + ex.Message);
                        Logger.LogMessage(ex.StackTrace);
                    }

                    // Only these read and refresh actions are enabled here. The upload,
                    // calibration and reset buttons that the disconnect branch disables are not
                    // re-enabled by this method.
                    _win.BtnAuth.IsEnabled = true;
                    _win.BtnSettingsRefresh.IsEnabled = true;
                    _win.BtnSysRefresh.IsEnabled = true;
                    _win.BtnRegCodeRead.IsEnabled = true;
                    _win.BtnGprsTestConnection.IsEnabled = true;
                    _win.BtnGprsTestBalance.IsEnabled = true;
                    _win.BtnGprsGetIp.IsEnabled = true;
                    _win.BtnGprsRefresh.IsEnabled = true;
                    _win.BtnMqttSetup.IsEnabled = true;
                    _win.BtnPovRefresh.IsEnabled = true;
                    _win.BtnPovUpload.IsEnabled = true;
                    _win.lblBatStatus.Visibility = Visibility.Visible;
                    // Listeners receive 1 for connected; the disconnect branch sends 2.
                    OnConnectionChangedEvent?.Invoke(1);
                }
                else if (mbController.getConnected())
                {
                    // The logout coil is written synchronously while the link is still running.
                    // Active archive or firmware loads are then stopped before the Modbus thread
                    // is stopped and the port closed.
                    Modbus.ModbusUtils.ForceSingleCoilSync(mbController, (ushort)mbRegManager.GetReg("fLogout").addr, true);
                    
                    if (archLoader.IsLoading) { archLoader.Stop(true); }
                    if (fwLoader.IsLoading) { fwLoader.Stop(); }

                    // The thread is stopped and a 500 ms pause passes before Disconnect closes the
                    // link.
                    mbController.StopModbusThread();
                    Thread.Sleep(500);
                    mbController.Disconnect();
                    // The date/time timer is not disabled here. Its next tick sees the cleared
                    // flag and switches itself off.
                    mbController.setConnected(false);
                    BtnConnectName = "Подключиться";
                    ConnectStatus = "";
                    _win.lblDownConStatus.Visibility = Visibility.Hidden;
                    MainWindowBorderThickness = 0;
                    MainWindowBorderBrush = "Transparent";

                    _win.BtnAuth.IsEnabled = false;
                    // Tabs 4 and 7 are hidden and disabled. If tab 4 was selected, selection moves
                    // to tab 1 so a hidden tab is not left active.
                    _win.RbMain4.Visibility = Visibility.Collapsed;
                    _win.RbMain7.Visibility = Visibility.Collapsed;
                    _win.tabMain4.IsEnabled = false;
                    _win.tabMain7.IsEnabled = false;
                    if (_win.RbMain4.IsChecked == true)
                    {
                        _win.RbMain1.IsChecked = true;
                    }
                    CurrentAuthLvl = GetAuthLevel(1);
                    DeviceDateTime = "";
                    DeviceModelAndNum = "";

                    DeviceErrors = "";
                    DeviceErrorsTooltip = "";
                    DeviceErrorsEx = "";

                    _win.lblBatStatus.Visibility = Visibility.Hidden;

                    _win.BtnSettingsRefresh.IsEnabled = false;
                    _win.BtnSettingsUpload.IsEnabled = false;
                    _win.BtnSysRefresh.IsEnabled = false;
                    _win.BtnSysUpload.IsEnabled = false;
                    _win.BtnFlowCalibCoef.IsEnabled = false;
                    _win.BtnGprsRefresh.IsEnabled = false;
                    _win.BtnGprsUpload.IsEnabled = false;
                    _win.BtnMqttSetup.IsEnabled = false;
                    _win.BtnErrorsReset.IsEnabled = false;
                    _win.BtnSoftRestart.IsEnabled = false;
                    _win.BtnBatReset.IsEnabled = false;
                    _win.BtnLcdTest.IsEnabled = false;
                    _win.BtnGprsTestConnection.IsEnabled = false;
                    _win.BtnGprsTestBalance.IsEnabled = false;
                    _win.BtnGprsGetIp.IsEnabled = false;
                    _win.BtnPovRefresh.IsEnabled = false;
                    _win.BtnPovUpload.IsEnabled = false;

                    // Both tab handlers get false, because the upload buttons were disabled just
                    // above.
                    ProcessSettingsTab(_win.BtnSettingsUpload.IsEnabled);
                    ProcessGprsSettingsTab(_win.BtnGprsUpload.IsEnabled);

                    _win.BtnSysCalib30.IsEnabled = false;
                    _win.BtnSysCalib60.IsEnabled = false;
                    _win.BtnSysCalibTempReset.IsEnabled = false;
                    _win.BtnSysCalibMainBatReset.IsEnabled = false;
                    _win.BtnSysCalibResBatReset.IsEnabled = false;
                    _win.BtnSysMeasAdc.IsEnabled = false;
                    _win.BtnSysMeasAdcBat.IsEnabled = false;
                    _win.BtnSysCalibMainBat0.IsEnabled = false;
                    _win.BtnSysCalibMainBat1.IsEnabled = false;
                    _win.BtnSysCalibResBat0.IsEnabled = false;
                    _win.BtnSysCalibResBat1.IsEnabled = false;
                    _win.BtnSysErrorsReset.IsEnabled = false;
                    _win.BtnFactoryReset.IsEnabled = false;
                    _win.BtnStatReset.IsEnabled = false;
                    _win.BtnSysArchReset.IsEnabled = false;
                    _win.BtnLicCodeWrite.IsEnabled = false;
                    _win.BtnLicCodeGetHttp.IsEnabled = false;
                    _win.BtnRegCodeRead.IsEnabled = false;
                    _win.BtnArchLoad.IsEnabled = false;
                    _win.BtnDoUpdate.IsEnabled = false;
                    _win.BtnCheckUpdates.IsEnabled = false;
                    _win.BtnDoUpdateSrvMain.IsEnabled = false;
                    _win.BtnDoUpdateSrvBoot.IsEnabled = false;
                    _win.BtnValveClose.IsEnabled = false;
                    _win.BtnValveOpen.IsEnabled = false;
                    _win.ppBtnArchCustom.IsEnabled = false;

                    // Progress bars are hidden so that an interrupted refresh, upload or archive
                    // load does not leave a bar showing.
                    _win.ProgressBarSettingsRefresh.Visibility = Visibility.Hidden;
                    _win.ProgressBarSettingsUpload.Visibility = Visibility.Hidden;
                    _win.ProgressBarSysRefresh.Visibility = Visibility.Hidden;
                    _win.ProgressBarSysUpload.Visibility = Visibility.Hidden;
                    _win.ProgressBarGprsRefresh.Visibility = Visibility.Hidden;
                    _win.ProgressBarGprsUpload.Visibility = Visibility.Hidden;
                    _win.ProgressBarPovRefresh.Visibility = Visibility.Hidden;
                    _win.ProgressBarPovUpload.Visibility = Visibility.Hidden;
                    _win.ProgressBarArch.Visibility = Visibility.Hidden;
                    OnConnectionChangedEvent?.Invoke(2);
                }
            });
        }

        /// <summary>
        /// Queues the token packet with the default callback priority. The reply is handled in
        /// SendTokenCallback, not here.
        /// </summary>
        private void SendAndAuthToken(string token)
        {
            mbController.Add(ModbusUtils.CreateAuthTokenPacket(mbController.getAddress(), token, PriorityConsts.DEFAULT_PRIORITY_CB, SendTokenCallback));
        }

        /// <summary>
        /// Loads the bitmap from a relative URI. With BitmapCacheOption.OnLoad the image is read
        /// fully into memory during EndInit. Each call returns a new Image control wrapping its own
        /// bitmap.
        /// </summary>
        public Image GetImage(string name)
        {
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(name, UriKind.Relative);
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            return new Image
            {
                Source = bi
            };
        }
        #endregion

        #region Properties
        public string BtnConnectName
        {
            get
            {
                return _btnConnectName;
            }
            set
            {
                SetProperty(ref _btnConnectName, value);
            }
        }
        public Image ImageConStat
        {
            get
            {
                return _imgConStat;
            }
            set
            {
                SetProperty(ref _imgConStat, value);
            }
        }
        public IEnumerable<string> CBCpxTypeStates
        {
            get => _cbCpxTypeStates;
            set => SetProperty(ref _cbCpxTypeStates, value);
        }
        public string CBCpxTypeState
        {
            get => _cbCpxType;
            set => SetProperty(ref _cbCpxType, value);
        }
        public string SelectedBleName
        {
            get => _cbport;
            set => SetProperty(ref _cbport, value);
        }
        /// <summary>
        /// A plain auto-property, so setting it raises no change notification, unlike the
        /// neighbouring properties.
        /// </summary>
        public Windows.Devices.Bluetooth.BluetoothLEDevice SelectedBleDevice { get; set; }
        public IEnumerable<string> CBAuthUsers
        {
            get => _cbauthUsers;
            set => SetProperty(ref _cbauthUsers, value);
        }
        public string CBAuthUser
        {
            get => _cbauthUser;
            set => SetProperty(ref _cbauthUser, value);
        }
        public IEnumerable<string> CBAuthChgUsers
        {
            get => _cbauthChgUsers;
            set => SetProperty(ref _cbauthChgUsers, value);
        }
        public string CBAuthChgUser
        {
            get => _cbauthChgUser;
            set => SetProperty(ref _cbauthChgUser, value);
        }
        public int MainWindowBorderThickness
        {
            get => _mainWindowBorderThickness;
            set => SetProperty(ref _mainWindowBorderThickness, value);
        }
        public string MainWindowBorderBrush
        {
            get => _mainWindowBorderBrush;
            set => SetProperty(ref _mainWindowBorderBrush, value);
        }
        /// <summary>
        /// QcSense, QcMin and QcMax each hold 12 strings that use a decimal comma, so they are
        /// display text, not parsed numbers.
        /// </summary>
        public readonly static string[] QcSense = new string[]
        {
            "0,0032",
            "0,0032",
            "0,005",
            "0,008",
            "0,008",
            "0,008",
            "0,01",
            "0,01",
            "0,01",
            "0,02",
            "0,02",
            "0,02"
         };
        public readonly static string[] QcMin = new string[]
        {
            "0,016",
            "0,016",
            "0,025",
            "0,04",
            "0,05",
            "0,06",
            "0,1",
            "0,16",
            "0,25",
            "0,4",
            "0,65",
            "1"
        };
        public readonly static string[] QcMax = new string[]
        {
            "2,5",
            "2,5",
            "4",
            "6",
            "7",
            "10",
            "16",
            "25",
            "40",
            "65",
            "100",
            "160"
        };

        public int AuthLvl => _authLvl;
        /// <summary>
        /// True when the mbr_gprsWorking value held by the register manager is positive; zero or a
        /// negative value reads as not working.
        /// </summary>
        public bool IsGprsWorking()
        {
            return mbRegManager.GetReg("mbr_gprsWorking").AsInt() > 0;
        }
        public string GPRSWorkingState
        {
            get
            {
                return _GPRSWorkingState;
            }
            set
            {
                SetProperty(ref _GPRSWorkingState, value);
            }
        }
        /// <summary>
        /// Set from inside the assembly and used by Connect, which clears it after requesting the
        /// update status once.
        /// </summary>
        public bool ShowUpdateInfoOnConnect { get; internal set; }

        #endregion
        /// <summary>
        /// Skips the first two bytes and reads the rest as one byte each for stage, code and state,
        /// then a 4-byte pos at offset 3 and a 4-byte total at offset 7. Both integers use
        /// BitConverter, so they follow the machine's byte order.
        /// </summary>
        static internal GprsSrvLog ParseGprsSrvLog(List<byte> data)
        {
            GprsSrvLog res = new GprsSrvLog();
            // With fewer than the two skipped bytes and eleven field bytes, the result is returned
            // with all fields at their defaults.
            if (data.Count > 12)
            {
                // For example, a 13-byte input gives an 11-byte packet, and total is read from
                // packet bytes 7 to 10, which is the smallest length that fits.
                var packet = new byte[data.Count - 2];
                for (int i = 2; i < data.Count; i++) { packet[i - 2] = data[i]; }
                res.stage = packet[0];
                res.code = packet[1];
                res.state = packet[2];
                res.pos = BitConverter.ToInt32(packet, 3);
                res.total = BitConverter.ToInt32(packet, 7);
            }
            return res;
        }
    }
}
