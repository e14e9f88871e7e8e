// Stand-in for Mono.Android's Android.Bluetooth (the Bluetooth LE central API the app calls) and
// Java.Util.UUID. The classes talk to the simulated fixtures in Fixtures.cs; as on Android, every
// GATT callback comes on a background thread, in order for each BluetoothGatt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AndroidStub;
using Java.Util;

namespace Java.Util
{
    public sealed class UUID
    {
        readonly string text;

        UUID(string text) { this.text = text; }
        public static UUID FromString(string name) => new UUID(Guid.Parse(name).ToString("D"));
        public override bool Equals(object obj) => obj is UUID other && other.text == text;
        public override int GetHashCode() => text.GetHashCode();
        public override string ToString() => text;
    }
}

namespace Android.Bluetooth
{
    public enum GattStatus { Success = 0, Failure = 257 }
    public enum ProfileState { Disconnected = 0, Connecting = 1, Connected = 2, Disconnecting = 3 }
    public enum ProfileType { Gatt = 7 }
    [Flags] public enum GattProperty { Read = 2, WriteNoResponse = 4, Write = 8, Notify = 16 }
    public enum GattWriteType { NoResponse = 1, Default = 2 }

    public class BluetoothManager
    {
        public BluetoothAdapter Adapter { get; } = new BluetoothAdapter();

        public ProfileState GetConnectionState(BluetoothDevice device, ProfileType profile) =>
            Fixtures.Get(device.Address)?.Connected == true ? ProfileState.Connected : ProfileState.Disconnected;
    }

    public class BluetoothAdapter
    {
        public interface ILeScanCallback
        {
            void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord);
        }

        readonly Dictionary<ILeScanCallback, object> scans = new Dictionary<ILeScanCallback, object>();

        /// <summary>
        /// Always true in this stub; on Android it is false while Bluetooth is switched off.
        /// </summary>
        public bool IsEnabled => true;
        public bool StartLeScan(ILeScanCallback callback) => StartLeScan(null, callback);

        /// <summary>Reports each fixture in range once, shortly after the call, unless the scan is stopped first.</summary>
        public bool StartLeScan(UUID[] serviceUuids, ILeScanCallback callback)
        {
            // A fixture takes one connection and stops advertising while it has it.
            var found = Fixtures.InRange().Where(f => !f.Connected).Where(f => serviceUuids == null || serviceUuids.Length == 0
                || serviceUuids.Contains(SimulatedFixture.Uuid16(f.ServiceUuid16))).ToList();
            var scan = new object();
            lock (scans) scans[callback] = scan;
            Task.Run(async () =>
            {
                await Task.Delay(100);
                foreach (var fixture in found)
                {
                    lock (scans)
                        if (!scans.TryGetValue(callback, out var current) || current != scan) return;
                    if (fixture.Connected) continue;
                    // The signal strength is a fixed -60 here, whereas Android reports the
                    // strength measured for each advertisement.
                    callback.OnLeScan(BluetoothDevice.For(fixture.Address), -60, fixture.ScanRecord());
                }
            });
            return true;
        }

