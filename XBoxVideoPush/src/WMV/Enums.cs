/*
 * Managed copies of Windows Media native enums and defines, each tagged with the native name it
 * maps to.
 */
using System;

namespace BelviNia.WMV
{
	/// <summary>
	/// Flags values combine bitwise, so 3 means OverWrite plus Individualize.
	/// </summary>
	[UnmanagedName("From defines")]
	[Flags]
	public enum BackupRestoreFlags
	{
		None = 0,
		OverWrite = 1,
		Individualize = 2
	}

	[UnmanagedName("WM_AETYPE")]
	public enum AEType
	{
		Exclude = 101,
		Include = 105
	}

	[UnmanagedName("WMT_ATTR_DATATYPE")]
	public enum AttrDataType
	{
		DWORD = 0,
		STRING = 1,
		BINARY = 2,
		BOOL = 3,
		QWORD = 4,
		WORD = 5,
		GUID = 6
	}

	[UnmanagedName("WMT_CODEC_INFO_TYPE")]
	public enum CodecInfoType
	{
		Audio = 0x0,
		Video = 0x1,
		Unknown = 0xffffff
	}
}
