/*
 * Abstract base for Modbus transports. Subclasses supply Send, Read, SendAndReadSync, receive-flag
 * handling, Disconnect and PDU sizing. The base keeps the device address, the mb_lock mutex that
 * serializes exchanges, the MBState result codes and static byte helpers, and its SendRawAscii
 * fails with mbSendFailed unless overridden.
 */
using System;
using System.Text;
using System.Threading;

namespace CytaVel.Modbus{
    public abstract class ModbusBase
    {
        public enum MBState { mbOk, mbSendFailed, mbReadFailed, mbPortClosed };

        /// <summary>
        /// ModbusASCII derives its combufsize from this value.
        /// </summary>
        protected static readonly int databuf = 4096;

        protected byte addr;
        protected Mutex mb_lock = new Mutex();

        //возвращает колличество доступных регистров для чтения
        public abstract int GetMaxRegs();

        //отправка запроса, запросы, которые требуют ответа:
        //чтение регистров, модель устройства
        //остальные - записи в регистры требуют только отправки сообщения
        public abstract MBState Send(MBPacket packet);
        //чтение ответа на сообщение c повторными опросами
        public abstract MBState Read(MBPacket packet,int timeout= 6000);
        //отправка и чтение ответа без повторов
        public abstract MBState SendAndReadSync(MBPacket request,MBPacket answer,int timeout= 4000);

        public abstract bool isCommandReceived();

        public abstract void ResetReceivedStatus();

        public abstract void Disconnect();

        public abstract void SetInitialMaxPduSize(UInt16 maxPduSize);

        public ModbusBase(byte addr)
        {
            this.addr = addr;
        }

        public byte GetAddr()
        {
            return addr;
        }

        /// <summary>
        /// Swaps the two bytes, so 0x1234 becomes 0x3412; the 0x00FF mask drops the sign bits that
        /// &gt;&gt; copies in for negative words.
        /// </summary>
        public static Int16 ReverseWord(Int16 word)
        {
            return (Int16)(((word << 8) & 0xFF00) | ((word >> 8) & 0x00FF));
        }

        public virtual MBState SendRawAscii(string s)
        {
            return MBState.mbSendFailed;
        }
        /// <summary>
        /// Gives lowercase hex, two chars per byte and no separators, so {0x0A, 0xFF} gives "0aff",
        /// unlike the uppercase text SendFrame builds.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
      {
           StringBuilder hex = new StringBuilder(ba.Length * 2);
           foreach (byte b in ba)
               hex.AppendFormat("{0:x2}", b);
           return hex.ToString();
      }

        /// <summary>
        /// Uses the same format over ba[offset] through ba[offset + len - 1].
        /// </summary>
        public static string ByteArrayToString(byte[] ba, int offset, int len)
      {
           StringBuilder hex = new StringBuilder(len * 2);
           for (int i = offset; i < offset+len; ++i)
               hex.AppendFormat("{0:x2}", ba[i]);
           return hex.ToString();
      }
   }


}
