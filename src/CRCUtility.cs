/*
 * Computes a 16-bit CRC over a byte range, bit by bit from each byte's most significant bit,
 * starting from zero with polynomial 0x1021.
 */
namespace Dallatia
{
    public class CRCUtility
    {
        public CRCUtility()
        {
        }

        public static int CRC16_XModem(byte[] bytes, int offset, int len) {
            int crc16 = 0x0000;
            int polynomial = 0x1021; // Polynomial
            // A range running past the end of the array yields 0 instead of an exception.
            if (offset + len > bytes.Length)
                return 0;
            for (int i = 0; i < len; ++i) {
                byte b = bytes[offset + i];
                for (int j = 0; j < 8; j++) {
                     bool bit = ((b >> (7-j) & 1) == 1);
                     bool c15 = ((crc16 >> 15 & 1) == 1);
                     crc16 <<= 1;
                     if (c15 ^ bit) crc16 ^= polynomial;
                 }
             }
            // The left shifts let the int grow past 16 bits, so only the low 16 bits are kept.
            crc16 &= 0xffff;
            return crc16;
        }
    }
}
