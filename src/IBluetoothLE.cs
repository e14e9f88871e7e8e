/*
 * Declares the Bluetooth LE abstraction the pages use, the event argument types it raises, and a
 * small description of the GATT service and characteristics to talk to. Devices are identified
 * throughout by a string key, and data channels by a string data key.
 * BluetoothLESimpleDevice.characteristics maps such keys to characteristic UUIDs. Scan results
 * arrive through DeviceFound, connection completion through DeviceReady, and incoming bytes
 * through DeviceDataReceived with an optional DataKey naming their source.
 */
using System;
using System.Collections.Generic;

namespace Dallatia
{
	public class BluetoothLEScanEventArgs : EventArgs
	{
		/// <summary>
		/// The parameterless form leaves DeviceKey and DeviceName null.
		/// </summary>
		public BluetoothLEScanEventArgs() : base() {}
		
		public string DeviceKey { get; private set; }
		public string DeviceName { get; private set; }

		public BluetoothLEScanEventArgs(string deviceKey, string deviceName)
		{
			this.DeviceKey = deviceKey;
			this.DeviceName = deviceName;
		}
	}

	public class BluetoothLEDeviceEventArgs : EventArgs
	{
		public BluetoothLEDeviceEventArgs() : base() {}
		
		public BluetoothLEDeviceEventArgs(string deviceKey)
		{
			this.DeviceKey = deviceKey;
		}

		public string DeviceKey { get; private set; }
	}

    public class BluetoothLEDeviceDataEventArgs : EventArgs
    {
        public BluetoothLEDeviceDataEventArgs() : base() { }

		/// <summary>
		/// dataKey defaults to null; ListPage treats any key other than "Name" as ordinary data
		/// rather than a name reply.
		/// </summary>
		public BluetoothLEDeviceDataEventArgs(string deviceKey, byte[] data, string dataKey=null)
        {
            this.DeviceKey = deviceKey;
            this.DataKey = dataKey;
            this.Data = data;
        }

		public string DeviceKey { get; private set; }
        public string DataKey { get; private set; }
        public byte[] Data { get; private set; }
    }

    public class BluetoothLESimpleDevice
    {
        public Dictionary<string, string> characteristics;
        /// <summary>
        /// The standard Device Information service and Software Revision String characteristic,
        /// written as full 128-bit UUIDs on the Bluetooth base UUID.
        /// </summary>
        public const string strDeviceInfoServiceUUID = "0000180a-0000-1000-8000-00805f9b34fb";
        public const string strSoftwareRevisionCharacteristicUUID = "00002a28-0000-1000-8000-00805f9b34fb";

        public BluetoothLESimpleDevice(string serviceUUID, string sendUUID, string recvUUID)
        {
            strServiceUUID = serviceUUID;
            strCharacteristicSendUUID = sendUUID;
            strCharacteristicRecvUUID = recvUUID;
            characteristics = new Dictionary<string, string>();
        }

        public String strServiceUUID { get; private set; }
        public String strCharacteristicSendUUID { get; private set; }
        public String strCharacteristicRecvUUID { get; private set; }

        public void addCharacteristic(string key, string uuid)
        {
            // Dictionary.Add throws ArgumentException for a key already present, so each key can
            // be registered only once.
            characteristics.Add(key, uuid);
        }
    }

    public interface IBluetoothLE
    {
        event EventHandler SearchingStarted;
        event EventHandler<BluetoothLEScanEventArgs> DeviceFound;
        event EventHandler<BluetoothLEDeviceEventArgs> DeviceReady;
        event EventHandler<BluetoothLEDeviceEventArgs> DeviceDisconnected;
        event EventHandler<BluetoothLEDeviceDataEventArgs> DeviceDataReceived;

		BluetoothLESimpleDevice DeviceClass { get; set; }
		bool IsSearching { get; }
        bool SearchForDevices();
        void StopSearching();
		bool IsDeviceFound(string deviceKey);
        bool IsDeviceConnected(string deviceKey);
        bool ConnectDevice(string deviceKey);
        void DisconnectDevice(string deviceKey);
        bool SendDataToDevice(string deviceKey, byte[] data, string dataKey, bool withResponse = true);
		void ReadDeviceData(string deviceKey, string serviceUUID, string characteristicUUID);
        bool StartReceiveData(string deviceKey, string dataKey);
    }
}
