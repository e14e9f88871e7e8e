// Stand-in for the Bluetooth LE outdoor light fixtures themselves (the peripherals the app talks to).
// Fixtures come from the file named by DALLATIA_FIXTURES (one a line: address, advertised name,
// password, then the state the fixture keeps; read again at each scan and connect) and from tests
// through Fixtures.Add. Each fixture answers from the frames it receives and its own state; a file
// fixture writes what the app changes on it back to its line, as a real fixture keeps it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Android.Bluetooth;
using Java.Util;

namespace AndroidStub
{
    public class SimulatedFixture
    {
        static readonly UUID CommandUuid = Uuid16(0xFFF1), StatusUuid = Uuid16(0xFFF4), NameUuid = Uuid16(0xFFF2);
        static readonly UUID RevisionUuid = Uuid16(0x2A28);
        static readonly UUID IdentifyUuid = UUID.FromString("f000ffc1-0451-4000-b000-000000000000");
        static readonly UUID BlockUuid = UUID.FromString("f000ffc2-0451-4000-b000-000000000000");

        internal readonly List<BluetoothGatt> Links = new List<BluetoothGatt>();
        byte[] incomingHeader;
        int expectedBlock, totalBlocks;
        bool blockLost;

        public SimulatedFixture(string address, string name, string password) { Address = address; Name = name; Password = password; }

        public string Address { get; }
        public string Name { get; set; }
        public string Password { get; set; }
        public byte Mode { get; set; } = 0xA3;
        public byte Brightness { get; set; } = 100;
        public byte Lux { get; set; } = 15;
        public byte Duration { get; set; } = 20;
        public byte Sensitivity { get; set; } = 55;
        public ushort ServiceUuid16 { get; set; } = 0xFFF0;
        /// <summary>Version 1, image A, 64 words, model 0, uid "EEEE".</summary>
        public byte[] ImageHeader { get; set; } = { 0x02, 0x00, 0x40, 0x00, 0x45, 0x45, 0x45, 0x45 };
        public int LoseBlock { get; set; } = -1;
        /// <summary>The fixture takes every write but answers none.</summary>
        public bool Mute { get; set; }
        public int Flashes { get; private set; }

        public bool Connected { get { lock (Fixtures.Sync) return Links.Count > 0; } }

        /// <summary>The fixture ends every connection to it.</summary>
        public void Disconnect()
        {
            lock (Fixtures.Sync)
                foreach (var gatt in Links.ToList()) gatt.LinkLost();
        }

        internal static UUID Uuid16(ushort value) => UUID.FromString($"0000{value:x4}-0000-1000-8000-00805f9b34fb");

        internal static List<BluetoothGattService> NewServiceTable()
        {
            const GattProperty write = GattProperty.Write | GattProperty.WriteNoResponse;
            return new List<BluetoothGattService>
            {
                new BluetoothGattService(Uuid16(0xFFF0),
                    new BluetoothGattCharacteristic(CommandUuid, write),
                    new BluetoothGattCharacteristic(StatusUuid, GattProperty.Notify),
                    new BluetoothGattCharacteristic(NameUuid, GattProperty.Write | GattProperty.Notify)),
                new BluetoothGattService(Uuid16(0x180A), new BluetoothGattCharacteristic(RevisionUuid, GattProperty.Read)),
                new BluetoothGattService(UUID.FromString("f000ffc0-0451-4000-b000-000000000000"),
                    new BluetoothGattCharacteristic(IdentifyUuid, write | GattProperty.Notify),
                    new BluetoothGattCharacteristic(BlockUuid, write | GattProperty.Notify)),
            };
        }

        /// <summary>Flags, the advertised 16-bit service and the complete local name, zero-padded to 62 bytes.</summary>
        internal byte[] ScanRecord()
        {
            var record = new List<byte> { 2, 0x01, 0x06, 3, 0x02, (byte)ServiceUuid16, (byte)(ServiceUuid16 >> 8) };
            var name = Encoding.UTF8.GetBytes(Name ?? "").Take(62 - record.Count - 2).ToArray();
            record.Add((byte)(name.Length + 1));
            record.Add(0x09);
            record.AddRange(name);
            var bytes = new byte[62];
            record.CopyTo(bytes);
            return bytes;
        }

        internal byte[] Read(UUID uuid)
        {
            int version = (ImageHeader[0] | ImageHeader[1] << 8) >> 1 & 0xFF;
            return uuid.Equals(RevisionUuid) ? Encoding.UTF8.GetBytes("1." + version) : new byte[0];
        }

