/*
 * Static helpers for four jobs: storing objects in files with BinaryFormatter, showing bytes as
 * spaced hex, and reading and writing little-endian integers of a chosen byte count inside a
 * shared buffer. SaveFile and LoadFile both resolve their path through FullPath, so they agree on
 * where a relative name lives.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace CoolTools
{
    public static class CoolUtility
    {
        /// <summary>
        /// Keeps a [Serializable] object in a file. A path that is not full names a file in the personal
        /// folder.
        /// </summary>
        public static void SaveFile(object data, string path, bool isFullPath)
        {
            using (var stream = new FileStream(FullPath(path, isFullPath), FileMode.Create))
            {
                new BinaryFormatter().Serialize(stream, data);
            }
        }

        /// <summary>
        /// Returns null for a missing or unreadable file.
        /// </summary>
        public static object LoadFile(string path, bool isFullPath)
        {
            try
            {
                using (var stream = new FileStream(FullPath(path, isFullPath), FileMode.Open))
                {
                    return new BinaryFormatter().Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("load file {0} failed: {1}", path, e.Message);
                return null;
            }
        }

        static string FullPath(string path, bool isFullPath)
        {
            // Path.Combine returns path unchanged when it is already rooted, so a full path passed
            // with isFullPath false still works.
            return isFullPath ? path : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), path);
        }

        public static string MakeHexString(byte[] bytes)
        {
            var hex = new StringBuilder();
            foreach (var b in bytes)
            {
                // Each byte gives two upper-case digits and a space, so {0x0A, 0xFF} gives "0A FF"
                // after TrimEnd; an empty array gives an empty string.
                hex.AppendFormat("{0:X2} ", b);
            }
            return hex.ToString().TrimEnd();
        }

        /// <summary>
        /// Reads a little-endian number of length bytes.
        /// </summary>
        public static int ToIntLE(byte[] buffer, int offset, int length)
        {
            int value = 0;
            for (int i = length - 1; i >= 0; i--)
            {
                // Starts at the highest byte and shifts the earlier ones up: {0x34, 0x12} with
                // length 2 gives 0x12, then 0x1234. With length 4, a top byte of 0x80 or more
                // makes the result negative.
                value = (value << 8) | buffer[offset + i];
            }
            return value;
        }

        public static void WriteIntLE(int value, byte[] buffer, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                // Byte i takes bits 8i to 8i+7 of value, so 0x1234 with length 2 writes 0x34, then
                // 0x12.
                buffer[offset + i] = (byte)(value >> (8 * i));
            }
        }
    }
}
