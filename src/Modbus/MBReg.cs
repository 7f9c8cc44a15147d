/*
 * Holds one Modbus register value as raw bytes, together with its base address, register kind,
 * data type and tag. The constructor sizes the byte buffer from the data type. The Set methods
 * replace the buffer with BitConverter bytes, and the As methods read it back by passing a copy of
 * it through ModbusUtils.ReverseWords. Registers sort and compare by address first, then by
 * register kind.
 */
using System;

namespace CytaVel.Modbus
{
    public class MBReg : IComparable<MBReg>, IEquatable<MBReg>
    {
        public enum RegType { rtInput = 0, rtHolding = 1, rtCoil = 2, rtDiscrete = 3 }
        public enum DataType { dtInt16, dtFloat, dtLong, dtChar, dtDouble }

        public byte[] val;
        public int addr;
        public RegType regType;
        public DataType dataType;
        public string tag;

        public MBReg(int addr, MBReg.RegType regType, MBReg.DataType dataType, string tag)
        {
            this.addr = addr; // Register BASE address 
            this.regType = regType;
            this.dataType = dataType;
            this.tag = tag;
            // dtChar leaves val null, so the As, Set and PutShort paths that read val fail until a
            // buffer is assigned.
            switch (dataType)
            {
                case DataType.dtInt16:
                    this.val = new byte[2];
                    break;
                case DataType.dtFloat:
                case DataType.dtLong:
                    this.val = new byte[4];
                    break;
                case DataType.dtDouble:
                    this.val = new byte[8];
                    break;
                case DataType.dtChar:
                    break;
            }
        }

        /// <summary>
        /// Orders by address, then by register kind, so a holding register sorts after an input
        /// register at the same address. A null other throws NullReferenceException.
        /// </summary>
        public int CompareTo(MBReg other)
        {
            if (other.addr == addr)
            {
                return regType.CompareTo(other.regType);
            }
            else
            {
                return addr.CompareTo(other.addr);
            }
        }

        /// <summary>
        /// Tag and data type are ignored, so two registers with the same address and kind are equal
        /// even if their data types differ.
        /// </summary>
        public bool Equals(MBReg r)
        {
            return (r.addr == addr && r.regType.CompareTo(regType) == 0);
        }

        /// <summary>
        /// Returns the number of 16-bit registers the type occupies, which is half the byte length
        /// allocated in the constructor. For example, dtDouble gives 8 bytes, which is 4 registers.
        /// </summary>
        public static int GetBufSize(DataType dt)
        {
            switch (dt)
            {
                case DataType.dtInt16:
                case DataType.dtChar:
                    return 1;
                case DataType.dtFloat:
                   return 2;
                case DataType.dtLong:
                   return 2;
                case DataType.dtDouble:
                   return 4;
                default:
                    return 0;
            }
        }

        public int GetBufSize()
        {
            return GetBufSize(this.dataType);
        }

        public int AsInt() // Int16 | Int32
        {
            if (dataType == DataType.dtInt16)
            {
                // Clone keeps val from being the array handed to ReverseWords.
                return BitConverter.ToInt16(ModbusUtils.ReverseWords((byte[])val.Clone()), 0);
            }
            // Any type other than dtInt16 reads the first 4 bytes, so a dtDouble register yields
            // only its first half here.
            return BitConverter.ToInt32(ModbusUtils.ReverseWords((byte[])val.Clone()), 0);
        }

        public UInt32 AsUInt32() // Same with AsLong()
        {
            if (dataType == DataType.dtInt16)
            {
                return BitConverter.ToUInt16(ModbusUtils.ReverseWords((byte[])val.Clone()), 0);
            }
            return BitConverter.ToUInt32(ModbusUtils.ReverseWords((byte[])val.Clone()), 0);
        }

        public double AsDouble()
        {
            return BitConverter.ToDouble(ModbusUtils.ReverseWords((byte[])val.Clone()), 0);
        }

        public float AsFloat()
        {
            return BitConverter.ToSingle(ModbusUtils.ReverseWords((byte[])val.Clone()), 0);
        }

        public MBReg SetFloat(float f)
        {
            val = ModbusUtils.ReverseQWords(BitConverter.GetBytes(f));

            return this;
        }

        public MBReg SetDouble(double d)
        {
            val = BitConverter.GetBytes(d);

            return this;
        }

        public MBReg SetInt16(short i16)
        {
            val = BitConverter.GetBytes(i16);

            return this;
        }

        public MBReg SetInt16(int i16)
        {
            // Convert.ToInt16 throws OverflowException outside -32768..32767; for example, 40000
            // is rejected.
            val = BitConverter.GetBytes(Convert.ToInt16(i16));

            return this;
        }

        public MBReg SetInt32(Int32 i32)
        {
            val = BitConverter.GetBytes(i32);

            return this;
        }

        public MBReg SetUInt32(UInt32 i32)
        {
            val = BitConverter.GetBytes(i32);

            return this;
        }

        public UInt32 AsLong()
        {
            return this.AsUInt32();
        }

        /// <summary>
        /// Writes v's two bytes in BitConverter order at offset and offset+1. Offset must leave
        /// room for both bytes, or an IndexOutOfRangeException is thrown.
        /// </summary>
        public void PutShort(int offset, short v)
        {
            byte[] d = BitConverter.GetBytes(v);
            val[offset] = d[0];
            val[offset + 1] = d[1];
        }
    }

}
