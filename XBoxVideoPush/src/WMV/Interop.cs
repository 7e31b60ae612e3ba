using System;
using System.Runtime.InteropServices;

namespace BelviNia.WMV
{
	/// <summary>
	/// Names the native type or constant that a managed declaration mirrors.
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Interface)]
	public class UnmanagedNameAttribute : Attribute
	{
		private string m_Name;

		public UnmanagedNameAttribute(string s)
		{
			m_Name = s;
		}

		public override string ToString()
		{
			return m_Name;
		}
	}

	/// <summary>
	/// The Windows Media Format buffer object, in its native vtable order.
	/// </summary>
	[ComImport, Guid("E1CD3524-03D7-11d2-9EED-006097D2D7CF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface INSSBuffer
	{
		void GetLength(out int pdwLength);
		void SetLength([In] int dwLength);
		void GetMaxLength(out int pdwLength);
		void GetBuffer(out IntPtr ppdwBuffer);
		void GetBufferAndLength(out IntPtr ppdwBuffer, out int pdwLength);
	}
}
