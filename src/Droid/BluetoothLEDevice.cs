using System.Collections.Generic;
using Android.Bluetooth;

namespace Dallatia.Droid
{
	/// <summary>
	/// Gatt handle, resolved characteristics and write queue of one device. Android takes one write
	/// at a time, so each write waits until OnCharacteristicWrite has reported the one before.
	/// </summary>
	public class BluetoothLEDevice
	{
		public BluetoothGatt gatt;
		public BluetoothGattService service;
		public BluetoothGattCharacteristic writeNode;
		public Dictionary<string, BluetoothGattCharacteristic> characteristics = new Dictionary<string, BluetoothGattCharacteristic>();

		private class WriteOperation
		{
			public BluetoothGattCharacteristic characteristic;
			public bool withResponse;
			public byte[] data;
		}

		private Queue<WriteOperation> writeQueue = new Queue<WriteOperation>();
		private bool writing;

		public void ClearWriteQueue()
		{
			lock (writeQueue)
			{
				writeQueue.Clear();
				writing = false;
			}
		}

		public void AppendWriteOperation(BluetoothGattCharacteristic characteristic, bool withResponse, byte[] data)
		{
			lock (writeQueue)
			{
				writeQueue.Enqueue(new WriteOperation { characteristic = characteristic, withResponse = withResponse, data = data });
				if (writing)
				{
					return;
				}
				writing = true;
			}
			WriteNextDataFromQueue();
		}

		/// <summary>
		/// Sends the next queued write; a write the gatt refuses is dropped and the one after it sent.
		/// </summary>
		public void WriteNextDataFromQueue()
		{
			while (true)
			{
				WriteOperation operation;
				lock (writeQueue)
				{
					if (writeQueue.Count == 0)
					{
						writing = false;
						return;
					}
					operation = writeQueue.Dequeue();
					writing = true;
				}
				operation.characteristic.WriteType = operation.withResponse ? GattWriteType.Default : GattWriteType.NoResponse;
				operation.characteristic.SetValue(operation.data);
				if (gatt.WriteCharacteristic(operation.characteristic))
				{
					return;
				}
				System.Console.WriteLine("bluetooth write refused, next write.");
			}
		}
	}
}
