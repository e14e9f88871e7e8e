/*
 * Models one Bluetooth LE light. It keeps the light's mode and settings and turns commands into
 * single AES-encrypted 16-byte blocks, which it raises through the static SendData event. It also
 * decrypts 16-byte replies back into properties and announces them through PropertyChanged and
 * InfoUpdated. Lux and Duration are kept as 0–1 ratios and Sensitivity as an index from 0 to 2;
 * they are scaled to device units only when sent and scaled back when received. Names use a
 * separate 20-byte format: 16 encrypted bytes followed by "albt".
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;

namespace Dallatia
{
	public class Light : INotifyPropertyChanged
	{
		public const string OADImageIdentifyKey = "OADImageIdentify";
		public const string OADImageBlockKey = "OADImageBlock";

		public const string OADImageIdentifyUUID = "f000ffc1-0451-4000-b000-000000000000";
		public const string OADImageBlockUUID = "f000ffc2-0451-4000-b000-000000000000";


		public static BluetoothLESimpleDevice BLESimpleDevice
		{
			get
			{
				// Each read builds a new device description. Besides the service, send and receive
				// UUIDs, it registers the "Name" characteristic and the two image characteristics
				// under the keys that callers look up.
				var bleDevice = new BluetoothLESimpleDevice(
					serviceUUID: "0000fff0-0000-1000-8000-00805f9b34fb",
					sendUUID: "0000fff1-0000-1000-8000-00805f9b34fb",
					recvUUID: "0000fff4-0000-1000-8000-00805f9b34fb");
				bleDevice.addCharacteristic("Name", "0000fff2-0000-1000-8000-00805f9b34fb");
				bleDevice.addCharacteristic(OADImageIdentifyKey, OADImageIdentifyUUID);
				bleDevice.addCharacteristic(OADImageBlockKey, OADImageBlockUUID);
				return bleDevice;
			}
		}


		/// <summary>
		/// The event is static, so every Light shares it. The DeviceKey in the event args tells
		/// handlers which light the bytes are for.
		/// </summary>
		public static event EventHandler<SendDataEventArgs> SendData;
		public event EventHandler<LightInfo> InfoUpdated;

		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;
		#endregion


		public const string DefaultPassword = "0000";
		public OADImageInfo ImageInfo = new OADImageInfo(); 

		private static byte[] encryptKeyBytes = {0x00, 0x00, 0x00, 0x00,
												0x00, 0x00, 0x00, 0x00,
												0x00, 0x00, 0x00, 0x00,
												0x00, 0x00, 0x00, 0x00};
		private static byte[] encryptIVBytes = new byte[16];
		/// <summary>
		/// One AES helper is shared by all lights. It encrypts and decrypts both command blocks and
		/// name blocks.
		/// </summary>
		private static CoolTools.AESUtility aes = new CoolTools.AESUtility(encryptKeyBytes, encryptIVBytes);


		private const byte MSG_CMD_PASSWORD = 0xA0;
		private const byte MSG_CMD_DISCONNECT = 0xA9;

		private string _password = null;
		private LightMode _mode = LightMode.AUTO;

		#region
		private const int LIGHT_LUX_MIN = 0;
		private const int LIGHT_LUX_MAX = 50;
		private const int LIGHT_DURATION_MIN = 2;
		private const int LIGHT_DURATION_MAX = 200;

		private const int LIGHT_SENSITIVITY_LOW = 25;
		private const int LIGHT_SENSITIVITY_MID = 55;
		private const int LIGHT_SENSITIVITY_HIGH = 95;
		#endregion
		
        private LightMessage sendMsg;
        private LightMessage recvMsg;
        /// <summary>
        /// Holds the first 12 decrypted bytes of each 16-byte reply before they are parsed.
        /// </summary>
        byte[] rxBuffer = new byte[12];


        public Light(string deviceKey) {
			DeviceKey = deviceKey;
			// Unlike the other constructor, this one leaves Name unset and marks the light
			// unavailable.
			Available = false;
			init();
		}

		public Light(string deviceKey, string name)
		{
			DeviceKey = deviceKey;
			// Name is seeded first so that a null or blank name passed to UpdateName leaves
			// "NewLight" in place.
			Name = "NewLight";
			UpdateName(name);
			IsNewLight = true;
			Available = true;
			init();
		}

		private void init()
		{
			// Sensitivity 1 is the middle index. Duration 0 yields the minimum DurationValue of 2.
			mode = LightMode.AUTO;
			Lux = 0.3f;
			Duration = 0;
			Sensitivity = 1;

            sendMsg = new LightMessage();
            recvMsg = new LightMessage();
		}

		/// <summary>
		/// Strips a trailing "albt" and trims, so "Kitchen albt" becomes "Kitchen". Returns true
		/// only when the result is not blank and differs from the current Name.
		/// </summary>
		public bool UpdateName(string name)
		{
			if (name != null && name.EndsWith("albt"))
			{
				name = name.Substring(0, name.Length - 4).Trim();
			}
			if (!string.IsNullOrWhiteSpace(name) && !name.Equals(Name))
			{
				Name = name;
				return true;
			}
			return false;
		}

		public string FirmwareVersion { get; set; }
		public string DeviceKey { get; private set; }
		public string Name { get; set; }

		public string Password
		{
			get { return _password; }
			set { 
				_password = value;
				// Copies the password into sendMsg so that later messages carry it.
				if (value != null) { sendMsg.setPassword(value); }
			}
		}

		public bool IsNewLight { get; set; }
		public bool Available { get; set; }

		/* basic info */

		LightMode mode
		{
			get { return _mode; }
			set
			{
				// Notifies only on a real change. All five mode-derived properties are raised
				// together because each one reads this single value.
				if (value != _mode)
				{
					_mode = value;
					notifyPropertyChanged("IsOn");
					notifyPropertyChanged("IsOff");
					notifyPropertyChanged("IsAuto");
					notifyPropertyChanged("IsTest");
					notifyPropertyChanged("Override");
				}
			}
		}


		public bool IsOn
		{
			get { return mode == LightMode.ON; }
			set
			{
				// Assigning false does nothing; another mode must be set to leave this one.
				if (value)
				{
					mode = LightMode.ON;
				}
			}
		}


		public bool IsOff
		{
			get { return mode == LightMode.OFF; }
			set
			{
				if (value)
				{
					mode = LightMode.OFF;
				}
			}
		}

		public bool IsTest
		{
			get { return mode == LightMode.TEST; }
			set
			{
				if (value)
				{
					mode = LightMode.TEST;
				}
			}
		}

		public bool IsAuto
		{
			get { return mode == LightMode.AUTO; }
			set
			{
				if (value)
				{
					mode = LightMode.AUTO;
				}
			}
		}

		public LightOverride Override
		{
			get
			{
				// Only the three manual modes map to an override. ON, OFF, TEST and AUTO all read
				// as OFF.
				switch(mode)
				{
					case LightMode.MANUAL_3H:
						return LightOverride.MANUAL_3H;
					case LightMode.MANUAL_6H:
						return LightOverride.MANUAL_6H;
					case LightMode.MANUAL:
						return LightOverride.DUSK;
					default:
						return LightOverride.OFF;
				}
			}

			set
			{
				switch(value)
				{
					case LightOverride.OFF:
						mode = LightMode.AUTO; return;
					case LightOverride.MANUAL_3H:
						mode = LightMode.MANUAL_3H; return;
					case LightOverride.MANUAL_6H:
						mode = LightMode.MANUAL_6H; return;
					case LightOverride.DUSK:
						mode = LightMode.MANUAL; return;
				}
			}
		}

		/* light settings */
		public int Brightness { get; set; }
		public float Lux { get; set; }
		public float Duration { get; set; }
		public int Sensitivity { get; set; }

		public string LuxString
		{
			get
			{
                // Doubles the device value: Lux 0.3 gives (int)(50 × 0.3) = 15, which displays as
                // "30".
                int lux = valueInRange(LIGHT_LUX_MIN, LIGHT_LUX_MAX, Lux) * 2;
                return String.Format("{0}", lux);
			}
		}

		public float DurationRatio
		{
			get
			{
				// Inverse of the setter below. Duration 0.0909 gives log100(0.0909 × 99 + 1) =
				// log100(10) = 0.5.
				return (float)Math.Log(Duration * 99 + 1, 100);
			}
			set
			{
				// Maps a slider ratio onto a logarithmic curve: 0 gives 0, 1 gives 1, and 0.5
				// gives (10 − 1) / 99 ≈ 0.0909.
				Duration = (float)(Math.Pow(100, value) - 1) / 99;
			}
		}

		public int DurationValue
		{
			get
			{
				// Scales the ratio onto 2–200. Values of 10 and above are rounded down to a
				// multiple of 10, so 57 becomes 50 while 2 stays 2.
				var time = valueInRange(LIGHT_DURATION_MIN, LIGHT_DURATION_MAX, Duration);
				if (time < 10)
				{
					return time;
				}
				return time / 10 * 10;
			}
		}

		public string DurationString
		{
			get
			{
				var time = DurationValue;
				if (time < 10)
				{
					// Values below 10 count 6-second steps, so 2 shows "12sec". Larger values
					// count tenths, so 20 shows "2min" and 200 shows "20min".
					return String.Format("{0}sec", time * 6);
				}
				return String.Format("{0}min", time / 10);
			}
		}

		public void CheckPassword(bool flashLight = false) {
			sendMsg.Cmd = MSG_CMD_PASSWORD;
			sendMsg.setDataCheckPassword(Password, flashLight);
			SendMessage();
		}

		public void SendHello() {
			sendMsg.Cmd = MSG_CMD_PASSWORD;
			// This replaces the password held in sendMsg without changing Password or _password.
			sendMsg.setPassword("XXXX");
			SendMessage();
		}

		public void ChangePassword(string newPassword) {
			sendMsg.Cmd = MSG_CMD_PASSWORD;
			sendMsg.setDataChangePassword(newPassword);
			SendMessage();
			// Password is updated only after the change message has been built and raised. The
			// setter then loads the new value into sendMsg for later messages.
			Password = newPassword;
		}

		public const int NameMaxLength = 16;
		const int NameMessageLength = 20;
		const int EncryptBytesLength = 16;

		public void ChangeName(string name)
		{
			var nameBytes = Encoding.UTF8.GetBytes(name);
			var bytesToEncrypt = new byte[EncryptBytesLength];
			// UTF-8 bytes beyond 16 are dropped, and shorter names are padded with spaces. The
			// receiving side trims that padding away again.
			var cpyLen = Math.Min(nameBytes.Length, EncryptBytesLength);
			Array.Copy(nameBytes, bytesToEncrypt, cpyLen);
			for (var i = cpyLen; i < EncryptBytesLength; i++)
			{
				bytesToEncrypt[i] = 32; //space 0x20
			}

			var encryptedBytes = aes.EncryptData(bytesToEncrypt);

			var sendBytes = new byte[NameMessageLength];
			sendBytes[0x10] = (byte)'a';
			sendBytes[0x11] = (byte)'l';
			sendBytes[0x12] = (byte)'b';
			sendBytes[0x13] = (byte)'t';
			// Bytes 0–15 hold the encrypted name and bytes 16–19 hold the literal "albt", giving
			// the 20-byte length that OnReceiveName expects.
			Array.Copy(encryptedBytes, sendBytes, EncryptBytesLength);
			Console.WriteLine("will send name: " + CoolTools.CoolUtility.MakeHexString(nameBytes));
			if (SendData != null)
			{
				SendData(this, new SendDataEventArgs(DeviceKey, sendBytes, "Name"));
			}
		}

		public void WriteInfo() {
            // The mode's numeric value is used as the command byte, so LightMode values must match
            // the device's command codes.
            sendMsg.Cmd = (byte)mode;
            writeParametersToSendMsg();
            SendMessage();
		}

        void writeParametersToSendMsg() {
			sendMsg.Lux = (byte)valueInRange(LIGHT_LUX_MIN, LIGHT_LUX_MAX, Lux);
			sendMsg.Duration = (byte)DurationValue;
			var sensitivity = new int[] { LIGHT_SENSITIVITY_LOW, LIGHT_SENSITIVITY_MID, LIGHT_SENSITIVITY_HIGH };
			// Sensitivity must be 0, 1 or 2 here. The index maps to 25, 55 or 95.
			sendMsg.Sensitivity = (byte)sensitivity[Sensitivity];
        }

        void SendMessage() {
			byte[] sendingBytes = sendMsg.GetBytes();
			App.Log("will send data: " + sendingBytes.Length + " bytes");
			byte[] buf = new byte[EncryptBytesLength];
			// GetBytes must return at most 16 bytes. The rest of the block stays zero before it is
			// encrypted.
			Array.Copy(sendingBytes, buf, sendingBytes.Length);
			byte[] dbuf = aes.EncryptData(buf);

			// Nothing is sent when no handler is attached or when encryption yields null.
			if (SendData != null && dbuf != null)
			{
				SendData(this, new SendDataEventArgs(DeviceKey, dbuf));
			}
        }

        public void OnReceiveData(byte[] data) {
			// Packets of any other length are ignored without notice.
			if (data.Length == EncryptBytesLength)
			{
				var rbuf = aes.DecryptData(data);
				if (rbuf != null)
				{
                    Array.Copy(rbuf, rxBuffer, rxBuffer.Length);

                    parseRxBuffer();
                }
			}

        }

        void parseRxBuffer()
        {
            if (recvMsg.parseMsg(rxBuffer, rxBuffer.Length)) {

                // A status that matches a LightMode is a state report. Any other status is checked
                // only against the disconnect code.
                if (Enum.IsDefined(typeof(LightMode), recvMsg.Status))
                {
                    mode = (LightMode)recvMsg.Status;

                    // Lux and Duration are plain auto-properties, so their change notifications
                    // are raised here by hand. For example, a received duration of 20 becomes (20
                    // − 2) / 198 ≈ 0.0909.
                    Lux = ratioInRange(LIGHT_LUX_MIN, LIGHT_LUX_MAX, recvMsg.Lux);
                    notifyPropertyChanged("Lux");
                    Duration = ratioInRange(LIGHT_DURATION_MIN, LIGHT_DURATION_MAX, recvMsg.Duration);
                    notifyPropertyChanged("Duration");
                    notifyPropertyChanged("DurationRatio");
                    // Collapses the device value back to an index. Values up to 25 give 0, values
                    // from 95 up give 2, and anything in between gives 1.
                    if (recvMsg.Sensitivity <= LIGHT_SENSITIVITY_LOW)
                    {
                        Sensitivity = 0;
                    }
                    else if (recvMsg.Sensitivity >= LIGHT_SENSITIVITY_HIGH)
                    {
                        Sensitivity = 2;
                    }
                    else
                    {
                        Sensitivity = 1;
                    }
                    notifyPropertyChanged("Sensitivity");
                    App.Log("Light info updated.");

                    if (InfoUpdated != null)
                    {
                        InfoUpdated(this, LightInfo.Status);
                    }
                }
                else if (recvMsg.Status == MSG_CMD_DISCONNECT)
                {
                    if (InfoUpdated != null)
                    {
                        InfoUpdated(this, LightInfo.WillDisconnect);
                    }
                }

            }
        }


		public void OnReceiveName(byte[] data)
		{
			if (data.Length == NameMessageLength)
			{
				var dataToDecrypt = new byte[EncryptBytesLength];
				Array.Copy(data, dataToDecrypt, EncryptBytesLength);
				var decryptedData = aes.DecryptData(dataToDecrypt);
				if (decryptedData != null)
				{
					// Only the first 16 of the 20 bytes are decrypted. Trim removes the space
					// padding that ChangeName added.
					Name = Encoding.UTF8.GetString(decryptedData, 0, decryptedData.Length).Trim();
					notifyPropertyChanged("Name");
					if (InfoUpdated != null)
					{
						InfoUpdated(this, LightInfo.Name);
					}
				}
			}
		}

		/* private function */

		int valueInRange(int minValue, int maxValue, float ratio)
		{
			// Truncates toward zero. For example, min 2, max 200 and ratio 0.5 give 101.
			return (int)(minValue + (maxValue - minValue) * ratio);
		}

		float ratioInRange(int minValue, int maxValue, int value)
		{
			// Clamps to the range, so a device value outside the range still yields a ratio
			// between 0 and 1.
			if (value >= maxValue)
			{
				return 1;
			}
			if (value <= minValue)
			{
				return 0;
			}
			return (float)(value - minValue) / (maxValue - minValue);
		}

		/// <summary>
		/// With no argument, CallerMemberName fills in the calling member's name.
		/// </summary>
		void notifyPropertyChanged([CallerMemberName]string propertyName = null)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

        public void SetDisconnect()
        {
			// Only the command byte is changed. Any other fields in sendMsg keep their values from
			// the previous message.
			sendMsg.Cmd = MSG_CMD_DISCONNECT;
			SendMessage();
		}
        




    }
}
