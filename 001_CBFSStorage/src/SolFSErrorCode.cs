using System;

namespace CBFS_Storage
{
    /// <summary>
    /// Error codes available for SolFS methods.
    /// </summary>
	public struct SolFSErrorCode
	{ 
        /// <summary>Storage file not found or not valid</summary>
		public const Int32 errInvalidStorageFile = -1;
        /// <summary>Invalid page size in storage file</summary>
		public const Int32 errInvalidPageSize = -2;
        /// <summary>Reserved</summary>
		public const Int32 errStorageFileCorrupted = -3;
        /// <summary>Try to commit too large number of transactions</summary>
		public const Int32 errTooManyTransactionsCommiting = -4;
        /// <summary>File or directory cannot be created because it already exists</summary>
		public const Int32 errFileOrDirectoryAlreadyExists = -5;
        /// <summary>The requested operation cannot be performed because active transactions exist</summary>
		public const Int32 errExistsActiveTransactions = -6;
        /// <summary>Tag with same ID is already exists in the specified file or folder</summary>
		public const Int32 errTagAlreadyExistInFile = -7;
        /// <summary>The file on the given path is not found</summary>
		public const Int32 errFileNotFound = -8;
        /// <summary>A component in the path prefix is not a directory</summary>
		public const Int32 errPathNotFound = -9;
        /// <summary>File cannot be deleted or renamed because other users have opened this files or its parent directory, or because this files is protected against writing</summary>
		public const Int32 errSharingViolation = -10;
        /// <summary>Seek in handle can not be performed</summary>
		public const Int32 errSeekBeyondEOF = -11;
        /// <summary>The end of directory listing</summary>
		public const Int32 errNoMoreFiles = -12;
        /// <summary>File path is empty or contain invalid symbols</summary>
		public const Int32 errInvalidFileName = -13;
        /// <summary>Cannot perform this operation while the storage is active</summary>
		public const Int32 errStorageActive = -14;
        /// <summary>Cannot perform this operation while the storage is closed</summary>
		public const Int32 errStorageNotActive = -15;
        /// <summary>The storage password is either not set or wrong</summary>
		public const Int32 errInvalidPassword = -16;
        /// <summary>The storage was opened in ReadOnly mode</summary>
		public const Int32 errStorageReadOnly = -17;
        /// <summary>Unknown encryption method was used to create or open storage</summary>
		public const Int32 errNoEncryptionHandlers = -18;
        /// <summary>No more memory while trying to allocate</summary>
		public const Int32 errOutOfMemory = -19;
        /// <summary>Destination of the symbolic link was not found</summary>
		public const Int32 errLinkDestinationNotFound = -20;
        /// <summary>The specified file is not a symbolic link</summary>
		public const Int32 errFileIsNotSymLink = -21;
        /// <summary>Buffer size is not enough to do the operation</summary>
		public const Int32 errBufferTooSmall = -22;
        /// <summary>An attempt to decrypt or decompress broken data</summary>
		public const Int32 errBadCompressedData = -23;
        /// <summary>A wrong size of buffer or other limits were used in methods</summary>
		public const Int32 errInvalidParameter = -24;
        /// <summary>Storage file size is limited by value passed to the Format call or
        /// drive size is limited by the priority level and the available disk space</summary>
		public const Int32 errStorageFull = -25;
        /// <summary>The process of opening, closing or syncing has been stopped
        /// because the Stop parameter of some SolFS method/event was true</summary>
		public const Int32 errInterruptedByUser = -26;
        /// <summary>Trying to work with tag that does not exist</summary>
		public const Int32 errTagNotFound = -27;
        /// <summary>Trying to delete a folder which has at least one nested subfolder
        /// or file</summary>
		public const Int32 errDirectoryNotEmpty = -28;
        /// <summary>Trying to work with handle after it has been closed.
        /// Trying to open a new file while the maximum number of files is already 
        /// opened. Trying to open a new transaction while {see:Storage6.TransactionLimit}
        /// is already opened</summary>
		public const Int32 errHandleClosed = -29;
        /// <summary>A partial stream has been closed while you have been
        /// trying to read/write data with it</summary>
		public const Int32 errInvalidStreamHandle = -30;
        /// <summary>The necessary event is not set or Sender has no access to the file</summary>
		public const Int32 errFileAccessDenied = -31;
        /// <summary>Unknown compression method is used to create or open the storage</summary>
		public const Int32 errNoCompressionHandlers = -32;
        /// <summary>The corresponding method is not implemented in current version</summary>
		public const Int32 errNotImplemented = -33;
        /// <summary>The license key has not been set</summary>
		public const Int32 errLicenseKeyNotSet = -34;
        /// <summary>The driver is not installed</summary>
		public const Int32 errDriverNotInstalled = -35;
        /// <summary>The license key has expired</summary>
		public const Int32 errLicenseKeyExpired = -36;
        /// <summary>You are trying to open a storage that was created by a version
        /// that is newer than the current version</summary>
		public const Int32 errNewStorageVersion = errLastSolFSError;
		/// <summary>
		/// errNewStorageVersion reuses this value, so -37 also means the storage was written by a
		/// newer version. New codes must start below it.
		/// </summary>
		public const Int32 errLastSolFSError = -37;
        /// <summary>The error is not described by any SolFS error constant</summary>
		public const Int32 errInternalError = -200;
	}
}
