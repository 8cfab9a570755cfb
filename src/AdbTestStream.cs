/*
 * Declares a sample record type that tags its public fields and methods with AdbFieldIdent and
 * AdbMethodIdent Guid identifiers. The fields cover nullable, plain, string, reference, array and
 * IO-real values, some with a temperature physical type. AdbTestStreamInherit derives from it and
 * adds one array keyed by AdbNoId. Both classes are COM-visible with fixed class Guids.
 */
using System;
using System.Runtime.InteropServices;
using Belnelia.Adb.AdbConfigOptions;

namespace BelneLia.Adb.CsLayer
{
	[ComVisible(true)]
	[Guid("C207F388-5BE1-4AA2-AD7C-357A0731FA7F")]
	public class AdbTestStream : AdbBase
	{
		[AdbFieldIdent("AF848D7D-586A-4438-9CF5-4F9DC2BDF7BE", PhysicalType = PhysicalType.Temperature)]
		public Double? Temperature;
		/// <summary>
		/// Private and untagged; SetPressure and GetPressure are the only members that touch it.
		/// </summary>
		Double _pressure;
		[AdbFieldIdent("0998552D-31CF-4A22-80A5-D0F6A183B4C9")]
		public Int32 NPhase;
		[AdbFieldIdent("03EAD80E-6ABE-4C03-9E32-ECD1DDFF1B60")]
		public bool FreeWater;
		[AdbFieldIdent("E6BBA5E6-4CD2-432C-9366-9AC9574E9752")]
		public String StreamName;

		/// <summary>
		/// Kept as a constant so the attribute and SetConnectedStream name the same field
		/// identifier.
		/// </summary>
		public const string ConnectedStreamIdent = "EC6CF705-ABA0-4A1B-B4AE-8D549587FACA";
		[AdbFieldIdent(ConnectedStreamIdent)]
		public AdbTestStream ConnectedStream;

		[AdbFieldIdent("333DCD8D-FC3A-406D-8F10-DEA8E75D7EA7")]
		public AdbBaseArray<String, Int32> TestArray;

		[AdbFieldIdent("557B78B2-D1D8-48BD-A576-63641513CEA5")]
		public AdbBaseArray<String, String> TestStringArray;

		[AdbFieldIdent("9DA2DC47-C351-4FBA-A825-B04F8491AAA9", PhysicalType = PhysicalType.Temperature)]
		public AdbBaseArray<String, Double> TestDoubleArray;

		[AdbFieldIdent("7C2C6DB8-4EA6-4198-B899-3B7D7B04946B")]
		public AdbBaseArray<String, AdbTestStream> TestRefArray;

		/// <summary>
		/// The attribute names GetMyValue and SetMyValue as this field's accessors. Each adds 1, so
		/// SetMyValue(5) stores 6 and GetMyValue then returns 7.
		/// </summary>
		[AdbFieldIdent("C76E255A-AB1F-435A-A8D6-A94A263CD438", Getter = "GetMyValue", Setter = "SetMyValue")]
		public Double Getter;


		[AdbFieldIdent("DB0B17A3-4E13-4B5F-B4F2-B18B6BD0F59D", PhysicalType = PhysicalType.Temperature)]
		public AdbIOReal TestIOTemp;

		public AdbTestStream(AdbTop top, Guid? existingGuid)
			: base(top, existingGuid)
		{
		}

		[AdbMethodIdent("192915A8-A480-4225-8437-AE072D69F302")]
		public void SetPressure(double pressure)
		{
			_pressure = pressure;
		}

		[AdbMethodIdent("3282CAE7-4E34-4482-82A5-51C31E5AFA6B")]
		public double GetPressure()
		{
			return (_pressure);
		}

		[AdbMethodIdent("8B4989CE-1437-4E0D-8C62-7C6B58E17382")]
		public void SetConnectedStream(AdbTestStream connect)
		{
			SetScalarValue(ConnectedStreamIdent, connect);
		}

		[AdbMethodIdent("BBE77761-0BC9-4696-883A-6E37B20F2033")]
		public AdbTestStream GetConnectedStream()
		{
			return (ConnectedStream);
		}

		[AdbMethodIdent("24CF9E5F-5A19-4E30-89F6-18FF6156FAB5")]
		public String GetStreamID()
		{
			return (StreamName);
		}

		double gvalue = 0;

		public double GetMyValue()
		{
			return (gvalue + 1d);
		}

		public void SetMyValue(double val)
		{
			gvalue = val + 1d;
		}

	}


	/// <summary>
	/// Needs its own Guid attribute wherever class Guids are read with inherit set to false, as
	/// AdbGuidCache.AddRecordGuids does.
	/// </summary>
	[ComVisible(true)]
	[Guid("05019012-6EA9-44BD-97FE-BF69232C3E87")]
	public class AdbTestStreamInherit : AdbTestStream
	{
		public const string NoIdArrayIdent = "2CF7AD59-C2D6-4B00-8472-1BF86D6E7304";
		[AdbFieldIdent(NoIdArrayIdent)]
		public AdbBaseArray<AdbNoId, Double> NoIdArray;


		public AdbTestStreamInherit(AdbTop top, Guid? existingGuid)
			: base(top, existingGuid)
		{
		}
	}
}
