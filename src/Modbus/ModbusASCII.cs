/*
 * Speaks Modbus ASCII over a Bluetooth LE GATT link. Outgoing packets become ':'-prefixed hex text
 * with an LCR check byte and CRLF, written in chunks to the first characteristic of chWrite.
 * Replies arrive as ValueChanged notifications on the first characteristic of chRead. The
 * notification handler and Read share buffer, dataString, command_received and an AutoResetEvent:
 * the handler appends each chunk and signals when a chunk holds a newline, and Read waits for that
 * signal, then decodes address, command, data and check byte. Send must come before Read because
 * it clears that shared state, and SendAndReadSync does both under mb_lock.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using System;
using System.Text;

namespace CytaVel.Modbus {
   public class ModbusASCII : ModbusBase {
      /// <summary>
      /// Holds the bytes of the last piece written by SendRawAscii.
      /// </summary>
      private byte[] buf;

      private List<byte> buffer; //for storing ble incoming data
      /// <summary>
      /// Copy of buffer made by Read; all hex decoding in Read and ParseCommand indexes this array.
      /// </summary>
      private byte[] receivedBuf;

      private int combufsize;

      /// <summary>
      /// Set when a notification chunk holds a newline or when Read takes a frame; cleared by Send
      /// and ResetReceivedStatus.
      /// </summary>
      private bool command_received;

      /// <summary>
      /// Index of the last received byte, so command_end_pos + 1 is the frame length passed to
      /// ParseCommand.
      /// </summary>
      private int command_end_pos;

      private int bleSendPartSize; // for Xamarin Android = 20 bytes
      /// <summary>
      /// Together with bleSendPartSize this caps the piece length in SendRawAscii, which uses the
      /// smaller of the two.
      /// </summary>
      private int initialMaxPduSize;

      private GattCharacteristicsResult chRead;
      private GattCharacteristicsResult chWrite;
      private GattSession session;

      private StringBuilder dataString;

      /// <summary>
      /// Set by ModbusASCII_ValueChanged and waited on by Read; being auto-reset, one Set releases
      /// one WaitOne.
      /// </summary>
      private AutoResetEvent synchronizationEvent;

      /// <summary>
      /// Each step reads two hex chars into one byte, e.g. "0A1F" gives 0x0A, 0x1F.
      /// </summary>
      private int GetParamsFromCommand(List<byte> Params, byte[] buf, int startIdx, int endIdx) {
         // Params is cleared first, so it holds only the bytes of this call; endIdx is exclusive.
         Params.Clear();

         // parse in params HEX->byte array
         for (int i = startIdx; i < endIdx; i += 2) {
            Params.Add(GetByteFromHex(buf, i));
         }

         return Params.Count;
      }

      /// <summary>
      /// A fixed register count for this transport.
      /// </summary>
      public override int GetMaxRegs() {
         return 60;
      }

      /// <summary>
      /// Reads buf[i] and buf[i+1] as ASCII and parses them as base 16, so the chars '1','F' give
      /// 0x1F; non-hex text makes Convert.ToByte throw a FormatException, which Read's catch turns
      /// into mbReadFailed.
      /// </summary>
      public static byte GetByteFromHex(byte[] buf, int i) {

         string value = Encoding.ASCII.GetString(buf, i, 2);
         byte res = Convert.ToByte(value, 16);
         return res;
      }


     

      //override method for sending
      public override MBState SendRawAscii(string s) {
         try {
            int offset = 0;
            // Writes s in pieces no longer than the smaller of bleSendPartSize and
            // initialMaxPduSize. With a limit of 20, a 45-char frame goes out as 20, 20 and 5
            // chars, each awaited before the next is sent.
            while (offset < s.Length) {
               int bleLen = bleSendPartSize > initialMaxPduSize ? initialMaxPduSize : bleSendPartSize;
               int realSendLen = (s.Length - offset) > bleLen ? bleLen : (s.Length - offset);
               string substring = s.Substring(offset, realSendLen);

               buf = Encoding.ASCII.GetBytes(substring);// subarray

               Task<GattCommunicationStatus> t = chWrite.Characteristics[0].WriteValueAsync(buf.AsBuffer()).AsTask();

               // Each piece gets 6 seconds; a timeout returns mbSendFailed at once, skips the TX
               // log and leaves the rest of s unsent.
               if (!t.Wait(6000)) { //wait for send to finish
                  return MBState.mbSendFailed;
               }

               GattCommunicationStatus w = t.Result;
               // A non-success GATT status is thrown so the catch below logs the frame and reports
               // mbSendFailed.
               if (w != GattCommunicationStatus.Success) {
                  Logger.LogMessage($"Ascii ble send failed: {w.ToString()}");
                  throw new Exception($"Ascii ble send failed: {w.ToString()}");
               }

               offset += realSendLen;
            }

            // The whole frame is logged once, only after every piece was written.
            int ID = Thread.CurrentThread.ManagedThreadId;

            DateTime currenttime = DateTime.Now;
            Console.WriteLine($"{currenttime.ToString()}.{currenttime.TimeOfDay.Milliseconds.ToString()}. id: {ID} TX: {s}");
            Logger.LogMessage($"id: {ID} TX: {s}");
         }
         catch (Exception err) {
           
            int ID = Thread.CurrentThread.ManagedThreadId;
            DateTime currenttime = DateTime.Now;
            Console.WriteLine($"error: {currenttime.ToString()}.{currenttime.TimeOfDay.Milliseconds.ToString()}. id: {ID} TX: {s}");
            Logger.LogMessage($"error id: {ID} TX: {s}");

            Console.WriteLine($"{err.Message} {err.InnerException?.Message}");
            Logger.LogMessage($"{err.Message} {err.InnerException?.Message}");
            return MBState.mbSendFailed;
         }
         return MBState.mbOk;

      }

      //method builds the ASCII frame, appends LCR and sends it
      private MBState SendFrame(byte Addr, byte CommandNo, List<byte> data) {
         // Builds ':' plus address, command and data as uppercase hex. BitConverter.ToString
         // separates the bytes of the data array with '-', so the dashes are removed before the
         // check byte is computed.
         StringBuilder sb = new StringBuilder();
         sb.Append(':');
         sb.Append(BitConverter.ToString(new byte[] { Addr }, 0));
         sb.Append(BitConverter.ToString(new byte[] { CommandNo }, 0));
         sb.Append(BitConverter.ToString(data.ToArray()));

         string h = sb.ToString().Replace(@"-", string.Empty);

         byte[] checkBuf = Encoding.ASCII.GetBytes(h);
         // The calculation starts at index 1 so the leading ':' is not part of the check.
         byte lcr = LCR.calc(checkBuf, 1, checkBuf.Length - 1);

         sb.Append(BitConverter.ToString(new byte[] { lcr }, 0));

         sb.Append("\r\n");
         // For example, Addr 0x01, CommandNo 0x03 and data {0x00, 0x10} give ':01030010', then the
         // two LCR hex chars and CRLF.
         h = sb.ToString().Replace(@"-", string.Empty);

         return SendRawAscii(h);

      }

      //parse incoming command
      private int ParseCommand(byte[] buf, List<byte> Params, int command_size, out byte lcr) {

         // Data starts at index 5, after ':' and the four address and command chars, and ends
         // before the two check chars and CRLF. For a 13-char frame made of ':01030010', two check
         // chars and CRLF, it reads indices 5 and 7, giving 0x00 and 0x10, and the check byte at
         // 9.
         int num = GetParamsFromCommand(Params, buf, 5, command_size - 4);

         lcr = GetByteFromHex(buf, command_size - 4);

         return num;

      }

      /// <summary>
      /// Only writes the frame; the reply is taken by a later Read.
      /// </summary>
      public override MBState Send(MBPacket packet) {
         // Clears the receive state before the write, so a reply coming during or right after the
         // send is not mixed with older data, and a signal left by an answer that came after its
         // Read timed out does not release the next Read early.
         buffer.Clear();
         synchronizationEvent.Reset();
         command_received = false;

         dataString.Clear();

         return SendFrame(packet.Addr, packet.CommandNo, packet.data);
      }

      /// <summary>
      /// Waits for the newline signal, then decodes the whole of buffer as one frame: address from
      /// chars 1-2, command from chars 3-4, data through ParseCommand, then the check byte. packet
      /// is changed only when the LCR matches.
      /// </summary>
      public override MBState Read(MBPacket packet, int timeout = 6000) {
         try {
            if (!synchronizationEvent.WaitOne(timeout)) {

               DateTime currenttime1 = DateTime.Now;
               int ID1 = Thread.CurrentThread.ManagedThreadId;
               Console.WriteLine($"{currenttime1.ToString()}.{currenttime1.TimeOfDay.Milliseconds.ToString()}. id: {ID1} RX: timeout failed");
               Logger.LogMessage($"id: {ID1} RX: timeout failed");
               return MBState.mbReadFailed;
            }
            
            DateTime currenttime = DateTime.Now;
            int ID = Thread.CurrentThread.ManagedThreadId;

            Console.WriteLine($"{currenttime.ToString()}.{currenttime.TimeOfDay.Milliseconds.ToString()}. id: {ID} RX: {dataString.ToString()}");
            Logger.LogMessage($"id: {ID} RX: {dataString.ToString()}");

            //command is not received
            if (buffer.Count < 4) {
               Console.WriteLine($"{currenttime.ToString()}.{currenttime.TimeOfDay.Milliseconds.ToString()}. id: {ID} RX: size failed");
               Logger.LogMessage($"id: {ID} RX: size failed");
               return MBState.mbReadFailed;
            }

            // Decoding works on this copy rather than on buffer itself.
            receivedBuf = new byte[buffer.Count];
            buffer.CopyTo(receivedBuf);

            // Marks the frame as taken, so isCommandReceived stays true until the next Send or
            // ResetReceivedStatus.
            command_end_pos = buffer.Count - 1;
            command_received = true;

            byte Addr = GetByteFromHex(receivedBuf, 1);
            byte CommandNo = GetByteFromHex(receivedBuf, 3);

            //parse packet
            List<byte> Params = new List<byte>();
            byte lcr = 0;
            int res = ParseCommand(receivedBuf, Params, command_end_pos + 1, out lcr);

            //do crc control
            // The frame ends in two check chars and "\r\n", so Length - 4 is the index of the
            // first check char; calc stops before that end index, as on the send side.
            byte expected = LCR.calc(receivedBuf, 1, receivedBuf.Length - 4);
            if (expected == lcr) {
               packet.Addr = Addr;
               packet.CommandNo = CommandNo;
               // Data is replaced, not appended, so the answer holds only this reply's bytes.
               packet.data.Clear();

               for (int i = 0; i < res; ++i) {
                  packet.data.Add(Params[i]);
               }
               return MBState.mbOk;
               

            } else {

               Console.WriteLine($"{currenttime.ToString()}.{currenttime.TimeOfDay.Milliseconds.ToString()}. id: {ID} RX: CRC failed");

               Logger.LogMessage($"id: {ID} RX: CRC failed");
               return MBState.mbReadFailed;

            }

         }
         catch (Exception err) {
            Console.WriteLine($"Read Error: {err.Message} {err.InnerException?.Message}");
            Logger.LogMessage($"Read Error: {err.Message} {err.InnerException?.Message}");
            return MBState.mbReadFailed;
         }
      }

      /// <summary>
      /// Holds mb_lock across Send and Read so that callers on several threads cannot interleave
      /// frames on the shared receive state; Read runs only when Send returned mbOk.
      /// </summary>
      public override MBState SendAndReadSync(MBPacket request, MBPacket answer, int timeout = 4000) {

         MBState status = MBState.mbSendFailed;
         lock (mb_lock) {
            try {

               status = Send(request);
               if (MBState.mbOk == status) {
                  status = Read(answer, timeout);
               }
            }
            catch (System.InvalidOperationException opE) {
               Console.WriteLine($"SendAndReadSync InvOp Error: {opE.Message}");
               Logger.LogMessage($"SendAndReadSync InvOp Error: {opE.Message}");
               status = MBState.mbPortClosed;
            }
            catch (Exception e) {
               Console.WriteLine($"SendAndReadSync Error: {e.Message}");
               Logger.LogMessage($"SendAndReadSync Error: {e.Message}");
            }
         }

         return status;
      }

      public override bool isCommandReceived() => command_received;
      public override void ResetReceivedStatus() { command_received = false; }

      /// <summary>
      /// конструктор для открытия порта Bluetooth
      /// </summary>
      public ModbusASCII(GattCharacteristicsResult chRead, GattCharacteristicsResult chWrite, GattSession gattSession, byte addr, int bleSendPartSize) : base(addr) {
         // Both size fields are first set to DEFAULT_ASCII_PACKET_SIZE and then overwritten by the
         // bleSendPartSize argument, so both start equal to it. Notifications are hooked only when
         // chRead has at least one characteristic; otherwise nothing fills buffer and every Read
         // times out.
         buffer = new List<byte>();

         this.bleSendPartSize = ModbusHelper.DEFAULT_ASCII_PACKET_SIZE;

         initialMaxPduSize = ModbusHelper.DEFAULT_ASCII_PACKET_SIZE;

         dataString = new StringBuilder();

         synchronizationEvent = new AutoResetEvent(false);

         // ModbusBase.databuf plus 4, which is 4100 bytes.
         combufsize = ModbusBase.databuf + 4;

         command_received = false;

         this.chRead = chRead;
         this.chWrite = chWrite;

         session = gattSession;

         initialMaxPduSize = bleSendPartSize; //default value

         this.bleSendPartSize = bleSendPartSize;

         if (this.chRead != null) {
            if (this.chRead.Characteristics.Count > 0) {
               var characteristic = this.chRead.Characteristics[0];
               characteristic.ValueChanged += ModbusASCII_ValueChanged;
               
            }
         }

      }
      /// <summary>
      /// Unhooks notifications and drops the GATT references; a later Send then fails inside
      /// SendRawAscii and returns mbSendFailed through its catch.
      /// </summary>
      public override void Disconnect() {
         if (chRead != null && chRead.Characteristics.Count > 0)
            chRead.Characteristics[0].ValueChanged -= ModbusASCII_ValueChanged;

         chRead = null;
         chWrite = null;
         session = null;
      }

      /// <summary>
      /// Runs for each GATT notification. A frame may arrive over several notifications, and only
      /// the one whose text holds a newline wakes Read, after its bytes were added to buffer.
      /// </summary>
      private void ModbusASCII_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args) {
         byte[] receivedBuf = args.CharacteristicValue.ToArray();
         string s = Encoding.ASCII.GetString(receivedBuf);
         buffer.AddRange(receivedBuf);

         dataString.Append(s);


         if (s.Contains("\n")) {
            command_received = true;
            synchronizationEvent.Set();
         }

      }

      /// <summary>
      /// Stores the given size minus 5, so 247 gives 242; SendRawAscii still uses the smaller of
      /// this and bleSendPartSize.
      /// </summary>
      public override void SetInitialMaxPduSize(ushort maxPduSize) {
         initialMaxPduSize = maxPduSize - 5;


      }
   }
}
