/*
 * Sends a certificate file of 1 to 4096 bytes to the device as a chain of command-115 requests. It
 * also writes the mb_povmode register and sets the BtnPovStart/BtnPovStop buttons. LoadCrt reads
 * the whole file, forces the fUpdateCert<index> coil and queues an opening request with offset 0.
 * Every answer runs sendNextChunk, which queues the next chunk of up to 500 bytes with the same
 * callback until the offset reaches the file size. The loader object is shared state: isCrtLoading
 * marks a load in progress and lets a cancel stop the chain. The optional callbacks report start,
 * progress and finish by certificate index.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using static CytaVel.Modbus.ModbusConsts;

namespace CytaVel
{
    public partial class MainViewModel : ViewModelBase
    {
        public delegate void ConnectionChangedEvent(int connectionStatus);
        public delegate void InputRegsUpdatedEvent();
        public delegate void AuthResult(int authRes, int reqAccessLevel);

        internal void LoadCrt(string fileName, MqttSettings.CrtLoader certLdr, Action<int> onStartCertLoad = null, Action<int, int, int> onUpdateCertLoad = null,
            Action<int, int> onFinishCertLoad = null, Window owner = null)
        {
            short fwpos, size;
            byte[] dataBytes;
            // Cleared first, so an early return for a missing or badly sized file leaves the
            // loader marked idle. It becomes true only after the file passes the size check.
            certLdr.isCrtLoading = false;
            if (System.IO.File.Exists(fileName) == false)
            {
                if (owner != null)
                    MsgBox.Show(owner, "Файл просто не существует", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                else
                    MsgBox.Show("Файл просто не существует", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            System.IO.FileStream file = System.IO.File.OpenRead(fileName);
            // Accepted sizes are 1 to 4096 bytes. This also keeps the length inside the short that
            // holds the size and the offsets below.
            if (file.Length < 1 || file.Length > 4096)
            {
                if (owner != null)
                    MsgBox.Show(owner, "Неверный размер файла", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                else
                    MsgBox.Show("Неверный размер файла", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            certLdr.isCrtLoading = true;
            dataBytes = new byte[file.Length];
            file.Read(dataBytes, 0, (int)file.Length);
            file.Close();
            Logger.LogMessage(dataBytes.Length.ToString());
            // The fUpdateCert<index> coil is set before any data goes out. It is forced again
            // after the last chunk, together with fCertSizeSave.
            Modbus.ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fUpdateCert" + certLdr.index.ToString()).addr, true);
            fwpos = 0;
            size = (short)dataBytes.Length;
            certLdr.crpos = 0;
            if (onStartCertLoad != null)
                onStartCertLoad(certLdr.index);

            // The opening request carries only the index and offset 0, with no payload. Its answer
            // starts the chunk chain through sendNextChunk.
            Modbus.MBRequest firstRequest;
            firstRequest = new Modbus.MBRequest();
            firstRequest.packet.Addr = mbController.getAddress();
            firstRequest.packet.CommandNo = 115;
            firstRequest.packet.data.Clear();
            firstRequest.packet.data.Add((byte)certLdr.index);
            firstRequest.packet.data.AddRange(BitConverter.GetBytes((short)0));
            firstRequest.priority = Modbus.PriorityConsts.HOLDING_PRIORITY;
            // Runs for every answer. Each call queues at most one follow-up request and registers
            // itself as its callback, so chunks go out strictly one at a time, each after the
            // previous answer.
            void sendNextChunk(Modbus.MBPacket request, Modbus.MBPacket answer, Object user_data)
            {
                if (certLdr.isCrtLoading == false) return; //если была нажата "Отменить" остановим отсылку, Отвечает на отмену уже кнопка "Отменить"
                // A nonzero first answer byte stops the chain: the error box is shown, and neither
                // further chunks nor onFinishCertLoad follow.
                byte result = answer.data[0];
                if(result != 0)
                {
                    string mes = "Ошибка загрузки сертификата " + certLdr.index.ToString() + ". Код ошибки: " + result.ToString();
                    // Without an owner, the box is shown ownerless on the main window's thread.
                    (owner ?? _win).Dispatcher.Invoke(() =>
                    {

                        MsgBox.Show(owner, mes, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                    });
                    return;
                }
                // fwpos reaches size only once the last chunk is acknowledged. Example for 1200
                // bytes: the opening request, then chunks at offsets 0, 500 and 1000 of 500, 500
                // and 200 bytes; the answer to the third finds fwpos 1200 and finishes.
                if (fwpos >= size)
                {
                    Modbus.ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fUpdateCert" + certLdr.index.ToString()).addr, true);
                    Modbus.ModbusUtils.ForceSingleCoilAsync(mbController, (ushort)mbRegManager.GetReg("fCertSizeSave").addr, true);
                    certLdr.isCrtLoading = false;
                    if (onFinishCertLoad != null)
                        onFinishCertLoad(certLdr.index, size);
                    return;
                }
                // Progress is reported with the offset before this chunk, that is, the bytes
                // already acknowledged.
                if (onUpdateCertLoad != null)
                    onUpdateCertLoad(fwpos, size, certLdr.index);
                {
                    Modbus.MBRequest req;
                    req = new Modbus.MBRequest();
                    req.packet.Addr = mbController.getAddress();
                    req.packet.CommandNo = 115;
                    {
                        int cnt;
                        cnt = size - fwpos;
                        if (cnt > 500) cnt = 500;
                        req.packet.data.Clear();
                        req.packet.data.Add((byte)certLdr.index);
                        // The offset goes ahead of the data as two bytes in BitConverter order.
                        // fwpos advances inside the loop, so the next call starts right after this
                        // chunk.
                        req.packet.data.AddRange(BitConverter.GetBytes(fwpos));
                        for (int idx = 0; idx < cnt; idx++)
                        {
                            req.packet.data.Add(dataBytes[fwpos++]);
                        }
                    }
                    req.priority = Modbus.PriorityConsts.HOLDING_PRIORITY;
                    req.callback = sendNextChunk;
                    mbController.Add(req);
                }
            }
            firstRequest.callback = sendNextChunk;
            mbController.Add(firstRequest);
        }

        /// <summary>
        /// Writes mode as four bytes to the mb_povmode register pair with command 59: register
        /// address, register count 2, byte count 4, then the value. The callback reports true on
        /// any answer and calls onFinished without a null check, so a callback is required.
        /// </summary>
        public void UploadPrMode(int mode, Action<bool> onFinished)
        {
            Modbus.MBRequest modeRequest;
            modeRequest = new Modbus.MBRequest();
            modeRequest.packet.Addr = mbController.getAddress();
            modeRequest.packet.CommandNo = 59;
            modeRequest.packet.data.Clear();
            modeRequest.packet.data.AddRange(BitConverter.GetBytes((ushort)mbRegManager.GetReg("mb_povmode").addr));
            modeRequest.packet.data.AddRange(BitConverter.GetBytes((ushort)2));
            modeRequest.packet.data.Add(4);
            modeRequest.packet.data.AddRange(BitConverter.GetBytes((uint)mode));
            modeRequest.priority = Modbus.PriorityConsts.HOLDING_PRIORITY;
            modeRequest.callback = new Modbus.MBRequest.handleAnswer(delegate(Modbus.MBPacket request, Modbus.MBPacket answer, Object user_data)
            {
                Logger.LogMessage("POVERKA: UploadPrMode ACK");
                onFinished(true);
            });
            mbController.Add(modeRequest);
        }
        /// <summary>
        /// Both buttons are enabled only in the mode. In the mode, states 0 and 4 show the start
        /// label and any other state the abort label. The work runs through the window dispatcher,
        /// so it can be called from Modbus answer threads.
        /// </summary>
        void updPovModeGui(bool povMode, int povState)
        {
            void updGui()
            {
                _win.BtnPovStart.IsEnabled = povMode;
                _win.BtnPovStop.IsEnabled = povMode;
                if (povMode == false)
                {
                    _win.BtnPovStart.Content = "Старт измерения";
                    _win.BtnPovStart.ToolTip = "Запустить поверку";
                }
                else
                {
                    if (povState == 0 || povState == 4)
                    {
                        _win.BtnPovStart.Content = "Старт измерения";
                        _win.BtnPovStart.ToolTip = "Запустить поверку";
                    }
                    else
                    {
                        _win.BtnPovStart.Content = "Прервать измерение";
                        _win.BtnPovStart.ToolTip = "Прервать поверку";

                    }
                }
            }
            _win.Dispatcher.Invoke(() => updGui());
        }
    }
}
