using System;
using System.Collections.Generic;

namespace CytaVel.Modbus
{
	internal class CRC16
	{
		public static ushort calc(byte[] buf, int offset, int len)
		{
			// Modbus RTU CRC: start value 0xFFFF, reflected polynomial 0xA001. Unlike LCR.calc,
			// len here is a count starting at offset.
			ushort CRC = 0xFFFF;

			for (int pos = offset; pos < offset+len; pos++)
			{
				CRC ^= (ushort)buf[pos];          // XOR byte into least sig. byte of crc

				for (int i = 8; i != 0; i--)
				{    // Loop over each bit
				if ((CRC & 0x0001) != 0)
					{      // If the LSB is set
					CRC >>= 1;                    // Shift right and XOR 0xA001
					CRC ^= 0xA001;
					}
				else                            // Else LSB is not set
					CRC >>= 1;                    // Just shift right
				}
			}
            // Note, this number has low and high bytes swapped, so use it accordingly (or swap bytes)
            return CRC;
		}

    }

    public class MBPacket : ICloneable
    {
        public byte Addr;
        public byte CommandNo;
        public List<byte> data;

        public MBPacket()
        {
            Addr = 0;
            CommandNo = 0;
            data = new List<byte>();
        }

        public object Clone()
        {
            MBPacket newPacket = new MBPacket();
            newPacket.Addr = this.Addr;
            newPacket.CommandNo = this.CommandNo;
            foreach (byte data_byte in this.data)
            {
                newPacket.data.Add(data_byte);
            }
            return newPacket;
        }
        public bool HasError()
        {
            // Bit 7 of the function code marks an exception response.
            return (CommandNo & 0x80) == 0x80;
        }

        /// <summary>
        /// XOR-combining the fields is consistent with Equals: equal packets give equal hashes.
        /// Reordering the data bytes gives the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = Addr;
            hash ^= CommandNo;
            foreach (var data_byte in data)
            {
                hash ^= data_byte;
            }
            return hash;
        }

        /// <summary>
        /// Packets are equal when the address, the command and every data byte in order all match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
                return false;

            var packet2 = (MBPacket)obj;

            if (this.Addr != packet2.Addr) return false;
            if (this.CommandNo != packet2.CommandNo) return false;
            if (this.data.Count != packet2.data.Count) return false;
            
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i] != packet2.data[i]) return false;
            }
            
            
            return true;
        }
    }
}
