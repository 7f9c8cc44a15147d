using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CytaVel.Modbus
{
    /// <summary>
    /// Builds and sends the program's Modbus requests.
    ///
    /// Register values: the table keeps each register in wire order (every 16-bit word high byte
    /// first, words in address order), as ProcessModbusRequest stores them. ReverseWords turns
    /// that into host order for BitConverter, so values of two words go low word first. SetFloat
    /// stores its value in wire order already; the other setters store host order, which
    /// SendPackets turns into wire order when it writes them.
    ///
    /// Device strings and the software token use commands of the device's own:
    ///   read string   0x41, request [id],                answer [id, length, text...]
    ///   write string  0x42, request [id, length, text...], answer [status (MBError)]
    ///   auth token    0x43, request [length, text...],    answer [response code]
    /// Texts are UTF-8.
    /// </summary>
    public static class ModbusUtils
    {
        public const byte CMD_READ_STRING = 0x41;
        public const byte CMD_WRITE_STRING = 0x42;
        public const byte CMD_AUTH_TOKEN = 0x43;
        const int DEFAULT_MAX_REGS = 60;

        /// <summary>
        /// Splits the registers into requests of consecutive addresses, at most maxRegs words each.
        /// Reads carry [start, count]; writes (function 16) also the byte count and the values.
        /// </summary>
        internal static List<MBRequest> CreateRegRequests(byte addr, ModbusFunction func, List<MBReg> regs, int maxRegs)
        {
            List<MBRequest> res = new List<MBRequest>();
            List<MBReg> sorted = regs.OrderBy(r => r.addr).ToList();
            int i = 0;
            while (i < sorted.Count)
            {
                int start = sorted[i].addr;
                int count = 0;
                List<byte> values = new List<byte>();
                while (i < sorted.Count && sorted[i].addr == start + count && count + sorted[i].GetBufSize() <= maxRegs)
                {
                    MBReg reg = sorted[i];
                    if (func == ModbusFunction.mbPresetHoldRegs)
                        values.AddRange(reg.dataType == MBReg.DataType.dtFloat ? reg.val : ReverseWords((byte[])reg.val.Clone()));
                    count += reg.GetBufSize();
                    i++;
                }
                MBRequest req = new MBRequest();
                req.packet.Addr = addr;
                req.packet.CommandNo = (byte)func;
                req.packet.data.AddRange(new byte[] { (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count });
                if (func == ModbusFunction.mbPresetHoldRegs)
                {
                    req.packet.data.Add((byte)values.Count);
                    req.packet.data.AddRange(values);
                }
                res.Add(req);
            }
            return res;
        }

        static int MaxRegsOf(ModbusController c)
        {
            return c.getModbus() != null ? c.MaxRegs : DEFAULT_MAX_REGS;
        }

        /// <summary>
        /// Queues the reads or writes of the registers; cb runs once, with the last answer.
        /// </summary>
        public static void SendPackets(ModbusController c, byte addr, ModbusFunction func, List<MBReg> regs, MBRequest.handleAnswer cb)
        {
            List<MBRequest> requests = CreateRegRequests(addr, func, regs, MaxRegsOf(c));
            for (int i = 0; i < requests.Count; i++)
            {
                requests[i].priority = PriorityConsts.DEFAULT_PRIORITY_CB;
                if (i == requests.Count - 1)
                    requests[i].callback = cb;
                c.Add(requests[i]);
            }
        }

        /// <summary>
        /// Sends the requests on the calling thread, past the controller's queue, and applies each
        /// answer to the register table. Stops at the first request that fails.
        /// </summary>
        public static ModbusBase.MBState SendPacketsSync(ModbusController c, byte addr, ModbusFunction func, List<MBReg> regs, List<MBPacket> answers, int timeout = 4000)
        {
            foreach (MBRequest req in CreateRegRequests(addr, func, regs, MaxRegsOf(c)))
            {
                MBPacket answer = new MBPacket();
                ModbusBase.MBState state = SendRequestSync(c, req, answer, timeout);
                if (state != ModbusBase.MBState.mbOk)
                    return state;
                answers.Add(answer);
            }
            return ModbusBase.MBState.mbOk;
        }

        /// <summary>
        /// Sends one request on the calling thread, past the controller's queue, and applies the
        /// answer to the register table. An exception answer counts as a failed read.
        /// </summary>
        public static ModbusBase.MBState SendRequestSync(ModbusController c, MBRequest request, MBPacket answer, int timeout = 4000)
        {
            ModbusBase modbus = c.getModbus();
            if (modbus == null)
                return ModbusBase.MBState.mbPortClosed;
            ModbusBase.MBState state = modbus.SendAndReadSync(request.packet, answer, timeout);
            if (state != ModbusBase.MBState.mbOk)
                return state;
            if (answer.HasError())
                return ModbusBase.MBState.mbReadFailed;
            c.ProcessModbusRequest(request.packet, answer);
            return ModbusBase.MBState.mbOk;
        }

        internal static MBRequest CreateForceCoilRequest(byte addr, ushort coilAddr, bool value)
        {
            MBRequest req = new MBRequest();
            req.packet.Addr = addr;
            req.packet.CommandNo = (byte)ModbusFunction.mbForceCoil;
            req.packet.data.AddRange(new byte[] { (byte)(coilAddr >> 8), (byte)coilAddr, (byte)(value ? 0xFF : 0x00), 0x00 });
            return req;
        }

        public static void ForceSingleCoilAsync(ModbusController c, ushort coilAddr, bool value, MBRequest.handleAnswer cb = null, int priority = PriorityConsts.DEFAULT_PRIORITY_CB)
        {
            MBRequest req = CreateForceCoilRequest(c.getAddress(), coilAddr, value);
            req.priority = priority;
            req.callback = cb;
            c.Add(req);
        }

        public static bool ForceSingleCoilSync(ModbusController c, ushort coilAddr, bool value)
        {
            return SendRequestSync(c, CreateForceCoilRequest(c.getAddress(), coilAddr, value), new MBPacket()) == ModbusBase.MBState.mbOk;
        }

        public static MBRequest CreateReadStringPacket(byte addr, ModbusConsts strId, int priority, MBRequest.handleAnswer cb)
        {
            MBPacket packet = new MBPacket();
            packet.Addr = addr;
            packet.CommandNo = CMD_READ_STRING;
            packet.data.Add((byte)strId);
            return new MBRequest(packet, priority, cb);
        }

        public static MBRequest CreateWriteStringPacket(byte addr, ModbusConsts strId, string text, int priority, MBRequest.handleAnswer cb)
        {
            MBPacket packet = new MBPacket();
            packet.Addr = addr;
            packet.CommandNo = CMD_WRITE_STRING;
            packet.data.Add((byte)strId);
            AddText(packet.data, text);
            return new MBRequest(packet, priority, cb);
        }

        public static MBRequest CreateAuthTokenPacket(byte addr, string token, int priority, MBRequest.handleAnswer cb)
        {
            MBPacket packet = new MBPacket();
            packet.Addr = addr;
            packet.CommandNo = CMD_AUTH_TOKEN;
            AddText(packet.data, token);
            return new MBRequest(packet, priority, cb);
        }

        static void AddText(List<byte> data, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            data.Add((byte)bytes.Length);
            data.AddRange(bytes);
        }

        /// <summary>
        /// The text of a string-read answer: the bytes after the id and length, up to the first 0.
        /// </summary>
        public static string ConvertAnswerToString(List<byte> answerData)
        {
            if (answerData == null || answerData.Count <= 2)
                return "";
            byte[] text = answerData.Skip(2).TakeWhile(b => b != 0).ToArray();
            return Encoding.UTF8.GetString(text);
        }

        /// <summary>
        /// Swaps the two bytes of every 16-bit word, in place, and returns the same array.
        /// </summary>
        public static byte[] ReverseWords(byte[] data)
        {
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                byte b = data[i];
                data[i] = data[i + 1];
                data[i + 1] = b;
            }
            return data;
        }

        /// <summary>
        /// Turns a 32-bit value from host order into wire order: each of its two words high byte
        /// first, the low word first, as ReverseWords reads it back.
        /// </summary>
        public static byte[] ReverseQWords(byte[] data)
        {
            return ReverseWords(data);
        }
    }
}
