/*
 * Reads a length-prefixed byte payload from a stream named ADS inside a COM structured storage
 * file. ExtractApw checks the file with StgIsStorageFile, opens it through StgOpenStorageEx as
 * IStorage, and opens the stream. It then reads a 4-byte length followed by that many bytes. The
 * COM interfaces use PreserveSig, so each call returns its HRESULT as an int and the code treats 0
 * as success rather than relying on thrown failures. On the normal path the stream and storage
 * objects are released with Marshal.ReleaseComObject.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace BelneLia.Adb.CsLayer
{
	[ComVisible(false)]
	public class AdbStructuredStorageHelper
	{
		/// <summary>
		/// Returns 0 (S_OK) when the file is a structured storage file; ExtractApw goes on only for
		/// that value.
		/// </summary>
		[DllImport("ole32.dll", CharSet = CharSet.Unicode, SetLastError = false, ThrowOnUnmappableChar = true)]
		private static extern Int32 StgIsStorageFile([MarshalAs(UnmanagedType.LPWStr)] string pwcsName);

		[DllImport("ole32.dll", CharSet = CharSet.Unicode, SetLastError = false, ThrowOnUnmappableChar = true)]
		private static extern Int32 StgOpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage stgPriority, Int32 grfMode, IntPtr snbExclude, Int32 reserved, out IStorage stgOpen);

		/// <summary>
		/// Method order must match the COM IStorage vtable exactly, because calls through a
		/// ComImport IUnknown interface are dispatched by slot position, not by name.
		/// </summary>
		[ComImport, Guid("0000000B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IStorage
		{
			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int CreateStream(
				[MarshalAs(UnmanagedType.LPWStr)] string wcsName,
				int grfMode,
				int reserved1,
				int reserved2,
				out IStream stm);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int OpenStream(
				[MarshalAs(UnmanagedType.LPWStr)] string wcsName,
				IntPtr reserved1,
				int grfMode,
				int reserved2,
				out IStream stm);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int CreateStorage(
				[MarshalAs(UnmanagedType.LPWStr)] string wcsName,
				int grfMode,
				int reserved1,
				int reserved2,
				out IStorage stg);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int OpenStorage(
				[MarshalAs(UnmanagedType.LPWStr)] string wcsName,
				IStorage stgPriority,
				int grfMode,
				IntPtr snbExclude,
				int reserved,
				out IStorage stg);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int CopyTo(
				int ciidExclude,
				Guid rgiidExclude,
				IntPtr snbExclude,
				IStorage stgDest);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int MoveElementTo(
				[MarshalAs(UnmanagedType.LPWStr)] string wcsName,
				IStorage stgDest,
				[MarshalAs(UnmanagedType.LPWStr)] string wcsNewName);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int Commit(
				int grfCommitFlags);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int Revert();

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int EnumElements(
				int reserved1,
				IntPtr reserved2,
				int reserved3,
				out IEnumSTATSTG enumStatstg);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int DestroyElement(
				[MarshalAs(UnmanagedType.LPWStr)] string wcsName);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int RenameElement(
				[MarshalAs(UnmanagedType.LPWStr)] string wcsOldName,
				[MarshalAs(UnmanagedType.LPWStr)] string wcsMewName);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int SetElementTimes(
				[MarshalAs(UnmanagedType.LPWStr)] string wcsName,
				FILETIME ctime,
				FILETIME atime,
				FILETIME mtime);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int SetClass(
				Guid clsid);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int SetStateBits(
				int grfStateBits,
				int grfMask);

			[return: MarshalAs(UnmanagedType.I4)]
			[PreserveSig]
			int Stat(
				out STATSTG statstg,
				int grfStatFlag);
		}

		[ComImport, Guid("0000000D-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IEnumSTATSTG
		{
			// The user needs to allocate an STATSTG array whose size is celt.
			[PreserveSig]
			int Next(
				uint celt,
				 [MarshalAs(UnmanagedType.LPArray), Out]
                  STATSTG[] rgelt,
				  out uint celtFetched);

			[PreserveSig]
			int Skip(uint celt);

			[PreserveSig]
			int Reset();

			[PreserveSig]
			int Clone(out IEnumSTATSTG clone);
		}

		/// <summary>
		/// Follows the same slot-order rule as IStorage. ExtractApw uses Stat and Read; Read fills
		/// at most cb bytes and reports the number actually read in cbRead.
		/// </summary>
		[ComImport, Guid("0000000C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IStream
		{
			[PreserveSig]
			int Read(
				[Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]
				 byte[] val,
				 uint cb,
				 out uint cbRead);

			[PreserveSig]
			int Write(
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]
				 byte[] val,
				uint cb,
				out uint cbWritten);

			[PreserveSig]
			int Seek(
				long libMove,
				int origin,
				out ulong libNewPosition);

			[PreserveSig]
			int SetSize(
				ulong libNewSize);

			[PreserveSig]
			int CopyTo(
				IStream destination,
				ulong cb,
				out ulong cbRead,
				out ulong cbWritten);

			[PreserveSig]
			int Commit(
				int grfCommitFlags);

			[PreserveSig]
			int Revert();

			[PreserveSig]
			int LockRegion(
				ulong libOffset,
				ulong cb,
				int dwLockType);

			[PreserveSig]
			int UnlockRegion(
				ulong libOffset,
				ulong cb,
				int dwLockType);

			[PreserveSig]
			int Stat(out STATSTG statstg, int grfStatFlag);

			[PreserveSig]
			int Clone(out IStream clone);
		}

		/// <summary>
		/// Explicit offsets mirror the native STGOPTIONS layout, with the template file name as a
		/// wide-string pointer at offset 8.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
		[ComVisible(false)]
		public struct STGOPTIONS
		{
			[FieldOffset(0)]
			public ushort usVersion;
			[FieldOffset(2)]
			public ushort reserved;
			[FieldOffset(4)]
			public uint ulSectorSize;
			[FieldOffset(8), MarshalAs(UnmanagedType.LPWStr)]
			public string wcsTemplateFile;
		}

		/// <summary>
		/// Opens the file and returns the requested interface as an untyped object; the caller
		/// passes the IStorage interface id and casts the result.
		/// </summary>
		[DllImport("ole32.dll", CharSet = CharSet.Unicode, SetLastError = false, ThrowOnUnmappableChar = true)]
		private static extern Int32 StgOpenStorageEx([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint stgfmt, uint grfAttrs, IntPtr StgOptions, IntPtr reserved2, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out Object pObjectOpen);

		/// <summary>
		/// Returns true only when the ADS stream holds a full 4-byte length prefix and at least
		/// that many bytes after it, leaving the payload in ads. A nonzero HRESULT from an open, a
		/// short prefix, or any thrown exception returns false instead.
		/// </summary>
		public static bool ExtractApw(string filename, out Byte[] ads)
		{
			ads = null;
			bool retval = false;
			try
			{
				if (StgIsStorageFile(filename) == 0)
				{
					uint grfMode = 32;
					Object obj;

					STGOPTIONS STGO = new STGOPTIONS();
					STGO.usVersion = 2;

					// Matches the Guid on the IStorage declaration, so the returned object can be
					// cast to that interface.
					var iid_IStorage = new Guid("0000000b-0000-0000-c000-000000000046");

					uint stgfmt = 0;
					uint grfAttrs = 0;
					if (StgOpenStorageEx(filename, grfMode, stgfmt, grfAttrs, IntPtr.Zero, IntPtr.Zero, ref iid_IStorage, out obj) == 0)
					{
						string streamName = "ADS";
						int mode = 16;

						IStorage s0 = obj as IStorage;
						IStream ppstm = null;
						if (s0.OpenStream(streamName, IntPtr.Zero, mode, 0, out ppstm) == 0)
						{
							STATSTG stg;
							// Stat supplies the stream size in cbSize, which is used below to
							// check the declared length against what the stream holds.
							ppstm.Stat(out stg, 1);

							if (stg.cbSize > 0)
							{
								byte[] btsize = new byte[4];
								uint actualSize;

								// The first 4 bytes are the payload length, decoded by
								// BitConverter in the machine's byte order.
								ppstm.Read(btsize, Convert.ToUInt32(4), out actualSize);
								if (actualSize == 4)
								{
									UInt32 cb = BitConverter.ToUInt32(btsize, 0);
									// Widening to long stops cb + 4 from wrapping in uint
									// arithmetic; a prefix of 0xFFFFFFFF would otherwise wrap to 3
									// and pass. For a 104-byte stream, a prefix of 100 passes (104
									// <= 104) and 100 bytes are read. A prefix of 101 fails, and
									// ads stays null.
									if (((long)cb + 4) <= stg.cbSize)
									{
										ads = new byte[cb];

										ppstm.Read(ads, cb, out actualSize);
										retval = true;
									}
								}
							}
							Marshal.ReleaseComObject(ppstm);
						}
						Marshal.ReleaseComObject(obj);
					}
				}
			}
			catch
			{ }

			return (retval);
		}
	}
}
