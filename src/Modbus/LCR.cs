namespace CytaVel.Modbus
{
    public class LCR
    {   
        /// <summary>
        /// The LCR is calculated by adding all the bytes, discarding any carries, and then
        /// two's complementing the result. 
        /// </summary>
        /// <remarks>
        /// 1. Add all bytes in the message, excluding colon., «LF» and «CRLF».
        /// 2. Subtract the final field from FF hex (all 1's),to produce the ones-complement. 
        /// 3. Add 1 to produce the two's-complement.
        /// </remarks>
        public static byte calc(byte[] buf, int offset, int end)
        {
            // Each byte is taken from a pair of hex characters, so i steps by 2.
            int byte_sum = 0;
            for (int i = offset; i < end; i+=2) {
                byte_sum += ModbusASCII.GetByteFromHex(buf, i);
            }
            // Negating and then truncating to a byte gives the two's complement of the sum mod
            // 256. For example, a sum of 0x1F3 becomes 0x0D.
            byte_sum = -byte_sum;
            
            return (byte)byte_sum;
        }
    }
}