        /// <summary>Handles one written value; called with Fixtures.Sync held.</summary>
        internal void Receive(UUID uuid, byte[] data)
        {
            if (Mute) return;
            var kept = Line();
            Handle(uuid, data);
            if (Line() != kept) Fixtures.Save(this);
        }

        void Handle(UUID uuid, byte[] data)
        {
            if (uuid.Equals(CommandUuid) && data.Length == 16) OnCommand(Aes(data, false));
            else if (uuid.Equals(NameUuid) && data.Length == 20) OnName(data);
            else if (uuid.Equals(IdentifyUuid)) OnIdentify(data);
            else if (uuid.Equals(BlockUuid) && data.Length == 18) OnBlock(data);
        }

        /// <summary>The fixture's line in the fixtures file: address, name, password, then its state as key=value fields.</summary>
        internal string Line() => $"{Address} {Name} {Password} mode={Mode:X2} lux={Lux} duration={Duration} sensitivity={Sensitivity} image={Convert.ToHexString(ImageHeader)}";

        /// <summary>Takes back one key=value field of its line.</summary>
        internal void Restore(string key, string value)
        {
            switch (key)
            {
                case "mode": Mode = Convert.ToByte(value, 16); break;
                case "lux": Lux = byte.Parse(value); break;
                case "duration": Duration = byte.Parse(value); break;
                case "sensitivity": Sensitivity = byte.Parse(value); break;
                case "image": ImageHeader = Convert.FromHexString(value); break;
            }
        }

        void OnCommand(byte[] frame)
        {
            if (frame[0] != 0xC4 || frame[11] != 0x2B || Crc(frame) != (frame[9] << 8 | frame[10])) return;
            if (!frame.Skip(1).Take(3).SequenceEqual(Pack(Password))) return;
            byte command = frame[4], status;
            if (command == 0xE0)
            {
                if (frame[5] == 0x01) Password = Unpack(frame[6], frame[7]);
                else if (frame[5] == 0xE7) Flashes++;
                status = Mode;
            }
            else if (command == 0xE9) status = 0xA9;
            else if (command >= 0xE1 && command <= 0xE8 && command != 0xE7)
            {
                Mode = status = (byte)(command - 0x40);
                Lux = frame[6];
                Duration = frame[7];
                Sensitivity = frame[8];
            }
            else return;

            var password = Pack(Password);
            var reply = new byte[16];
            new byte[] { 0xD7, password[0], password[1], password[2], status, Brightness, Lux, Duration, Sensitivity }.CopyTo(reply, 0);
            int crc = Crc(reply);
            reply[9] = (byte)(crc >> 8);
            reply[10] = (byte)crc;
            reply[11] = 0x2B;
            Notify(StatusUuid, Aes(reply, true));
        }

        void OnName(byte[] data)
        {
            var name = Encoding.UTF8.GetString(Aes(data.Take(16).ToArray(), false)).Trim(' ', '\0');
            Name = name + " albt";
            Notify(NameUuid, data);
        }

        void OnIdentify(byte[] data)
        {
            // A 1-byte query names an image slot (0 = A, 1 = B); only the slot the fixture runs answers.
            if (data.Length == 1) { if (data[0] == (ImageHeader[0] & 1)) Notify(IdentifyUuid, ImageHeader.ToArray()); }
            else if (data.Length == 8)
            {
                incomingHeader = data;
                totalBlocks = (data[2] | data[3] << 8) * 4 / 16;
                expectedBlock = 0;
                blockLost = false;
                Notify(BlockUuid, Le16(0));
            }
        }

        void OnBlock(byte[] data)
        {
            int index = data[0] | data[1] << 8;
            if (incomingHeader == null) return;
            if (index == LoseBlock && !blockLost) { blockLost = true; return; }
            if (index == expectedBlock) expectedBlock++;
            Notify(BlockUuid, Le16(expectedBlock));
            if (expectedBlock == totalBlocks)
            {
                ImageHeader = incomingHeader;
                incomingHeader = null;
                Task.Delay(100).ContinueWith(_ => Disconnect());
            }
        }

        void Notify(UUID uuid, byte[] value) { foreach (var gatt in Links) gatt.Notify(uuid, value); }

        static byte[] Le16(int value) => new[] { (byte)value, (byte)(value >> 8) };

        /// <summary>Four digits two to a byte, high nibble first, then 0x00; a non-digit packs as 0xF.</summary>
        static byte[] Pack(string password)
        {
            int Digit(int i) => i < password.Length && password[i] >= '0' && password[i] <= '9' ? password[i] - '0' : 0xF;
            return new[] { (byte)(Digit(0) << 4 | Digit(1)), (byte)(Digit(2) << 4 | Digit(3)), (byte)0 };
        }

