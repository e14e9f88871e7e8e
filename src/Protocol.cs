/*
 * Defines the codes for light modes, override choices, light info fields and firmware image types.
 */
using System;

namespace Dallatia
{
    /// <summary>
    /// Backed by byte, so a cast gives each mode as one byte.
    /// </summary>
    public enum LightMode: byte
    {
        ON = 0xa1,
        OFF = 0xa2,
        AUTO = 0xa3,
        MANUAL_3H = 0xa4,
        MANUAL_6H = 0xa5,
        MANUAL = 0xa6,
        TEST = 0xa8,
    }

    public enum LightOverride: int
    {
        OFF = 0,
        MANUAL_3H = 1,
        MANUAL_6H = 2,
        DUSK = 3
    }

    public enum LightInfo: int
    {
        Name = 0,
        Status = 1,
        WillDisconnect = 2
    }

	/// OAD 文件类型
	////////////////////////////////////////////////////////////////////////////////
	/// 固件映像文件类型
	public enum OADImageType : byte
	{
		/// 固件映像A
		A = 0x00,
		/// 固件映像B
		B = 0x01
	}
}
