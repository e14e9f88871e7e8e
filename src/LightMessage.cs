/*
 * Builds outgoing and reads incoming 12-byte light frames. Layout: header at 0, three password
 * bytes at 1–3, command/status at 4, four data bytes at 5–8, CRC16 at 9–10 and trailer at 11. A
 * four-digit password is packed as BCD nibbles into three bytes. GetBytes writes the checksum into
 * the frame before returning it. parseMsg accepts a received frame by checking its length, receive
 * header and trailer, then overwrites the whole buffer.
 */
using System;
using System.Security.Cryptography;

namespace Dallatia
{
    public class LightMessage
    {
        private const int MSG_LEN = 12;
        private const int MSG_OFFSET_HEADER = 0;
        private const int MSG_OFFSET_PASSWORD = 1;
        private const int MSG_OFFSET_CMD_STATUS = 4;
        private const int MSG_OFFSET_DATA = 5;
        private const int MSG_OFFSET_CHECKSUM = 9;
        private const int MSG_OFFSET_TRAILER = 11;
        private const byte MSG_HEADER_SEND = 0xC4;
        private const byte MSG_HEADER_RECV = 0xD7;
        private const byte MSG_TRAILER = 0x2B;
        private const int MSG_PASSWORD_DIGITS = 4;
        private const int MSG_PASSWORD_BYTES = 3;
        private const int DATA_OFFSET_BRIGHTNESS = 0;
        private const int DATA_OFFSET_LUX = 1;
        private const int DATA_OFFSET_TIME = 2;
        private const int DATA_OFFSET_SENSE = 3;

        /// <summary>
        /// The only storage. Every property and setter writes straight into it.
        /// </summary>
        private Byte[] bytes;

        public LightMessage()
        {
            bytes = new Byte[MSG_LEN];
            bytes[MSG_OFFSET_HEADER] = MSG_HEADER_SEND;
            bytes[MSG_OFFSET_TRAILER] = MSG_TRAILER;
        }

        /// <summary>
        /// Stores value plus 0x40, wrapping as a byte. For example, Cmd 1 is stored as 0x41.
        /// </summary>
        public Byte Cmd
        {
            set
            {
                bytes[MSG_OFFSET_CMD_STATUS] = (Byte)(value + 0x40);
            }
        }

        /// <summary>
        /// Returns the raw byte at offset 4. After parseMsg this is the device's byte; on an
        /// outgoing frame it includes the +0x40.
        /// </summary>
        public Byte Status
        {
            get
            {
                return bytes[MSG_OFFSET_CMD_STATUS];
            }
        }

        /// <summary>
        /// The four data properties share offsets 5–8 with the password setters below, so whichever
        /// is written last wins.
        /// </summary>
        public Byte Brightness
        {
            get
            {
                return bytes[MSG_OFFSET_DATA + DATA_OFFSET_BRIGHTNESS];
            }
            set
            {
                bytes[MSG_OFFSET_DATA + DATA_OFFSET_BRIGHTNESS] = value;
            }
        }

        public Byte Lux
        {
            get
            {
                return bytes[MSG_OFFSET_DATA + DATA_OFFSET_LUX];
            }
            set
            {
                bytes[MSG_OFFSET_DATA + DATA_OFFSET_LUX] = value;
            }
        }

        public Byte Duration
        {
            get
            {
                return bytes[MSG_OFFSET_DATA + DATA_OFFSET_TIME];
            }
            set
            {
                bytes[MSG_OFFSET_DATA + DATA_OFFSET_TIME] = value;
            }
        }

        public Byte Sensitivity
        {
            get
            {
                return bytes[MSG_OFFSET_DATA + DATA_OFFSET_SENSE];
            }
            set
            {
                bytes[MSG_OFFSET_DATA + DATA_OFFSET_SENSE] = value;
            }
        }
		
