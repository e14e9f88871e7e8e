/*
 * Checks the fixture protocol pieces without a phone: the XModem CRC, how LightMessage packs a
 * command frame, the encrypted frames Light sends and reads, and the firmware image header.
 * Outgoing frames are caught through the static Light.SendData event for the life of each test
 * instance. Frames going out and coming in pass through the same one-block AES helper, so the
 * tests can both read and forge them. The assembly's CollectionBehavior setting runs tests one at
 * a time, so frames from different tests cannot land in the same list through the shared static
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dallatia;
using Xunit;

namespace Dallatia.Tests
{
    public class ProtocolTests : IDisposable
    {
        /// <summary>
        /// Every frame raised while this instance lives, in send order, so sent[0] is the frame of
        /// the first sending call.
        /// </summary>
        readonly List<SendDataEventArgs> sent = new List<SendDataEventArgs>();
        readonly EventHandler<SendDataEventArgs> capture;

        public ProtocolTests()
        {
            capture = (sender, e) => sent.Add(e);
            Light.SendData += capture;
        }

        /// <summary>
        /// Unsubscribes so later tests do not keep filling a list no test reads.
        /// </summary>
        public void Dispose() { Light.SendData -= capture; }

        /// <summary>
        /// Works on exactly one 16-byte block in ECB mode with no padding, using the same fixed key
        /// on every call.
        /// </summary>
        static byte[] Aes(byte[] block, bool encrypt)
        {
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = new byte[16];
            return encrypt ? aes.EncryptEcb(block, PaddingMode.None) : aes.DecryptEcb(block, PaddingMode.None);
        }

        /// <summary>
        /// Builds a reply as the fixture would. Status, lux, duration and sensitivity go at indexes
        /// 4, 6, 7 and 8 of a 16-byte block, and index 11 holds the same 0x2B end byte seen in
        /// outgoing messages. The block is then encrypted.
        /// </summary>
        static byte[] StatusFrame(byte status, byte lux, byte duration, byte sensitivity)
        {
            var frame = new byte[16];
            new byte[] { 0xD7, 0x12, 0x34, 0, status, 100, lux, duration, sensitivity }.CopyTo(frame, 0);
            frame[11] = 0x2B;
            return Aes(frame, true);
        }

        [Fact]
        public void CrcIsXModem()
        {
            // 0x31C3 is the standard XModem check value for the ASCII digits 1 to 9. Zero bytes
            // leave the register at zero, so the second range gives 0.
            Assert.Equal(0x31C3, CRCUtility.CRC16_XModem(Encoding.ASCII.GetBytes("123456789"), 0, 9));
            Assert.Equal(0, CRCUtility.CRC16_XModem(new byte[4], 2, 3));
        }

        [Fact]
        public void MessagePacksPasswordCommandAndChecksum()
        {
            var message = new LightMessage();
            message.setPassword("1234");
            message.Cmd = 0xA1;
            message.setDataChangePassword("56a8");
            var bytes = message.GetBytes();
            Assert.Equal(new byte[] { 0xC4, 0x12, 0x34, 0x00, 0xE1, 0x01, 0x56, 0xF8, 0x00 }, bytes.Take(9));
            // The checksum leaves out the first byte and follows the nine packed bytes high byte
            // first. The 0x2B end byte comes after it, for 12 bytes in all.
            var crc = CRCUtility.CRC16_XModem(bytes, 1, 8);
            Assert.Equal(new byte[] { (byte)(crc >> 8), (byte)crc, 0x2B }, bytes.Skip(9));

            // A three-digit password is not taken: the frame still carries 0x12 0x34 from "1234".
            message.setPassword("123");
            Assert.Equal(new byte[] { 0x12, 0x34 }, message.GetBytes().Skip(1).Take(2));
            Assert.True(LightMessage.isValidPassword("0000"));
            Assert.False(LightMessage.isValidPassword("12a4"));
            Assert.False(LightMessage.isValidPassword("12345"));
            // Fed its own 12-byte outgoing frame, parseMsg returns false.
            Assert.False(message.parseMsg(bytes, 12));
        }

        [Fact]
        public void LightSendsEncryptedModePasswordAndNameFrames()
        {
            // The trailing " albt" is cut from the given name, as the next assert shows.
            var light = new Light("key", "Porch albt") { Password = "1234" };
            Assert.Equal("Porch", light.Name);
            light.IsOn = true;
            light.Lux = 0.5f;
            light.Sensitivity = 2;
            light.WriteInfo();
            light.CheckPassword(true);
            light.ChangePassword("4321");
            light.ChangeName("Garden");

            // The four calls above give four frames in call order, each addressed to the device
            // key.
            Assert.All(sent, e => Assert.Equal("key", e.Target));
            var mode = Aes(sent[0].Data, false);
            Assert.Equal(new byte[] { 0xC4, 0x12, 0x34, 0x00, 0xE1 }, mode.Take(5));
            // Lux 0.5 goes out as 25. This is the same scale the status parser below uses to read
            // 25 back as 0.5.
            Assert.Equal(new byte[] { 25, 2, 95 }, mode.Skip(6).Take(3));
            var check = Aes(sent[1].Data, false);
            Assert.Equal(new byte[] { 0xE0, 0xE7, 0x12, 0x34 }, check.Skip(4).Take(4));
            var change = Aes(sent[2].Data, false);
            // The change-password frame carries the old password 0x12 0x34 and then the new one
            // 0x43 0x21. The light takes the new password at once.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x00, 0xE0, 0x01, 0x43, 0x21 }, change.Skip(1).Take(7));
            Assert.Equal("4321", light.Password);

            // The name frame is built differently: only the space-padded 16-byte name is
            // encrypted, and the ASCII suffix albt follows it in clear at index 16.
            Assert.Equal("Name", sent[3].DataKey);
            Assert.Equal("albt", Encoding.ASCII.GetString(sent[3].Data, 16, 4));
            Assert.Equal("Garden          ", Encoding.UTF8.GetString(Aes(sent[3].Data.Take(16).ToArray(), false)));
        }

        [Fact]
        public void LightParsesStatusAndNameReplies()
        {
            var light = new Light("key");
            var infos = new List<LightInfo>();
            var changed = new List<string>();
            light.InfoUpdated += (sender, info) => infos.Add(info);
            light.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // Lux 25 reads as 0.5, duration 200 as a ratio of 1, and sensitivity 20 as 0.
            light.OnReceiveData(StatusFrame(0xA5, 25, 200, 20));
            Assert.Equal(LightOverride.MANUAL_6H, light.Override);
            Assert.Equal(0.5f, light.Lux);
            Assert.Equal(1f, light.DurationRatio, 3);
            Assert.Equal(0, light.Sensitivity);
            Assert.Contains("DurationRatio", changed);

            // Of these three inputs, including the unencrypted 12-byte block, only one raises
            // InfoUpdated, and it raises WillDisconnect.
            light.OnReceiveData(StatusFrame(0xA9, 0, 0, 0));
            light.OnReceiveData(StatusFrame(0xA7, 0, 0, 0));
            light.OnReceiveData(new byte[12]);
            Assert.Equal(new[] { LightInfo.Status, LightInfo.WillDisconnect }, infos);

            // A name reply is the encrypted, space-padded name followed by albt. The padding is
            // trimmed off.
            var name = Aes(Encoding.UTF8.GetBytes("Back door       "), true).Concat(Encoding.ASCII.GetBytes("albt")).ToArray();
            light.OnReceiveName(name);
            Assert.Equal("Back door", light.Name);
            Assert.Equal(LightInfo.Name, infos.Last());
        }

        [Fact]
        public void ImageInfoReadsAndWritesTheOadHeader()
        {
            var info = new OADImageInfo();
            var header = new byte[] { 0x07, 0x02, 0x40, 0x01, 0x45, 0x45, 0x45, 0x45 };
            // The header starts at offset 2, behind two filler bytes. The length 0x140 comes from
            // the bytes 0x40 0x01 read low byte first, and GetBuffer hands back the same eight
            // bytes.
            info.Update(new byte[] { 0xFF, 0xFF }.Concat(header).ToArray(), 2);
            Assert.Equal(3, info.Version);
            Assert.Equal(OADImageType.B, info.Type);
            Assert.Equal(1, info.Model);
            Assert.Equal(0x140, info.Length);
            Assert.Equal(header, info.GetBuffer());
        }
    }
}
