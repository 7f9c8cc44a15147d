/*
 * Checks the Modbus layer piece by piece: the ASCII checksum, request building in ModbusUtils, how
 * ModbusController stores answers in the register table, string packets and register lookup in
 * MBRegManager. Most tests run from request to answer in memory: a request is built, an answer is
 * made by hand or from a write's own bytes, and ProcessModbusRequest stores it. EchoLink alone
 * drives the ASCII link with real timing. It echoes each frame back from its own thread to check
 * that a late answer is not taken for the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CytaVel.Modbus;
using static CytaVel.Modbus.ModbusBase;
using Xunit;

namespace CytaVel.Tests
{
    public class ModbusTests
    {
        [Fact]
        public void LcrIsTwosComplementOfByteSum()
        {
            // ":01030000000A" + LRC: 01+03+00+00+00+0A = 0x0E, two's complement 0xF2.
            byte[] frame = Encoding.ASCII.GetBytes(":01030000000AF2\r\n");
            // LCR.calc takes the hex pairs from offset 1 up to 13. That leaves out the two
            // checksum characters at 13 and 14, which GetByteFromHex reads back for the
            // comparison.
            Assert.Equal(ModbusASCII.GetByteFromHex(frame, 13), LCR.calc(frame, 1, 13));
            Assert.Equal(0xF2, LCR.calc(frame, 1, 13));
        }

        [Fact]
        public void BadHexInFrameThrows()
        {
            // The pair "ZZ" at offsets 3 and 4 is not hex, so no sum can be taken.
            Assert.Throws<FormatException>(() => LCR.calc(Encoding.ASCII.GetBytes(":01ZZ"), 1, 5));
        }

        /// <summary>
        /// The program's BLE link with no Bluetooth under it: each request frame comes back as its
        /// answer after Delay ms, put into the receive state as the link's notification handler
        /// does.
        /// </summary>
        class EchoLink : ModbusASCII
        {
            public int Delay;

            public EchoLink() : base(null, null, null, 1, 20) { }

            public override MBState SendRawAscii(string s)
            {
                // Delay is copied now, so changing it for the next exchange does not alter an echo
                // that is still on its way.
                int delay = Delay;
                new Thread(() =>
                {
                    Thread.Sleep(delay);
                    // Private fields of ModbusASCII are reached by name. The echo is added to the
                    // byte buffer and to the text, and then the event that a waiting read blocks
                    // on is set.
                    T Field<T>(string name) => (T)typeof(ModbusASCII).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                    Field<List<byte>>("buffer").AddRange(Encoding.ASCII.GetBytes(s));
                    Field<StringBuilder>("dataString").Append(s);
                    Field<AutoResetEvent>("synchronizationEvent").Set();
                }).Start();
                return MBState.mbOk;
            }
        }

        [Fact]
        public void AnAnswerAfterItsReadTimedOutDoesNotShiftTheNextExchange()
        {
            EchoLink link = new EchoLink { Delay = 150 };
            // The echo is due after 150 ms, but the read gives up at 100 ms. The sleep that
            // follows lets the stale command-3 frame arrive while no read is waiting.
            Assert.Equal(MBState.mbReadFailed, link.SendAndReadSync(new MBPacket { Addr = 1, CommandNo = 3 }, new MBPacket(), 100));
            Thread.Sleep(200);

            link.Delay = 20;
            MBPacket answer = new MBPacket();
            Assert.Equal(MBState.mbOk, link.SendAndReadSync(new MBPacket { Addr = 1, CommandNo = 4 }, answer, 1000));
            // The answer must be the command-4 echo; a 3 here would mean the stale frame was taken
            // as this answer.
            Assert.Equal(4, answer.CommandNo);
        }

        // Turns a write request into the answer a read of the same registers would give.
        static MBPacket ReadAnswerFor(MBPacket write, ModbusFunction func)
        {
            MBPacket ans = new MBPacket { CommandNo = (byte)func };
            // A function 16 write carries start (2 bytes), count (2), byte count (1) and the
            // values. A read answer is the byte count and then the values, so dropping the first
            // four bytes turns one into the other.
            ans.data.AddRange(write.data.Skip(4));
            return ans;
        }

        [Fact]
        public void ValuesWrittenWithSettersReadBackThroughTheWire()
        {
            MBRegManager mgr = new MBRegManager();
            ModbusController controller = new ModbusController(mgr.Table, null);
            List<MBReg> regs = new List<MBReg>
            {
                mgr.GetReg("mb_qcTerm").SetFloat(12.5f),
                mgr.GetReg("mb_magnetOption").SetInt16(-3),
                mgr.GetReg("mb_tOptionMin").SetInt16(2),
                mgr.GetReg("mb_serialNum").SetUInt32(123456789u),
            };
            // mb_kimpA..mb_flowMax lie between, so the writes are two requests.
            List<MBRequest> writes = ModbusUtils.CreateRegRequests(1, ModbusFunction.mbPresetHoldRegs, regs, 60);
            Assert.Equal(2, writes.Count);
            // The first request's header is start 0x9C52, 4 words and 8 bytes. The -3 follows
            // these five bytes and the float's four, at offsets 9 and 10.
            Assert.Equal(new byte[] { 0x9C, 0x52, 0x00, 0x04, 8 }, writes[0].packet.data.Take(5));
            // Int16 -3 goes high byte first.
            Assert.Equal(new byte[] { 0xFF, 0xFD }, writes[0].packet.data.Skip(9).Take(2));

            // Clear the cache, then apply the writes' bytes as read answers.
            foreach (MBReg r in regs) Array.Clear(r.val);
            List<MBRequest> reads = ModbusUtils.CreateRegRequests(1, ModbusFunction.mbReadHoldRegs, regs, 60);
            for (int i = 0; i < reads.Count; i++)
            {
                // Reads of the same registers must split the same way, so each read's start and
                // count equal the first four bytes of its write.
                Assert.Equal(writes[i].packet.data.Take(4), reads[i].packet.data);
                controller.ProcessModbusRequest(reads[i].packet, ReadAnswerFor(writes[i].packet, ModbusFunction.mbReadHoldRegs));
            }
            Assert.Equal(12.5f, mgr.GetReg("mb_qcTerm").AsFloat());
            Assert.Equal(-3, mgr.GetReg("mb_magnetOption").AsInt());
            Assert.Equal(2, mgr.GetReg("mb_tOptionMin").AsInt());
            Assert.Equal(123456789u, mgr.GetReg("mb_serialNum").AsUInt32());
        }

        [Fact]
        public void InputAnswerLandsInItsRegistersOnly()
        {
            MBRegManager mgr = new MBRegManager();
            ModbusController controller = new ModbusController(mgr.Table, null);
            List<MBReg> regs = mgr.GetRegs("cd_day", 2).ToList();
            MBRequest read = ModbusUtils.CreateRegRequests(1, ModbusFunction.mbReadInputRegs, regs, 60)[0];
            MBPacket ans = new MBPacket { CommandNo = 4 };
            // Byte count 4, then 0x001F = 31 for cd_day and 0x0102 for the register after it.
            ans.data.AddRange(new byte[] { 4, 0x00, 0x1F, 0x01, 0x02 });
            controller.ProcessModbusRequest(read.packet, ans);
            Assert.Equal(31, regs[0].AsInt());
            Assert.Equal(0x0102, regs[1].AsInt());
            // The third register from cd_day stays 0, so the answer did not spill past the two
            // words that were asked for.
            Assert.Equal(0, mgr.GetRegs("cd_day", 3).Last().AsInt());

            // An exception answer leaves the table as it was.
            MBPacket error = new MBPacket { CommandNo = 0x84 };
            // 0x84 is function 4 with the exception bit set; if its bytes were applied, they would
            // write 5 and 6.
            error.data.AddRange(new byte[] { 4, 0x00, 0x05, 0x00, 0x06 });
            controller.ProcessModbusRequest(read.packet, error);
            Assert.Equal(31, regs[0].AsInt());
        }

        [Fact]
        public void RequestsSplitAtGapsAndAtMaxRegs()
        {
            MBRegManager mgr = new MBRegManager();
            List<MBReg> regs = mgr.GetRegs("cd_day", "mbr_sup_pwd_retry_ctr").ToList();
            List<MBRequest> reqs = ModbusUtils.CreateRegRequests(1, ModbusFunction.mbReadInputRegs, regs, 60);
            int words = regs.Sum(r => r.GetBufSize());
            // Splitting loses no word: the counts in bytes 2-3 of all requests add up to the
            // registers' buffer sizes.
            Assert.Equal(words, reqs.Sum(r => r.packet.data[2] << 8 | r.packet.data[3]));
            Assert.All(reqs, r => Assert.InRange(r.packet.data[2] << 8 | r.packet.data[3], 1, 60));
            // The first request starts at cd_day, 0x7558, and each read request carries only its
            // start and count, four bytes.
            Assert.Equal(0x7558, reqs[0].packet.data[0] << 8 | reqs[0].packet.data[1]);
            Assert.All(reqs, r => Assert.Equal(4, r.packet.data.Count));
        }

        [Fact]
        public void CoilRequestCarriesAddressAndState()
        {
            MBRequest on = ModbusUtils.CreateForceCoilRequest(1, 0x0FBF, true);
            Assert.Equal(5, on.packet.CommandNo);
            // Function 5 data is the coil address and then 0xFF00 for on; off puts 0x00 in the
            // high byte.
            Assert.Equal(new byte[] { 0x0F, 0xBF, 0xFF, 0x00 }, on.packet.data);
            Assert.Equal(0x00, ModbusUtils.CreateForceCoilRequest(1, 0x0FBF, false).packet.data[2]);
        }

        [Fact]
        public void StringPacketsAgreeWithTheReadCallback()
        {
            MBRequest read = ModbusUtils.CreateReadStringPacket(1, ModbusConsts.P_STRING_CONSUMER, PriorityConsts.DEFAULT_PRIORITY_CB, null);
            // P_STRING_CONSUMER is string id 12, which is the first data byte of a read.
            Assert.Equal(12, read.packet.data[0]);
            // A write carries what a read answer carries: id, length, text.
            MBRequest write = ModbusUtils.CreateWriteStringPacket(1, ModbusConsts.P_STRING_CONSUMER, "Иванов И.И.", PriorityConsts.DEFAULT_PRIORITY_CB, null);
            Assert.Equal(12, write.packet.data[0]);
            Assert.Equal("Иванов И.И.", ModbusUtils.ConvertAnswerToString(write.packet.data));
            // An answer is id, length and text. Length 0 gives an empty string, and zero bytes
            // inside the length are dropped, so 4 bytes 'a','b',0,0 give "ab".
            Assert.Equal("", ModbusUtils.ConvertAnswerToString(new List<byte> { 12, 0 }));
            Assert.Equal("ab", ModbusUtils.ConvertAnswerToString(new List<byte> { 12, 4, (byte)'a', (byte)'b', 0, 0 }));
        }

        [Fact]
        public void UnknownRegisterTagThrows()
        {
            MBRegManager mgr = new MBRegManager();
            // The exception message names the missing tag.
            Exception e = Assert.Throws<Exception>(() => mgr.GetReg("no_such_reg"));
            Assert.Contains("no_such_reg", e.Message);
            // An unknown start tag in a range lookup returns null rather than throwing.
            Assert.Null(mgr.GetRegs("no_such_reg", "cd_day"));
            // A walk by count stops at a gap in the map.
            Assert.Single(mgr.GetRegs("mb_flowMinOption", 2));
        }
    }
}