		/// <summary>
		/// Accepts exactly four decimal digits. For example, "0123" is true, while "12a4" and "123"
		/// are false. Password must not be null.
		/// </summary>
		public static bool isValidPassword(String password)
		{
			if (password.Length != MSG_PASSWORD_DIGITS)
			{
				return false;
			}
			
			foreach (char c in password.ToCharArray())
			{
				if (!Char.IsDigit(c))
				{
					return false;
                }
            }
			
			return true;
		}

        /// <summary>
        /// Packs two digits per byte, high nibble first. For example, "1234" gives 0x12, 0x34 and
        /// then 0x00 at offset+2. A wrong length logs a message and leaves the buffer untouched.
        /// </summary>
        protected static void fillPassword(string password, Byte[] buffer, int offset)
        {
            if (password.Length != MSG_PASSWORD_DIGITS)
            {
                Console.WriteLine("LightMessage: password length error: " + password);
                return;
            }

            int[] digits = new int[MSG_PASSWORD_DIGITS];

            for (int i = 0; i < MSG_PASSWORD_DIGITS; i++)
            {
                try
                {
                    digits[i] = Int32.Parse(password.Substring(i, 1));
                }
                catch (FormatException)
                {
                    // A character that does not parse as a digit becomes the nibble 0xf. For
                    // example, "12a4" packs to 0x12, 0xF4.
                    digits[i] = 0xf;
                }
            }

            for (int j = 0; j < MSG_PASSWORD_BYTES; j++)
            {
                // For j = 2 the index 5 is past the four digits, so the third byte is always zero.
                if (j * 2 + 1 < MSG_PASSWORD_DIGITS)
                {
                    buffer[offset + j] = (Byte)(digits[j * 2] * 0x10 + digits[j * 2 + 1]);
                }
                else
                {
                    buffer[offset + j] = 0x0;
                }
            }
        }

        public void setPassword(string password)
        {
            fillPassword(password, bytes, MSG_OFFSET_PASSWORD);
        }

        /// <summary>
        /// Data byte 0 holds the flag value, and the packed password fills offsets 6–8, ending just
        /// before the checksum.
        /// </summary>
        public void setDataCheckPassword(string password, bool flashLight = false)
        {
            // flash light			
            bytes[MSG_OFFSET_DATA + 0] = (Byte)(flashLight ? 0xe7 : 0);
            fillPassword(password, bytes, MSG_OFFSET_DATA + 1);
        }

        public void setDataChangePassword(string newPassword)
        {
            // change password flag
            bytes[MSG_OFFSET_DATA + 0] = 0x01;
            fillPassword(newPassword, bytes, MSG_OFFSET_DATA + 1);
        }

        /// <summary>
        /// The data field is offsets 5–8, so a length of up to 4 stays inside it.
        /// </summary>
        public void setData(Byte[] src, int start, int length)
        {
            Array.Copy(src, start, bytes, MSG_OFFSET_DATA, length);
        }

        /// <summary>
        /// Returns the internal array itself, not a copy, so later setter calls change what the
        /// caller holds. Call it again after changes to refresh the checksum.
        /// </summary>
        public Byte[] GetBytes()
        {
            // calc checksum
            int checksum = CRCUtility.CRC16_XModem(bytes, 1, 8);

            // Stored high byte first. For example, checksum 0x1A2B puts 0x1A at offset 9 and 0x2B
            // at offset 10.
            bytes[MSG_OFFSET_CHECKSUM] = (Byte)((checksum & 0xff00) >> 8);
            bytes[MSG_OFFSET_CHECKSUM + 1] = (Byte)(checksum & 0xff);

            return bytes;
        }

        /// <summary>
        /// The length test comes first and short-circuits, so short buffers are never indexed. The
        /// checksum of the incoming frame is not compared here.
        /// </summary>
        public bool parseMsg(Byte[] msg, int len)
        {
            if (len >= MSG_LEN && msg[MSG_OFFSET_HEADER] == MSG_HEADER_RECV && msg[MSG_OFFSET_TRAILER] == MSG_TRAILER)
            {
                Array.Copy(msg, bytes, MSG_LEN);
                return true;
            }

            return false;
        }
    }
}
