/*
 * Turns window input into Modbus commands for the connected device and adds a few helpers for
 * settings files, archives, timers, firmware checks and status text. Most commands look up a named
 * register or coil in mbRegManager, take its address, and write through mbController. The caller's
 * onFinished callback runs only from the answer delegate, so it fires once the device has
 * answered. Multi-step commands chain their writes inside these delegates, so each write goes out
 * only after the previous one has been answered. The verification-mode methods share povMode and
 * poverkaState with RefreshPovBtn, which keeps the start/stop button and its input fields in line
 * with that state.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CytaVel.Modbus;
using CytaVel.Utils;
using System.Collections.Generic;
using System.Drawing.Printing;
using Newtonsoft.Json.Linq;
using System.Timers;
using System.Runtime.InteropServices.WindowsRuntime;
using MaterialDesignThemes.Wpf;
using System.Windows.Controls;
using ClosedXML.Excel;
using System.Diagnostics.Eventing.Reader;
using System.Collections.Concurrent;

namespace CytaVel
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Registers a licence key typed as five dash-separated unsigned numbers. The chain is:
        /// write the five user_lic registers, then set fProcessLic, then read mbr_licRegistered
        /// back and show the result. Invalid input shows a message and reports false.
        /// </summary>
        internal void UploadLicCode(Action<bool> onFinished)
        {
            List<MBReg> packets = new List<MBReg>();
            string lic_code;

            lic_code = _win.tbLicCode.Text;
            // Empty or whitespace-only text stops here with onFinished(false), so no Modbus
            // traffic is sent.
            if (lic_code.Trim().Length == 0)
            {
                MsgBox.Show(_win, "Не введен ключ лицензии", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                onFinished(false);
                return;
            }
            // "12-34-5-6-7" splits into five groups and passes. "1-2-3-4" gives four groups and is
            // rejected. Empty groups, as in "1--2-3-4", still count toward the five and then fail
            // in uint.Parse below.
            string[] lic_list = lic_code.Split('-');
            if (lic_list.Length != 5)
            {
                MsgBox.Show(_win, "Неверный формат ключа лицензии", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                onFinished(false);
                return;
            }
            try
            {
                // uint.Parse throws for non-numeric groups or values above 4294967295. The catch
                // below turns that into a message and onFinished(false) before any packet is sent.
                packets.Add(mbRegManager.GetReg("user_lic_0").SetUInt32(uint.Parse(lic_list[0])));
                packets.Add(mbRegManager.GetReg("user_lic_1").SetUInt32(uint.Parse(lic_list[1])));
                packets.Add(mbRegManager.GetReg("user_lic_2").SetUInt32(uint.Parse(lic_list[2])));
                packets.Add(mbRegManager.GetReg("user_lic_3").SetUInt32(uint.Parse(lic_list[3])));
                packets.Add(mbRegManager.GetReg("user_lic_4").SetUInt32(uint.Parse(lic_list[4])));
                // All five registers go out in one preset-holding-registers request. The coil is
                // set only after this request has been answered, so the device has the whole key
                // before it is told to process it.
                ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbPresetHoldRegs, packets,
                    delegate (MBPacket request, MBPacket answer, object user_data)
                    {
                        // Setting fProcessLic is what asks the device to check the key just
                        // written. Its answer then triggers the read of the registration result.
                        ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fProcessLic").addr, true,
                            delegate (MBPacket d, MBPacket o, object p)
                            {
                                List<MBReg> packets2 = new List<MBReg>();
                                packets2.Add(mbRegManager.GetReg("mbr_licRegistered"));
                                // Reading mbr_licRegistered as an input register refreshes the
                                // value held in mbRegManager. The callback then reads it back with
                                // AsInt.
                                ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbReadInputRegs, packets2,
                                    delegate (MBPacket e, MBPacket f, object i)
                                    {
                                        int licRegistered = mbRegManager.GetReg("mbr_licRegistered").AsInt();
                                        _win.Dispatcher.Invoke(() =>
                                        {
                                            // A value of 0 is shown as registered and any other
                                            // value as not registered. The label is changed
                                            // through the Dispatcher so the update runs on the UI
                                            // thread, whichever thread runs this callback.
                                            // onFinished(true) only means the chain completed, not
                                            // that the key was accepted.
                                            _win.tbLicStatus.Content = "Статус: " + ((licRegistered == 0) ? "зарегистрировано" : " не зарегистрировано");
                                            onFinished(true);
                                        }
                                        );
                                    }
                                );
                            }, PriorityConsts.DEFAULT_PRIORITY_CB
                        );
                    }
                );

            }
            catch (Exception ex)
            {
                MsgBox.Show(_win, "Ошибка преобразования кода: " + Environment.NewLine + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                onFinished(false);
            }
        }

        /// <summary>
        /// Writes the board temperature offset, then sets fSaveSystemSettings so the device keeps
        /// it. onFinished, when given, is called once the device has answered.
        /// </summary>
        internal void TempIntOffset(Action<bool> onFinished)
        {
            List<MBReg> packets = new List<MBReg>();

            // The offset text is parsed with float.Parse under the current culture, so whether
            // "0.5" or "0,5" is accepted depends on the machine's settings.
            packets.Add(mbRegManager.GetReg("mb_tempInternalOffset").SetFloat(float.Parse(_win.tbTempInternalOffset.Text)));
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbPresetHoldRegs, packets,
                delegate (MBPacket request, MBPacket answer, object user_data)
                {
                    // The offset is written first. The save coil is set only from the write's
                    // answer, so the stored settings include the new value.
                    ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fSaveSystemSettings").addr, true,
                        delegate (MBPacket coilRequest, MBPacket coilAnswer, object coilData)
                        {
                            // The confirmation box and onFinished run through the Dispatcher so
                            // they happen on the UI thread.
                            _win.Dispatcher.Invoke(() =>
                            {
                                MsgBox.Show(_win, "Смещение температуры платы сохранено!", "Сообщение", MessageBoxButton.OK, MessageBoxImage.Information);
                                onFinished?.Invoke(true);
                            }
                            );
                        }, PriorityConsts.DEFAULT_PRIORITY_CB
                    );
                }
            );
        }

        /// <summary>
        /// Returns items[index] when index is in range, otherwise items[defIndex]. With items
        /// {"a","b","c"}, index 5 and defIndex 0, the result is "a". defIndex itself is not
        /// range-checked.
        /// </summary>
        private string SetComboBoxSafe(string[] items, int index, int defIndex)
        {
            if (index >= items.Length || index < 0) return items[defIndex];
            return items[index];
        }

        internal void PoverkaFlagCounter(Action<bool> onFinished)
        {
            Logger.LogMessage("POVERKA: PoverkaFlagCounter send: " + poverkaState);
            // Acts as a toggle that matches the button text in RefreshPovBtn. States 0 and 4 show
            // "start", so they set fStartPoverkaCounter. Every other state shows "stop", so it
            // sets fCancelPoverkaCounter.
            if ((poverkaState == 0) || (poverkaState == 4))
            {
                Logger.LogMessage("POVERKA: PoverkaFlagCounter fStartPoverkaCounter");
                ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fStartPoverkaCounter").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
            }
            else
            {
                Logger.LogMessage("POVERKA: PoverkaFlagCounter fCancelPoverkaCounter");
                ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fCancelPoverkaCounter").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
            }
        }

        internal void CalibTempReset(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetCalibrationCoefs").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void SysTestLcd(int testNum, Action<bool> onFinished)
        {
            ushort addr = (ushort)mbRegManager.GetReg("fTestLCD").addr;
            // The parity of testNum picks the coil value. 3 sets the coil to true and 2 sets it to
            // false. Negative odd numbers such as -1 also give true, because -1 % 2 is -1.
            ModbusUtils.ForceSingleCoilAsync(mbController, addr, (testNum % 2) != 0,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void CalibMainBatReset(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetMainBatCalibCoefs").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void CalibResBatReset(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetResBatCalibCoefs").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }


        /// <summary>
        /// Maps type to one coil: 1 closes the valve, 2 is fValveBtnPush and 3 is fGasBtnPush. Any
        /// other value, including 0 and negatives, sets fValveOpen.
        /// </summary>
        internal void DoValveAction(Action<bool> onFinished, int type)
        {
            ushort addr = (ushort)mbRegManager.GetReg("fValveOpen").addr;
            switch (type)
            {
                case 1: addr = (ushort)mbRegManager.GetReg("fValveClose").addr; break;
                case 2: addr = (ushort)mbRegManager.GetReg("fValveBtnPush").addr; break;
                case 3: addr = (ushort)mbRegManager.GetReg("fGasBtnPush").addr; break;
                default: addr = (ushort)mbRegManager.GetReg("fValveOpen").addr; break;
            }
            ModbusUtils.ForceSingleCoilAsync(mbController, addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        /// <summary>
        /// Writes a JSON header with version 1, fileID "PROM-G" and an empty "settings" object.
        /// LoadSettings checks the same version and fileID values.
        /// </summary>
        internal bool SaveSettings(string fileName)
        {
            JObject sets = new JObject();

            sets.Add("version", 1);
            sets.Add("fileID", "PROM-G");

            JObject category = new JObject();
            sets.Add("settings", category);

            try
            {
                // Write errors such as a bad path or denied access are caught. They are logged to
                // the console and reported as false.
                System.IO.File.WriteAllText(fileName, sets.ToString());
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to save file " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads a file written by SaveSettings and returns true only if version is 1 and fileID is
        /// "PROM-G". Read failures return false.
        /// </summary>
        internal bool LoadSettings(string fileName)
        {
            string text = "";

            try
            {
                text = System.IO.File.ReadAllText(fileName);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to open file " + e.Message);
                return false;
            }
            // Only the file read is inside the try. Malformed JSON, or a missing "version",
            // "fileID" or "settings" key, throws out of this method to the caller instead of
            // returning false.
            JObject sets = JObject.Parse(text);

            int readVersion = sets["version"].ToObject<int>();

            if (readVersion != 1)
            {
                Console.WriteLine("Failed to open file version: " + readVersion);
                return false;
            }

            string readAppID = sets["fileID"].ToString();

            // CompareTo returns 0 for equal strings, so a file saved by SaveSettings passes this
            // check.
            if (readAppID.CompareTo("PROM-G") != 0)
            {
                Console.WriteLine("Failed to open file fileID: " + readAppID);
                return false;
            }

            JObject obj = sets["settings"].ToObject<JObject>();

            return true;
        }


        internal bool LoadArchives(string fileName)
        {
            // archLoader fills settings from the transport file. The window is only updated when
            // the load succeeds.
            ArchLoader.saved_settings_t settings;

            if (archLoader.LoadFromTransportFile(fileName, out settings))
            {
                // A nonzero showVrab from the loaded file turns the related visibility on, and
                // zero turns it off.
                _win.SetVolRabVisible(settings.showVrab != 0);
                return true;
            }
            else return false;
        }
        internal bool SaveArchives(string fileName)
        {
            return archLoader.SaveToTransportFile(fileName);
        }


        /// <summary>
        /// Like the other single-coil commands here, this sets one coil to true and calls
        /// onFinished(true) from the device's answer. It does not check the answer's contents.
        /// </summary>
        internal void SendTestGprs(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fForceSend").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void SendTestGprsGetIp(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fForceGetIp").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void SendTestGprsBalance(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fForceBalance").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void SendFastTestGprs(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fFastModemTest").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void GprsSendCancel(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fCancelGprsSend").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void CalibrateTemp(int point, Action<bool> onFinished)
        {
            // Point 0 selects the first calibration coil. Any other value, not just 1, selects the
            // second. The same rule holds for the two battery calibration methods below.
            string reg_name = (point == 0) ? "fCalibTemp0" : "fCalibTemp1";
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg(reg_name).addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void CalibrateMainBat(int point, Action<bool> onFinished)
        {
            string reg_name = (point == 0) ? "fCalibMainBat0" : "fCalibMainBat1";
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg(reg_name).addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void CalibrateResBat(int point, Action<bool> onFinished)
        {
            string reg_name = (point == 0) ? "fCalibResBat0" : "fCalibResBat1";
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg(reg_name).addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }


        internal void ForceMeasTemp(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fForceMeasTemp").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void FactoryReset(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fClearFLASH").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void StatReset(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetStats").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void ArchivesReset(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fClearARCH").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        /// <summary>
        /// povMode is set and the button refreshed before the coil is sent, so the UI shows
        /// verification mode even before the device answers. RefreshPovBtn is called with
        /// needDispatcher false, so this method must run on the UI thread. State 0 leaves the time,
        /// volume and mode inputs enabled.
        /// </summary>
        internal void SetPoverkaMode(Action<bool> onFinished)
        {
            povMode = true;
            RefreshPovBtn(povMode, false, 0);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fStartPoverka").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void SupPwdRetryCtrReset(Action<bool, int> onFinished)
        {
            // The callback always reports success together with the fixed value 10 as its second
            // argument.
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetSupRetryCounter").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true, 10); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void SysErrorsReset(Action<bool> onFinished)
        {
            // This first coil is sent with no answer handler. onFinished is tied only to the
            // answer for fResetCalibErrDetected.
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetBoxOpened").addr, true);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetCalibErrDetected").addr, true, new MBRequest.handleAnswer(
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }), PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void ErrorsReset(Action<bool> onFinished)
        {
            // Ten reset coils are queued back to back. Only the last one,
            // fResetInvalidPressDetected, has a handler, so onFinished reports that answer alone
            // and says nothing about the other nine.
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetMagnetDetected").addr, true);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetMaxFlowDetected").addr, true);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetMinFlowDetected").addr, true);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetMemoryError").addr, true);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetInvalidADCDetected").addr, true);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetBox2Opened").addr, true);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetGasDetected").addr, true);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetClosedValveFlowDetected").addr, true);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetTempLimitDetected").addr, true);
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fResetInvalidPressDetected").addr, true, new MBRequest.handleAnswer(
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }), PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void BatteryReset(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fBatteryReset").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void SoftRestart(Action<bool> onFinished)
        {
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fSoftReset").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) { onFinished(true); }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }


        /// <summary>
        /// When the timer is running, it is disabled before the interval changes and then
        /// re-enabled. This restarts the countdown with the new interval from this moment. A
        /// stopped timer only gets the new interval and stays stopped.
        /// </summary>
        internal void SetRefreshTimerVal(int v)
        {
            if (dateTimeTimer.Enabled)
            {
                dateTimeTimer.Enabled = false;
                dateTimeTimer.Interval = v;
                dateTimeTimer.Enabled = true;
            }
            else dateTimeTimer.Interval = v;
        }


        internal void CheckUpdates(bool showMsgVerUpToDate, bool silentOnErrors)
        {
        }

        internal async void CheckFirmwareUpdates(bool showMsgVerUpToDate, bool silentOnErrors, uint currentVersion)
        {
            // Asks the firmware tab's server for its main firmware ("version;length"). The request is
            // awaited, so the UI thread stays free, and the messages are shown back on it.
            string response = await _win.SendGetRequestAsync("https://device-portal.example/api/getActualFw.php", (res) => { });
            // A valid reply is two unsigned integers joined by ';', such as "70000;1024". The
            // second must parse, but its value is discarded.
            string[] verLen = response.Split(';');
            // A reply counts as failed if it contains the word "Ошибка" (error), lacks exactly one
            // ';', or either part is not a uint. Failures only show a message when silentOnErrors
            // is false.
            if (response.Contains("Ошибка") || verLen.Length != 2 || !UInt32.TryParse(verLen[0], out uint srvVer) || !UInt32.TryParse(verLen[1], out _))
            {
                if (!silentOnErrors)
                {
                    MsgBox.Show(_win, "Ошибка соединения с сервером: " + response, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                return;
            }
            // With the reply "70000;1024" and currentVersion 69999, the new-firmware message
            // appears. With currentVersion 70000 or higher, the up-to-date message appears only if
            // showMsgVerUpToDate is true.
            if (srvVer > currentVersion)
            {
                MsgBox.Show(_win, "Доступна новая прошивка: " + FirmwareUtils.FirmwareToString(srvVer), "Обновление прошивки", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (showMsgVerUpToDate)
            {
                MsgBox.Show(_win, "Установлена актуальная версия прошивки", "Обновление прошивки", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }



        internal void PoverkaManualStop(Action<bool> onFinished)
        {
            Logger.LogMessage("PoverkaManualStop send");
            // The log lines before sending and on the answer let the log show whether the device
            // acknowledged the stop.
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fPoverkaManualStop").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data)
                {
                    Logger.LogMessage("PoverkaManualStop ACK");
                    onFinished(true);
                }, PriorityConsts.DEFAULT_PRIORITY_CB);
        }

        internal void UploadPoverkaSettings(Action<bool> onFinished)
        {
            List<MBReg> packets = new List<MBReg>();

            // The mode is the combo box's SelectedIndex, which is -1 when nothing is selected. The
            // time is parsed with Int16.Parse, so text outside -32768..32767 or non-numeric text
            // throws before anything is sent.
            packets.Add(mbRegManager.GetReg("mb_pov_mode").SetInt16(_win.cbPovMode.SelectedIndex));
            packets.Add(mbRegManager.GetReg("mb_pov_timemax").SetInt16(Int16.Parse(_win.tbPovMinTime.Text)));
            packets.Add(mbRegManager.GetReg("mb_pov_vmax").SetFloat(float.Parse(_win.tbPovMinVol.Text)));
            Logger.LogMessage("UploadPoverkaSettings: " + _win.cbPovMode.SelectedIndex + " " + _win.tbPovMinTime.Text + " " + _win.tbPovMinVol.Text);
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbPresetHoldRegs, packets,
                delegate (MBPacket request, MBPacket answer, object user_data)
                {
                    Logger.LogMessage("UploadPoverkaSettings: fChangePoverka send");
                    // fChangePoverka is set only after the three registers have been answered, so
                    // the device applies the new values. onFinished follows that call.
                    ModbusUtils.ForceSingleCoilSync(mbController, (ushort)mbRegManager.GetReg("fChangePoverka").addr, true);
                    onFinished(true);
                }
            );
        }

        internal void PoverkaReset(Action<bool> onFinished)
        {            
            Logger.LogMessage("PoverkaReset send");
            // After the device acknowledges fForcePoverka, the settings are read back with
            // DownloadPoverkaSettings. onFinished runs from that completion, and only if it is not
            // null.
            ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fForcePoverka").addr, true,
                delegate (MBPacket request, MBPacket answer, object user_data) 
                {
                    Logger.LogMessage("PoverkaReset ACK");
                    DownloadPoverkaSettings(() => { if (onFinished != null) onFinished(true); });
                }, 
                PriorityConsts.DEFAULT_PRIORITY_CB
            );
        }

        /// <summary>
        /// needDispatcher true marshals the updates to the UI thread with Dispatcher.Invoke. With
        /// false, the caller must already be on the UI thread, since WPF controls reject access
        /// from other threads. Both branches set the same values.
        /// </summary>
        internal void RefreshPovBtn(bool povMode, bool needDispatcher, int povState)
        {
            if (needDispatcher)
            {
                _win.Dispatcher.Invoke(new Action(() =>
                {
                    // The inputs are editable only in verification mode with povState 0. For
                    // example, povMode true and povState 4 disables the fields but shows "Старт
                    // поверки" (start verification).
                    _win.tbPovMinTime.IsEnabled = povMode ? (povState == 0) : false;
                    _win.tbPovMinVol.IsEnabled = povMode ? (povState == 0) : false;
                    _win.cbPovMode.IsEnabled = povMode ? (povState == 0) : false;
                    // The button text has three states: not in verification mode, ready to start
                    // with povState 0 or 4 (finished), or running with any other povState.
                    _win.BtnPovStart.Content = (povMode == false) ? "Выбрать режим \"Поверка\"" : (povState == 0 || povState == 4) ? "Старт поверки" : "Стоп поверки";
                }));
            }
            else
            {
                _win.tbPovMinTime.IsEnabled = povMode ? (povState == 0) : false;
                _win.tbPovMinVol.IsEnabled = povMode ? (povState == 0) : false;
                _win.cbPovMode.IsEnabled = povMode ? (povState == 0) : false;
                _win.BtnPovStart.Content = (povMode == false) ? "Выбрать режим \"Поверка\"" : (povState == 0 || povState == 4) ? "Старт поверки" : "Стоп поверки";
            }
        }


        /// <summary>
        /// Maps the device's GPRS state codes 0 to 19 to labels for display. Any other code, such
        /// as 25, comes back as its plain number text "25".
        /// </summary>
        private string GetServerByServerStat(int gprsState)
        {
            switch (gprsState)
            {
                case 0: return "IDLE: отключено";
                case 1: return "STAT_START: запуск задачи отправки";
                case 2: return "STAT_SIM_CHECK: Проверка сим-карты";
                case 3: return "STAT_INIT: Инициализация LTE";
                case 4: return "STAT_NETWORK_REG: Поиск сети GSM";
                case 5: return "STAT_NETWORK_CHECK_LTE: Поиск сети LTE";
                case 6: return "STAT_NETWORK_CHECK_BALANCE: Проверка баланса";
                case 7: return "STAT_START_SRVTASK: Подготовка подключения";
                case 8: return "STAT_SRV_CONNECT: Подключение к серверу";
                case 9: return "STAT_SRV_GET_TASKS: Получение инструкций";
                case 10: return "STAT_SRV_APPLY_TASKS: Выполнение задач с сервера";
                case 11: return "STAT_SRV_LOAD_FIRMWARE: Загрузка обновления";
                case 12: return "STAT_SRV_SEND_ARCHIVES: Отправка архивов";
                case 13: return "STAT_SRV_PREPARE_ARCHIVES: Подготовка архивов";
                case 14: return "STAT_SRV_LOAD_BOOT_FIRMWARE: Загрузка обновления загрузчика";

                case 15: return "STAT_START_MQTTTASK: Подготовка MQTT подключения";
                case 16: return "STAT_START_MQTTTASK_С0: Подготовка загрузки сертификата сервера";
                case 17: return "STAT_START_MQTTTASK_С1: Подготовка загрузки сертификата клиента";
                case 18: return "STAT_START_MQTTTASK_С2: Подготовка загрузки приватного ключа клиента";
                case 19: return "GPRS_STAT_START_GASCLOUDTASK: Подготовка подключения GasCloud";


            }
            // Unknown codes are returned as numbers instead of throwing, so newer device states
            // still display.
            return gprsState.ToString();
        }
    }
}
