namespace RG.BioAcceso.Devices.ANVIZ
{
    /// <summary>
    /// CRC-16 of ANVIZ frames: reflected polynomial 0x8408, initial value 0xFFFF, no final XOR.
    /// </summary>
    public static class AnvizCrcCalculator
    {
        public static ushort GetCRC16(byte[] buffer, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
            return crc;
        }
    }
}
