/*
 * Stands in for a meter behind a ModbusController. Connect swaps the controller's private link for
 * a FakeMeter by reflection, so each exchange lands in SendAndReadSync, which builds the answer
 * from the Words and Records a test filled in. Reads with function 3 or 4, the string command and
 * the archive command each get their own answer layout. Any other command gets one zero byte, and
 * every exchange reports mbOk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using CytaVel.Modbus;

namespace CytaVel.Tests
{
    /// <summary>
    /// A meter on the other end of the link, for tests: answers register reads with the words it
    /// holds (zero by default), string reads with "s" and the id, and archive reads with the
    /// records it is given.
    /// </summary>
    class FakeMeter : ModbusBase
    {
        /// <summary>
        /// Maps a register address to its word; an address that is not in the map reads as 0.
        /// </summary>
        public readonly Dictionary<int, ushort> Words = new Dictionary<int, ushort>();
        /// <summary>
        /// Maps an archive id (the first request byte) to its records, each already laid out as the
        /// answer bytes for one record.
        /// </summary>
        public readonly Dictionary<int, List<byte[]>> Records = new Dictionary<int, List<byte[]>>();
        public byte ArchiveStatus;

        public FakeMeter() : base(1) { }

        public static ModbusController Connect(MBRegManager mgr, FakeMeter meter)
        {
            ModbusController c = new ModbusController(mgr.Table, null);
            // The controller keeps its link in a private field named modbus; if that name changes,
            // GetField returns null and this line throws.
            typeof(ModbusController).GetField("modbus", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c, meter);
            return c;
        }

        public override MBState SendAndReadSync(MBPacket request, MBPacket answer, int timeout = 4000)
        {
            answer.Addr = request.Addr;
            answer.CommandNo = request.CommandNo;
            List<byte> d = request.data;
            switch (request.CommandNo)
            {
                case 3:
                case 4:
                    // Start and count are big-endian. Data 0x75,0x58,0x00,0x02 reads 2 words from
                    // 0x7558, answered as byte count 4 and then each word high byte first.
                    int start = d[0] << 8 | d[1], count = d[2] << 8 | d[3];
                    answer.data.Add((byte)(count * 2));
                    for (int a = start; a < start + count; a++)
                    {
                        Words.TryGetValue(a, out ushort w);
                        answer.data.Add((byte)(w >> 8));
                        answer.data.Add((byte)w);
                    }
                    break;
                case ModbusUtils.CMD_READ_STRING:
                    // The text is "s" plus the id in decimal: id 12 answers 12, 3, 's', '1', '2'.
                    byte[] text = Encoding.UTF8.GetBytes("s" + d[0]);
                    answer.data.AddRange(new[] { d[0], (byte)text.Length });
                    answer.data.AddRange(text);
                    break;
                case ArchLoader.CMD_READ_ARCHIVE:
                    Records.TryGetValue(d[0], out List<byte[]> recs);
                    // The offset comes from bytes 1-2 in the machine's byte order and the count
                    // from byte 3. With 5 records, offset 2 and count 10, the answer holds records
                    // 3 to 5 and says 3.
                    List<byte[]> part = (recs ?? new List<byte[]>()).Skip(BitConverter.ToInt16(d.ToArray(), 1)).Take(d[3]).ToList();
                    answer.data.AddRange(new[] { ArchiveStatus, (byte)part.Count });
                    part.ForEach(answer.data.AddRange);
                    break;
                default:
                    answer.data.Add(0);
                    break;
            }
            return MBState.mbOk;
        }

        /// <summary>
        /// Keeps read requests at 60 words or fewer, so their byte count of at most 120 fits in the
        /// one answer byte.
        /// </summary>
        public override int GetMaxRegs() => 60;
        public override MBState Send(MBPacket packet) => MBState.mbOk;
        public override MBState Read(MBPacket packet, int timeout = 6000) => MBState.mbOk;
        public override bool isCommandReceived() => true;
        public override void ResetReceivedStatus() { }
        public override void Disconnect() { }
        public override void SetInitialMaxPduSize(ushort maxPduSize) { }
    }
}
