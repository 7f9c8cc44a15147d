/*
 * Polls a device over Modbus and turns the answers into view-model properties and window controls.
 * requestDateTimeAndStates queues string reads for the server log, the modem log and several modem
 * and network strings, all at DEFAULT_PRIORITY_CB, and then queues a batch read of input
 * registers. The batch's completion callback reads the cached values from mbRegManager, formats
 * the display properties, and then updates controls on the UI dispatcher, enabling each button by
 * the authorization level read from mbr_user_ug. The helpers turn valve and depassivation codes
 * into Russian text, lock or unlock the settings tabs, and build an error list from an
 * active-errors bitmask and a saved-errors bitmask. The callback also updates shared fields such
 * as _authLvl, the archive counters, povMode and lastPovMode.
 */
using CytaVel.Modbus;
using CytaVel.Utils;
using System;
using System.Collections.Generic;

namespace CytaVel
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Only queues requests on mbController and returns without waiting. All parsing and UI
        /// work happens later in the packet callbacks, so the fields and properties it sets change
        /// only after the answers arrive.
        /// </summary>
        public void requestDateTimeAndStates()
        {
            List<MBReg> regsToRead = new List<MBReg>();
            regsToRead.AddRange(mbRegManager.GetRegs("cd_day", "mbr_sup_pwd_retry_ctr"));


            // The server log answer is parsed straight into gprsSrvLog inside the callback,
            // without the dispatcher, because no control is touched here.
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_SRV_LOG,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                delegate (MBPacket request, MBPacket answer, object user_data)
                {
                    gprsSrvLog = ParseGprsSrvLog(answer.data);
                }
                ));


            // The modem log callback changes a TextBox, so its body is marshalled onto the
            // window's dispatcher thread.
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_MODEM_LOG,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                delegate (MBPacket request, MBPacket answer, object user_data)
                {
                    this._win.Dispatcher.Invoke((() =>
                    {
                        // The caret index and text length are captured before appending, so the
                        // code can tell whether the user was reading at the very end of the log.
                        int prevPos = this._win.tbGprsState.CaretIndex;
                        int oldLength = this._win.tbGprsState.Text.Length;
                        // The modem log is appended, not replaced, so this box keeps growing
                        // for as long as polling runs.
                        this._win.tbGprsState.Text += ModbusUtils.ConvertAnswerToString(answer.data);
                        // The view auto-scrolls only when the caret sat at the end. For example,
                        // with the caret at 120 and length 120, appending 30 characters scrolls
                        // and moves the caret to 150. With the caret at 40, this code leaves the
                        // caret and view alone so the user can keep reading older lines.
                        if (prevPos == oldLength)
                        {
                            this._win.tbGprsState.ScrollToEnd();
                            this._win.tbGprsState.CaretIndex = this._win.tbGprsState.Text.Length;
                        }
                    }));
                    
                }
                ));

            // The remaining string reads share StringsReadCallback. The modem firmware and IMEI
            // strings are read back later through mbRegManager.GetPString inside the
            // register-batch callback.
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_IMEI,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                StringsReadCallback
                ));
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_IMEI2,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                StringsReadCallback
                ));
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_MODEM_FW,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                StringsReadCallback
                ));
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_OWN_IP_ADDR,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                StringsReadCallback
            ));
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_MQTT_CONNECT_STR,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                StringsReadCallback
            ));
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_OPERATOR,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                StringsReadCallback
            ));
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_BALANCE,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                StringsReadCallback
            ));
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_MQTT_CONNECT_REASON,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                StringsReadCallback
            ));
            mbController.Add(ModbusUtils.CreateReadStringPacket(
                mbController.getAddress(), ModbusConsts.P_STRING_MODEM_STAT,
                PriorityConsts.DEFAULT_PRIORITY_CB,
                StringsReadCallback
            ));

            // All cached-register reads in this callback depend on this batch having completed:
            // regsToRead spans every register from cd_day through mbr_sup_pwd_retry_ctr, so any
            // register read below must lie inside that range or it will show a stale cached value.
            // SendPackets queues every request at DEFAULT_PRIORITY_CB.
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbReadInputRegs, regsToRead, delegate (MBPacket request, MBPacket answer, object user_data)
            {
                // From here on, every value comes from the mbRegManager cache that the batch read
                // fills, not from the answer object.
                int cd_year = mbRegManager.GetReg("cd_year").AsInt();
                int cd_month = mbRegManager.GetReg("cd_month").AsInt();
                int cd_day = mbRegManager.GetReg("cd_day").AsInt();
                int cd_hour = mbRegManager.GetReg("cd_hour").AsInt();
                int cd_minute = mbRegManager.GetReg("cd_minute").AsInt();
                // iv_errors holds the currently active error bits and mbr_storeErrorsSaved holds
                // the saved ones. Both are passed on to GetActiveErrorsNums and
                // GetDeviceErrorsTooltip.
                uint iv_errors = mbRegManager.GetReg("iv_errors").AsLong();
                uint mbr_storeErrorsSaved = mbRegManager.GetReg("mbr_storeErrorsSaved").AsLong();
                // These archive and event counts are stored in fields rather than shown here, so
                // other code can use the latest counts.
                archHoursCount = mbRegManager.GetReg("mbr_archHourlyDaysCount").AsInt();
                archDaysCount = mbRegManager.GetReg("mbr_archDaysCount").AsInt();
                archMonthsCount = mbRegManager.GetReg("mbr_archMonthsCount").AsInt();
                eventsCount = mbRegManager.GetReg("mbr_eventsCount").AsInt();
                changesCount = mbRegManager.GetReg("mbr_changesCount").AsInt();



                // Kept in a local so the dispatcher lambda below and the final GetAuthLevel call
                // see the same value. The thresholds used below are 1, 2, 4, 8 and 16.
                int authLvl = mbRegManager.GetReg("mbr_user_ug").AsInt();
                _authLvl = authLvl;

                // The outer try also covers the dispatcher block. An exception escaping the UI
                // update lands in the outer catch, which resets only DeviceDateTime to a
                // placeholder before logging.
                try
                {
                // A failure while formatting these properties is only logged, and the UI block
                // below still runs. Properties assigned before the failing line keep their new
                // values, and the rest keep the previous poll's values.
                try
                {
                    // D2 and D4 pad with zeros. For example, hour 7, minute 5, day 3, month 9
                    // gives "07:05\r\n03.09.", and a year of 24 would print as "0024".
                    DeviceDateTime = "" + cd_hour.ToString("D2") + ":" + cd_minute.ToString("D2") + "\r\n"
                                                + cd_day.ToString("D2") + "." + cd_month.ToString("D2") + "." + cd_year.ToString("D4");

                    // Two lines: the size label from GetCtrType, then the serial number.
                    DeviceModelAndNum = "Типоразмер G" + GetCtrType(mbRegManager.GetReg("mbr_ctrType").AsInt())
                                                + "\r\n№ " + mbRegManager.GetReg("mbr_serialNum").AsUInt32();

                    // The no-errors text is used only when both bitmasks are zero. A bit set only
                    // in the saved mask still produces the error listing.
                    DeviceErrors = (iv_errors == 0 && mbr_storeErrorsSaved == 0) ? "Нет\r\nОшибок" : "Ошибки\r\n" + GetActiveErrorsNums(iv_errors, mbr_storeErrorsSaved);
                    DeviceErrorsTooltip = GetDeviceErrorsTooltip(iv_errors, mbr_storeErrorsSaved);
                    // Reuses DeviceErrorsTooltip from the previous line, so that assignment must
                    // stay before this one.
                    DeviceErrorsEx = (iv_errors == 0 && mbr_storeErrorsSaved == 0) ? "Ошибок нет" : DeviceErrorsTooltip;

                    DeviceBatOst = "Батарея\r\n" + mbRegManager.GetReg("mbr_vbatOst").AsFloat().ToString("F1") + "%";

                    TbrVstall = PrintSmartV(mbRegManager.GetReg("iv_vst").AsDouble());
                    TbrVall = PrintSmartV(mbRegManager.GetReg("iv_v").AsDouble());
                    TbrVsterrall = PrintSmartV(mbRegManager.GetReg("iv_vsterr").AsDouble());
                    // The raw flow register is scaled by 1000 × 3600. For example, 0.0005 becomes
                    // 1800, displayed as "1800.000".
                    float flow = mbRegManager.GetReg("iv_flowst").AsFloat() * 1000.0f * 3600.0f;
                    TbrFlow = flow.ToString("F3");
                    TbrTempCalib = mbRegManager.GetReg("iv_t").AsFloat().ToString("F1");
                    TbrPres = mbRegManager.GetReg("iv_p").AsFloat().ToString("F3");
                    TbrKsgf = mbRegManager.GetReg("iv_ksgf").AsFloat().ToString("F4");

                    uint electroPlomba = mbRegManager.GetReg("mbr_electroPlomba").AsUInt32();
                    // A zero seal number is shown as a row of dashes instead of "0".
                    TbrElPlomba = electroPlomba != 0 ? electroPlomba.ToString() : "--------";
                    // The valve code and the open timer are turned into text by GetValveStateStr,
                    // which uses the timer only for code 10.
                    TbrValveState = GetValveStateStr(
                        mbRegManager.GetReg("mbr_valveState").AsInt(),
                        mbRegManager.GetReg("mbr_valve_open_timer").AsInt()
                        );


                    ServerSendStatus = GetServerSendStatus();
                }
                catch (Exception ex)
                {
                    Logger.LogMessage("requestDateTimeAndStates 1 failed: " + ex.Message);
                    Logger.LogMessage(ex.StackTrace);
                }

                // Dispatcher.Invoke is synchronous, so CurrentAuthLvl and OnInputRegsUpdatedEvent
                // below run only after every control here has been updated.
                _win.Dispatcher.Invoke(new Action(() =>
                {
#region RBs
                    // Tab 4 needs level 8 and tab 7 needs level 2. For example, level 4 sees and
                    // can use tab 7 but not tab 4.
                    _win.RbMain4.Visibility = authLvl >= 8 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    _win.RbMain7.Visibility = authLvl >= 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    _win.tabMain4.IsEnabled = authLvl >= 8;
                    _win.tabMain7.IsEnabled = authLvl >= 2;
#endregion

                    // Three calibration temperature rows, the last one with two decimals.
                    string tempStr = "";
                    
                    tempStr += mbRegManager.GetReg("mbr_tempInternal").AsFloat().ToString("F1") + " °C" + Environment.NewLine;
                    tempStr += mbRegManager.GetReg("mbr_tempInternalSaved").AsFloat().ToString("F1") + " °C" + Environment.NewLine;
                    tempStr += mbRegManager.GetReg("mbr_calibratedTempUnlimited").AsFloat().ToString("F2") + " °C" + Environment.NewLine;
                    _win.tbCalibBox.Text = tempStr;

                    tempStr = "";
                    // Four battery voltage rows: main uncalibrated, main calibrated, reserve
                    // uncalibrated, reserve calibrated.
                    tempStr += mbRegManager.GetReg("mbr_vbatmainuncalib").AsFloat().ToString("F2") + " В" + Environment.NewLine;
                    tempStr += mbRegManager.GetReg("mbr_vbatmaincalib").AsFloat().ToString("F2") + " В" + Environment.NewLine;
                    tempStr += mbRegManager.GetReg("mbr_vbatresuncalib").AsFloat().ToString("F2") + " В" + Environment.NewLine;
                    tempStr += mbRegManager.GetReg("mbr_vbatrescalib").AsFloat().ToString("F2") + " В" + Environment.NewLine;
                    _win.tbCalibBatBox.Text = tempStr;

#region Admin Buttons
                    // Level 8 gates system upload, calibration, licence and reset actions. Level 4
                    // gates settings upload, GPRS upload, error reset, soft restart and the valve
                    // buttons. Level 2 gates test, archive and update actions, and level 1 gates
                    // battery reset. For example, a level-4 user gets everything at 4 and below
                    // but none of the level-8 buttons.
                    _win.BtnSettingsUpload.IsEnabled = authLvl >= 4;
                    _win.BtnSysUpload.IsEnabled = authLvl >= 8;
                    _win.BtnFlowCalibCoef.IsEnabled = authLvl >= 8;
                    _win.BtnLicCodeWrite.IsEnabled = authLvl >= 8;
                    _win.BtnLicCodeGetHttp.IsEnabled = authLvl >= 8;
                    _win.BtnSysCalib30.IsEnabled = authLvl >= 8;
                    _win.BtnSysMeasAdc.IsEnabled = authLvl >= 8;
                    _win.BtnSysCalib60.IsEnabled = authLvl >= 8;
                    _win.BtnSysCalibTempReset.IsEnabled = authLvl >= 8;
                    _win.BtnSysCalibMainBatReset.IsEnabled = authLvl >= 8;
                    _win.BtnSysCalibResBatReset.IsEnabled = authLvl >= 8;
                    _win.BtnSysMeasAdcBat.IsEnabled = authLvl >= 8;
                    _win.BtnSysCalibMainBat0.IsEnabled = authLvl >= 8;
                    _win.BtnSysCalibMainBat1.IsEnabled = authLvl >= 8;
                    _win.BtnSysCalibResBat0.IsEnabled = authLvl >= 8;
                    _win.BtnSysCalibResBat1.IsEnabled = authLvl >= 8;
                    _win.BtnSysErrorsReset.IsEnabled = authLvl >= 8;
                    _win.BtnFactoryReset.IsEnabled = authLvl >= 8;
                    _win.BtnStatReset.IsEnabled = authLvl >= 8;
                    _win.BtnSysArchReset.IsEnabled = authLvl >= 8;

                    _win.BtnGprsUpload.IsEnabled = authLvl >= 4;
                    _win.BtnErrorsReset.IsEnabled = authLvl >= 4;
                    _win.BtnSoftRestart.IsEnabled = authLvl >= 4;

                    _win.BtnLcdTest.IsEnabled = authLvl >= 2;
                    _win.BtnBatReset.IsEnabled = authLvl >= 1;
                    // While IsGprsWorking() is true, the caption set further below becomes a
                    // stop-sending label and the button is enabled from level 1. Otherwise,
                    // connecting needs level 2.
                    _win.BtnGprsTestConnection.IsEnabled = authLvl >= (IsGprsWorking() ? 1 : 2);
                    _win.BtnGprsTestBalance.IsEnabled = authLvl >= 2;
                    _win.BtnGprsGetIp.IsEnabled = authLvl >= 2;
                    _win.BtnArchLoad.IsEnabled = authLvl >= 2;


                    // Each firmware loader button is disabled while another loader is busy.
                    // BtnCheckUpdates is disabled while any of the three is loading.
                    _win.BtnDoUpdate.IsEnabled        = authLvl >= 2 && !FwLoaderSrvMain.IsLoading && !FwLoaderSrvBoot.IsLoading;
                    _win.BtnCheckUpdates.IsEnabled    = authLvl >= 2 && !FwLoader.IsLoading && !FwLoaderSrvMain.IsLoading && !FwLoaderSrvBoot.IsLoading;
                    _win.BtnDoUpdateSrvMain.IsEnabled = authLvl >= 2 && !FwLoader.IsLoading && !FwLoaderSrvBoot.IsLoading;
                    _win.BtnDoUpdateSrvBoot.IsEnabled = authLvl >= 2 && !FwLoader.IsLoading && !FwLoaderSrvMain.IsLoading;
                    

                    _win.cbItemPovTar.IsEnabled = authLvl >= 8;

                    _win.BtnValveOpen.IsEnabled = authLvl >= 4;
                    _win.BtnValveClose.IsEnabled = authLvl >= 4;

                    _win.ppBtnArchCustom.IsEnabled = authLvl >= 2;
                    // The retry counter reset needs level 16, the highest threshold here. The
                    // counter shown comes from mbr_sup_pwd_retry_ctr, the last register named in
                    // the batch range.
                    _win.BtnSystemSupRetryCtrReset.IsEnabled = authLvl >= 16;
                    _win.tbSupPwdRetryCtr.Text = mbRegManager.GetReg("mbr_sup_pwd_retry_ctr").AsInt().ToString();
#endregion
                    _win.BtnGprsTestConnection.Content = IsGprsWorking() ? "Остановить отправку" : "Соединиться с сервером";

                    // Editability of both settings tabs follows the upload buttons' IsEnabled just
                    // set above, so these calls must come after those assignments.
                    ProcessSettingsTab(_win.BtnSettingsUpload.IsEnabled);
                    ProcessGprsSettingsTab(_win.BtnGprsUpload.IsEnabled);

                    // Any nonzero mode value counts as verification mode on. The raw int is also
                    // kept for the change check below.
                    int iv_pov_mode = mbRegManager.GetReg("mbr_pov_mode").AsInt();
                    povMode = iv_pov_mode != 0;
                    poverkaState = mbRegManager.GetReg("mbr_pov_state").AsInt();
                    int povCountdown = mbRegManager.GetReg("mbr_cur_poverkaModeTimer").AsInt();

                    if (povMode)
                        _win.lblPovMode.Text = "Режим поверки (осталось " + DateTimeUtils.SecIntervalToHhmmssStr((short) povCountdown) + ")";
                    else
                        _win.lblPovMode.Text = "Режим поверки";
                    // When the mode differs from the previous poll, a Click is raised on
                    // BtnPovRefresh. Storing the new mode in lastPovMode afterwards makes this
                    // fire once per change instead of on every poll.
                    if (lastPovMode != iv_pov_mode)
                        _win.BtnPovRefresh.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    lastPovMode = iv_pov_mode;

                    double PovTimeElapsed = mbRegManager.GetReg("mbr_povTimeElapsed").AsFloat();

                    RefreshPovBtn(povMode, false, poverkaState);
                    double iv_vst_start = mbRegManager.GetReg("mbr_vstStart").AsDouble();
                    double iv_vst_end = mbRegManager.GetReg("mbr_vstEnd").AsDouble();
                    // The accumulated volume is end minus start. For example, 12.345678 and
                    // 12.400000 give 0.054322 with F6.
                    double vst_delta = iv_vst_end - iv_vst_start;
                    // When atmospheric pressure is measured, one extra row is added to both the
                    // header text and the value text, so the two blocks stay aligned line by line.
                    bool patmMeas = mbRegManager.GetReg("mb_patm_meas").AsInt() != 0;

                    // The header and value texts are shown side by side, so their rows at this
                    // line and at the values string must stay in the same order and count.
                    string tbResultsText = "Статус поверки:" + Environment.NewLine
                        + "Время измерения, с:" + Environment.NewLine
                        + "Текущая температура газа, °C:" + Environment.NewLine
                        + (patmMeas ? "Атм. давление газа, кПа:" + Environment.NewLine : "")
                        + "Объем газа на старте, приведенный к 20 °C, м³:" + Environment.NewLine
                        + "Объем газа на останове, приведенный к 20 °C, м³:" + Environment.NewLine
                        + "Накопленный объем, за последнее измерение, м³:";

                    _win.tbPovResultsHdr.Text = tbResultsText;

                    string tbResultsValuesText = GetPovStateStr(povMode, poverkaState) + Environment.NewLine
                        + PovTimeElapsed.ToString("F3") + Environment.NewLine
                        + mbRegManager.GetReg("mbr_calibratedTempUnlimited").AsFloat().ToString("F2") + Environment.NewLine
                        + (patmMeas ? mbRegManager.GetReg("mbr_patm").AsFloat().ToString("F3") + Environment.NewLine : "")
                        + iv_vst_start.ToString("F6") + Environment.NewLine
                        + iv_vst_end.ToString("F6") + Environment.NewLine
                        + vst_delta.ToString("F6");

                    _win.tbPovResults.Text = tbResultsValuesText;

                    // Same scaling as the flow display above, recomputed here for the log line.
                    float lpm = mbRegManager.GetReg("iv_flowst").AsFloat() * 1000.0f * 3600.0f;
                    // One space-separated line of raw, unformatted values, logged after the
                    // formatted verification text.
                    string csvString = mbRegManager.GetReg("iv_vst").AsDouble().ToString()  + " "
                        + mbRegManager.GetReg("iv_v").AsDouble().ToString()     + " "
                        + mbRegManager.GetReg("iv_vsterr").AsDouble().ToString()   + " "
                        + lpm.ToString()                                                                        + " "
                        + mbRegManager.GetReg("iv_t").AsFloat().ToString()               + " "
                        + povMode.ToString()                                                                    + " "
                        + poverkaState.ToString();

                    Logger.LogMessage("POVERKA STATE: " + (tbResultsText + tbResultsValuesText).Replace(Environment.NewLine, " "));
                    Logger.LogMessage("POVERKA STATE2: " + csvString);
                    int licRegistered = mbRegManager.GetReg("mbr_licRegistered").AsInt();
                    _win.tbLicStatus.Content = "Статус: " + (licRegistered != 0 ? " не зарегистрировано" : "зарегистрировано");

                    string ivStatsText = "";
                    // Seconds are converted to hours. For example, 7200 / 60 / 60 = 2, shown as
                    // "2.0".
                    ivStatsText += (mbRegManager.GetReg("mbr_stats_timeNewBat").AsInt() / 60.0f / 60.0f).ToString("F1") + Environment.NewLine;
                    ivStatsText += (mbRegManager.GetReg("mbr_stats_timeTotal").AsInt() / 60.0f / 60.0f).ToString("F1") + Environment.NewLine;
                    ivStatsText += mbRegManager.GetReg("mbr_vbatOst").AsFloat().ToString("F1") + Environment.NewLine;
                    ivStatsText += mbRegManager.GetReg("mbr_mainBatteryVolt").AsFloat().ToString("F2") + Environment.NewLine;
                    ivStatsText += mbRegManager.GetReg("mbr_vbatReserve").AsFloat().ToString("F2") + Environment.NewLine;
                    ivStatsText += (mbRegManager.GetReg("mbr_stats_timeBleActiveNewBat").AsInt() / 60.0f / 60.0f).ToString("F1") + Environment.NewLine;
                    ivStatsText += (mbRegManager.GetReg("mbr_stats_timeBleActive").AsInt() / 60.0f / 60.0f).ToString("F1") + Environment.NewLine;
                    ivStatsText += (mbRegManager.GetReg("mbr_stats_timeBleSleepNewBat").AsInt() / 60.0f / 60.0f).ToString("F1") + Environment.NewLine;
                    ivStatsText += (mbRegManager.GetReg("mbr_stats_timeBleSleep").AsInt() / 60.0f / 60.0f).ToString("F1") + Environment.NewLine;
                    ivStatsText += (mbRegManager.GetReg("mbr_stats_timeDispNewBat").AsInt() / 60.0f / 60.0f).ToString("F1") + Environment.NewLine;
                    ivStatsText += (mbRegManager.GetReg("mbr_stats_timeDisp").AsInt() / 60.0f / 60.0f).ToString("F1") + Environment.NewLine;
                    ivStatsText += (mbRegManager.GetReg("mbr_stats_timeGprsNewBat").AsInt() / 60.0f / 60.0f).ToString("F1") + Environment.NewLine;
                    ivStatsText += (mbRegManager.GetReg("mbr_stats_timeGprs").AsInt() / 60.0f / 60.0f).ToString("F1") + Environment.NewLine;
                    ivStatsText += mbRegManager.GetReg("mbr_stats_gprsSendOk").AsInt().ToString() + Environment.NewLine;
                    ivStatsText += mbRegManager.GetReg("mbr_stats_gprsSendErr").AsInt().ToString() + Environment.NewLine;
                    ivStatsText += mbRegManager.GetReg("mbr_stats_gprsSendCount").AsInt().ToString() + Environment.NewLine;
                    ivStatsText += mbRegManager.GetReg("mbr_powerBoosterFailed").AsInt().ToString() + Environment.NewLine;
                    ivStatsText += PrintSmartV(mbRegManager.GetReg("iv_vsterr").AsDouble()) + Environment.NewLine;
                    ivStatsText += PrintSmartV(mbRegManager.GetReg("iv_vst").AsDouble()) + Environment.NewLine;
                    // The working-volume row is added only when VolRabVisState is set. The names
                    // list below checks the same flag, keeping both columns aligned.
                    if (_win.VolRabVisState)
                    {
                        ivStatsText += PrintSmartV(mbRegManager.GetReg("iv_v").AsDouble()) + Environment.NewLine;
                    }
                    // The date is read first because a zero date overrides the state text below.
                    uint depassDate = mbRegManager.GetReg("mbr_depassDate").AsUInt32();
                    ivStatsText += FirmwareUtils.FirmwareToString(mbRegManager.GetReg("mbr_fullVersion").AsUInt32()) + Environment.NewLine;
                    ivStatsText += DateTimeUtils.IsoDateToStr(mbRegManager.GetReg("mbr_verionDate").AsUInt32()) + Environment.NewLine;
                    ivStatsText += FirmwareUtils.FirmwareToString(mbRegManager.GetReg("mbr_bootVer").AsUInt32()) + " " + DateTimeUtils.IsoDateToStr(mbRegManager.GetReg("mbr_bootDate").AsUInt32()) + Environment.NewLine;
                    ivStatsText += mbRegManager.GetReg("mbr_hwversion").AsUInt32() + Environment.NewLine;
                    ivStatsText += DateTimeUtils.IsoDateToStr(depassDate) + Environment.NewLine;
                    string depassState = GetDepassState(mbRegManager.GetReg("mbr_depassState").AsUInt32());
                    // A zero depassivation date means none was performed, whatever code
                    // GetDepassState returned.
                    if(depassDate == 0)
                    {
                        depassState = "Не проведена";
                    }
                    ivStatsText += depassState + Environment.NewLine;
                    ivStatsText += mbRegManager.GetReg("mbr_depassTime").AsInt().ToString() + Environment.NewLine;
                    // The two empty value lines sit opposite the LTE firmware and IMEI name rows,
                    // which carry their values inline in the name text.
                    ivStatsText += Environment.NewLine;
                    ivStatsText += Environment.NewLine;

                    // CR and LF are stripped so the firmware string stays on its single name row
                    // and does not shift the rows below it.
                    string modemFw = mbRegManager.GetPString(ModbusConsts.P_STRING_MODEM_FW).Replace("\r", string.Empty).Replace("\n", string.Empty);
                    string imei = mbRegManager.GetPString(ModbusConsts.P_STRING_IMEI);

                    // Row order here must match ivStatsText exactly, including the optional
                    // working-volume row.
                    string ivStatsTextNames = "";
                    ivStatsTextNames += "Время работы после замены батареи, ч" + Environment.NewLine;
                    ivStatsTextNames += "Общее время работы, ч" + Environment.NewLine;
                    ivStatsTextNames += "Остаточный заряд, %" + Environment.NewLine;
                    ivStatsTextNames += "Напряжение основ. батареи, В" + Environment.NewLine;
                    ivStatsTextNames += "Напряжение резерв. батареи, В" + Environment.NewLine;
                    ivStatsTextNames += "Время работы BLE в режиме соединения после замены батареи, ч" + Environment.NewLine;
                    ivStatsTextNames += "Общее время работы BLE в режиме соединения, ч" + Environment.NewLine;
                    ivStatsTextNames += "Время работы BLE в режиме сна после замены батареи, ч" + Environment.NewLine;
                    ivStatsTextNames += "Общее время работы BLE в режиме сна, ч" + Environment.NewLine;
                    ivStatsTextNames += "Время работы LCD после замены батареи, ч" + Environment.NewLine;
                    ivStatsTextNames += "Общее время работы LCD, ч" + Environment.NewLine;
                    ivStatsTextNames += "Время работы LTE после замены батареи, ч" + Environment.NewLine;
                    ivStatsTextNames += "Общее время работы LTE, ч" + Environment.NewLine;
                    ivStatsTextNames += "Количество успешных отправок LTE после замены батареи" + Environment.NewLine;
                    ivStatsTextNames += "Количество неудачных отправок LTE после замены батареи" + Environment.NewLine;
                    ivStatsTextNames += "Общее количество отправок LTE" + Environment.NewLine;
                    ivStatsTextNames += "Ошибка питания LTE при последней отправке" + Environment.NewLine;
                    ivStatsTextNames += "Общенакопленный возмущенный объем при станд. условиях, м³" + Environment.NewLine;
                    ivStatsTextNames += "Общенакопленный объем при стандартных условиях, м³" + Environment.NewLine;
                    if (_win.VolRabVisState)
                    {
                        ivStatsTextNames += "Общенакопленный объем в рабочих условиях, м³" + Environment.NewLine;
                    }
                    ivStatsTextNames += "Версия ПО счетчика" + Environment.NewLine;
                    ivStatsTextNames += "Дата версии ПО счетчика" + Environment.NewLine;
                    ivStatsTextNames += "Версия загрузчика" + Environment.NewLine;
                    ivStatsTextNames += "Версия платы" + Environment.NewLine;
                    ivStatsTextNames += "Дата последней депассивации" + Environment.NewLine;
                    ivStatsTextNames += "Статус последней депассивации" + Environment.NewLine;
                    ivStatsTextNames += "Время последней депассивации, сек" + Environment.NewLine;
                    ivStatsTextNames += "Версия прошивки LTE " + modemFw + Environment.NewLine;
                    ivStatsTextNames += "IMEI " + imei + Environment.NewLine;
                    ivStatsTextNames += "ID " + mbRegManager.GetReg("mbr_procId0").AsUInt32() + "-"
                          + mbRegManager.GetReg("mbr_procId1").AsUInt32() + "-"
                          + mbRegManager.GetReg("mbr_procId2").AsUInt32();

                    // The name column and value column are assigned together so they refresh on
                    // the same dispatcher pass.
                    _win.ivStatsName.Text = ivStatsTextNames;
                    
                    _win.ivStats.Text = ivStatsText;
                }));
                }
                catch (Exception ex)
                {
                    DeviceDateTime = "--:--\r\n--.--.----";
                    Logger.LogMessage("requestDateTimeAndStates 2 failed: " + ex.Message);
                    Logger.LogMessage(ex.StackTrace);
                }

                CurrentAuthLvl = GetAuthLevel(authLvl);
                OnInputRegsUpdatedEvent?.Invoke();
            });
        }

        /// <summary>
        /// Maps valve codes -1 to 14 and 65535 to Russian text. Only code 10 uses openTimer: a
        /// negative timer omits the seconds, and for example 15 gives "…, 15 с)". Any other code
        /// falls through to angle brackets, so 20 becomes "&lt;20&gt;".
        /// </summary>
        public static string GetValveStateStr(int state, int openTimer)
        {
            switch (state)
            {
                case -1:  return "Не установлен";
                case 0:   return "Не определено";
                case 1:   return "Открывается";
                case 2:   return "Ошибка открытия";
                case 3:   return "Открыто";
                case 4:   return "Закрывается"; 
                case 5:   return "Ошибка закрытия";
                case 6:   return "Закрыто"; 
                case 7:   return "Ожидание нажатия кнопки";
                case 8:   return "Подготовка закрытия";
                case 9:   return "Подготовка открытия";
                case 10:
                {
                    if (openTimer < 0)
                    {
                        return "Открыто (проверка расхода)";
                    }
                    else
                    {
                        return "Открыто (проверка расхода, " + openTimer.ToString() + " с)";
                    }
                }
                case 11: return "Закрывается (утечка)";
                case 12: return "Ошибка закрытия (утечка)";
                case 13: return "Закрыто (утечка)";
                case 14: return "Подготовка закрытия (утечка)";
                case 65535: return "Недоступно";
            }
            return "<" + state.ToString() + ">";
        }

        /// <summary>
        /// Codes 1 to 5 map to depassivation states, and every other value gives the undefined
        /// text. The caller overrides the result when the depassivation date is zero.
        /// </summary>
        private string GetDepassState(uint v)
        {
            switch (v)
            {
                case 1: return "старт";
                case 2: return "в процессе";
                case 3: return "не требуется";
                case 4: return "завершилась по напряжению";
                case 5: return "завершилась по времени";
            }
            return "неопределенный";
        }

        /// <summary>
        /// Text boxes are switched with IsReadOnly, so their contents stay selectable. Check boxes
        /// and combo boxes are switched with IsEnabled. Passing false locks every listed control on
        /// the settings tab.
        /// </summary>
        public void ProcessSettingsTab(bool isEnabled)
        {
            _win.tbSetupPa.IsReadOnly = !isEnabled;
            _win.tbSetupKsgf.IsReadOnly = !isEnabled;
            _win.tbSetupQc.IsReadOnly = !isEnabled;
            _win.tbSetupTLimMin.IsReadOnly = !isEnabled;
            _win.tbSetupTmin.IsReadOnly = !isEnabled;
            _win.tbSetupTLimMax.IsReadOnly = !isEnabled;
            _win.tbSetupTmax.IsReadOnly = !isEnabled;
            _win.tbSetupConHour.IsReadOnly = !isEnabled;
            _win.tbSetupConDay.IsReadOnly = !isEnabled;
            _win.tbSetupPotreb.IsReadOnly = !isEnabled;
            _win.tbSetupLocation.IsReadOnly = !isEnabled;


            _win.chbPAtmMeas.IsEnabled = isEnabled;
            _win.chbLcdAlwaysOn.IsEnabled = isEnabled;
            _win.chbLcdAutoRotate.IsEnabled = isEnabled;
            _win.chbShowVrab.IsEnabled = isEnabled;
            _win.chbMonitorGas.IsEnabled = isEnabled;


            _win.cbTMeasTime.IsEnabled = isEnabled;
            _win.cbTOptMin.IsEnabled = isEnabled;
            _win.cbTOptMax.IsEnabled = isEnabled;
            _win.cbMagnetOpt.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Same pattern as ProcessSettingsTab for the GPRS tab: IsReadOnly for text boxes,
        /// IsEnabled for the rest.
        /// </summary>
        public void ProcessGprsSettingsTab(bool isEnabled)
        {
            _win.tbApnName.IsReadOnly = !isEnabled;
            _win.tbApnUser.IsReadOnly = !isEnabled;
            _win.tbApnPwd.IsReadOnly = !isEnabled;
            _win.tbServerAddrPort.IsReadOnly = !isEnabled;
            _win.tbServerAddrPortMqtt.IsReadOnly = !isEnabled;
            _win.tbPinCode.IsReadOnly = !isEnabled;
            _win.tbUssd.IsReadOnly = !isEnabled;
            _win.tbGprsMinSignal.IsReadOnly = !isEnabled;
            _win.tbGprsMinTemp.IsReadOnly = !isEnabled;

            _win.chBGprsLogFailed.IsEnabled = isEnabled;
            _win.chBGprsLogSuccess.IsEnabled = isEnabled;
            _win.cbGprsNetMode.IsEnabled = isEnabled;
            _win.chBUseHomeServer.IsEnabled = isEnabled;
            _win.chBUseMqttServer.IsEnabled = isEnabled;
            _win.chBUseGasCloudServer.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Appends at most one line for bit bitIdx. An active bit wins over a saved one and uses
        /// text [0]. A saved-only bit gets a "*" and uses text [1]. The label is bitIdx+1 unless
        /// txt is given. For example, bit 2 active gives "3 - …\r\n", and bit 28 saved only with
        /// txt "У" gives "У* - …\r\n".
        /// </summary>
        public static string GetDeviceErrorStr(string res, int bitIdx, uint errors, uint errorsSaved, string txt)
        {
            bool bitActive = ((errors >> bitIdx)&0x1) != 0;
            bool bitActiveSaved = ((errorsSaved >> bitIdx) & 0x1) != 0;
            if (bitActive) {
                res += (txt.Length == 0 ? (bitIdx+1).ToString() : txt) + " - " + devicesErrors[bitIdx][0] + "\r\n";
            } else if (bitActiveSaved) {
                res += (txt.Length == 0 ? (bitIdx + 1).ToString() : txt) + "* - " + devicesErrors[bitIdx][1] + "\r\n";
            }
            return res;
        }
        /// <summary>
        /// Checks bits 0 to 8 with numeric labels 1 to 9, then bit 26 labelled "27", and bits 28
        /// and 29 with letter labels. All other bits are ignored. For example, errors 0b101 yields
        /// lines for "1" and "3".
        /// </summary>
        public static string GetDeviceErrorsTooltip(uint errors, uint errorsSaved)
        {
            string res = ""; 
            for(int i = 0; i < 9; i++) {
                res = GetDeviceErrorStr(res, i, errors, errorsSaved, string.Empty);
            }

            res = GetDeviceErrorStr(res, 26, errors, errorsSaved, string.Empty);
            res = GetDeviceErrorStr(res, 28, errors, errorsSaved, "У");
            res = GetDeviceErrorStr(res, 29, errors, errorsSaved, "P");

            // Removes the final "\r\n". An empty result is returned as is, because Remove would
            // fail on a string shorter than two characters.
            if(res.Length > 0) {
                res = res.Remove(res.Length - 2);
            }
            return res;
        }

    }
}
