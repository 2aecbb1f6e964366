using System;
using System.Runtime.InteropServices;

namespace DPFP.Capture
{
	/// <summary>
	/// A block of native memory: cbData bytes at pbData. A class, so that native code can fill
	/// it in place (DPFPConvertSampleToANSI), and read from a message's LParam (Capture).
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	internal class DATA_BLOB
	{
		public int cbData;
		public IntPtr pbData;
	}
}
