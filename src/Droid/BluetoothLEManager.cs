/*
 * Implements IBluetoothLE on Android, registered with DependencyService, and serves as both the LE
 * scan callback and the GATT callback. SearchForDevices starts a scan; OnLeScan drops repeat
 * addresses, can filter on an advertised 16-bit service UUID, records new devices in devices and
 * devicesInfo, and raises DeviceFound. ConnectDevice opens or reopens a GATT link.
 * OnConnectionStateChange and OnServicesDiscovered then resolve the service and characteristics
 * named by DeviceClass and raise DeviceReady. Writes are queued per device and advanced by
 * OnCharacteristicWrite. Notifications and successful reads raise DeviceDataReceived with a data
 * key mapped from the characteristic UUID. Callers name devices by Bluetooth address.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Android.Bluetooth;
using Java.Util;

[assembly: Xamarin.Forms.Dependency(typeof(Dallatia.Droid.BluetoothLEManager))]

namespace Dallatia.Droid
{
	public class BluetoothLEManager : BluetoothGattCallback, BluetoothAdapter.ILeScanCallback, IBluetoothLE
	{
		public event EventHandler SearchingStarted;
		public event EventHandler<BluetoothLEScanEventArgs> DeviceFound;
		public event EventHandler<BluetoothLEDeviceEventArgs> DeviceReady;
        public event EventHandler<BluetoothLEDeviceEventArgs> DeviceDisconnected;
		public event EventHandler<BluetoothLEDeviceDataEventArgs> DeviceDataReceived;
		/// <summary>
		/// Supplies the service, send, receive and named characteristic UUID strings that are read
		/// when a search starts and when services are discovered.
		/// </summary>
		public BluetoothLESimpleDevice DeviceClass { get; set; }

		private BluetoothManager _bluetoothManager;
		private BluetoothAdapter mBluetoothAdapter;
        public bool IsSearching { get; private set; }
		/// <summary>
		/// Refreshed from DeviceClass at each search, and otherwise keeps its earlier value; null
		/// means scans are not filtered by service.
		/// </summary>
		private UUID serviceUUID;
		/// <summary>
		/// True only on the pre-Lollipop path with a known service UUID, where OnLeScan must check
		/// the advertised UUID itself.
		/// </summary>
		private bool filterByUUIDOnFound;
		/// <summary>
		/// Parsed from DeviceClass on the first successful discovery and then reused for every
		/// later device.
		/// </summary>
		private UUID sendUUID;
		private UUID recvUUID;
		/// <summary>
		/// Holds the addresses reported during the current scan; it is created or cleared by
		/// SearchForDevices, so OnLeScan and IsDeviceFound need a search to have been started
		/// first.
		/// </summary>
		private List<string> deviceBuffer;
		/// <summary>
		/// Holds the accepted devices by address; it is kept across scans because SearchForDevices
		/// clears only deviceBuffer.
		/// </summary>
		private Dictionary<string, BluetoothDevice> devices;
		/// <summary>
		/// Holds the per-device GATT handle, service, characteristics and write queue; it is locked
		/// where OnLeScan adds and OnCharacteristicWrite iterates.
		/// </summary>
		private Dictionary<BluetoothDevice, BluetoothLEDevice> devicesInfo;

		/// <summary>
		/// Fetches the system Bluetooth service from the Forms context on first use and caches it.
		/// </summary>
		private BluetoothManager GetBluetoothManager()
		{
			if (_bluetoothManager == null)
			{
				_bluetoothManager = (BluetoothManager)Xamarin.Forms.Forms.Context.GetSystemService("bluetooth");
			}
			return _bluetoothManager;
		}

		public BluetoothLEManager()
		{
			devices = new Dictionary<string, BluetoothDevice>();
			devicesInfo = new Dictionary<BluetoothDevice, BluetoothLEDevice>();
			IsSearching = false;
        }

		/// <summary>
		/// Splits advertising data into [length][type][data] entries, where length counts the type
		/// byte plus the data. For example, 03 02 F0 FF gives length 3, key 2, value F0 FF, and the
		/// next entry starts at i = 4. Parsing stops at a zero length, such as trailing padding, or
		/// at a length that would run past the buffer. A repeated type keeps the last value.
		/// </summary>
		private Dictionary<int, byte[]> parseScanRecords(byte[] scanRecord)
		{
			//UUID: 2 - IncompleteList, 3 - CompleteList   16bit powersave device, 17 - bt2 device, Device Name: 9
			System.Console.WriteLine("parse scan record: " + CoolTools.CoolUtility.MakeHexString(scanRecord));
			Dictionary<int, byte[]> scanRecords = new Dictionary<int, byte[]>();
			
			int i = 0;

			while(scanRecord.Length > i){
				int length = scanRecord[i];
				if (length <= 0 || length >= scanRecord.Length - i)
				{
					break;
				}

				int key = scanRecord[i + 1];
				byte[] value = new byte[length - 1];
				Array.Copy(scanRecord, i + 2, value, 0, length - 1);

				scanRecords[key] = value;

				System.Console.WriteLine("key = {0}, value = {1}", key, CoolTools.CoolUtility.MakeHexString(value));

				// Steps over the length byte itself plus the length bytes that it counts.
				i = i + 1 + length;
			}

			return scanRecords;
		}
		
		public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
		{
			// The scan callback repeats for every advertisement, so each address is handled only
			// once per search.
			if (deviceBuffer.Contains(device.Address))
			{
				return;
			}
			deviceBuffer.Add(device.Address);
			System.Console.WriteLine("bluetooth found device: {0}, name: {1}", device.Address, device.Name);
            // Devices already accepted in an earlier scan skip the filter and re-registration but
            // still raise DeviceFound.
            if (!devices.ContainsKey(device.Address))
            {
				if (filterByUUIDOnFound)
				{
					Dictionary<int, byte[]> records = parseScanRecords(scanRecord);
					if (!records.ContainsKey(2))  //service uuids missing
					{
						return;
					}
					byte[] uuidBytes = records[2];
					// Only an entry that holds exactly one 16-bit UUID is accepted; a list of
					// several is rejected.
					if (uuidBytes.Length != 2)
					{
						return;
					}

					// The UUID bytes arrive low byte first, so they are swapped into the Bluetooth
					// base UUID. For example, F0 FF gives 0000fff0-0000-1000-8000-00805f9b34fb.
					string uuid = String.Format("0000{1:x2}{0:x2}-0000-1000-8000-00805f9b34fb", uuidBytes[0], uuidBytes[1]); //fff0
					System.Console.WriteLine("parsed uuid: " + uuid);
					if (!serviceUUID.Equals(UUID.FromString(uuid))) {
						return;
					}
				}
                devices.Add(device.Address, device);
				BluetoothLEDevice bleDev = new BluetoothLEDevice();
				// OnCharacteristicWrite walks devicesInfo on the GATT callback thread.
				lock (devicesInfo) devicesInfo.Add(device, bleDev);
            }
			if (DeviceFound != null)
			{
                DeviceFound(this, new BluetoothLEScanEventArgs(device.Address, device.Name));
			}
		}

		/// <summary>
		/// Returns true only when the scan actually started. With Bluetooth disabled it launches
		/// the system enable request and returns false, so the caller must search again afterwards.
		/// </summary>
		public bool SearchForDevices()
		{
			if (mBluetoothAdapter == null)
			{
				mBluetoothAdapter = GetBluetoothManager().Adapter;
			}
			if (mBluetoothAdapter != null)
			{
				if (mBluetoothAdapter.IsEnabled)
				{
					if (deviceBuffer == null)
					{
						deviceBuffer = new List<string>();
					}
					else
					{
						deviceBuffer.Clear();
					}
					bool ret = false;
					if(DeviceClass != null){
						serviceUUID = UUID.FromString(DeviceClass.strServiceUUID);
					}
					// API 21 and later use the UUID-filtered StartLeScan overload; otherwise the
					// scan is unfiltered and OnLeScan applies the filter itself.
					if (serviceUUID != null && int.Parse(Android.OS.Build.VERSION.Sdk) >= 21) //LOLLIPOP
					{
						ret = mBluetoothAdapter.StartLeScan(new UUID[]{serviceUUID}, this);
				   	}
				    else
				    {
				   		filterByUUIDOnFound = serviceUUID != null;
				   		ret = mBluetoothAdapter.StartLeScan(this);
				   	}
					if (ret)
					{
						IsSearching = true;
                        notifySearchingStarted();
						System.Console.WriteLine("start search bluetooth device");
					}
					else
					{
						System.Console.WriteLine("cannot start bluetooth le scan.");
					}
					return ret;
				}
				else
				{
					System.Console.WriteLine("bluetooth not enabled.");
					Xamarin.Forms.Forms.Context.StartActivity(new Android.Content.Intent("android.bluetooth.adapter.action.REQUEST_ENABLE"));
					return false;
				}
			}
			else
			{
				System.Console.WriteLine("get bluetooth adapter failed, maybe this device does not support bluetooth.");
				return false;
			}
		}
		
		/// <summary>
		/// IsSearching is cleared even when no adapter was obtained.
		/// </summary>
		public void StopSearching()
		{
			System.Console.WriteLine("stop search bluetooth device");
			if (mBluetoothAdapter != null)
			{
				mBluetoothAdapter.StopLeScan(this);
			}
            IsSearching = false;
		}
		
		/// <summary>
		/// Checks only the addresses seen in the current scan, not devices kept from earlier scans.
		/// </summary>
		public bool IsDeviceFound(string deviceKey)
		{
			foreach(string key in deviceBuffer)
			{
				if(key.Equals(deviceKey))
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Asks the system for the live GATT connection state instead of tracking connection events
		/// here.
		/// </summary>
		public bool IsDeviceConnected(string deviceKey)
		{
			if (devices.ContainsKey(deviceKey))
			{
				BluetoothDevice device = devices[deviceKey];
				return GetBluetoothManager().GetConnectionState(device, ProfileType.Gatt) == ProfileState.Connected;
			}
			return false;
		}
		
		/// <summary>
		/// Reuses an existing GATT handle through Connect; on first use it calls ConnectGatt with
		/// autoConnect false and this object as callback. The result only says whether the request
		/// was issued; readiness is reported later through DeviceReady.
		/// </summary>
		public bool ConnectDevice(string deviceKey)
		{
			if (devices.ContainsKey(deviceKey))
			{
				BluetoothDevice device = devices[deviceKey];
				BluetoothLEDevice devInfo = devicesInfo[device];
                if (devInfo.gatt != null)
                {
                    bool ret = devInfo.gatt.Connect();
                    if (!ret)
                    {
                        System.Console.WriteLine("Cannot connect back to gatt.");
                    }
                    return ret;
                }
                else
                {
                    BluetoothGatt gatt = device.ConnectGatt(Xamarin.Forms.Forms.Context, false, this);
                    if (gatt != null)
                    {
                        devInfo.gatt = gatt;
                    }
                    else
                    {
                        System.Console.WriteLine("cannot connect gatt (for first time).");
                    }
                    return gatt != null;
                }
			}
			return false;
		}

		private BluetoothGatt GetDeviceGatt(string deviceKey)
		{
			if (devices.ContainsKey(deviceKey))
			{
				BluetoothDevice device = devices[deviceKey];
				BluetoothLEDevice bleDev = devicesInfo[device];
				return bleDev.gatt;
			}
			else
			{
				System.Console.WriteLine("bluetooth device does not exist: " + deviceKey);
				return null;
			}
		}

		public void DisconnectDevice(string deviceKey)
		{
            BluetoothGatt gatt = GetDeviceGatt(deviceKey);
            if (gatt != null)
            {
                gatt.Disconnect();
            }
		}

		public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
		{
			App.Log("bluetooth connection state change to \"" + newState.ToString() + "\" of device: [" + gatt.Device.Address + "] status: " + status.ToString());
			if (newState == ProfileState.Connected)
			{
				if (devicesInfo.ContainsKey(gatt.Device))
				{
					// Drops writes left queued from an earlier connection so that they are not
					// sent on the new link.
					devicesInfo[gatt.Device].ClearWriteQueue();
				}
				else
				{
					System.Console.WriteLine("no deviceInfo found when connected, this should not happen.");
				}
				
				// Services cached from an earlier discovery let the device be reported ready at
				// once; otherwise readiness waits for OnServicesDiscovered.
				if (gatt.Services.Count == 0)
				{
					System.Console.WriteLine("gatt no services, will discover.");
					gatt.DiscoverServices(); //will trigger OnServicesDiscovered
					return;
				}
				System.Console.WriteLine("gatt has services, be ready.");
				notifyDeviceReady(gatt.Device);
			}
			else if (newState == ProfileState.Disconnected)
			{
                notifyDeviceDisconnected(gatt.Device);
			}
		}
		
		/// <summary>
		/// A failed discovery raises no event. On success it resolves the main service and write
		/// node, turns on local notification for the receive node, maps each named characteristic
		/// to the first service that has it, and then reports ready, even when DeviceClass is null.
		/// </summary>
		public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
		{
			System.Console.WriteLine("bluetooth discover services of device: [" + gatt.Device.Address + "] " + status.ToString());
			if (status == GattStatus.Success && devicesInfo.ContainsKey(gatt.Device))
			{
				BluetoothLEDevice bleDev = devicesInfo[gatt.Device];
				if (DeviceClass != null && DeviceClass.strServiceUUID != null)
				{
					bleDev.service = gatt.GetService(UUID.FromString(DeviceClass.strServiceUUID));
					System.Console.WriteLine("found service.");
					if(sendUUID == null && DeviceClass.strCharacteristicSendUUID != null)
                    {
						sendUUID = UUID.FromString(DeviceClass.strCharacteristicSendUUID);
					}
					if(sendUUID != null){
						bleDev.writeNode = bleDev.service.GetCharacteristic(sendUUID);
						System.Console.WriteLine("found send characteristic");
					}
					if (recvUUID == null && DeviceClass.strCharacteristicRecvUUID != null)
                    {
						recvUUID = UUID.FromString(DeviceClass.strCharacteristicRecvUUID);
					}
					if (recvUUID != null)
					{
						BluetoothGattCharacteristic recvNode = bleDev.service.GetCharacteristic(recvUUID);
						if((recvNode.Properties & GattProperty.Notify) == GattProperty.Notify)
						{
							// This only turns on local delivery; StartReceiveData also writes the
							// descriptor that asks the peer to notify.
							bool result = gatt.SetCharacteristicNotification(recvNode, true);
							System.Console.WriteLine("enable recv characteristic: " + (result?"success":"fail"));
						}
					}
					foreach (string key in DeviceClass.characteristics.Keys)
					{
						UUID uuid = UUID.FromString(DeviceClass.characteristics[key]);
						IList<BluetoothGattService> services = gatt.Services;
						foreach (BluetoothGattService service in services)
						{
							BluetoothGattCharacteristic characteristic = service.GetCharacteristic(uuid);
							if (characteristic != null)
							{
								if((characteristic.Properties & GattProperty.Notify) == GattProperty.Notify)
								{
									bool result = gatt.SetCharacteristicNotification(characteristic, true);
									System.Console.WriteLine("enable recv of " + key + " characteristic: " + (result?"success":"fail"));
								}
								bleDev.characteristics.Add(key, characteristic);
								break;
							}
						}
					}
				}
				notifyDeviceReady(gatt.Device);
			}
		}

		//receive data via characteristic notification
		public bool StartReceiveData(string deviceKey, string dataKey)
		{
			if (devices.ContainsKey(deviceKey))
			{
				BluetoothDevice device = devices[deviceKey];
				BluetoothLEDevice bleDev = devicesInfo[device];
				
				if (bleDev.characteristics.ContainsKey(dataKey))
				{
					return enableNotification(bleDev.gatt, bleDev.characteristics[dataKey]);
				}
				else
				{
					System.Console.WriteLine("bluetooth cannot start recevice data due to no node.");
				}
			}
			else
			{
				System.Console.WriteLine("bluetooth cannot start recevice data due to device not exist.");
			}
			return false;
		}

		/// <summary>
		/// The descriptor enable and disable values are exposed as byte lists, so they are copied
		/// into an array for SetValue.
		/// </summary>
		private byte[] ListToArray(IList<byte> list)
		{
			byte[] bytes = new byte[list.Count];
			list.CopyTo(bytes, 0);
			return bytes;
		}

		private bool enableNotification(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
		{
			// 0x2902 is the standard Client Characteristic Configuration descriptor. Local
			// notification is enabled only if the descriptor write request is accepted, because &&
			// short-circuits.
			UUID descriptorUUID = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
			BluetoothGattDescriptor descriptor = characteristic.GetDescriptor(descriptorUUID);
			descriptor.SetValue(ListToArray(BluetoothGattDescriptor.EnableNotificationValue));
			return gatt.WriteDescriptor(descriptor) && gatt.SetCharacteristicNotification(characteristic, true);
		}
		
		private bool disableNotification(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
		{
			UUID descriptorUUID = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
			BluetoothGattDescriptor descriptor = characteristic.GetDescriptor(descriptorUUID);
			descriptor.SetValue(ListToArray(BluetoothGattDescriptor.DisableNotificationValue));
			return gatt.WriteDescriptor(descriptor) && gatt.SetCharacteristicNotification(characteristic, false);
		}

        /// <summary>
        /// The handler null checks let events fire safely when nothing has subscribed.
        /// </summary>
        private void notifyDeviceReady(BluetoothDevice device)
        {
            if(DeviceReady != null){
            	DeviceReady(this, new BluetoothLEDeviceEventArgs(device.Address));
            }
        }

        private void notifyDeviceDisconnected(BluetoothDevice device)
        {
            if(DeviceDisconnected != null){
            	DeviceDisconnected(this, new BluetoothLEDeviceEventArgs(device.Address));
            }
        }

        private void notifySearchingStarted()
        {
            if(SearchingStarted != null){
            	SearchingStarted(this, EventArgs.Empty);
            }
        }

		/// <summary>
		/// A null dataKey selects the default write node from strCharacteristicSendUUID; otherwise
		/// the named characteristic is used. Data is only queued here, and OnCharacteristicWrite
		/// paces the actual sends.
		/// </summary>
		public bool SendDataToDevice(string deviceKey, byte[] data, string dataKey, bool withResponse = true)
		{
			if (devices.ContainsKey(deviceKey))
			{
				BluetoothDevice device = devices[deviceKey];
				BluetoothLEDevice bleDev = devicesInfo[device];

				BluetoothGattCharacteristic writeNode = null;
				
				if(dataKey == null){
					writeNode = bleDev.writeNode;
				}else if(bleDev.characteristics.ContainsKey(dataKey)){
                	writeNode = bleDev.characteristics[dataKey];
				}
				
				if (bleDev.gatt != null && writeNode != null)
                {
                    bleDev.AppendWriteOperation(writeNode, withResponse, data);
                }
                else
                {
                    System.Console.WriteLine("bluetooth cannot send due to no gatt or write node.");
                }
			}
			else
			{
				System.Console.WriteLine("bluetooth cannot send due to device not exist.");
			}
			return false;
		}

		/// <summary>
		/// dataKey stays null for the receive characteristic, becomes "SoftwareRevision" for that
		/// UUID, and otherwise becomes the DeviceClass key whose UUID matches, or stays null if no
		/// key matches.
		/// </summary>
		public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
		{
			App.Log(String.Format("bluetooth received data: <{0}> of characteristic: {1} from device: {2}", CoolTools.CoolUtility.MakeHexString(characteristic.GetValue()), characteristic.Uuid, gatt.Device.Address));
			if (DeviceDataReceived != null)
			{
				string dataKey = null;
				if (!characteristic.Uuid.Equals(recvUUID))
				{
					if (characteristic.Uuid.Equals(UUID.FromString(BluetoothLESimpleDevice.strSoftwareRevisionCharacteristicUUID)))
					{
						dataKey = "SoftwareRevision";
					}
					else
					{
						foreach (string key in DeviceClass.characteristics.Keys)
					    {
							string uuid = DeviceClass.characteristics[key];
							if (characteristic.Uuid.Equals(UUID.FromString(uuid)))
							{
								dataKey = key;
								break;
							}
						}
					}
				}
				DeviceDataReceived(this, new BluetoothLEDeviceDataEventArgs(gatt.Device.Address, characteristic.GetValue(), dataKey));
			}
		}
		
		/// <summary>
		/// Successful reads go through the same path as notifications, so callers receive read
		/// results as DeviceDataReceived.
		/// </summary>
		public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
		{
            if (status == GattStatus.Success)
            {
                OnCharacteristicChanged(gatt, characteristic);
            }
		}

		/// <summary>
		/// Every write completion, whether it succeeded or failed, sends the next queued write of
		/// the device that owns this GATT handle.
		/// </summary>
		public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
		{
			System.Console.WriteLine("bluetooth write characteristic result: " + status.ToString());
			lock (devicesInfo)
			{
				foreach (BluetoothLEDevice bleDev in devicesInfo.Values)
				{
					if(bleDev.gatt == gatt){
						bleDev.WriteNextDataFromQueue();
						break;
					}
				}
			}
		}

		/// <summary>
		/// The value arrives later through OnCharacteristicRead and DeviceDataReceived; the device
		/// must already be connected with its services discovered.
		/// </summary>
		public void ReadDeviceData(string deviceKey, string strServiceUUID, string strCharacteristicUUID)
		{
			BluetoothDevice device = devices[deviceKey];
			BluetoothLEDevice bleDev = devicesInfo[device];
			var service = bleDev.gatt.GetService(UUID.FromString(strServiceUUID));
			BluetoothGattCharacteristic characteristic = service.GetCharacteristic(UUID.FromString(strCharacteristicUUID));
			bleDev.gatt.ReadCharacteristic(characteristic);
		}
	}
}
