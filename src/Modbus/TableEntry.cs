using System;

namespace CytaVel.Modbus
{
    /// <summary>
    /// One 16-bit word of a register: the Modbus address, the register it belongs to and the word
    /// index inside that register. Tables of entries are sorted and binary-searched by address.
    /// </summary>
    public class TableEntry : IComparable<TableEntry>
    {
        public ushort regNum;
        public MBReg data;
        public int offset;

        public TableEntry()
        {
        }

        public TableEntry(int regNum, MBReg data, int offset)
        {
            this.regNum = (ushort)regNum;
            this.data = data;
            this.offset = offset;
        }

        public int CompareTo(TableEntry other)
        {
            return regNum.CompareTo(other.regNum);
        }
    }
}
