/*
 * Sequential, 4-byte-packed mirror of the native buffer segment: a buffer plus an offset and
 * length within it.
 */
using System.Runtime.InteropServices;

namespace BelviNia.WMV
{
	[UnmanagedName("WMT_BUFFER_SEGMENT")]
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
	public struct BufferSegment
	{
		public INSSBuffer pBuffer;
		public int cbOffset;
		public int cbLength;
	}
}
