/*
 * Declares the P/Invoke surface of the native library libcbfsstorage: StdCall delegate types that
 * native code calls back into, sequential and explicit classes that mirror native records, and
 * static extern entry points that each return an int result. Create, Open and their CB forms hand
 * back an IntPtr storage handle that the other storage calls take, while CreateFile, OpenFile and
 * OpenRootData yield file handles for ReadFile, WriteFile, SeekFile and CloseFile. The CB forms
 * add a UserData pointer and nine file callbacks, so the container's own I/O runs through managed
 * code. Search calls take a TStorageSearch that FindFirst fills and that FindNext and FindClose
 * receive back.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CBFS_Storage
{
	/// <summary>
	/// This class provides bindings for the native SolFS DLLs.
	/// </summary>
	public class SolFSImport
	{
		/// <summary>
		/// One library name is shared by every DllImport below, so renaming the binary means
		/// changing only this constant; the runtime adds the platform's library suffix when it
		/// probes.
		/// </summary>
		private const string SolFS_DLL = "libcbfsstorage";

		/// <summary>
		/// A plain bool marshals as a four-byte BOOL, so the I1 on the ref flag makes the native
		/// side read and write a single byte. Storage6SetAutoCompact takes this callback.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSCompactAllowedFunc([In] IntPtr UserData, [MarshalAs(UnmanagedType.I1)] ref bool IsCompactAllowed);
		/// <summary>
		/// File is a UIntPtr, the same type the file callbacks hand out, so a handle produced by
		/// SolFSFileCreateFunc can arrive here unchanged. TotalSize and FreeSpace are out
		/// parameters the callback must assign before returning. Storage6SetUseParentSize takes it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		internal delegate int SolFSParentGetSizeFunc([In] IntPtr UserData, [In, MarshalAs(UnmanagedType.LPWStr)] string FilePath, [In] UIntPtr File, [Out] out ulong TotalSize, [Out] out ulong FreeSpace);
		/// <summary>
		/// This is the only callback type that returns void. CanStop arrives by value, while Stop
		/// is a one-byte flag passed by reference, so a value the callback assigns to Stop reaches
		/// the native caller.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate void SolFSProgressFunc([In] IntPtr UserData, uint Operation, uint Progress, uint Total, [MarshalAs(UnmanagedType.I1)] bool CanStop, [MarshalAs(UnmanagedType.I1)] ref bool Stop);

		/// <summary>
		/// SizeParamIndex counts parameters from zero with UserData at index 0, so 2, 4 and 6 point
		/// at PasswordSize, SaltSize and HashSize. With PasswordSize 8 and HashSize 32, Password
		/// arrives as an 8-byte array, and the 32-byte Hash array is copied back to native memory
		/// when the callback returns.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSHashCalculateFunc([In] IntPtr UserData, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] Password, uint PasswordSize, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Salt, uint SaltSize, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] Hash, uint HashSize);
		/// <summary>
		/// Same layout as the hash callback, with index 6 sizing the output Key from KeySize, so
		/// the callback has to fill the given array in place rather than replace it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSKeyDeriveFunc([In] IntPtr UserData, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] Password, uint PasswordSize, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Salt, uint SaltSize, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)]  byte[] Key, uint KeySize);
		/// <summary>
		/// Data is [In, Out] with its length taken from DataSize (index 8), so the bytes are copied
		/// into a managed array and copied back afterwards; the transform has to work in place at
		/// the same length. One delegate type serves both encrypt and decrypt slots.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSDataCryptFunc([In] IntPtr UserData, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] Key, uint KeySize, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Salt1, uint Salt1Size, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] Salt2, uint Salt2Size, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] byte[] Data, uint DataSize);
		/// <summary>
		/// OutData gets its length from OutDataSize (index 4), and that size is passed by
		/// reference, so a value the callback stores there flows back to the native caller.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSDataDecompressFunc([In] IntPtr UserData, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] InData, uint InDataSize, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] OutData, ref uint OutDataSize);
		/// <summary>
		/// Same as the decompress callback except for the trailing CompressionLevel, which arrives
		/// by value after the ref size.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSDataCompressFunc([In] IntPtr UserData, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] InData, uint InDataSize, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] OutData, ref uint OutDataSize, uint CompressionLevel);

		/// <summary>
		/// The UIntPtr the callback stores in File is opaque to the native side and is handed back
		/// to the close, flush, size, read and write callbacks, so any value that identifies a
		/// managed file works. Overwrite is a one-byte flag.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		internal delegate int SolFSFileCreateFunc([In] IntPtr UserData, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [Out] out UIntPtr File, [MarshalAs(UnmanagedType.I1)] bool Overwrite);
		/// <summary>
		/// The delete callback works from a file name only; no handle is involved.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		internal delegate int SolFSFileDeleteFunc([In] IntPtr UserData, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName);
		/// <summary>
		/// File is passed by reference, so a value the callback assigns to it after closing is
		/// visible to the native caller.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSFileCloseFunc([In] IntPtr UserData, ref UIntPtr File);
		/// <summary>
		/// ReadOnly is a one-byte flag passed both ways: the callback sees the requested value and
		/// may store a different one before returning.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		internal delegate int SolFSFileOpenFunc([In] IntPtr UserData, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [Out] out UIntPtr File, [MarshalAs(UnmanagedType.I1)] ref bool ReadOnly);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSFileFlushFunc([In] IntPtr UserData, [In] UIntPtr File);
		/// <summary>
		/// Size is an out ulong the callback must assign before returning.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSFileGetSizeFunc([In] IntPtr UserData, [In] UIntPtr File, out ulong Size);
		/// <summary>
		/// NewSize is an unsigned 64-bit length for the file identified by File.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSFileSetSizeFunc([In] IntPtr UserData, [In] UIntPtr File, ulong NewSize);
		/// <summary>
		/// Offset is an absolute signed 64-bit position, and Count (SizeParamIndex 4) is both the
		/// array length and the number of bytes requested.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSFileReadFunc([In] IntPtr UserData, [In] UIntPtr File, long Offset, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Buffer, uint Count);
		/// <summary>
		/// Mirrors the read callback, but Buffer is [In] only: Count bytes are copied from native
		/// memory into a managed array and nothing is copied back.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate int SolFSFileWriteFunc([In] IntPtr UserData, [In] UIntPtr File, long Offset, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Buffer, uint Count);

		/// <summary>
		/// A class with sequential layout is passed as a pointer to a marshaled copy, and the [Out]
		/// or [In, Out] attributes on each import decide whether native results are copied back
		/// into these fields. Field order and types must match the native record exactly, since any
		/// reordering shifts every later offset.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal class TStorageSearch
		{
			/// <summary>
			/// FindFirst and FindByQueryFirst fill this, FindNext receives it and returns it
			/// updated, and FindClose receives it, so the same instance has to be passed through
			/// the whole enumeration.
			/// </summary>
			public IntPtr SearchHandle = IntPtr.Zero;
			/// <summary>
			/// The name fields are raw pointers rather than strings, so the marshaler neither
			/// converts nor frees them; a caller must read them itself, for example with
			/// Marshal.PtrToStringUni or Marshal.PtrToStringAnsi.
			/// </summary>
			public IntPtr FullName = IntPtr.Zero;
			public IntPtr FullNameAnsi = IntPtr.Zero;
			public IntPtr FileName = IntPtr.Zero;
			public IntPtr FileNameAnsi = IntPtr.Zero;
			public uint FileID;
			public uint Attributes;
			public uint FileMode;
			public uint OwnerID;
			public uint GroupID;
			/// <summary>
			/// In a 64-bit process the five pointers take offsets 0 to 39 and the five uints 40 to
			/// 59; Creation needs 8-byte alignment, so four bytes of padding place it at offset 64.
			/// </summary>
			public long Creation;
			public long Modification;
			public long LastAccess;
			public long LastChange;
			public long LastArchiving;
			/// <summary>
			/// The link destination also arrives as a pair of raw pointers, read the same way as
			/// the name fields.
			/// </summary>
			public IntPtr LinkDestination = IntPtr.Zero;
			public IntPtr LinkDestinationAnsi = IntPtr.Zero;
			/// <summary>
			/// Sizes are unsigned 64-bit values, matching the ulong outputs of Storage6GetFileSize
			/// and the size queries.
			/// </summary>
			public ulong FileSize;
			public ulong AllocationSize;
			public ulong CompressedSize;
			public ulong MetadataSize;
			/// <summary>
			/// The four ushorts close the record; with default packing the class size is rounded up
			/// to its largest alignment, 160 bytes in a 64-bit process.
			/// </summary>
			public ushort Encryption;
			public ushort Compression;
			public ushort CompressLevel;
			public ushort PagesPerCluster;
		}

		/// <summary>
		/// Follows the same pattern as TStorageSearch: a sequential class whose pointer fields the
		/// caller must read itself, with field order fixed by the native record.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal class TStorageSearchTag
		{
			public IntPtr SearchHandle = IntPtr.Zero;
			public IntPtr Name = IntPtr.Zero;
			public IntPtr NameAnsi = IntPtr.Zero;
			/// <summary>
			/// In a 64-bit process DataSize sits at offset 24, followed by four bytes of padding so
			/// that Data starts on an 8-byte boundary at offset 32.
			/// </summary>
			public uint DataSize;
			public IntPtr Data;
			public IntPtr Value;
			/// <summary>
			/// DataType is a single byte, the same width as the TagDataType output of
			/// Storage6GetFileTagDataType.
			/// </summary>
			public byte DataType;
		}

		/// <summary>
		/// Both fields sit at offset 0, so the class is a union: the bytes native code writes are
		/// read either as an ID or as a pointer, and only one of them is meaningful at a time. Its
		/// size is the pointer size.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		internal class TStorageProcess
		{
			[FieldOffset(0)]
			public uint ProcessID;
			[FieldOffset(0)]
			public IntPtr ProcessFileName = IntPtr.Zero;
		}

		/// <summary>
		/// Pack = 4 caps every field's alignment at four bytes. ChildProcesses is one byte at
		/// offset 8, so three bytes of padding put ProcessType at offset 12.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		internal class TStorageProcessRestriction
		{
			public uint RestrictionType;
			public uint DesiredAccess;
			[MarshalAs(UnmanagedType.I1)]
			public bool ChildProcesses;
			public uint ProcessType;
			/// <summary>
			/// Created with a new instance, so the field starts out non-null.
			/// </summary>
			public TStorageProcess Process = new TStorageProcess();
		}


		/// <summary>
		/// ExactSpelling makes the runtime look up this export name exactly as written, and the
		/// LPStr attribute passes Key as a narrow, nul-terminated copy that lives only for the
		/// call.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Ansi)]
		internal static extern int Storage6SetLicenseKey(IntPtr StorageHandle, [MarshalAs(UnmanagedType.LPStr)] string Key);

		//* = = = = = = = = = = Storage VFS methods = = = = = = = = = =
		
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Ansi)]
		internal static extern int Storage6Initialize([In, MarshalAs(UnmanagedType.LPStr)] string ProgramName);

		/// <summary>
		/// ExactSpelling is left at false here, so on Windows the runtime may also probe a suffixed
		/// variant of the name if the plain export is not found.
		/// </summary>
		[DllImport(SolFS_DLL)]
		internal static extern int Storage6GetVersion(out uint Version);

		/// <summary>
		/// Declared like Storage6GetVersion, with default name lookup and no parameters.
		/// </summary>
		[DllImport(SolFS_DLL)]
		internal static extern int Storage6Init();

		/// <summary>
		/// No string parameters, so the Unicode CharSet does not change how arguments are passed.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6Done();

		/// <summary>
		/// Callbacks are grouped by three separate user-data pointers, one each for progress, crypt
		/// and compress, so each group can carry its own context. A null delegate marshals as a
		/// null function pointer.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6CheckAndRepair([In, MarshalAs(UnmanagedType.LPWStr)] string FileName, uint PageSize, uint Flags, [In, MarshalAs(UnmanagedType.LPWStr)] string Key, uint KeySize, [In] IntPtr ProgressUserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSProgressFunc ProgressFunc, [In] IntPtr CryptUserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSHashCalculateFunc HashCalculate, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSKeyDeriveFunc DeriveKeyFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataCryptFunc EncryptDataFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataCryptFunc DecryptDataFunc, [In] IntPtr CompressUserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataCompressFunc CompressDataFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataDecompressFunc DecompressDataFunc);

		/// <summary>
		/// Extends Storage6CheckAndRepair with a fourth UserData and the nine file callbacks. The
		/// same nine appear in the same order in Storage6CreateCB, Storage6IsValidStorageCB,
		/// Storage6OpenCB and Storage6ReopenCB; they are bound by position, so the order has to
		/// stay in step with the native export.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6CheckAndRepairCB([In, MarshalAs(UnmanagedType.LPWStr)] string FileName, uint PageSize, uint Flags, [In, MarshalAs(UnmanagedType.LPWStr)] string Key, uint KeySize, [In] IntPtr ProgressUserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSProgressFunc ProgressFunc, [In] IntPtr CryptUserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSHashCalculateFunc HashCalculate, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSKeyDeriveFunc DeriveKeyFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataCryptFunc EncryptDataFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataCryptFunc DecryptDataFunc, [In] IntPtr CompressUserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataCompressFunc CompressDataFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataDecompressFunc DecompressDataFunc, [In] IntPtr UserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileCreateFunc CreateFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileOpenFunc OpenFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileCloseFunc CloseFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileFlushFunc FlushFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileGetSizeFunc GetFileSizeFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileSetSizeFunc SetFileSizeFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileReadFunc ReadFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileWriteFunc WriteFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileDeleteFunc DeleteFileFunc);

		/// <summary>
		/// The key goes in as a wide string with its size passed separately, and Valid comes back
		/// as a one-byte flag.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6CheckFileKey(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string Key, uint KeySize, [Out, MarshalAs(UnmanagedType.I1)] out bool Valid);

		/// <summary>
		/// Like Storage6CheckFileKey but for the whole storage, with an extra uint output for the
		/// encryption in use.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6CheckKey(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string Key, uint KeySize, [Out, MarshalAs(UnmanagedType.I1)] out bool Valid, out uint ActualEncryption);

		/// <summary>
		/// Takes a storage handle from Create, Open or their CB forms.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6Close(IntPtr Storage);

		/// <summary>
		/// Takes a file handle from Storage6CreateFile, Storage6OpenFile or Storage6OpenRootData,
		/// not a storage handle; both are plain IntPtr, so the compiler cannot catch a mix-up.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6CloseFile(IntPtr File);

		/// <summary>
		/// Compacted is a one-byte out flag; progress reporting uses the shared progress callback
		/// with its own user-data pointer.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6Compact(IntPtr Storage, [Out, MarshalAs(UnmanagedType.I1)] out bool Compacted, uint Flags, [In] IntPtr ProgressUserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSProgressFunc ProgressFunc);

		/// <summary>
		/// With CharSet.Unicode a char parameter marshals as a two-byte UTF-16 unit, so
		/// PathSeparator matches a wide character, and each bool is narrowed to one byte by I1. The
		/// new handle is written to StorageHandle.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6Create(out IntPtr StorageHandle, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.I1)] bool Overwrite, uint PageSize, uint PartSize, uint ObjectTreeNameLen, [In, MarshalAs(UnmanagedType.LPWStr)] string Logo, char PathSeparator, [In, MarshalAs(UnmanagedType.I1)] bool CaseSensitive, [In, MarshalAs(UnmanagedType.I1)] bool UseTransactions, [In, MarshalAs(UnmanagedType.I1)] bool UseAccessTime, [In, MarshalAs(UnmanagedType.I1)] bool UseSystemCache);

		/// <summary>
		/// Same as Storage6Create without UseSystemCache, replaced by UserData and the nine file
		/// callbacks. If the native side calls the delegates after this returns, the caller must
		/// hold references to them, because the marshaler does not keep a delegate alive past the
		/// call.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6CreateCB(out IntPtr StorageHandle, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.I1)] bool Overwrite, uint PageSize, uint PartSize, uint ObjectTreeNameLen, [In, MarshalAs(UnmanagedType.LPWStr)] string Logo, char PathSeparator, [In, MarshalAs(UnmanagedType.I1)] bool CaseSensitive, [In, MarshalAs(UnmanagedType.I1)] bool UseTransactions, [In, MarshalAs(UnmanagedType.I1)] bool UseAccessTime, [In] IntPtr UserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileCreateFunc CreateFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileOpenFunc OpenFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileCloseFunc CloseFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileFlushFunc FlushFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileGetSizeFunc GetFileSizeFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileSetSizeFunc SetFileSizeFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileReadFunc ReadFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileWriteFunc WriteFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileDeleteFunc DeleteFileFunc);

		/// <summary>
		/// Mode, OwnerID and GroupID form the same triple taken by Storage6ForceCreateDirectories,
		/// Storage6Link and Storage6CreateFile.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6CreateDirectory(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string Directory, uint Mode, uint OwnerID, uint GroupID);

		/// <summary>
		/// Sharing flags, ownership, and per-file encryption and compression settings are all fixed
		/// at creation; Encryption, Compression, CompressionLevel and ChunkSize are single bytes.
		/// The resulting handle goes to FileHandle for the read, write, seek and close calls.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6CreateFile(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.I1)] bool ReadEnabled, [In, MarshalAs(UnmanagedType.I1)] bool WriteEnabled, [In, MarshalAs(UnmanagedType.I1)] bool ShareDenyRead, [In, MarshalAs(UnmanagedType.I1)] bool ShareDenyWrite, [In, MarshalAs(UnmanagedType.I1)] bool OpenExisting, [In, MarshalAs(UnmanagedType.I1)] bool TruncateExisting, uint Attributes, uint Mode, uint OwnerID, uint GroupID, byte Encryption, [MarshalAs(UnmanagedType.LPWStr)] string Key, uint KeySize, byte Compression, byte CompressionLevel, byte ChunkSize, [Out] out IntPtr FileHandle);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6DeleteDirectory(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string Directory);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6DeleteFile(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName);

		/// <summary>
		/// Tags can be addressed by numeric ID, as here, or by name, as in
		/// Storage6DeleteFileTagByName.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6DeleteFileTag(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, ushort TagID);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6DeleteFileTagByName(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName);

		/// <summary>
		/// FollowLastLink is passed through as a one-byte flag, and Exists comes back the same way.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6FileExists(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.I1)] bool FollowLastLink, [Out, MarshalAs(UnmanagedType.I1)] out bool Exists);

		/// <summary>
		/// Fills Search just as Storage6FindFirst does, so the result continues with
		/// Storage6FindNext and ends with Storage6FindClose.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6FindByQueryFirst(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string Directory, [In, MarshalAs(UnmanagedType.LPWStr)] string Query, uint Flags, [Out] TStorageSearch Search);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6FindClose(IntPtr Storage, [In] TStorageSearch Search);

		/// <summary>
		/// Search is [Out] only, so its previous contents are not passed in, and the native
		/// results, including SearchHandle, are copied back into the instance.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6FindFirst(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string Mask, uint Attributes, uint Flags, [Out] TStorageSearch Search);

		/// <summary>
		/// [In, Out] sends the current record, including the handle from the first call, and copies
		/// the next entry back into the same object.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6FindNext(IntPtr Storage, [In, Out] TStorageSearch Search);

		/// <summary>
		/// Flushes at storage level; Storage6FlushFile does the same for a single open file handle.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6FlushBuffers(IntPtr Storage);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6FlushFile(IntPtr File);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6ForceCreateDirectories(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string Path, uint Mode, uint OwnerID, uint GroupID);

		/// <summary>
		/// Works on a file name rather than a handle, so no storage needs to be open; FileSize is
		/// an unsigned 64-bit byte count.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6FormatFixedSize([In, MarshalAs(UnmanagedType.LPWStr)] string FileName, uint Flags, ulong FileSize, uint PageSize, uint PartSize, uint ObjectTreeNameLen, [In, MarshalAs(UnmanagedType.LPWStr)] string Logo, [In] IntPtr ProgressUserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSProgressFunc ProgressFunc);

		/// <summary>
		/// Reads the percentage set through Storage6SetAutoCompact.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetAutoCompact(IntPtr Storage, out uint Percent);

		/// <summary>
		/// Same signature as Storage6GetSizes: a one-byte FixedSize flag plus three 64-bit outputs.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetCurrentSizes(IntPtr Storage, [Out, MarshalAs(UnmanagedType.I1)] out bool FixedSize, out ulong TotalSize, out ulong FreeSpace, out ulong MaxSize);

		/// <summary>
		/// Fills Info with the same TStorageSearch layout the find calls use, so its pointer fields
		/// are read the same way.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetFileInfo(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.I1)] bool FollowLastLink, uint Flags, [Out] TStorageSearch Info);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetFileSize(IntPtr File, out ulong FileSize);

		/// <summary>
		/// The caller allocates TagData; TagDataSize goes in by reference, so pass the array's
		/// length and read back whatever value the native side stores there.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetFileTag(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, ushort TagID, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] TagData, ref uint TagDataSize);

		/// <summary>
		/// With a StringBuilder the marshaler allocates a native buffer sized from the builder's
		/// Capacity and converts it back afterwards, so Capacity must be set large enough before
		/// the call, in step with ValueBufferSize.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetFileTagAsAnsiString(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, [MarshalAs(UnmanagedType.LPStr)] StringBuilder ValueBuffer, ref uint ValueBufferSize);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetFileTagAsBool(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, [Out, MarshalAs(UnmanagedType.I1)] out bool Value);

		/// <summary>
		/// Date-time and number tags both come back as signed 64-bit values; the date-time encoding
		/// is defined by the native side.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetFileTagAsDateTime(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, out long Value);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetFileTagAsNumber(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, out long Value);

		/// <summary>
		/// Wide-character version of the string getter: the same Capacity rule applies, but no
		/// narrow conversion takes place.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetFileTagAsString(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder ValueBuffer, ref uint ValueBufferSize);

		/// <summary>
		/// TagExists and TagDataType let a caller check a tag's type before choosing one of the
		/// typed getters.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetFileTagDataType(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, [MarshalAs(UnmanagedType.I1)] out bool TagExists, out byte TagDataType);

		/// <summary>
		/// Uses the numeric TagID addressing, so the size it reports is the one to allocate for
		/// Storage6GetFileTag.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetFileTagSize(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, ushort TagID, [MarshalAs(UnmanagedType.I1)] out bool TagExists, out uint TagDataSize);

		/// <summary>
		/// LogoBufferSize is passed by value and separately from the builder, so it must not claim
		/// more room than the builder's Capacity provides. PathSeparator returns as a two-byte
		/// char.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetInfo(IntPtr Storage, out uint PageSize, out uint PartSize, out uint StorageID, out uint Flags, out uint ObjectTreeNameLen, out byte Encryption, out char PathSeparator, out long LastWrite, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder LogoBuffer, uint LogoBufferSize);

		/// <summary>
		/// BufferSize is passed by reference, so the native side can report a size through it as
		/// well as fill Buffer.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetLinkDestination(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string LinkName, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder Buffer, ref uint BufferSize);
		
		/// <summary>
		/// Reads the page count set through Storage6SetMaxTransactionSize.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetMaxTransactionSize(IntPtr Storage, out uint Pages);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6GetSizes(IntPtr Storage, [Out, MarshalAs(UnmanagedType.I1)] out bool FixedSize, out ulong TotalSize, out ulong FreeSpace, out ulong MaxSize);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6IsDirectoryEmpty(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string Directory, [Out, MarshalAs(UnmanagedType.I1)] out bool Empty);

		/// <summary>
		/// Works on a file name without an open handle and returns the same layout fields as
		/// Storage6GetInfo except the separator and last-write time; the logo buffer follows the
		/// same Capacity rule.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6IsValidStorage([In, MarshalAs(UnmanagedType.LPWStr)] string FileName, out uint PageSize, out uint PartSize, out uint StorageID, out uint Flags, out uint ObjectTreeNameLen, out byte Encryption, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder LogoBuffer, uint LogoBufferSize);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6IsValidStorageCB([In, MarshalAs(UnmanagedType.LPWStr)] string FileName, out uint PageSize, out uint PartSize, out uint StorageID, out uint Flags, out uint ObjectTreeNameLen, out byte Encryption, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder LogoBuffer, uint LogoBufferSize, [In] IntPtr UserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileCreateFunc CreateFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileOpenFunc OpenFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileCloseFunc CloseFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileFlushFunc FlushFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileGetSizeFunc GetFileSizeFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileSetSizeFunc SetFileSizeFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileReadFunc ReadFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileWriteFunc WriteFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileDeleteFunc DeleteFileFunc);

		/// <summary>
		/// Creates LinkName pointing at DestinationName, with the same Mode, OwnerID and GroupID
		/// triple used for directories.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6Link(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string LinkName, [In, MarshalAs(UnmanagedType.LPWStr)] string DestinationName, uint Mode, uint OwnerID, uint GroupID);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6MoveFile(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string OldFileName, [In, MarshalAs(UnmanagedType.LPWStr)] string NewFileName, [In, MarshalAs(UnmanagedType.I1)] bool DeleteOld);

		/// <summary>
		/// Same flags as Storage6Create except ReadOnly; the handle is written to Storage.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6Open(out IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.I1)] bool ReadOnly, char PathSeparator, [In, MarshalAs(UnmanagedType.I1)] bool CaseSensitive, [In, MarshalAs(UnmanagedType.I1)] bool UseTransactions, [In, MarshalAs(UnmanagedType.I1)] bool UseAccessTime, [In, MarshalAs(UnmanagedType.I1)] bool UseSystemCache);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6OpenCB(out IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.I1)] bool ReadOnly, char PathSeparator, [In, MarshalAs(UnmanagedType.I1)] bool CaseSensitive, [In, MarshalAs(UnmanagedType.I1)] bool UseTransactions, [In, MarshalAs(UnmanagedType.I1)] bool UseAccessTime, [In] IntPtr UserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileCreateFunc CreateFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileOpenFunc OpenFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileCloseFunc CloseFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileFlushFunc FlushFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileGetSizeFunc GetFileSizeFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileSetSizeFunc SetFileSizeFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileReadFunc ReadFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileWriteFunc WriteFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileDeleteFunc DeleteFileFunc);

		/// <summary>
		/// Unlike Storage6CreateFile there is no OpenExisting flag or ownership data, but the key
		/// is passed so an encrypted file can be opened.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6OpenFile(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.I1)] bool ReadEnabled, [In, MarshalAs(UnmanagedType.I1)] bool WriteEnabled, [In, MarshalAs(UnmanagedType.I1)] bool ShareDenyRead, [In, MarshalAs(UnmanagedType.I1)] bool ShareDenyWrite, [In, MarshalAs(UnmanagedType.I1)] bool TruncateExisting, [In, MarshalAs(UnmanagedType.LPWStr)] string Key, uint KeySize, out IntPtr File);

		/// <summary>
		/// Yields a file handle, so the result is used with the file-level calls and closed with
		/// Storage6CloseFile.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6OpenRootData(IntPtr Storage, [Out] out IntPtr File);
		
		/// <summary>
		/// Buffer is a raw pointer, so the marshaler copies nothing: the caller must supply
		/// unmanaged or pinned memory of at least BufferSize bytes, for example a pinned byte[4096]
		/// with BufferSize 4096, and Read reports how many bytes were filled.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6ReadFile(IntPtr File, [Out] IntPtr Buffer, int BufferSize, out uint Read);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6Reopen(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.I1)] bool UseSystemCache);

		/// <summary>
		/// Swaps the file behind an open storage handle and supplies the nine file callbacks in the
		/// usual order; the delegate lifetime rule from Storage6CreateCB applies.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6ReopenCB(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In] IntPtr UserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileCreateFunc CreateFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileOpenFunc OpenFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileCloseFunc CloseFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileFlushFunc FlushFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileGetSizeFunc GetFileSizeFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileSetSizeFunc SetFileSizeFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileReadFunc ReadFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileWriteFunc WriteFileFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSFileDeleteFunc DeleteFileFunc);

		/// <summary>
		/// Offset is signed so it can move backward relative to Origin; the resulting absolute
		/// position comes back as an unsigned Position.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SeekFile(IntPtr File, long Offset, ushort Origin, out ulong Position);

		/// <summary>
		/// Pairs a threshold percentage with a one-byte callback; the delegate lifetime rule from
		/// Storage6CreateCB applies if the native side keeps the pointer.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetAutoCompact(IntPtr Storage, uint Percent, [In] IntPtr UserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSCompactAllowedFunc IsCompactAllowedFunc);

		/// <summary>
		/// The handlers are bound to a storage handle rather than to a single operation, so if
		/// native code calls them later, the caller must keep references to these delegates for as
		/// long as that may happen.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetCustomCompressionHandlers(IntPtr Storage, [In] IntPtr UserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataCompressFunc CompressDataFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataDecompressFunc DecompressDataFunc);

		/// <summary>
		/// Same registration pattern for the four crypt callbacks, with encrypt and decrypt sharing
		/// the SolFSDataCryptFunc signature.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetCustomEncryptionHandlers(IntPtr Storage, [In] IntPtr UserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSHashCalculateFunc HashCalculate, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSKeyDeriveFunc DeriveKeyFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataCryptFunc EncryptDataFunc, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSDataCryptFunc DecryptDataFunc);

		/// <summary>
		/// Takes both the old and the new key with their sizes, plus a progress callback for the
		/// re-encryption.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetEncryption(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string OldKey, uint OldKeySize, byte NewEncryption, [In, MarshalAs(UnmanagedType.LPWStr)] string NewKey, uint NewKeySize, [In] IntPtr UserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSProgressFunc ProgressFunc);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetFileCompression(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, uint Compression, uint CompressionLevel, uint PagesPerCluster, [In, MarshalAs(UnmanagedType.LPWStr)] string Key, uint KeySize);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetFileEncryption(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string OldKey, uint OldKeySize, byte NewEncryption, [In, MarshalAs(UnmanagedType.LPWStr)] string NewKey, uint NewKeySize);

		/// <summary>
		/// Flags go alongside a full set of values, and the five timestamps use the same signed
		/// 64-bit type as the TStorageSearch time fields.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetFileProperties(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.I1)] bool FollowLastLink, uint Flags, uint Attributes, uint Mode, uint OwnerID, uint GroupID, long Creation, long Modification, long LastAccess, long LastChange, long LastArchiving);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetFileSize(IntPtr File, ulong FileSize);

		/// <summary>
		/// SizeParamIndex 4 ties the array to TagDataSize, so that value should equal the number of
		/// bytes to store.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetFileTag(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, ushort TagID, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] TagData, uint TagDataSize);

		/// <summary>
		/// The LPStr attribute converts Value to a narrow nul-terminated copy, unlike
		/// Storage6SetFileTagAsString, which passes UTF-16.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetFileTagAsAnsiString(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, [In, MarshalAs(UnmanagedType.LPStr)] string Value);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetFileTagAsBool(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, [In, MarshalAs(UnmanagedType.I1)] bool Value);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetFileTagAsDateTime(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, long Value);

		/// <summary>
		/// Takes the same signed 64-bit type that Storage6GetFileTagAsNumber returns.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetFileTagAsNumber(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, long Value);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetFileTagAsString(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string FileName, [In, MarshalAs(UnmanagedType.LPWStr)] string TagName, [In, MarshalAs(UnmanagedType.LPWStr)] string Value);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetLogo(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string Logo);

		/// <summary>
		/// The new maximum is an unsigned 64-bit value, and the resize reports through the shared
		/// progress callback.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetMaxSize(IntPtr Storage, ulong Value, [In] IntPtr ProgressUserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSProgressFunc ProgressFunc);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetMaxTransactionSize(IntPtr Storage, uint Pages);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetKey(IntPtr Storage, [In, MarshalAs(UnmanagedType.LPWStr)] string Key, uint KeySize);

		/// <summary>
		/// The parent-size callback is attached to the storage handle, so the delegate lifetime
		/// rule from Storage6CreateCB applies.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetUseParentSize(IntPtr StorageHandle, [In, MarshalAs(UnmanagedType.I1)] bool UseParentSize, [In] IntPtr UserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSParentGetSizeFunc GetParentSizeFunc);

		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6SetSize(IntPtr StorageHandle, ulong NewSize, [In] IntPtr ProgressUserData, [In, MarshalAs(UnmanagedType.FunctionPtr)] SolFSProgressFunc ProgressFunc);

		/// <summary>
		/// Reports the position that Storage6SeekFile last set, as the same unsigned type.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6TellFile(IntPtr File, out ulong Position);

		/// <summary>
		/// As with Storage6ReadFile, Buffer must point to at least BufferSize bytes of unmanaged or
		/// pinned memory; Written reports how many bytes were consumed.
		/// </summary>
		[DllImport(SolFS_DLL, ExactSpelling = true, CharSet = CharSet.Unicode)]
		internal static extern int Storage6WriteFile(IntPtr File, [In] IntPtr Buffer, int BufferSize, out uint Written);
	}
}