        public void StopLeScan(ILeScanCallback callback) { lock (scans) scans.Remove(callback); }
    }

    public sealed class BluetoothDevice
    {
        static readonly Dictionary<string, BluetoothDevice> known = new Dictionary<string, BluetoothDevice>(StringComparer.OrdinalIgnoreCase);

        BluetoothDevice(string address) { Address = address; }

        internal static BluetoothDevice For(string address)
        {
            lock (known)
            {
                if (!known.TryGetValue(address, out var device)) known[address] = device = new BluetoothDevice(address);
                return device;
            }
        }

        public string Address { get; }
        public string Name => Fixtures.Get(Address)?.Name;

        /// <summary>
        /// context and autoConnect are ignored in this stub, which always makes one direct attempt
        /// through Connect. Android uses autoConnect to choose between connecting directly and
        /// waiting for the device to appear.
        /// </summary>
        public BluetoothGatt ConnectGatt(Content.Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            var gatt = new BluetoothGatt(this, callback);
            gatt.Connect();
            return gatt;
        }
    }

    public class BluetoothGatt
    {
        readonly BluetoothGattCallback callback;
        readonly List<BluetoothGattService> services = new List<BluetoothGattService>();
        readonly HashSet<UUID> notifying = new HashSet<UUID>();
        Task tail = Task.CompletedTask;
        ProfileState state = ProfileState.Disconnected;
        int attempt;
        bool writing;
        SimulatedFixture fixture;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback) { Device = device; this.callback = callback; }

        public BluetoothDevice Device { get; }

        public IList<BluetoothGattService> Services { get { lock (Fixtures.Sync) return services.ToList(); } }

        /// <summary>Completes only if the fixture is in range when the attempt ends; otherwise it stays connecting.</summary>
        public bool Connect()
        {
            int mine;
            lock (Fixtures.Sync)
            {
                if (state == ProfileState.Connected) return true;
                state = ProfileState.Connecting;
                mine = ++attempt;
            }
            Post(80, () =>
            {
                lock (Fixtures.Sync)
                {
                    var found = Fixtures.Get(Device.Address);
                    if (attempt != mine || state != ProfileState.Connecting || found == null || !Fixtures.IsInRange(found)) return;
                    state = ProfileState.Connected;
                    fixture = found;
                    fixture.Links.Add(this);
                }
                callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected);
            });
            return true;
        }

        public void Disconnect()
        {
            lock (Fixtures.Sync)
            {
                if (state == ProfileState.Connecting) state = ProfileState.Disconnected;
                else LinkLost();
            }
        }

        public bool DiscoverServices()
        {
            lock (Fixtures.Sync)
                if (state != ProfileState.Connected) return false;
            Post(20, () =>
            {
                lock (Fixtures.Sync)
                {
                    if (state != ProfileState.Connected) return;
                    if (services.Count == 0) services.AddRange(SimulatedFixture.NewServiceTable());
                }
                callback.OnServicesDiscovered(this, GattStatus.Success);
            });
            return true;
        }

        public BluetoothGattService GetService(UUID uuid) => Services.FirstOrDefault(s => s.Uuid.Equals(uuid));

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            if (characteristic == null) return false;
            lock (Fixtures.Sync)
            {
                if (enable) notifying.Add(characteristic.Uuid);
                else notifying.Remove(characteristic.Uuid);
            }
            return true;
        }

        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            var value = descriptor?.Value;
            lock (Fixtures.Sync)
                if (state != ProfileState.Connected || value == null || value.Length != 2) return false;
            // Android sends the descriptor value to the remote device and reports the result
            // through onDescriptorWrite. This stub sends nothing, makes no callback and only turns
            // local delivery on or off by bit 0 of the first byte.
            return SetCharacteristicNotification(descriptor.Characteristic, (value[0] & 1) != 0);
        }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            // Android refuses a read while an earlier read or write is still unreported; this stub
            // takes the read even while a write is pending.
            lock (Fixtures.Sync)
                if (state != ProfileState.Connected || (characteristic.Properties & GattProperty.Read) == 0) return false;
            Post(ConnectionInterval, () =>
            {
                byte[] value;
                lock (Fixtures.Sync)
                {
                    if (state != ProfileState.Connected) return;
                    value = fixture.Read(characteristic.Uuid);
                }
                characteristic.SetValue(value);
                callback.OnCharacteristicRead(this, characteristic, GattStatus.Success);
            });
            return true;
        }

        /// <summary>Sends a copy of the value set now; OnCharacteristicWrite comes before any answer. As on Android,
        /// a write is refused while the one before it has not been reported.</summary>
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            var value = characteristic.GetValue();
            SimulatedFixture target;
            lock (Fixtures.Sync)
            {
                if (state != ProfileState.Connected || value == null || writing
                    || (characteristic.Properties & (GattProperty.Write | GattProperty.WriteNoResponse)) == 0) return false;
                target = fixture;
                writing = true;
            }
            var data = (byte[])value.Clone();
            Post(ConnectionInterval, () =>
            {
                lock (Fixtures.Sync) writing = false;
                callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success);
                lock (Fixtures.Sync)
                    if (state == ProfileState.Connected && fixture == target) target.Receive(characteristic.Uuid, data);
            });
            return true;
        }

        /// <summary>Called with Fixtures.Sync held when either side ends the connection.</summary>
        internal void LinkLost()
        {
            if (state != ProfileState.Connected) return;
            state = ProfileState.Disconnected;
            writing = false;
            fixture.Links.Remove(this);
            fixture = null;
            Post(0, () => callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected));
        }

        /// <summary>Called with Fixtures.Sync held; delivered only if notifications are enabled for it.</summary>
        internal void Notify(UUID uuid, byte[] value)
        {
            var characteristic = services.Select(s => s.GetCharacteristic(uuid)).FirstOrDefault(c => c != null);
            if (characteristic == null || !notifying.Contains(uuid)) return;
            Post(ConnectionInterval, () =>
            {
                lock (Fixtures.Sync)
                    if (state != ProfileState.Connected) return;
                characteristic.SetValue(value);
                callback.OnCharacteristicChanged(this, characteristic);
            });
        }

        /// <summary>Each read, write and notification takes one connection event.</summary>
        const int ConnectionInterval = 30;

        void Post(int delayMs, Action step)
        {
            lock (Fixtures.Sync)
                tail = tail.ContinueWith(async _ =>
                {
                    if (delayMs > 0) await Task.Delay(delayMs);
                    try { step(); }
                    catch (Exception e)
                    {
                        AndroidStub.Screen.Show("exception: " + e.GetBaseException().Message);
                        Console.WriteLine(e);
                    }
                }, TaskScheduler.Default).Unwrap();
        }
    }

    public abstract class BluetoothGattCallback
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
    }

    public class BluetoothGattService
    {
        readonly BluetoothGattCharacteristic[] characteristics;

        internal BluetoothGattService(UUID uuid, params BluetoothGattCharacteristic[] characteristics) { Uuid = uuid; this.characteristics = characteristics; }

        public UUID Uuid { get; }

        public BluetoothGattCharacteristic GetCharacteristic(UUID uuid) => characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid));
    }

    public class BluetoothGattCharacteristic
    {
        readonly BluetoothGattDescriptor clientConfig;
        volatile byte[] value;

        internal BluetoothGattCharacteristic(UUID uuid, GattProperty properties)
        {
            Uuid = uuid;
            Properties = properties;
            if ((properties & GattProperty.Notify) != 0)
                clientConfig = new BluetoothGattDescriptor(UUID.FromString("00002902-0000-1000-8000-00805f9b34fb"), this);
        }

        public UUID Uuid { get; }
        public GattProperty Properties { get; }
        public GattWriteType WriteType { get; set; } = GattWriteType.Default;

        public byte[] GetValue() => value;
        public bool SetValue(byte[] value) { this.value = value; return true; }
        public BluetoothGattDescriptor GetDescriptor(UUID uuid) => clientConfig != null && clientConfig.Uuid.Equals(uuid) ? clientConfig : null;
    }

    public class BluetoothGattDescriptor
    {
        internal BluetoothGattDescriptor(UUID uuid, BluetoothGattCharacteristic characteristic) { Uuid = uuid; Characteristic = characteristic; }

        public static IList<byte> EnableNotificationValue => new byte[] { 0x01, 0x00 };
        public static IList<byte> DisableNotificationValue => new byte[] { 0x00, 0x00 };

        public UUID Uuid { get; }
        internal BluetoothGattCharacteristic Characteristic { get; }
        internal byte[] Value { get; private set; }

        public bool SetValue(byte[] value) { Value = value; return true; }
    }
}
