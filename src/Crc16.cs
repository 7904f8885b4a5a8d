namespace GW7472Utility
{
    /// <summary>
    /// CRC-16/MODBUS: reflected polynomial 0xA001, initial value 0xFFFF, no final XOR. Stored
    /// little-endian after the bytes it covers, it makes the CRC over both come out as zero.
    /// </summary>
    public class Crc16
    {
        /// <summary>
        /// Returns the CRC-16 of length bytes of data, starting at offset.
        /// </summary>
        public ushort Start(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }
            return crc;
        }
    }
}