        static string Unpack(byte high, byte low)
        {
            const string hex = "0123456789ABCDEF";
            return new string(new[] { hex[high >> 4], hex[high & 0xF], hex[low >> 4], hex[low & 0xF] });
        }

        /// <summary>CRC-16/XMODEM of bytes 1 to 8.</summary>
        static int Crc(byte[] frame)
        {
            int crc = 0;
            for (int i = 1; i <= 8; i++)
            {
                crc ^= frame[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (crc << 1 ^ 0x1021) & 0xFFFF : crc << 1 & 0xFFFF;
            }
            return crc;
        }

        /// <summary>AES-128, all-zero key and IV, one 16-byte block.</summary>
        static byte[] Aes(byte[] block, bool encrypt)
        {
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = new byte[16];
            return encrypt ? aes.EncryptEcb(block, PaddingMode.None) : aes.DecryptEcb(block, PaddingMode.None);
        }
    }

    public static class Fixtures
    {
        /// <summary>Guards every fixture and connection; never held while the app is called back.</summary>
        internal static readonly object Sync = new object();
        static readonly Dictionary<string, SimulatedFixture> all = new Dictionary<string, SimulatedFixture>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Puts a fixture in range until Remove or Clear.</summary>
        public static SimulatedFixture Add(SimulatedFixture fixture)
        {
            lock (Sync)
            {
                all[fixture.Address] = fixture;
                added.Add(fixture.Address);
            }
            return fixture;
        }

        /// <summary>Takes a fixture out of range, dropping its connections; a file fixture returns at the next file read if still listed.</summary>
        public static void Remove(string address)
        {
            lock (Sync)
            {
                added.Remove(address);
                listed.Remove(address);
                Get(address)?.Disconnect();
            }
        }

        public static SimulatedFixture Get(string address) { lock (Sync) return all.TryGetValue(address, out var fixture) ? fixture : null; }

        public static void Clear()
        {
            lock (Sync)
            {
                foreach (var fixture in all.Values) fixture.Disconnect();
                all.Clear();
                added.Clear();
                listed.Clear();
            }
        }

        internal static List<SimulatedFixture> InRange()
        {
            lock (Sync)
            {
                ReadFile();
                return all.Values.Where(f => added.Contains(f.Address) || listed.Contains(f.Address)).ToList();
            }
        }

        internal static bool IsInRange(SimulatedFixture fixture) => InRange().Contains(fixture);

        /// <summary>Writes a file fixture's line again with its state; a fixture a test added is written nowhere.</summary>
        internal static void Save(SimulatedFixture fixture)
        {
            var path = Environment.GetEnvironmentVariable("DALLATIA_FIXTURES");
            if (added.Contains(fixture.Address) || !listed.Contains(fixture.Address) || string.IsNullOrEmpty(path)) return;
            File.WriteAllLines(path, File.ReadAllLines(path).Select(line =>
                string.Equals(Fields(line).FirstOrDefault(), fixture.Address, StringComparison.OrdinalIgnoreCase) ? fixture.Line() : line));
        }

        static string[] Fields(string line) => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Line format: address, advertised name (may hold spaces), password as the last field before the
        /// optional key=value fields of the fixture's state (mode, lux, duration, sensitivity, image); '#' starts a
        /// comment line.</summary>
        static void ReadFile()
        {
            var path = Environment.GetEnvironmentVariable("DALLATIA_FIXTURES");
            string[] lines;
            try
            {
                lines = !string.IsNullOrEmpty(path) && File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            }
            catch (IOException)
            {
                return;
            }
            listed.Clear();
            foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var fields = Fields(line);
                int n = fields.Length;
                while (n > 0 && fields[n - 1].Contains('=')) n--;
                if (n < 3) continue;
                if (!all.ContainsKey(fields[0]))
                {
                    var fixture = all[fields[0]] = new SimulatedFixture(fields[0], string.Join(" ", fields.Skip(1).Take(n - 2)), fields[n - 1]);
                    foreach (var field in fields.Skip(n).Select(f => f.Split('=', 2)))
                        fixture.Restore(field[0], field[1]);
                }
                listed.Add(fields[0]);
            }
            foreach (var fixture in all.Values.Where(f => !added.Contains(f.Address) && !listed.Contains(f.Address)))
                fixture.Disconnect();
        }
    }
}
