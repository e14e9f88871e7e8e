/*
 * Holds an 8-byte firmware image header and converts it to and from a byte buffer. The header is a
 * packed 16-bit target word, a 16-bit Length and a 4-byte Uid. Model, Version and Type are decoded
 * from the target word each time they are read.
 */
using System;

namespace Dallatia
{
    public class OADImageInfo
    {
        /// <summary>
        /// Target bits 9 to 15 are the model, bits 1 to 8 the version and bit 0 the image type, so
        /// 0x0603 gives model 3, version 1 and type B.
        /// </summary>
        public byte Model 
        { 
            get
            {
                return (byte)((target & ModelMask) >> ModelBit);
            }
        }
        public byte Version
        {
            get
            {
                return (byte)((target & VersionMask) >> VersionBit);
            }
        }
        public OADImageType Type
        {
            get
            {
                return (target & TypeMask) == ImageB ? OADImageType.B : OADImageType.A;
            }
        }
        /// <summary>
        /// Length counts 4-byte words rather than bytes, as UpdatePage checks it against the file
        /// size.
        /// </summary>
        public ushort Length { get; private set; }
        public byte[] Uid { get; private set; }

        public OADImageInfo()
        {
            target = 0;
            Length = 0;
            Uid = new byte[4];
        }
        /// <summary>
        /// Reads target from bytes 0 and 1, Length from bytes 2 and 3 and Uid from bytes 4 to 7
        /// after offset, so buffer needs at least offset + 8 bytes.
        /// </summary>
        public void Update(byte[] buffer, int offset = 0)
        {
            target = (ushort)CoolTools.CoolUtility.ToIntLE(buffer, offset, 2);
            Length = (ushort)CoolTools.CoolUtility.ToIntLE(buffer, offset + 2, 2);
            Array.Copy(buffer, offset + 4, Uid, 0, 4);
        }
        /// <summary>
        /// Writes the same layout that Update reads, so a header parsed from a file is sent back
        /// unchanged.
        /// </summary>
        public byte[] GetBuffer()
        {
            byte[] buf = new byte[BufferLength];
            CoolTools.CoolUtility.WriteIntLE(target, buf, 0, 2);
            CoolTools.CoolUtility.WriteIntLE(Length, buf, 2, 2);
            Array.Copy(Uid, 0, buf, 4, 4);
            return buf;
        }

        const int ModelBit = 9;
        const int VersionBit = 1;
        const ushort ModelMask = 0b1111_1110_0000_0000;
        const ushort TypeMask = 0b0000_0000_0000_0001;
        const ushort VersionMask = 0b00_0001_1111_1110;
        

        const ushort ImageB = 1;
        private ushort target;

        public const int BufferLength = 8;
    }
}
