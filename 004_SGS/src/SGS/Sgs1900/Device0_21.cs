using Obrinex.SGS.Common;
using Obrinex.SGS.SerialInterface;

namespace Obrinex.SGS.Sgs1900
{
	/// <summary>
	///   SGS1900 device with protocol version 0.21: the commands of protocol 0.20.
	/// </summary>
	internal class Device0_21 : Device0_20
	{
		/// <summary>
		/// Adds nothing to Device0_20; every command comes from the base chain.
		/// </summary>
		public Device0_21 (DeviceInfo info, VersionInfo version_info)
			: base (info, version_info)
		{
		}
	}

	/// <summary>
	///   SGS1900 device with protocol version 0.22 (reported as 0xc816): the commands of protocol 0.21.
	/// </summary>
	internal class Device0_22 : Device0_21
	{
		public Device0_22 (DeviceInfo info, VersionInfo version_info)
			: base (info, version_info)
		{
		}
	}

	/// <summary>
	///   SGS1900 device with the development protocol version (reported as 0xc8ff): the commands of protocol 0.22.
	/// </summary>
	internal class Device0_255 : Device0_22
	{
		public Device0_255 (DeviceInfo info, VersionInfo version_info)
			: base (info, version_info)
		{
		}
	}
}

namespace Obrinex.SGS.CalibrationDevice
{
	/// <summary>
	///   Calibration device (protocol 0.21, reported as 0xc715): an SGS1900 device whose wheel carries the
	///   calibration filters (see <see cref="CalibrationFilterPosition"/>).
	/// </summary>
	internal class CalibrationDevice0_21 : Sgs1900.Device0_21
	{
		public CalibrationDevice0_21 (DeviceInfo info, VersionInfo version_info)
			: base (info, version_info)
		{
			// Set at construction so finder positions refer to calibration filters for the whole
			// life of the object.
			FinderPositionType = Benchtop.FinderPositionType.CalibrationFilter;
		}
	}
}
