/*
 * Carries one outgoing Bluetooth payload: the target device, the bytes and an optional data key.
 * App forwards all three to the Bluetooth service.
 */
using System;
using System.Timers;

namespace Dallatia
{
    public class SendDataEventArgs : EventArgs
    {
        public string Target { get; private set; }
        public Byte[] Data { get; private set; }
        public string DataKey { get; private set; }

        /// <summary>
        /// DataKey stays null with this constructor.
        /// </summary>
        public SendDataEventArgs(string target, Byte[] data)
        {
            Target = target;
            Data = data;
        }

        public SendDataEventArgs(string target, Byte[] data, string key)
        {
            Target = target;
            Data = data;
            DataKey = key;
        }
    }
}
