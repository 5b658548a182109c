using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;
using System.Collections;
using System.Text;
using System.Threading;

namespace CBFS_Storage
{
    /// <summary>
    /// A base class that works directly with the native unmanaged library.
    /// </summary>
    [Serializable]
  public class SolFSStorage : System.ComponentModel.Component
  {

    internal const int ERROR_FILE_NOT_FOUND = 2;
    internal const int ERROR_NO_MORE_FILES = 18;
    internal const int ERROR_HANDLE_EOF = 38;
    internal const int ERROR_INVALID_PARAMETER = 87;
    internal const int ERROR_MORE_DATA = 234;
    internal const int ERROR_INTERNAL_ERROR = 1359;
    internal const int InternalError = -37;
    public const UInt16 soFromBegin = 0;
    public const UInt16 soFromCurrent = 1;
    public const UInt16 soFromEnd = 2;
    public const UInt32 SOLFS_MODULE_PNP_BUS_DRIVER = 1;
    public const UInt32 SOLFS_MODULE_DISK_DRIVER = 2;
    public const UInt32 SOLFS_MODULE_FS_DRIVER = 4;
    public const UInt32 SOLFS_MODULE_NET_REDIRECTOR_DLL = 65536;
    public const UInt32 SOLFS_MODULE_MOUNT_NOTIFIER_DLL = 131072;
    public const UInt32 SOLFS_PROCESS_GRANTED = 1;
    public const UInt32 SOLFS_PROCESS_DENIED = 2;
    public const UInt32 SOLFS_PROCESS_ACCESS_READ = 1;
    public const UInt32 SOLFS_PROCESS_ACCESS_WRITE = 2;
    public const UInt32 SOLFS_PROCESS_BY_ID = 1;
    public const UInt32 SOLFS_PROCESS_BY_NAME = 2;
    public const UInt32 SOLFS_PROCESS_ID_ALL = UInt32.MaxValue;  // 0xFFFFFFFF
    public const UInt32 SOLFS_SYMLINK_SIMPLE = 65536;
    public const UInt32 SOLFS_SYMLINK_MOUNT_MANAGER = 131072;
    public const UInt32 SOLFS_SYMLINK_NETWORK = 262144;
    public const UInt32 SOLFS_SYMLINK_LOCAL = 268435456;
    public const UInt32 SOLFS_SYMLINK_NETWORK_ALLOW_MAP_AS_DRIVE = 1;
    public const UInt32 SOLFS_SYMLINK_NETWORK_HIDDEN_SHARE = 2;
    public const UInt32 SOLFS_SYMLINK_NETWORK_READ_NETWORK_ACCESS = 4;
    public const UInt32 SOLFS_SYMLINK_NETWORK_WRITE_NETWORK_ACCESS = 8;
    public const UInt32 SOLFS_SYMLINK_DEBUG = 1073741824;
    public const UInt32 SOLFS_SYMLINK_SYSTEM_DEBUG = 2147483648;

    protected static Hashtable g_Storages = new Hashtable();

      /// <summary>
    /// The constructor for CBFS callback storage.
    /// </summary>
    /// <param name="fileName">Input. An array that lists the path and filename of the storage file to create.
    /// </param>
    /// <param name="overwrite">Input. Specifies whether to overwrite existing files.
    /// </param>
    /// <param name="pageSize">Input. The page size of the storage file.
    /// </param>
    /// <param name="useTransactions">Input. Indicates whether to use transactions.
    /// </param>
    /// <param name="useAccessTime">Input. Indicates whether to update the files' last access time.
    /// </param>
    /// <param name="pathSeparator">Input. Character used to separate paths in file names.
    /// </param>
    /// <param name="logo">Input. A null-terminated array of characters to use as the logo for the storage file.
    /// </param>
    /// <param name="OnFileCreate">Input. Reference to an event handler method that will be called when a file is created.
    /// </param>
    /// <param name="OnFileOpen">Input. Reference to an event handler method that will be called when a file is opened.
    /// </param>
    /// <param name="OnFileClose">Input. A reference to an event handler method that will be called when a file is closed.
    /// </param>
    /// <param name="OnFileFlush">Input. Reference to an event handler method that will be called when data is to be written from the file's cache into physical storage.
    /// </param>
    /// <param name="OnFileGetSize">Input. Reference to an event handler method that will be called when the file's size is requested.
    /// </param>
    /// <param name="OnFileSetSize">Input. Reference to an event handler method that will be called when the file's size attempts to change.
    /// </param>
    /// <param name="OnFileRead">Input. Reference to an event handler method that will be called when the file's data is requested by the file system.
    /// </param>
    /// <param name="OnFileWrite">Input. Reference to an event handler method that will be called when the file's data is requested to be written by the file system.
    /// </param>
    /// <param name="OnFileDelete">Input. Reference to an event handler method that will be called when a file is deleted.
    /// </param>
    public SolFSStorage(String fileName, bool overwrite, UInt32 pageSize, bool useTransactions, bool useAccessTime, char pathSeparator, String logo, SolFSFileCreateEvent OnFileCreate, SolFSFileOpenEvent OnFileOpen, SolFSFileCloseEvent OnFileClose, SolFSFileFlushEvent OnFileFlush, SolFSFileGetSizeEvent OnFileGetSize, SolFSFileSetSizeEvent OnFileSetSize, SolFSFileReadEvent OnFileRead, SolFSFileWriteEvent OnFileWrite, SolFSFileDeleteEvent OnFileDelete)
    {
      // Init must come first because it resets these fields and creates the lock and callback key.
      Init();
      m_UseTransactions = useTransactions;
      m_UseAccessTime = useAccessTime;
      m_PathSeparator = pathSeparator;

      m_OnFileCreate = OnFileCreate;
      m_OnFileOpen = OnFileOpen;
      m_OnFileClose = OnFileClose;
      m_OnFileFlush = OnFileFlush;
      m_OnFileDelete = OnFileDelete;
      m_OnFileGetSize = OnFileGetSize;
      m_OnFileSetSize = OnFileSetSize;
      m_OnFileRead = OnFileRead;
      m_OnFileWrite = OnFileWrite;

      // Fails fast, naming a missing I/O handler, before the native create is attempted.
      CheckCB();
      CreateCB(fileName, overwrite, pageSize, logo);
    }

    /// <summary>
    /// The constructor for CBFS callback storage.
    /// </summary>
    /// <param name="fileName">Input. An array that lists the path and filename of the storage file to create.
    /// </param>
    /// <param name="overwrite">Input. Specifies whether to overwrite existing files.
    /// </param>
    /// <param name="pageSize">Input. The page size of the storage file.
    /// </param>
    /// <param name="partSize">Input. Part of the storage to allocate per the partitioning scheme.
    /// </param>
    /// <param name="useTransactions">Input. Indicates whether to use transactions.
    /// </param>
    /// <param name="useAccessTime">Input. Indicates whether to update the files' last access time.
    /// </param>
    /// <param name="pathSeparator">Input. Character used to separate paths in file names.
    /// </param>
    /// <param name="logo">Input. A null-terminated array of characters to use as the logo for the storage file.
    /// </param>
    /// <param name="OnFileCreate">Input. Reference to an event handler method that will be called when a file is created.
    /// </param>
    /// <param name="OnFileOpen">Input. Reference to an event handler method that will be called when a file is opened.
    /// </param>
    /// <param name="OnFileClose">Input. A reference to an event handler method that will be called when a file is closed.
    /// </param>
    /// <param name="OnFileFlush">Input. Reference to an event handler method that will be called when data is to be written from the file's cache into physical storage.
    /// </param>
    /// <param name="OnFileGetSize">Input. Reference to an event handler method that will be called when the file's size is requested.
    /// </param>
    /// <param name="OnFileSetSize">Input. Reference to an event handler method that will be called when the file's size attempts to change.
    /// </param>
    /// <param name="OnFileRead">Input. Reference to an event handler method that will be called when the file's data is requested by the file system.
    /// </param>
    /// <param name="OnFileWrite">Input. Reference to an event handler method that will be called when the file's data is requested to be written by the file system.
    /// </param>
    /// <param name="OnFileDelete">Input. Reference to an event handler method that will be called when a file is deleted.
    /// </param>
    public SolFSStorage(String fileName, bool overwrite, UInt32 pageSize, UInt32 partSize, bool useTransactions, bool useAccessTime, char pathSeparator, String logo, SolFSFileCreateEvent OnFileCreate, SolFSFileOpenEvent OnFileOpen, SolFSFileCloseEvent OnFileClose, SolFSFileFlushEvent OnFileFlush, SolFSFileGetSizeEvent OnFileGetSize, SolFSFileSetSizeEvent OnFileSetSize, SolFSFileReadEvent OnFileRead, SolFSFileWriteEvent OnFileWrite, SolFSFileDeleteEvent OnFileDelete)
    {
      Init();
      m_UseTransactions = useTransactions;
      m_UseAccessTime = useAccessTime;
      m_PathSeparator = pathSeparator;

      m_OnFileCreate = OnFileCreate;
      m_OnFileOpen = OnFileOpen;
      m_OnFileClose = OnFileClose;
      m_OnFileFlush = OnFileFlush;
      m_OnFileDelete = OnFileDelete;
      m_OnFileGetSize = OnFileGetSize;
      m_OnFileSetSize = OnFileSetSize;
      m_OnFileRead = OnFileRead;
      m_OnFileWrite = OnFileWrite;

      // Validates the handlers before the partitioned callback storage is created.
      CheckCB();
      CreateCB(fileName, overwrite, pageSize, partSize, logo);
    }

    /// <summary>
    /// The constructor for CBFS callback storage.
    /// </summary>
    /// <param name="fileName">Input. An array that lists the path, filename and file extension for the storage file to open.
    /// </param>
    /// <param name="openReadOnly">Input. Indicates whether to open the specified storage file in read-only mode.
    /// </param>
    /// <param name="useTransactions">Input. Indicates whether to use transactions.
    /// </param>
    /// <param name="useAccessTime">Input. Indicates whether to update the files' last access time.
    /// </param>
    /// <param name="pathSeparator">Input. Character used to separate paths in file names.
    /// </param>
    /// <param name="OnFileCreate">Input. Reference to an event handler method that will be called when a file is created.
    /// </param>
    /// <param name="OnFileOpen">Input. Reference to an event handler method that will be called when a file is opened.
    /// </param>
    /// <param name="OnFileClose">Input. A reference to an event handler method that will be called when a file is closed.
    /// </param>
    /// <param name="OnFileFlush">Input. Reference to an event handler method that will be called when data is to be written from the file's cache into physical storage.
    /// </param>
    /// <param name="OnFileGetSize">Input. Reference to an event handler method that will be called when the file's size is requested.
    /// </param>
    /// <param name="OnFileSetSize">Input. Reference to an event handler method that will be called when the file's size attempts to change.
    /// </param>
    /// <param name="OnFileRead">Input. Reference to an event handler method that will be called when the file's data is requested by the file system.
    /// </param>
    /// <param name="OnFileWrite">Input. Reference to an event handler method that will be called when the file's data is requested to be written by the file system.
    /// </param>
    /// <param name="OnFileDelete">Input. Reference to an event handler method that will be called when a file is deleted.
    /// </param>
    public SolFSStorage(String fileName, bool openReadOnly, bool useTransactions, bool useAccessTime, char pathSeparator, SolFSFileCreateEvent OnFileCreate, SolFSFileOpenEvent OnFileOpen, SolFSFileCloseEvent OnFileClose, SolFSFileFlushEvent OnFileFlush, SolFSFileGetSizeEvent OnFileGetSize, SolFSFileSetSizeEvent OnFileSetSize, SolFSFileReadEvent OnFileRead, SolFSFileWriteEvent OnFileWrite, SolFSFileDeleteEvent OnFileDelete)
    {
      Init();
      m_UseTransactions = useTransactions;
      m_UseAccessTime = useAccessTime;
      m_PathSeparator = pathSeparator;

      m_ReadOnly = openReadOnly;
      m_OnFileCreate = OnFileCreate;
      m_OnFileOpen = OnFileOpen;
      m_OnFileClose = OnFileClose;
      m_OnFileFlush = OnFileFlush;
      m_OnFileDelete = OnFileDelete;
      m_OnFileGetSize = OnFileGetSize;
      m_OnFileSetSize = OnFileSetSize;
      m_OnFileRead = OnFileRead;
      m_OnFileWrite = OnFileWrite;

      // Validates the handlers before the callback storage is opened.
      CheckCB();
      OpenCB(fileName, openReadOnly);
    }

    /// <summary>
    /// Creates a file-based storage.
    /// </summary>
    /// <param name="fileName">Input. An array that lists the path and filename of the storage file to create.
    /// </param>
    /// <param name="overwrite">Input. Specifies whether to overwrite existing files.
    /// </param>
    /// <param name="pageSize">Input. The page size of the storage file.
    /// </param>
    /// <param name="useTransactions">Input. Indicates whether to use transactions.
    /// </param>
    /// <param name="useAccessTime">Input. Indicates whether to update the files' last access time.
    /// </param>
    /// <param name="pathSeparator">Input. Character used to separate paths in file names.
    /// </param>
    /// <param name="logo">Input. A null-terminated array of characters to use as the logo for the storage file.
    /// </param>
    public SolFSStorage(String fileName, bool overwrite, UInt32 pageSize, bool useTransactions, bool useAccessTime, char pathSeparator, String logo)
    {
      Init();
      m_UseTransactions = useTransactions;
      m_UseAccessTime = useAccessTime;
      m_PathSeparator = pathSeparator;

      Create(fileName, overwrite, pageSize, logo);
    }

    /// <summary>
    /// Creates a file-based storage.
    /// </summary>
    /// <param name="fileName">Input. An array that lists the path and filename of the storage file to create.
    /// </param>
    /// <param name="overwrite">Input. Specifies whether to overwrite existing files.
    /// </param>
    /// <param name="pageSize">Input. The page size of the storage file.
    /// </param>
    /// <param name="partSize">Input. Part of the storage to allocate per the partitioning scheme.
    /// </param>
    /// <param name="useTransactions">Input. Indicates whether to use transactions.
    /// </param>
    /// <param name="useAccessTime">Input. Indicates whether to update the files' last access time.
    /// </param>
    /// <param name="pathSeparator">Input. Character used to separate paths in file names.
    /// </param>
    /// <param name="logo">Input. A null-terminated array of characters to use as the logo for the storage file.
    /// </param>
    public SolFSStorage(String fileName, bool overwrite, UInt32 pageSize, UInt32 partSize, bool useTransactions, bool useAccessTime, char pathSeparator, String logo)
    {
      Init();
      m_UseTransactions = useTransactions;
      m_UseAccessTime = useAccessTime;
      m_PathSeparator = pathSeparator;

      Create(fileName, overwrite, pageSize, partSize, logo);
    }

    /// <summary>
    /// Opens a file-based storage.
    /// </summary>
    /// <param name="fileName">Input. An array that lists the path and filename of the storage file to open.
    /// </param>
    /// <param name="openReadOnly">Input. Indicates whether to open the specified storage file in read-only mode.
    /// </param>
    /// <param name="useTransactions">Input. Indicates whether to use transactions.
    /// </param>
    /// <param name="useAccessTime">Input. Indicates whether to update the files' last access time.
    /// </param>
    /// <param name="pathSeparator">Input. Character used to separate paths in file names.
    /// </param>
    public SolFSStorage(String fileName, bool openReadOnly, bool useTransactions, bool useAccessTime, char pathSeparator)
    {
      Init();
      m_UseTransactions = useTransactions;
      m_UseAccessTime = useAccessTime;
      m_PathSeparator = pathSeparator;

      m_Closed = false;
      Open(fileName, openReadOnly);
    }

    /// <summary>
    /// Opens a file-based storage.
    /// </summary>
    public SolFSStorage(String fileName, bool useTransactions, bool useAccessTime, char pathSeparator)
    {
      Init();
      m_UseTransactions = useTransactions;
      m_UseAccessTime = useAccessTime;
      m_PathSeparator = pathSeparator;

      Open(fileName);
    }

    // constructor for the container.
    public SolFSStorage(System.ComponentModel.IContainer container)
    {
      Init();

      // Required for Windows.Forms Class Composition Designer support
      container.Add(this);
    }

    // constructor.
    public SolFSStorage()
    {
      Init();
    }

    /// <summary>
    /// Disposal closes the container and marks the instance closed before the component base class
    /// cleans up.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      FinalClose();
      base.Dispose(disposing);
    }

      /// <summary>
      /// Synchronizes memory and disk images of the open page file.
      /// </summary>
    public void FlushBuffers()
    {
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6FlushBuffers(m_Storage));
    }

      /// <summary>
      /// Re-opens the storage file, allowing the application to force a commit on cached data.
      /// If using transactions, this method causes the current transaction to commit all
      /// operations. When the storage file is re-opened, SolFS will re-enable transactions.
      /// </summary>
      public void Reopen()
    {
      CheckActive();
      // Callback storage must be reopened with the same thunks and key, or the native side would
      // lose its file I/O handlers.
      if (IsCB()) 
      {
        CheckStorageResult(SolFSImport.Storage6ReopenCB(m_Storage, m_FileName, m_This, m_OnFileCreateFunc, m_OnFileOpenFunc, m_OnFileCloseFunc, m_OnFileFlushFunc, m_OnFileGetSizeFunc, m_OnFileSetSizeFunc, m_OnFileReadFunc, m_OnFileWriteFunc, m_OnFileDeleteFunc));
        return;
      }
      CheckStorageResult(SolFSImport.Storage6Reopen(m_Storage, m_FileName, m_UseSystemCache));
    }

      /// <summary>
      /// Re-allocates storage to remove any unused space in the page file. The compaction
      /// operation can free previously-allocated file space, allowing the application
      /// to resize the page file to reclaim space.
      /// </summary>
      /// <returns>The status of the operation.</returns>
      public bool Compact()
    {
      Boolean aRes = false;
      CheckClosed();
      CheckActive();
      // The 0 argument is passed straight to native code. Progress is reported through OnProgress.
      CheckStorageResult(SolFSImport.Storage6Compact(m_Storage, out aRes, 0, m_This, m_OnProgressFunc));
      return aRes;
    }

      /// <summary>
      /// Checks to see whether the file given in FileName exists in the storage file. Files
      /// can exist in the storage, but have zero size.
      /// </summary>
      /// <param name="fileName">Input. An array containing the path and filename of the file to check for existence.
      /// </param>
      /// <returns>True if the file exists in the storage file given in FileName; False if the file does not exist.</returns>
      public bool FileExists(string fileName)
    {
      CheckClosed();
      CheckActive();
      bool exist;
      // The true argument is passed unchanged to native code.
      CheckStorageResult(SolFSImport.Storage6FileExists(m_Storage, fileName, true, out exist));
      return exist;
    }

      /// <summary>
      /// Deletes the file specified in FileName and marks all of the file's used space as
      /// free. This method also frees cached file resources.
      /// </summary>
      /// <param name="fileName">Input. An array of up to 512 bytes containing the file name and path of the file to delete.
      /// </param>
    public void DeleteFile(string fileName)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6DeleteFile(m_Storage, fileName));
    }

      /// <summary>
      /// Assigns a new name to a storage file. The changes take effect immediately by
      /// committing the transaction.
      /// </summary>
      /// <param name="oldFileName">Input. An array that contains the current name of the storage file to rename.
      /// </param>
      /// <param name="newFileName">Input. An array that contains the new file name.
      /// </param>
      public void MoveFile(string oldFileName, string newFileName)
    {
      CheckClosed();
      CheckActive();
      // false keeps an existing target in place. DeleteAndRenameFile passes true to replace it.
      CheckStorageResult(SolFSImport.Storage6MoveFile(m_Storage, oldFileName, newFileName, false));
    }

      /// <summary>
      /// Deletes files or directories with the file names specified in NewFileName, if these files or directories
      /// exist, and assigns a new name to the storage file or directory specified in OldFileName. The operation is
      /// recursive: the method deletes an entire directory tree or assigns a new name to a directory tree. The changes
      /// take effect immediately by committing the transaction.
      /// </summary>
      /// <param name="oldFileName">Input. An array that contains the current name of the storage file or directory to rename.
      /// </param>
      /// <param name="newFileName">Input. An array that contains the new file or directory name.
      /// </param>
      public void DeleteAndRenameFile(string oldFileName, string newFileName)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6MoveFile(m_Storage, oldFileName, newFileName, true));
    }

      /// <summary>
      /// Creates a symbolic link file within the storage file.
      /// </summary>
      /// <param name="linkName">Input. An array that contains the current name of the symbolic link file to create.
      /// </param>
      /// <param name="destinationName">Input. An array that contains the current name of the symbolic link
      /// file's destination name.
      /// </param>
    public void Link(string linkName, string destinationName)
    {
      CheckClosed();
      CheckActive();
      // The trailing zeros are passed unchanged to native code.
      CheckStorageResult(SolFSImport.Storage6Link(m_Storage, linkName, destinationName, 0, 0, 0));
    }

      /// <summary>
      /// Gets the single next destination that the specified symbolic link file points to.
      /// </summary>
      /// <param name="linkName"> Input. An array that contains the current name of the symbolic link file to create.
      /// </param>
      /// <param name="destinationName">Output. A buffer that will contain the current name of the destination
      /// file when the method completes.
      /// </param>
    public void GetLinkDestination(string linkName, out string destinationName)
    {
      StringBuilder aDestinationName;
      uint aDestinationNameSize;
      int aRetCode = 0;
      CheckClosed();
      CheckActive();
      aDestinationNameSize = 0;
      // First call with a null buffer only asks for the size. The native side answers -22 ("Buffer
      // is too small...") and writes the needed length in bytes.
      aRetCode = SolFSImport.Storage6GetLinkDestination(m_Storage, linkName, null, ref aDestinationNameSize);
      if (aRetCode == -22) 
      {
        // The byte count is converted to two-byte characters plus one for the terminator. For
        // example, 20 bytes gives a capacity of 10 + 1 = 11.
        aDestinationName = new StringBuilder((int)(aDestinationNameSize / 2 + 1));
        CheckStorageResult(SolFSImport.Storage6GetLinkDestination(m_Storage, linkName, aDestinationName, ref aDestinationNameSize));
        destinationName = aDestinationName.ToString();
        return;
      }
      // On any result other than -22 the output is empty. A 0 result returns normally with an
      // empty string; other codes throw.
      destinationName = String.Empty;
      CheckStorageResult(aRetCode);
    }

      /// <summary>
      /// Gets the single next destination that the specified symbolic link file points to.
      /// </summary>
      /// <param name="linkName"> Input. An array that contains the current name of the symbolic link file to create.
      /// </param>
      public string GetLinkDestination(string linkName)
      {
          string destinationName;
          this.GetLinkDestination(linkName, out destinationName);
          return destinationName;
      }

      /// <summary>
      /// Creates a subdirectory within the specified storage file.
      /// </summary>
      /// <param name="directory">Input. An array that contains the directory name to create.
      /// </param>
      public void CreateDirectory(string directory)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6CreateDirectory(m_Storage, directory, 0, 0, 0));
    }

      /// <summary>
      /// Deletes the subdirectory specified in Directory.
      /// </summary>
      /// <param name="directory">Input. An array that contains the directory name to delete.
      /// </param>
      public void DeleteDirectory(string directory)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6DeleteDirectory(m_Storage, directory));
    }

      /// <summary>
      /// Creates the subdirectory specified in the Path parameter, as well as any subdirectory in the path that does not exist.
      /// </summary>
      /// <param name="path"> Input. An array that contains the path or subdirectories to create.
      /// </param>
      public void ForceCreateDirectories(string path)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6ForceCreateDirectories(m_Storage, path, 0, 0, 0));
    }

      /// <summary>
      /// Reports whether the subdirectory specified in Directory has any files.
      /// </summary>
      /// <param name="directory"> Input. An array that contains the directory name to test.
      /// </param>
      public bool IsDirectoryEmpty(string directory)
    {
      bool isEmpty = false;
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6IsDirectoryEmpty(m_Storage, directory, out isEmpty));
      return isEmpty;
    }

    /// <summary>
    /// Retrieves the TStorageSearch structure containing the file information for the first
    /// file in the storage file that satisfies the specified search criteria. Typically,
    /// this method is the first call in a series of calls in a file search operation.
    /// </summary>
    /// <param name="fileMask">Input. An array of characters to use as the file mask for the search. This argument
    /// can be null.
    /// </param>
    /// <param name="attributes">Input. A [Flags] enumerated type consisting of file attribute values that determine
    /// which files and directories to include in the search.
    /// </param>
    /// <param name="search">Output. Reference to the TStorageSearch structure.
    /// </param>
    public bool FindFirst(string fileMask, UInt32 attributes, StorageSearch search)
    {
      // FindFirst always asks for info flags 111; FindFirstEx lets the caller choose them.
      int aRes = 0;
      CheckClosed();
      CheckActive();
      aRes = SolFSImport.Storage6FindFirst(m_Storage, fileMask, attributes, 111, search.m_Search);
      // -12 ("No more files"), ERROR_NO_MORE_FILES and ERROR_FILE_NOT_FOUND mean no match. These
      // return false instead of throwing; every other non-zero code throws.
      if ((aRes != 0) && (aRes != -12) && (aRes != ERROR_NO_MORE_FILES) && (aRes != ERROR_FILE_NOT_FOUND))
      {
        CheckStorageResult(aRes);
      }
      return ((aRes != -12) && (aRes != ERROR_NO_MORE_FILES) && (aRes != ERROR_FILE_NOT_FOUND));
    }

      /// <summary>
      /// Overloaded Storage Search
      /// </summary>
      /// <param name="fileMask">Input. An array of characters to use as the file mask for the search. This argument
      /// can be null.
      /// </param>
      /// <param name="attributes">Input. A [Flags] enumerated type consisting of file attribute values that determine
      /// which files and directories to include in the search.
      /// </param>
      /// <param name="search">Output. Reference to the TStorageSearch structure.
      /// </param>
      public bool FindFirst(string fileMask, UInt32 attributes, ref StorageSearch search)
      {
          return FindFirst(fileMask, attributes, search);
      }

    /// <summary>
    /// Retrieves the TStorageSearch structure containing the file information for the first
    /// file in the storage file that satisfies the specified search criteria. Typically,
    /// this method is the first call in a series of calls in a file search operation.
    /// </summary>
    /// <param name="fileMask">Input. An array of characters to use as the file mask for the search. This argument
    /// can be null.
    /// </param>
    /// <param name="attributes">Input. A [Flags] enumerated type consisting of file attribute values that determine
    /// which files and directories to include in the search.
    /// </param>
    /// <param name="search">Output. Reference to the TStorageSearch structure.
    /// </param>
    /// <param name="flags">Input. Combination of one or more flags to determine the type of files to search through.
    /// </param>
    public bool FindFirstEx(string fileMask, UInt32 attributes, StorageSearch search, UInt32 flags)
    {
      int aRes = 0;
      CheckClosed();
      CheckActive();
      // Same as FindFirst, but the caller supplies the flags that select which fields of search
      // get filled.
      aRes = SolFSImport.Storage6FindFirst(m_Storage, fileMask, attributes, flags, search.m_Search);
      if ((aRes != 0) && (aRes != -12) && (aRes != ERROR_NO_MORE_FILES) && (aRes != ERROR_FILE_NOT_FOUND))
      {
        CheckStorageResult(aRes);
      }
      return ((aRes != -12) && (aRes != ERROR_NO_MORE_FILES) && (aRes != ERROR_FILE_NOT_FOUND));
    }

      /// <summary>
      /// Paramterized Find first method
      /// </summary>
      /// <returns>
      /// The status code returned from Find First
      /// </returns>
      public bool FindFirstEx(string fileMask, UInt32 attributes, ref StorageSearch search, UInt32 flags)
      {
          return FindFirstEx(fileMask, attributes, search, flags);
      }

    /// <summary>
    /// Retrieves the next TStorageSearch structure containing the file information for the
    /// next file in the storage file that satisfies the search criteria from a
    /// previous Find First call.
    /// </summary>
    /// <param name="search">Output. Reference to the TStorageSearch structure.</param>
    /// <returns>The status of the operation.</returns>
    public bool FindNext(StorageSearch search)
    {
      int aRes = 0;
      CheckClosed();
      CheckActive();
      aRes = SolFSImport.Storage6FindNext(m_Storage, search.m_Search);
      // End of enumeration returns false, using the same three codes as FindFirst.
      if ((aRes != 0) && (aRes != -12) && (aRes != ERROR_NO_MORE_FILES) && (aRes != ERROR_FILE_NOT_FOUND))
      {
        CheckStorageResult(aRes);
      }
      return ((aRes != -12) && (aRes != ERROR_NO_MORE_FILES) && (aRes != ERROR_FILE_NOT_FOUND));
    }       

      /// <summary>
      /// Overloaded method for Find Next
      /// </summary>
      /// <param name="search">Output. Reference to the TStorageSearch structure.</param>
      /// <returns>The status of the operation.</returns>
      public bool FindNext(ref StorageSearch search)
      {
          return FindNext(search);
      }

      /// <summary>
      /// Concludes a file search operation and frees allocated resources.
      /// </summary>
      /// <param name="search">Output. Reference to the TStorageSearch structure.
      /// </param>
      public void FindClose(StorageSearch search)
    {
      CheckClosed();
      CheckActive();
      // The native result is ignored, so closing a search never throws once the checks above pass.
      SolFSImport.Storage6FindClose(m_Storage, search.m_Search);
    }  

      /// <summary>
      /// Overloaded method for Find Close.
      /// </summary>
      /// <param name="search">Input. Reference to the TStorageSearch structure.</param>
      public void FindClose(ref StorageSearch search)
      {
          FindClose(search);
      }

      /// <summary>
      /// Retrieves the encryption algorithm that is used to encrypt the storage file.
      /// </summary>
      /// <returns>The encryption algorithm that is used to encrypt the storage file.</returns>
      public SolFSEncryption GetEncryption()
    {
      uint aPageSize, aPartSize, aStorageID, aFilesCount, aMaxNameSize;
      long aCreationTime;
      char aPathSeparator;
      byte aEncryption = 0;
      CheckClosed();
      CheckActive();
      // CheckActive has already thrown when m_Active is false, so this test always passes at this
      // point.
      if (m_Active)
      {
        CheckStorageResult(SolFSImport.Storage6GetInfo(m_Storage, out aPageSize, out aPartSize, out aStorageID, out aFilesCount, out aMaxNameSize, out aEncryption, out aPathSeparator, out aCreationTime, null, 0));
      }
      return (SolFSEncryption)aEncryption;
    }

      /// <summary>
      /// Changes an encryption algorithm and password, or optionally removes the algorithm
      /// and the password from the storage file.
      /// </summary>
      /// <param name="encryption">Input. An enumerated value indicating the encryption method to use.
      /// </param>
      /// <param name="oldPassword">Input. A variable-length array containing the previous password.
      /// </param>
      /// <param name="newPassword">Input. A variable-length array containing the new password.
      /// </param>
      public void SetEncryption(SolFSEncryption encryption, string oldPassword, string newPassword)
    {
      CheckClosed();
      CheckActive();
      // Password lengths are passed in bytes, at two per UTF-16 character. For example, "abc"
      // gives 6. Neither password may be null, because .Length is read.
      CheckStorageResult(SolFSImport.Storage6SetEncryption(m_Storage, oldPassword, (uint)(oldPassword.Length * 2), (byte)encryption, newPassword, (uint)(newPassword.Length * 2), this.m_This, this.m_OnProgressFunc));
      // The local copies are updated only after the native change succeeds, so a failed call
      // leaves the old settings in place.
      m_StorageEncryption = encryption;
      m_StoragePassword = newPassword;
    }

      /// <summary>
      /// Validates a storage file's password.
      /// </summary>
      /// <param name="password">Input. An array containing the password to check.
      /// </param>
      /// <returns>Was the password check successful?</returns> 
      public bool CheckPassword(string password)
    {
      bool valid = false;
      CheckClosed();
      CheckActive();
      uint unused;
      // The length is in bytes, as in SetEncryption. The second output is discarded.
      CheckStorageResult(SolFSImport.Storage6CheckKey(m_Storage, password, (uint)(password.Length * 2), out valid, out unused));
      return valid;
    }

      /// <summary>
      /// Changes only a password, but not it's algorithm, without resetting the entire
      /// file encryption.
      /// </summary>
      /// <param name="password">Input. An array containing the new password.
      /// </param>
      public void SetPassword(string password)
    {
      CheckClosed();
      CheckActive();
      // Changes the key only; the stored algorithm is left as it is.
      CheckStorageResult(SolFSImport.Storage6SetKey(m_Storage, password, (uint)(password.Length * 2)));
    }

      /// <summary>
      /// Retrieves the information about file or directory.
      /// </summary>
      /// <param name="fileName">Input. An array that contains the file or directory name.
      /// </param>
      /// <param name="flags">Input. Flags specifying what kind of information should
      /// be retrieved. (Search Information Flags)
      /// </param>
      /// <returns>A StorageSearch object containing the returned file information.</returns>
      public StorageSearch GetFileInfo(string fileName, UInt32 flags)
    {
        CheckClosed();
        CheckActive();
        StorageSearch result = new StorageSearch();
        // The file's properties are written into the new StorageSearch, which the caller then
        // owns.
        CheckStorageResult(SolFSImport.Storage6GetFileInfo(m_Storage, fileName, true, flags, result.m_Search));
        return result;
    }

      /// <summary>
      /// Sets the properties of the file or directory specified in 'fileName'.
      /// </summary>
      /// <param name="fileName">Input. An array containing the name of the file or directory for which to set properties.
      /// </param>
      /// <param name="flags">Bit mask selecting the specific properties to set.
      /// </param>
      /// <param name="attributes">Value for the Attributes property of the selected file(s).
      /// </param>
      /// <param name="mode">Value for the Mode property of the selected file(s).
      /// </param>
      /// <param name="ownerID">Value for the OwnerID property of the selected file(s).
      /// </param>
      /// <param name="groupID">Value for the GroupID property of the selected file(s).
      /// </param>
      /// <param name="creation">Value for the Creation property of the selected file(s).
      /// </param>
      /// <param name="modification">Value for the Modification property of the selected file(s).
      /// </param>
      /// <param name="lastAccess">Value for the LastAccess property of the selected file(s).
      /// </param>
      /// <param name="lastChange">Value for the LastChange property of the selected file(s).
      /// </param>
      /// <param name="lastArchiving">Value for the LastArchiving property of the selected file(s).
      /// </param>
      public void SetFileInfo(string fileName, UInt32 flags, UInt32 attributes, UInt32 mode, UInt32 ownerID, UInt32 groupID, DateTime creation, DateTime modification, DateTime lastAccess, DateTime lastChange, DateTime lastArchiving)
    {
      CheckClosed();
      CheckActive();
      // Each time is converted only when its flag bit is set: 16 creation, 32 modification, 64
      // last access, 128 last change and 256 last archiving. Unselected times are sent as 0. Times
      // are sent as UTC FILETIME values.
      CheckStorageResult(SolFSImport.Storage6SetFileProperties(m_Storage, fileName, false, flags, attributes, mode, ownerID, groupID, (flags & 16) != 0 ? creation.ToUniversalTime().ToFileTime() : 0, (flags & 32) != 0 ? modification.ToUniversalTime().ToFileTime() : 0, (flags & 64) != 0 ? lastAccess.ToUniversalTime().ToFileTime() : 0, (flags & 128) != 0 ? lastChange.ToUniversalTime().ToFileTime() : 0, (flags & 256) != 0 ? lastArchiving.ToUniversalTime().ToFileTime() : 0));
    }

      /// <summary>
      /// Retrieves the encryption algorithm that is used to encrypt the specified open storage file.
      /// </summary>
      /// <param name="fileName">Input. An array containing the file or directory name.
      /// </param>
      public SolFSEncryption GetFileEncryption(string fileName)
    {
      SolFSImport.TStorageSearch search = new SolFSImport.TStorageSearch();
      CheckClosed();
      CheckActive();
      // Info flag 4 is used by every single-property getter below. The temporary search structure
      // is dropped afterwards.
      CheckStorageResult(SolFSImport.Storage6GetFileInfo(m_Storage, fileName, true, 4, search));
      return (SolFSEncryption)search.Encryption;
    }

      /// <summary>
      /// Changes the encryption algorithm and password of the specified file.
      /// </summary>
      /// <param name="fileName">Input. An array of the path and filename of the file.
      /// </param>
      /// <param name="encryption">Input. An enumerated value indicating the encryption method to use.
      /// </param>
      /// <param name="oldPassword">Input. A variable-length array containing the previous password.
      /// </param>
      /// <param name="newPassword">Input. A variable-length array containing the new password.
      /// </param>
      public void SetFileEncryption(string fileName, SolFSEncryption encryption, string oldPassword, string newPassword)
    {
      CheckClosed();
      CheckActive();
      // Both password lengths are byte counts, at two per character, and both passwords must be
      // non-null.
      CheckStorageResult(SolFSImport.Storage6SetFileEncryption(m_Storage, fileName, oldPassword, (uint)(oldPassword.Length * 2), (byte)encryption, newPassword, (uint)(newPassword.Length * 2)));
    }

      /// <summary>
      /// Verifies the specified storage file's password.
      /// </summary>
      /// <param name="fileName">Input. An array of the path and filename of the file.
      /// </param>
      /// <param name="password">Input. An array containing the password to check.
      /// </param>
      /// <returns>Whether password check was successful.</returns>
      public bool CheckFilePassword(string fileName, string password)
    {
      bool isValid = false;
      CheckClosed();
      CheckActive();
      // The byte-count convention is the same as for CheckPassword.
      CheckStorageResult(SolFSImport.Storage6CheckFileKey(m_Storage, fileName, password, (uint)(password.Length * 2), out isValid));
      return isValid;
    }

      /// <summary>
      /// Retrieves the compression algorithm that is used to compress the open storage file.
      /// </summary>
      /// <param name="fileName">Input. An array containing the file or directory name.
      /// </param>
      /// <returns>The Compression Algothim of a File</returns>
      public SolFSCompression GetFileCompression(string fileName)
    {
      SolFSImport.TStorageSearch search = new SolFSImport.TStorageSearch();
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6GetFileInfo(m_Storage, fileName, true, 4, search));
      return (SolFSCompression)search.Compression;
    }

      /// <summary>
      /// Retrieves the Compression Level of the file
      /// </summary>
      /// <param name="fileName">Input. An array containing the file or directory name.
      /// </param>
      /// <returns>The Compression Level of a File</returns>
      public int GetFileCompressionLevel(string fileName)
    {
      SolFSImport.TStorageSearch search = new SolFSImport.TStorageSearch();
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6GetFileInfo(m_Storage, fileName, true, 4, search));
      return (int)search.CompressLevel;
    }

      /// <summary>
      /// Returns the compression cluster in pages.
      /// </summary>
      /// <param name="fileName">Input. An array containing the file or directory name.
      /// </param>
      /// <returns>The compression cluster in pages.</returns>
      public int GetFileCompressionPagesPerCluster(string fileName)
    {
      SolFSImport.TStorageSearch search = new SolFSImport.TStorageSearch();
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6GetFileInfo(m_Storage, fileName, true, 4, search));
      return (int)search.PagesPerCluster;
    }

      /// <summary>
      /// Changes a compression algorithm and compression level, or optionally removes the
      /// algorithm from the storage file.
      /// </summary>
      /// <param name="fileName">Input. An array containing the file or directory name.
      /// </param>
      /// <param name="compression">Input. An enumerated value indicating the compression method to use.
      /// </param>
      /// <param name="compressionLevel">Input. An enumerated value indicating the compression level to use.
      /// </param>
      /// <param name="pagesPerCluster">Input. The number of pages a cluster contains.
      /// </param>
      /// <param name="password">Input. An array containing the password to the file.
      /// </param>
      public void SetFileCompression(string fileName, SolFSCompression compression, int compressionLevel, int pagesPerCluster, string password)
    {
      CheckClosed();
      CheckActive();
      // The password must be non-null, even when no password is in use; pass an empty string.
      CheckStorageResult(SolFSImport.Storage6SetFileCompression(m_Storage, fileName, (uint)compression, (uint)compressionLevel, (uint)pagesPerCluster, password, (uint)(password.Length * 2)));
    }

      /// <summary>
      /// Retrieves the file attributes of a file or directory from the open storage file.
      /// </summary>
      /// <param name="fileName">Input. An array containing the file name or directory.
      /// </param>
      /// <returns>The Attributes of a File</returns>
      public uint GetFileAttributes(string fileName)
    {
      SolFSImport.TStorageSearch search = new SolFSImport.TStorageSearch();
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6GetFileInfo(m_Storage, fileName, true, 4, search));
      return search.Attributes;
    }

      /// <summary>
      /// Sets the file attributes for the file or directory specified in 'fileName'.
      /// </summary>
      /// <param name="fileName">Input. An array containing the name of the file or directory for which to set attributes.
      /// </param>
      /// <param name="attributes">Input. An enumerated value indicating the attributes to assign to the file.  It can be a
      /// combination of multiple values.
      /// </param>
      public void SetFileAttributes(string fileName, UInt32 attributes)
    {
      CheckClosed();
      CheckActive();
      // Flag 1 selects attributes only. All other fields are passed as 0 and are not applied.
      CheckStorageResult(SolFSImport.Storage6SetFileProperties(m_Storage, fileName, true, 1, attributes, 0, 0, 0, 0, 0, 0, 0, 0));
    }

      /// <summary>
      /// Gets the file creation date-time.
      /// </summary>
      /// <param name="fileName">Input. An array containing the file or directory name.
      /// </param>
      /// <returns>The creation date and timestamp of the given file.</returns>
      public DateTime GetFileCreationTime(string fileName)
    {
      SolFSImport.TStorageSearch search = new SolFSImport.TStorageSearch();
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6GetFileInfo(m_Storage, fileName, true, 4, search));
      // Stored values are FILETIME ticks. They are turned into local time for the caller.
      return DateTime.FromFileTime(search.Creation).ToLocalTime();
    }

      /// <summary>
      /// Sets the creation time for the file or directory specified in 'fileName'.
      /// </summary>
      /// <param name="fileName">Input. An array that contains the file or directory name.
      /// </param>
      /// <param name="value">Input. The creation date and time to set.
      /// </param>
      public void SetFileCreationTime(string fileName, DateTime value)
    {
      CheckClosed();
      CheckActive();
      // Flag 16 selects only the creation time. The value is normalised to UTC first.
      CheckStorageResult(SolFSImport.Storage6SetFileProperties(m_Storage, fileName, false, 16, 0, 0, 0, 0, value.ToUniversalTime().ToFileTime(), 0, 0, 0, 0));
    }

      /// <summary>
      ///  Gets the date and time that the specified file or directory was last written to or
      ///  updated.
      /// </summary>
      /// <param name="fileName">Input. An array that contains the file or directory name.
      /// </param>
      /// <returns>The latest modification date and time of the specified file.
      /// </returns>
      public DateTime GetFileModificationTime(string fileName)
    {
      SolFSImport.TStorageSearch search = new SolFSImport.TStorageSearch();
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6GetFileInfo(m_Storage, fileName, true, 4, search));
      return DateTime.FromFileTime(search.Modification).ToLocalTime();
    }

      /// <summary>
      /// Sets the date and time that the specified file or directory was last written to or
      /// updated.
      /// </summary>
      /// <param name="fileName">Input. An array that contains the file or directory name.
      /// </param>
      /// <param name="value">Input. The date and time that the specified
      /// file or directory was last modified.
      /// </param>
      public void SetFileModificationTime(string fileName, DateTime value)
    {
      CheckClosed();
      CheckActive();
      // Flag 32 selects only the modification time.
      CheckStorageResult(SolFSImport.Storage6SetFileProperties(m_Storage, fileName, false, 32, 0, 0, 0, 0, 0, value.ToUniversalTime().ToFileTime(), 0, 0, 0));

    }

      /// <summary>
      /// Gets the last accessed date and time of the specified file or directory.
      /// </summary>
      /// <param name="fileName">Input. An array that contains the file or directory name.
      /// </param>
      /// <returns>Returns a DateTime.
      /// </returns>
      public DateTime GetFileLastAccessTime(string fileName)
    {
      SolFSImport.TStorageSearch search = new SolFSImport.TStorageSearch();
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6GetFileInfo(m_Storage, fileName, true, 4, search));
      return DateTime.FromFileTime(search.LastAccess).ToLocalTime();
    }

      /// <summary>
      /// Sets the last accessed date and time of the specified file or directory.
      /// </summary>
      /// <param name="fileName">Input. An array that contains the file or directory name.
      /// </param>
      /// <param name="value">Input. The date and time that the specified
      /// file or directory was last accessed.
      /// </param>
      public void SetFileLastAccessTime(string fileName, DateTime value)
    {
      CheckClosed();
      CheckActive();
      // Flag 64 selects only the last-access time.
      CheckStorageResult(SolFSImport.Storage6SetFileProperties(m_Storage, fileName, false, 64, 0, 0, 0, 0, 0, 0, value.ToUniversalTime().ToFileTime(), 0, 0));

    }

      /// <summary>
      /// Retrieves the last index containing path separator in the specified file path.
      /// </summary>
      /// <param name="fileName">Input. An array to search for the last index of the path separator.
      /// </param>
      /// <returns>The Value of the last path separator</returns>
      public int LastPathSeparator(string fileName)
    {
      // Null and empty both return -1, the same as no separator found, so callers never need a
      // separate null check.
      if (string.IsNullOrEmpty(fileName))
      {
        return -1;
      }
      return fileName.LastIndexOf(this.m_PathSeparator);
    }

      /// <summary>
      /// Adds a path separator to the end of the specified path. .
      /// </summary>
      /// <param name="fileName">Input. An array containing to add a last path separator.
      /// </param>
      /// <returns>The new file path value</returns>
      public string AddLastPathSeparator(string fileName)
    {
      // An empty or null path becomes the root, which is a single separator.
      if (string.IsNullOrEmpty(fileName))
      {
        return this.getSeparatorString();
      }
      // A separator already at the end is not doubled.
      if (fileName.EndsWith(getSeparatorString()))
      {
        return fileName;
      }
      return fileName + this.m_PathSeparator.ToString();
    }

      /// <summary>
      /// Extracts the directory with, but not including the last path separator.
      /// </summary>
      /// <param name="fileName">Input. An array containing to extract the directory path. 
      /// </param>
      /// <returns>The file's extracted directory path.</returns>
      public string ExtractFileDir(string fileName)
    {
      int aPos = LastPathSeparator(fileName);
      if (aPos >= 0)
      {
        return fileName.Substring(0, aPos);
      }
      return string.Empty;
    }

      /// <summary>
      /// Extracts the directory with the last path separator.
      /// </summary>
      /// <param name="fileName">A variable-length array containing the file name and path.
      /// </param>
      /// <returns>Returns a variable-length array containing the file directory with
      /// the last path separator.
      /// </returns>
      public string ExtractFilePath(string fileName)
    {
      int aPos = LastPathSeparator(fileName);
      if (aPos >= 0)
      {
        return fileName.Substring(0, aPos + 1);
      }
      return string.Empty;
    }

      /// <summary>
      /// Extracts the file name without the path.
      /// </summary>
      /// <param name="fileName">A variable-length array containing the file name and path.
      /// </param>
      /// <returns>Returns a variable-length array containing the file name without the file path.
      /// </returns>
      public string ExtractFileName(string fileName)
    {
      int aPos = LastPathSeparator(fileName);
      if (aPos >= 0)
      {
        return fileName.Substring(aPos + 1, fileName.Length - aPos - 1);
      }
      return string.Empty;
    }

      /// <summary>
      /// Opens the root data stream.
      /// </summary>
      /// <seealso cref="CBFS_Storage.SolFSStream"/>
      /// <returns>Returns the SolFSStream object.</returns>
      public SolFSStream OpenRootData()
    {
      IntPtr F = IntPtr.Zero;
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6OpenRootData(m_Storage, out F));
      // The returned stream wraps the native handle that was just opened.
      return new SolFSStream(this, F);
    }

      /// <summary>
      /// Checks whether the specified file has its storage file property. 
      /// </summary>
      /// <param name="fileName">An array containing the name of the open storage file.</param>
      /// <param name="TagID">The number of the tag that to be checked whether exist or not.</param>
      /// <returns>Returns true if the tag is existing; otherwise fasle.
      /// </returns>
      public bool FileTagExists(string fileName, int TagID)
    {
      UInt32 TagDataSize;
      Boolean exists;
      // Tag IDs are truncated to 16 bits, so 65537 addresses tag 1. This method has no closed or
      // active checks.
      CheckStorageResult(SolFSImport.Storage6GetFileTagSize(m_Storage, fileName, (UInt16)TagID, out exists, out TagDataSize));
      return exists;
    }

      /// <summary>
      /// Gets file storage tag size.
      /// </summary>
      /// <param name="fileName">The open storage file.
      /// </param>
      /// <param name="TagID">File storage tag number.
      /// </param>
      /// <returns>The size of the tag data.</returns>
      public int GetFileTagSize(string fileName, int TagID)
    {
      Boolean exists;
      UInt32 TagDataSize;
      // The ID is truncated as in FileTagExists. Only the size is returned; the existence flag is
      // ignored.
      CheckStorageResult(SolFSImport.Storage6GetFileTagSize(m_Storage, fileName, (UInt16)TagID, out exists, out TagDataSize));
      return ((int)TagDataSize);
    }

      /// <summary>
      /// Gets file storage tag.
      /// </summary>
      /// <param name="fileName">The open storage file.
      /// </param>
      /// <param name="TagID">File storage tag number.
      /// </param>
      /// <param name="TagData">File storage tag data.
      /// </param>
      /// <param name="TagDataSize">Size of tag data.
      /// </param>
      public int GetFileTag(string fileName, int TagID, byte[] TagData, int TagDataSize)
    {
      int aRetCode = 0;
      uint aTagDataSize = (uint)TagDataSize;
      CheckClosed();
      CheckActive();
      aRetCode = SolFSImport.Storage6GetFileTag(m_Storage, fileName, (UInt16)TagID, TagData, ref aTagDataSize);
      if ((aRetCode != 0) && (aRetCode != -22) && (aRetCode != ERROR_MORE_DATA))
      {
        CheckStorageResult(aRetCode);
      }
      return (int)aTagDataSize;
    }

      /// <summary>
      /// Gets file storage tag.
      /// </summary>
      /// <param name="fileName">The open storage file.
      /// </param>
      /// <param name="TagID">File storage tag number.
      /// </param>
      /// <returns>Buffer containing the retreived tag data.</returns>
      public byte[] GetFileTag(string fileName, int TagID)
    {
      int aRetCode = 0;
      byte[] TagData = null;
      uint aTagDataSize = 0;
      CheckClosed();
      CheckActive();
      // First probe with a null buffer to learn the size. A result of 0 here means the tag is
      // empty, and the method returns null.
      aRetCode = SolFSImport.Storage6GetFileTag(m_Storage, fileName, (UInt16)TagID, null, ref aTagDataSize);
      if ((aRetCode == -22) || (aRetCode == ERROR_MORE_DATA))
      {
        // The array is allocated at exactly the reported byte size.
        TagData = new byte[(int)(aTagDataSize)];
        aRetCode = SolFSImport.Storage6GetFileTag(m_Storage, fileName, (UInt16)TagID, TagData, ref aTagDataSize);
      }
      CheckStorageResult(aRetCode);
      return TagData;
    }

      /// <summary>
      /// Sets file storage tag.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="TagID">File storage tag number.
      /// </param>
      /// <param name="TagData">File storage tag data.
      /// </param>
      public void SetFileTag(string fileName, int TagID, byte[] TagData)
    {
      CheckClosed();
      CheckActive();
      // TagData must not be null, because its length is read.
      CheckStorageResult(SolFSImport.Storage6SetFileTag(m_Storage, fileName, (UInt16)TagID, TagData, (uint)TagData.Length));
    }

      /// <summary>
      /// Removes specified file storage property.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="TagID">File storage tag number.
      /// </param>
      public void DeleteFileTag(string fileName, int TagID)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6DeleteFileTag(m_Storage, fileName, (UInt16)TagID));
    }

      /// <summary>
      /// Checks whether the tag with the specified name exists.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <returns>Returns true if the tag is existing; otherwise false.</returns>
      public bool FileTagExists(string fileName, string tagName)
    {
      bool exists;
      byte dataType;
      // This has no closed or active checks, unlike the other named-tag methods.
      CheckStorageResult(SolFSImport.Storage6GetFileTagDataType(m_Storage, fileName, tagName, out exists, out dataType));
      return exists;
    }

      /// <summary>
      /// Gets tag data type. The function checks whether the tag with the specified name exists.
      /// If the tag exists, then function returns true and tag data type.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <returns>Returns the Tag Data Type.</returns>
      public SolFSTagDataType GetFileTagDataType(string fileName, string tagName)
    {
      CheckClosed();
      CheckActive();
      bool exists;
      byte dataType;
      // The value is returned even if the tag does not exist; only the native result decides
      // whether this throws.
      CheckStorageResult(SolFSImport.Storage6GetFileTagDataType(m_Storage, fileName, tagName, out exists, out dataType));
      return (SolFSTagDataType)dataType;
    }

      /// <summary>
      /// Sets tag values.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <param name="value">Boolean value.
      /// </param>
      public void SetFileTagAsBool(string fileName, string tagName, bool value)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6SetFileTagAsBool(m_Storage, fileName, tagName,
              value));
    }

      /// <summary>
      /// Gets file tag as boolean.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <returns>Boolean value.</returns>
      public bool GetFileTagAsBool(string fileName, string tagName)
    {
      bool value = false;
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6GetFileTagAsBool(m_Storage, fileName, tagName,
                  out value));
      return value;
    }

      /// <summary>
      /// Sets file tag as string.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <param name="value">String value.
      /// </param>
      public void SetFileTagAsString(string fileName, string tagName, string value)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6SetFileTagAsString(m_Storage, fileName, tagName,
              value));
    }

      /// <summary>
      /// Gets File Tag as string.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <returns>String value</returns>
      public string GetFileTagAsString(string fileName, string tagName)
    {
      int aRetCode = 0;
      uint aValueSize = 0;
      string value = String.Empty;
      CheckClosed();
      CheckActive();
      // Size probe with a null buffer. A 0 result means an empty value, and the method returns an
      // empty string.
      aRetCode = SolFSImport.Storage6GetFileTagAsString(m_Storage, fileName, tagName,
                  null, ref aValueSize);
      if ((aRetCode == -22) || (aRetCode == ERROR_MORE_DATA))
      {
        // One extra character is added for the terminator. For example, a reported size of 10
        // gives a capacity of 11.
        StringBuilder tmpValue = new StringBuilder((int)(aValueSize + 1));
        aRetCode = SolFSImport.Storage6GetFileTagAsString(m_Storage, fileName, tagName,
                      tmpValue, ref aValueSize);
        value = tmpValue.ToString();
      }
      CheckStorageResult(aRetCode);
      return value;
    }

      /// <summary>
      /// Sets file tag as ANSI string.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <param name="value">ANSI string value.
      /// </param>
      public void SetFileTagAsAnsiString(string fileName, string tagName, string value)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6SetFileTagAsAnsiString(m_Storage, fileName, tagName, value));
    }

      /// <summary>
      /// Gets file tag as ANSI string.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <returns>ANSI string value.</returns>
      public string GetFileTagAsAnsiString(string fileName, string tagName)
    {
      int aRetCode = 0;
      uint aValueSize = 0;
      string value = String.Empty;
      CheckClosed();
      CheckActive();
      // The probe-then-read pattern is the same as for GetFileTagAsString.
      aRetCode = SolFSImport.Storage6GetFileTagAsAnsiString(m_Storage, fileName, tagName,
                  null, ref aValueSize);
      if ((aRetCode == -22) || (aRetCode == (int)ERROR_MORE_DATA))
      {
        StringBuilder tmpValue = new StringBuilder((int)(aValueSize + 1));
        aRetCode = SolFSImport.Storage6GetFileTagAsAnsiString(m_Storage, fileName, tagName,
                      tmpValue, ref aValueSize);
        value = tmpValue.ToString();
      }
      CheckStorageResult(aRetCode);
      return value;
    }

      /// <summary>
      /// Sets file tag as date and time.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <param name="value">Date and time value.
      /// </param>
      public void SetFileTagAsDateTime(string fileName, string tagName, DateTime value)
    {
      CheckClosed();
      CheckActive();
      // Tag times are stored as UTC FILETIME ticks and read back as local time.
      CheckStorageResult(SolFSImport.Storage6SetFileTagAsDateTime(m_Storage, fileName, tagName, value.ToUniversalTime().ToFileTime()));
    }

      /// <summary>
      /// Gets file tag as date and time.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <returns>Date and time value.
      /// </returns>
      public DateTime GetFileTagAsDateTime(string fileName, string tagName)
    {
      long value = 0;
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6GetFileTagAsDateTime(m_Storage, fileName, tagName,
                  out value));
      // The conversion is the inverse of SetFileTagAsDateTime.
      return DateTime.FromFileTime(value).ToLocalTime();
    }

      /// <summary>
      /// Sets file tag as integer.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <param name="value">Integer value.
      /// </param>
      public void SetFileTagAsNumber(string fileName, string tagName, long value)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6SetFileTagAsNumber(m_Storage, fileName, tagName, value));
    }     

      /// <summary>
      /// Gets the file tag as number.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      /// <returns>Integer value.</returns>
      public long GetFileTagAsNumber(string fileName, string tagName)
    {
      long value = 0;
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6GetFileTagAsNumber(m_Storage, fileName, tagName,
                  out value));
      return value;
    }

      /// <summary>
      /// Deletes file tag with the specified name from the open storage file.
      /// </summary>
      /// <param name="fileName">Input. The name of the file.
      /// </param>
      /// <param name="tagName">File storage tag name.
      /// </param>
      public void DeleteFileTag(string fileName, string tagName)
    {
      CheckClosed();
      CheckActive();
      CheckStorageResult(SolFSImport.Storage6DeleteFileTagByName(m_Storage, fileName, tagName));
    }

      /// <summary>
      /// Retrieves the first file or directory in the specified directory that matches the query.
      /// </summary>
      /// <param name="directory">Input. The directory to search in.
      /// </param>
      /// <param name="query">Search query to filter files and directories.
      /// </param>
      /// <param name="flags">Searching flags which specify set of files and directories should be processed.
      /// </param>
      /// <param name="search">Output. Reference to the TStorageSearch structure.
      /// </param>
      ///<returns>
      ///Returns status of file search first 
      ///</returns>
      public bool FindByQueryFirst(string directory, string query, Int32 flags, StorageSearch search)
      {
          int aretCode = 0;
          this.CheckClosed();
          this.CheckActive();
          // No-match codes are handled as in FindFirst: they return false rather than throwing.
          aretCode = SolFSImport.Storage6FindByQueryFirst(this.m_Storage, directory, query, (uint)flags, search.m_Search);
          if ((aretCode != 0) && (aretCode != -12) && (aretCode != ERROR_NO_MORE_FILES) && (aretCode != ERROR_FILE_NOT_FOUND))
          {
              CheckStorageResult(aretCode);
          }
          return ((aretCode != -12) && (aretCode != ERROR_NO_MORE_FILES) && (aretCode != ERROR_FILE_NOT_FOUND));
      }

    /// <summary>
    /// The native storage handle is zero whenever no container is open.
    /// </summary>
    protected nint m_Storage = IntPtr.Zero;
    /// <summary>
    /// This lock is per instance and recursive for its owner. Open(StorageOpenMode) holds it while
    /// calling Create, Open and CreateCB, which take it again.
    /// </summary>
    protected Mutex m_Lock;
    /// <summary>
    /// Ordered by error code: entry i belongs to code -(i + 1). Inserting or removing an entry
    /// shifts every message after it.
    /// </summary>
    protected static String[] ErrorStrings
      = {
        "Invalid storage file",
        "Invalid page size",
        "Storage file corrupted",
        "Too many transactions commiting",
        "File or directory already exists",
        "Active transaction already exists",
        "Tag already exists in the file",
        "File not found",
        "Path not found",
        "Sharing violation",
        "Seek beyond EOF",
        "No more files",
        "Invalid file name",
        "Can not perform this opeartion on active storage",
        "Can not perform this opeartion on not active storage",
        "Invalid password",
        "Can not perform this opeartion on read only storage"
        , "You can't use custom encryption because encryption handlers have not been set"
        , "Out of memory"
        , "Symbolic link destination file not found"
        , "File is not a symbolic link"
        , "Buffer is too small to contain the requested value"
        , "Corrupted compressed data"
        , "Invalid parameter"
        , "Storage full"
        , "Interrupted by user"
        , "Tag not found"
        , "Directory not empty"
        , "Handle already closed"
        , "Invalid file/stream handle"
        , "Access to file/stream is denied"
        , "You can't use custom encryption because compression handlers have not been set"
        , "Operation not implemented"
        , "Valid license key is not provided"
        , "Driver is not installed"
        , "License key expired"
        ,
        "The storage file was created by the new version of CBFS Storage"};
    protected bool m_Active;
    protected bool m_Closed;

    /// <summary>
    /// The progress handler may be swapped at any time. Native code calls it through the fixed
    /// m_OnProgressFunc thunk.
    /// </summary>
    public SolFSProgressEvent OnProgress
    {
        get
        {
            return m_OnProgress;
        }
        set
        {
            m_OnProgress = value;
        }
    }

    public SolFSDataDecompressEvent OnDataDecompress
    {
        get
        {
            return m_OnDataDecompress;
        }
        // Handler setters that feed native create or open calls throw while active. The native
        // side received the thunks at open time, and Opened decided then whether to install them.
        set
        {
            CheckNotActive();
            m_OnDataDecompress = value;
        }
    }
    public SolFSDataCompressEvent OnDataCompress
    {
        get
        {
            return m_OnDataCompress;
        }
        set
        {
            CheckNotActive();
            m_OnDataCompress = value;
        }
    }
    public SolFSDataCryptEvent OnDataDecrypt
    {
        get
        {
            return m_OnDataDecrypt;
        }
        set
        {
            CheckNotActive();
            m_OnDataDecrypt = value;
        }
    }
    public SolFSDataCryptEvent OnDataEncrypt
    {
        get
        {
            return m_OnDataEncrypt;
        }
        set
        {
            CheckNotActive();
            m_OnDataEncrypt = value;
        }
    }
    public SolFSHashCalculateEvent OnHashCalculate
    {
        get
        {
            return m_OnHashCalculate;
        }
        set
        {
            CheckNotActive();
            m_OnHashCalculate = value;
        }
    }
    public SolFSKeyDeriveEvent OnKeyDerive
    {
        get
        {
            return m_OnKeyDerive;
        }
        set
        {
            CheckNotActive();
            m_OnKeyDerive = value;
        }
    }
    public SolFSParentGetSizeEvent OnParentGetSize
    {
        get
        {
            return m_OnParentGetSize;
        }
        // Unlike the other handlers, this one may change while active: it is re-sent to native
        // code immediately.
        set
        {
            this.m_OnParentGetSize = value;
            // Re-sends the parent-size mode so the new callback takes effect on the open storage.
            if (this.Active)
            {
                SetUseParentSize(m_UseParentSize);
            }
        }
    }
    public SolFSFileWriteEvent OnFileWrite
    {
        get
        {
            return m_OnFileWrite;
        }
        set
        {
            CheckNotActive();
            m_OnFileWrite = value;
        }
    }
    public SolFSFileReadEvent OnFileRead
    {
        get
        {
            return m_OnFileRead;
        }
        set
        {
            CheckNotActive();
            m_OnFileRead = value;
        }
    }
    public SolFSFileSetSizeEvent OnFileSetSize
    {
        get
        {
            return m_OnFileSetSize;
        }
        set
        {
            CheckNotActive();
            m_OnFileSetSize = value;
        }
    }
    public SolFSFileGetSizeEvent OnFileGetSize
    {
        get
        {
            return m_OnFileGetSize;
        }
        set
        {
            CheckNotActive();
            m_OnFileGetSize = value;
        }
    }
    public SolFSFileDeleteEvent OnFileDelete
    {
        get
        {
            return m_OnFileDelete;
        }
        set
        {
            CheckNotActive();
            m_OnFileDelete = value;
        }
    }
    public SolFSFileCloseEvent OnFileClose
    {
        get
        {
            return m_OnFileClose;
        }
        set
        {
            CheckNotActive();
            m_OnFileClose = value;
        }
    }
    public SolFSFileFlushEvent OnFileFlush
    {
        get
        {
            return m_OnFileFlush;
        }
        set
        {
            CheckNotActive();
            m_OnFileFlush = value;
        }
    }
    public SolFSFileOpenEvent OnFileOpen
    {
        get
        {
            return m_OnFileOpen;
        }
        set
        {
            CheckNotActive();
            m_OnFileOpen = value;
        }
    }
    public SolFSFileCreateEvent OnFileCreate
    {
        get
        {
            return m_OnFileCreate;
        }
        set
        {
            CheckNotActive();
            m_OnFileCreate = value;
        }
    }
    public IntPtr Handle
    {
        get
        {
            return m_Storage;
        }
    }
    public bool UseSystemCache
    {
        get
        {
            return m_UseSystemCache;
        }
        set
        {
            m_UseSystemCache = value;
        }
    }
    /// <summary>
    /// Open storage reports its live flags. When closed, the flags are read from the file named by
    /// m_FileName, which must then exist as a valid container.
    /// </summary>
    UInt32 GetFlags()
    {
      byte aEncryption;
      Int64 aCreationTime;
      char PathSeparator;
      UInt32 PageCount, PartSize, MaxNameSize, FilesCount, Flags = 0;
      if (m_Active)
      {
        CheckStorageResult(SolFSImport.Storage6GetInfo(m_Storage, out PageCount, out PartSize, out FilesCount, out Flags, out MaxNameSize, out aEncryption, out PathSeparator, out aCreationTime, null, 0));
      }
      else
      {
        CheckStorageResult(SolFSImport.Storage6IsValidStorage(m_FileName, out PageCount, out PartSize, out FilesCount, out Flags, out MaxNameSize, out aEncryption, null, 0));
      }
      return Flags;
    }    
    public bool IsCorrupted
    {
        get
        {
            // Bit 0x2 of the storage flags marks corruption.
            return ((this.GetFlags() & 0x00000002) != 0);
        }
    }
    public int MaxNonPagedNameLength
    {
        get
        {
            return (int)this.m_MaxNonPagedNameLength;
        }
        set
        {
            CheckNotActive();
            m_MaxNonPagedNameLength = (uint)value;
        }
    }
    public bool UseTransactions
    {
        get
        {
            return m_UseTransactions;
        }
        set
        {
            CheckClosed();
            CheckNotActive();
            m_UseTransactions = value;
        }
    }
    public bool UseAccessTime
    {
        get
        {
            return m_UseAccessTime;
        }
        set
        {
            CheckClosed();
            CheckNotActive();
            m_UseAccessTime = value;
        }
    }
    /// <summary>
    /// Caches the value and, when open, pushes it to native code along with the callback, if one is
    /// set.
    /// </summary>
    private void SetUseParentSize(bool Value)
    {
        this.m_UseParentSize = Value;
        if (this.m_Active)
        {
            if (m_OnParentGetSize != null)
            {
                CheckStorageResult(SolFSImport.Storage6SetUseParentSize(m_Storage, m_UseParentSize, m_This, m_OnParentGetSizeFunc));
            }
            else
            {
                CheckStorageResult(SolFSImport.Storage6SetUseParentSize(m_Storage, m_UseParentSize, IntPtr.Zero, null));
            }
        }        
    }
    public bool UseParentSize
    {
        get
        {
            if (this.m_Active) 
            {
                // While open, the cached value is refreshed from flag bit 0x400000 on every read.
                this.m_UseParentSize = (this.GetFlags() & 0x00400000) != 0;
            }
            return this.m_UseParentSize;
        }
        set
        {
            this.SetUseParentSize(value);
        }
        
    }
    public virtual bool ReadOnly
    {
        get
        {
            CheckClosed();
            // The getter reports flag bit 0x10000 from the container, not m_ReadOnly. The setter
            // only affects the next Open(StorageOpenMode).
            return ((this.GetFlags() & 0x00010000) != 0);
        }
        set
        {
            CheckClosed();
            CheckNotActive();
            m_ReadOnly = value;
        }
    }
    public char PathSeparator
    {
        get
        {
            return m_PathSeparator;
        }
        set
        {
            CheckClosed();
            CheckNotActive();
            m_PathSeparator = value;
        }
    }
    public string StoragePassword
    {
        get
        {
            return m_StoragePassword;
        }
        set
        {
            CheckClosed();
            CheckNotActive();
            // Null is stored as an empty string, so the length-based calls always get a non-null
            // password.
            if (value != null)
            {
                m_StoragePassword = value;
            }
            else
            {
                m_StoragePassword = String.Empty;
            }
        }
    }
    public string FilesPassword
    {
        get
        {
            return m_FilesPassword;
        }
        set
        {
            CheckClosed();
            if (value != null)
            {
                m_FilesPassword = value;
            }
            else
            {
                m_FilesPassword = String.Empty;
            }
        }
    }
    public int PageSize
    {
        get
        {
            return (int)m_PageSize;
        }
        set
        {
            CheckClosed();
            CheckNotActive();
            m_PageSize = (uint)value;
        }
    }
    public string Logo
    {
      get
      {
        return m_Logo;
      }
      set
      {
        // When open, the change is written to the container first. The local copy is updated only
        // if that succeeds.
        if (m_Active)
        {
          CheckStorageResult(SolFSImport.Storage6SetLogo(m_Storage, value));
        }
        m_Logo = value;
      }
    }
    public DateTime LastWriteTime
    {
      get
      {
        CheckActive();
        byte aEncryption;
        Int64 aCreationTime;
        char PathSeparator;
        UInt32 PageCount, PartSize, MaxNameSize, FilesCount, Flags = 0;
        // The value read is the creation-time slot of the storage info, as a FILETIME.
        CheckStorageResult(SolFSImport.Storage6GetInfo(m_Storage, out PageCount, out PartSize, out FilesCount, out Flags, out MaxNameSize, out aEncryption, out PathSeparator, out aCreationTime, null, 0));
        return DateTime.FromFileTime(aCreationTime).ToLocalTime();
      }
    }
    public string FileName
    {
      get
      {
        return m_FileName;
      }
      set
      {
        CheckClosed();
        CheckNotActive();
        if (value != null)
        {
          m_FileName = value;
        }
        else
        {
          m_FileName = String.Empty;
        }
      }
    }
    public SolFSEncryption StorageEncryption
    {
      get
      {
        return m_StorageEncryption;
      }
      set
      {
        CheckClosed();
        CheckNotActive();
        m_StorageEncryption = value;
      }
    }
    public SolFSEncryption FilesEncryption
    {
      get
      {
        return m_FilesEncryption;
      }
      set
      {
        CheckClosed();
        m_FilesEncryption = value;
      }
    }
    public int CompressionLevel
    {
      get
      {
        return (int)m_CompressionLevel;
      }
      set
      {
        CheckClosed();
        m_CompressionLevel = (uint)value;
      }
    }
    public SolFSCompression Compression
    {
      get
      {
        return m_Compression;
      }
      set
      {
        CheckClosed();
        m_Compression = value;
      }
    }
    public virtual int AutoCompact
    {
      get
      {
        uint aPercent = 0;
        CheckClosed();
        CheckActive();
        // The getter always asks the container, so it throws when not active. The setter accepts a
        // value while inactive and keeps it for the next open.
        CheckStorageResult(SolFSImport.Storage6GetAutoCompact(this.m_Storage, out aPercent));
        return (int)aPercent;
      }
      set
      {
        CheckClosed();
        if (m_Active)
        {
          CheckStorageResult(SolFSImport.Storage6SetAutoCompact(this.m_Storage, (uint)value, IntPtr.Zero, null));
        }
        m_AutoCompact = (uint)value;
      }
    }
    public virtual bool CaseSensitive
    {
      get
      {
        return m_CaseSensitive;
      }
      set
      {
        CheckClosed();
        m_CaseSensitive = value;
        return;
      }
    }
    public virtual bool FixedSize
    {
      get
      {
        CheckClosed();
        return m_FixedSize;
      }
    }
    public bool Active
    {
        get
        {
            return m_Active;
        }
    }
    public bool Closed
    {
        get
        {
            return m_Closed;
        }
    }
    public Int64 Size
    {
      get
      {
        CheckClosed();
        CheckActive();
        Boolean FixedSize;
        UInt64 aSize, FreeSpace, MaxSize;
        CheckStorageResult(SolFSImport.Storage6GetSizes(m_Storage, out FixedSize, out aSize, out FreeSpace, out MaxSize));
        return (Int64)aSize;
      }
        set 
        {
            CheckClosed();
            CheckActive();
            // Resizing reports progress through the OnProgress handler.
            CheckStorageResult(SolFSImport.Storage6SetSize(this.m_Storage, (ulong)value,
                        this.m_This, this.m_OnProgressFunc));
        }
    }
    public Int64 FreeSpace
    {
      get
      {
        CheckClosed();
        CheckActive();
        Boolean FixedSize;
        UInt64 aSize, aFreeSpace, MaxSize;
        CheckStorageResult(SolFSImport.Storage6GetSizes(m_Storage, out FixedSize, out aSize, out aFreeSpace, out MaxSize));
        return (Int64)aFreeSpace;
      }
    }
    public Int64 MaxSize
    {
      get
      {
        CheckClosed();
        CheckActive();
        Boolean FixedSize;
        UInt64 aSize, FreeSpace;
        // The getter also refreshes m_MaxSize from the container.
        CheckStorageResult(SolFSImport.Storage6GetSizes(m_Storage, out FixedSize, out aSize, out FreeSpace, out m_MaxSize));
        return (Int64)m_MaxSize;
      }
      set
      {
        // The value is cached first. When not active, it is applied only if the next open creates
        // a new container.
        m_MaxSize = (ulong)value;
        if (m_Active)
        {
          CheckStorageResult(SolFSImport.Storage6SetMaxSize(m_Storage, m_MaxSize, m_This, m_OnProgressFunc));
        }
      }
    }
    public Int64 CurrentSize
    {
      get
      {
        CheckClosed();
        CheckActive();
        Boolean FixedSize;
        UInt64 aCurrentSize, CurrentFreeSpace, CurrentMaxSize;
        CheckStorageResult(SolFSImport.Storage6GetCurrentSizes(m_Storage, out FixedSize, out aCurrentSize, out CurrentFreeSpace, out CurrentMaxSize));
        return (Int64)aCurrentSize;
      }
    }
    public Int64 CurrentFreeSpace
    {
      get
      {
        CheckClosed();
        CheckActive();
        Boolean FixedSize;
        UInt64 PCurrentSize, aCurrentFreeSpace, CurrentMaxSize;
        CheckStorageResult(SolFSImport.Storage6GetCurrentSizes(m_Storage, out FixedSize, out PCurrentSize, out aCurrentFreeSpace, out CurrentMaxSize));
        return (Int64)aCurrentFreeSpace;
      }
    }
    #region Protected and Private Function
    /// <summary>
    /// Native entry point for the custom hash handler. Like every callback below, it looks up the
    /// instance from UserData and returns 0 when no handler is set. Any managed exception is turned
    /// into InternalError (-37), so that no exception unwinds into native frames.
    /// </summary>
    protected static int SolFSHashCalculate(IntPtr UserData, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] Password, uint PasswordSize, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Salt, uint SaltSize, [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] byte[] Hash, uint HashSize)
    {
      int aRetCode = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnHashCalculate != null))
        {
          aStorage.m_OnHashCalculate(aStorage, Password, Salt, Hash, ref aRetCode);
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    protected static int SolFSKeyDerive(IntPtr UserData, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] Password, uint PasswordSize, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Salt, uint SaltSize, [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] byte[] Key, uint KeySize)
    {
      int aRetCode = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnKeyDerive != null))
        {
          aStorage.m_OnKeyDerive(aStorage, Password, Salt, Key, ref aRetCode);
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    /// <summary>
    /// The native side passes the file slot by reference. It is cleared to zero only when the
    /// handler reports success, so a failed close leaves the native handle value intact. The value
    /// is narrowed to uint, so handlers only ever see 32-bit file indexes.
    /// </summary>
    protected static int SolFSFileClose(IntPtr UserData, ref nuint File)
    {
      int aRetCode = 0;
      try
      {
        uint aFileIndex = (uint)File;
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnFileClose != null))
        {
          aStorage.m_OnFileClose(aStorage, ref aFileIndex, ref aRetCode);
          if (aRetCode == 0)
            File = UIntPtr.Zero;
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    /// <summary>
    /// The handler reports the produced length through an int out parameter, which is copied back
    /// into the native OutDataSize. The size is written back only when a handler exists; otherwise
    /// the native value is left as received.
    /// </summary>
    protected static int SolFSDataCompress(IntPtr UserData, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] InData, uint InDataSize, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] OutData, ref uint OutDataSize, uint CompressionLevel)
    {
      int aRetCode = 0;
      int OutDataSizeTemp = (int)OutDataSize;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnDataCompress != null))
        {
          aStorage.m_OnDataCompress(aStorage, InData, OutData, out OutDataSizeTemp, CompressionLevel, ref aRetCode);
          OutDataSize = (uint)OutDataSizeTemp;
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    /// <summary>
    /// File starts at zero so that a missing handler, a failing handler or an exception all hand
    /// native code an empty handle. The index chosen by the handler is published only when aRetCode
    /// is 0.
    /// </summary>
    protected static int SolFSFileCreate(IntPtr UserData, String FileName, out nuint File, [MarshalAs(UnmanagedType.I1)] bool Overwrite)
    {
      int aRetCode = 0;
      File = UIntPtr.Zero;
      try
      {
        uint aFileIndex = 0;
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnFileCreate != null))
        {
          aStorage.m_OnFileCreate(aStorage, FileName, ref aFileIndex, Overwrite, ref aRetCode);
          if (aRetCode == 0)
            File = aFileIndex;
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    /// <summary>
    /// This mirrors SolFSDataCompress: the decompressed length is copied back only when a handler
    /// ran.
    /// </summary>
    protected static int SolFSDataDecompress(IntPtr UserData, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] InData, uint InDataSize, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] OutData, ref uint OutDataSize)
    {
      int aRetCode = 0;
      int OutDataSizeTemp = (int)OutDataSize;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnDataDecompress != null))
        {
          aStorage.m_OnDataDecompress(aStorage, InData, OutData, out OutDataSizeTemp, ref aRetCode);
          OutDataSize = (uint)OutDataSizeTemp;
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    protected static int SolFSDecryptData(IntPtr UserData, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] Key, uint KeySize, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Salt1, uint Salt1Size, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] Salt2, uint Salt2Size, [In] [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] byte[] Data, uint DataSize)
    {
      int aRetCode = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnDataDecrypt != null))
        {
          aStorage.m_OnDataDecrypt(aStorage, Key, Salt1, Salt2, Data, ref aRetCode);
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    protected static int SolFSFileDelete(IntPtr UserData, String FileName)
    {
      int aRetCode = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnFileDelete != null))
          aStorage.m_OnFileDelete(aStorage, FileName, ref aRetCode);
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    protected static int SolFSEncryptData(IntPtr UserData, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] Key, uint KeySize, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Salt1, uint Salt1Size, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] Salt2, uint Salt2Size, [In] [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] byte[] Data, uint DataSize)
    {
      int aRetCode = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnDataEncrypt != null))
        {
          aStorage.m_OnDataEncrypt(aStorage, Key, Salt1, Salt2, Data, ref aRetCode);
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    /// <summary>
    /// The native nuint handle is narrowed to the uint index that handlers received from
    /// OnFileCreate or OnFileOpen.
    /// </summary>
    protected static int SolFSFileFlush(IntPtr UserData, nuint File)
    {
      int aRetCode = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnFileFlush != null))
        {
          aStorage.m_OnFileFlush(aStorage, (uint)File, ref aRetCode);
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    /// <summary>
    /// Size is zeroed before the lookup, so the out value is defined even when no handler is set or
    /// an exception is caught.
    /// </summary>
    protected static int SolFSFileGetSize(IntPtr UserData, nuint File, out UInt64 Size)
    {
      int aRetCode = 0;
      Size = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnFileGetSize != null))
        {
          aStorage.m_OnFileGetSize(aStorage, (uint)File, ref Size, ref aRetCode);
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    /// <summary>
    /// The event supplies a single free-space figure. On success, the same figure is also reported
    /// as the total size. Both outputs stay 0 on failure.
    /// </summary>
    protected static int SolFSGetParentSize(IntPtr UserData, String FileName, nuint File, out UInt64 TotalSize, out UInt64 FreeSpace)
    {
      int aRetCode = 0;
      TotalSize = 0;
      FreeSpace = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnParentGetSize != null))
        {
          aStorage.m_OnParentGetSize(aStorage, FileName, (uint)File, out FreeSpace, ref aRetCode);
          if (aRetCode == 0)
          {
            TotalSize = FreeSpace;
          }
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    /// <summary>
    /// No handler is consulted here. Apart from the instance lookup, this always returns 0 and
    /// leaves ReadOnly as native code passed it.
    /// </summary>
    protected static int SolFSIsCompactAllowed(IntPtr UserData, [MarshalAs(UnmanagedType.I1)] ref bool ReadOnly)
    {
      int aRetCode = 0;
      try
      {
        GetFromHash(UserData);
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    /// <summary>
    /// This goes through the OnFileOpen property rather than the field; the getter returns the same
    /// field. The handler may clear or set ReadOnly, and that change flows back by reference.
    /// </summary>
    protected static int SolFSFileOpen(IntPtr UserData, String FileName, out nuint File, [MarshalAs(UnmanagedType.I1)] ref bool ReadOnly)
    {
      int aRetCode = 0;
      File = UIntPtr.Zero;
      try
      {
        uint aFileIndex = 0;
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.OnFileOpen != null))
        {
          aStorage.OnFileOpen(aStorage, FileName, ref aFileIndex, ref ReadOnly, ref aRetCode);
          if (aRetCode == 0)
            File = aFileIndex;
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    /// <summary>
    /// The progress callback has no status result. Exceptions are swallowed so that they never
    /// reach native code. Stop is passed by reference, so the handler can request cancellation when
    /// CanStop is true.
    /// </summary>
    protected static void SolFSProgress(IntPtr UserData, uint Operation, uint Progress, uint Total, [MarshalAs(UnmanagedType.I1)] bool CanStop, [MarshalAs(UnmanagedType.I1)] ref bool Stop)
    {
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.OnProgress != null))
        {
          aStorage.OnProgress(aStorage, Operation, Progress, Total, CanStop, ref Stop);
        }
      }
      catch
      {

      }
    }
    /// <summary>
    /// Buffer is sized by Count through SizeParamIndex 3, so handlers must not assume a larger
    /// array.
    /// </summary>
    protected static int SolFSFileRead(IntPtr UserData, nuint File, Int64 Offset, [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] Buffer, uint Count)
    {
      int aRetCode = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnFileRead != null))
        {
          aStorage.m_OnFileRead(aStorage, (uint)File, Offset, Buffer, Count, ref aRetCode);
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    protected static int SolFSFileSetSize(IntPtr UserData, nuint File, UInt64 NewSize)
    {
      int aRetCode = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnFileSetSize != null))
        {
          aStorage.m_OnFileSetSize(aStorage, (uint)File, NewSize, ref aRetCode);
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    protected static int SolFSFileWrite(IntPtr UserData, nuint File, Int64 Offset, [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] Buffer, uint Count)
    {
      int aRetCode = 0;
      try
      {
        SolFSStorage aStorage = GetFromHash(UserData);
        if ((aStorage != null) && (aStorage.m_OnFileWrite != null))
        {
          aStorage.m_OnFileWrite(aStorage, (uint)File, Offset, Buffer, Count, ref aRetCode);
        }
      }
      catch
      {
        aRetCode = InternalError;
      }
      return aRetCode;
    }
    protected String getSeparatorString()
    {
      return new String(m_PathSeparator, 1);
    }
    #endregion
    #region Constructor and Destructor.
      /// <summary>
      /// Initializes the storage object.
      /// </summary>
    public void Init()
    {
      this.m_Lock = new Mutex();
      this.m_ReadOnly = false;
      this.m_UseTransactions = false;
      this.m_UseAccessTime = false;
      // The defaults are a 512-byte page, a 25 auto-compact setting, no encryption or compression,
      // and backslash as the separator.
      this.m_UseSystemCache = true;
      this.m_PathSeparator = '\\';
      this.m_FileName = String.Empty;
      this.m_Logo = String.Empty;
      this.m_FilesPassword = String.Empty;
      this.m_StoragePassword = String.Empty;
      this.m_FilesEncryption = SolFSEncryption.ecNoEncryption;
      this.m_StorageEncryption = SolFSEncryption.ecNoEncryption;
      this.m_Compression = SolFSCompression.crNoCompression;
      this.m_AutoCompact = 25;
      this.m_PageSize = 512;
      this.m_PartSize = 0;
      this.m_MaxSize = 0;
      this.m_CompressionLevel = 0;
      this.m_FixedSize = false;
      this.m_CaseSensitive = false;
      this.m_Closed = false;
      this.m_Storage = IntPtr.Zero;
      this.m_UseParentSize = false;
      m_OnFileCreate = null;
      m_OnFileOpen = null;
      m_OnFileClose = null;
      m_OnFileFlush = null;
      m_OnFileDelete = null;
      m_OnFileGetSize = null;
      m_OnFileSetSize = null;
      m_OnFileRead = null;
      m_OnFileWrite = null;
      m_OnFileDelete = null;
      m_OnKeyDerive = null;
      m_OnDataEncrypt = null;
      m_OnDataDecrypt = null;
      m_OnDataCompress = null;
      m_OnDataDecompress = null;
      // The delegates are kept in fields for as long as the instance lives. Native code holds only
      // function pointers to them, and a delegate that the garbage collector reclaimed would leave
      // those pointers dangling.
      this.m_OnFileCreateFunc = new SolFSImport.SolFSFileCreateFunc(SolFSFileCreate);
      this.m_OnFileOpenFunc = new SolFSImport.SolFSFileOpenFunc(SolFSFileOpen);
      this.m_OnFileCloseFunc = new SolFSImport.SolFSFileCloseFunc(SolFSFileClose);
      this.m_OnFileFlushFunc = new SolFSImport.SolFSFileFlushFunc(SolFSFileFlush);
      this.m_OnFileGetSizeFunc = new SolFSImport.SolFSFileGetSizeFunc(SolFSFileGetSize);
      this.m_OnFileSetSizeFunc = new SolFSImport.SolFSFileSetSizeFunc(SolFSFileSetSize);
      this.m_OnFileReadFunc = new SolFSImport.SolFSFileReadFunc(SolFSFileRead);
      this.m_OnFileWriteFunc = new SolFSImport.SolFSFileWriteFunc(SolFSFileWrite);
      this.m_OnFileDeleteFunc = new SolFSImport.SolFSFileDeleteFunc(SolFSFileDelete);
      this.m_OnParentGetSizeFunc = new SolFSImport.SolFSParentGetSizeFunc(SolFSGetParentSize);
      this.m_OnHashCalculateFunc = new SolFSImport.SolFSHashCalculateFunc(SolFSHashCalculate);
      this.m_OnKeyDeriveFunc = new SolFSImport.SolFSKeyDeriveFunc(SolFSKeyDerive);
      this.m_OnDataEncryptFunc = new SolFSImport.SolFSDataCryptFunc(SolFSEncryptData);
      this.m_OnDataDecryptFunc = new SolFSImport.SolFSDataCryptFunc(SolFSDecryptData);
      this.m_OnDataCompressFunc = new SolFSImport.SolFSDataCompressFunc(SolFSDataCompress);
      this.m_OnDataDecompressFunc = new SolFSImport.SolFSDataDecompressFunc(SolFSDataDecompress);
      this.m_OnProgressFunc = new SolFSImport.SolFSProgressFunc(SolFSProgress);
      CreateHash();
    }
      /// <summary>
      /// Releases the handle registered for this instance.
      /// </summary>
    protected void FreeHash()
    {
      lock (g_Storages)
      if (m_This != IntPtr.Zero)
      {
        GCHandle aItem = (GCHandle)g_Storages[((IntPtr)(m_This)).ToInt32()];
        g_Storages.Remove(((IntPtr)(m_This)).ToInt32());
        aItem.Free();
        m_This = IntPtr.Zero;
      }
    }
    /// <summary>
    /// Registers this instance under a random positive int key and stores that key in m_This.
    /// Native callbacks receive only this key, never a managed reference. The loop redraws until
    /// the key is unused, so two live instances never share one. The GCHandle keeps the instance
    /// reachable until FreeHash releases it.
    /// </summary>
    protected void CreateHash()
    {
      int aKey = 0;    
      Random rnd = new Random();
      Monitor.Enter(g_Storages);
      try
      {        
        do
        {
          aKey = rnd.Next();
        }
        while (g_Storages[aKey] != null);
        // A normal (non-pinned) handle is enough, because only the key crosses into native code;
        // the object itself may still move.
        GCHandle aItem = GCHandle.Alloc(this);
        g_Storages.Add(aKey, aItem);        
        m_This = new IntPtr(aKey);        
      }
      finally
      {
        Monitor.Exit(g_Storages);
      }
    }
    /// <summary>
    /// Resolves the key that native code passes back as UserData to the owning instance. The key
    /// must still be registered. After FreeHash removes it, the Hashtable indexer returns null, and
    /// unboxing null to GCHandle throws; every callback catches that and reports InternalError.
    /// </summary>
    protected static SolFSStorage GetFromHash(IntPtr hash)
    {
      return ((SolFSStorage)(((GCHandle)g_Storages[hash.ToInt32()]).Target));
    }
    /// <summary>
    /// Used on dispose. m_Closed is set only after Close returns, and from then on every
    /// CheckClosed call throws ObjectDisposedException.
    /// </summary>
    protected virtual void FinalClose()
    {
      Close(true);
      m_Closed = true;
    }
      /// <summary>
      /// Closes the open page file.
      /// </summary>
    public virtual void Close()
    {
      Close(false);
    }
      /// <summary>
      /// Closes the open page file.
      /// </summary>
    public virtual void Close(bool force)
    {
      // Taken here so a close cannot interleave with Create or Open on the same instance.
      m_Lock.WaitOne();
      try
      {
        if (m_Storage != IntPtr.Zero)
        {
          CheckStorageResult(SolFSImport.Storage6Close(m_Storage));
          m_Storage = IntPtr.Zero;
          m_Active = false;
        }
        FreeHash();
      }
      finally
      {
        m_Lock.ReleaseMutex();
      }  
        }
        #endregion 
    
    #region Validation CB
    /// <summary>
    /// True as soon as any one I/O handler is set. That single handler switches the instance to
    /// callback mode, and CheckCB then demands the rest.
    /// </summary>
    protected bool IsCB()
    {
      return ((m_OnFileCreate != null) 
                || (m_OnFileOpen != null) 
                || (m_OnFileDelete != null) 
                || (m_OnFileClose != null) 
                || (m_OnFileFlush != null) 
                || (m_OnFileGetSize != null) 
                || (m_OnFileSetSize != null) 
                || (m_OnFileRead != null) 
                || (m_OnFileWrite != null));
    }
    /// <summary>
    /// Throws for the last missing handler in this order, so with several missing only one is
    /// named. OnFileDelete is not required.
    /// </summary>
    protected void CheckCB()
    {
      string aHandler = null;
      if (m_OnFileCreate == null)
        aHandler = "OnFileCreate";
      if (m_OnFileOpen == null)
        aHandler = "OnFileOpen";
      if (m_OnFileClose == null)
        aHandler = "OnFileClose";
      if (m_OnFileFlush == null)
        aHandler = "OnFileFlush";
      if (m_OnFileGetSize == null)
        aHandler = "OnFileGetSize";
      if (m_OnFileSetSize == null)
        aHandler = "OnFileSetSize";
      if (m_OnFileRead == null)
        aHandler = "OnFileRead";
      if (m_OnFileWrite == null)
        aHandler = "OnFileWrite";
      if (aHandler != null)
        throw new ESolFSError(String.Format("Event handler for {0} not defined", aHandler));
    }
    protected bool IsEncryptionCB()
    {
      return ((m_OnHashCalculate != null) 
                || (m_OnKeyDerive != null) 
                || (m_OnDataEncrypt != null) 
                || (m_OnDataDecrypt != null));
    }
    /// <summary>
    /// Encryption handlers must come as a pair: setting only one of encrypt and decrypt throws.
    /// Hash and key-derive handlers are optional.
    /// </summary>
    protected void CheckEncryptionCB()
    {
      string aHandler = null;
      if (m_OnDataEncrypt == null)
        aHandler = "OnDataEncrypt";
      if (m_OnDataDecrypt == null)
        aHandler = "OnDataDecrypt";
      if (aHandler != null)
        throw new ESolFSError(String.Format("Event handler for {0} not defined", aHandler));
    }
    protected bool IsCompressionCB()
    {
      return ((m_OnDataCompress != null) 
                || (m_OnDataDecompress != null));
    }
    /// <summary>
    /// Compression handlers must come as a pair; one without the other throws.
    /// </summary>
    protected void CheckCompressionCB()
    {
      string aHandler = null;
      if (m_OnDataCompress == null)
        aHandler = "OnDataCompress";
      if (m_OnDataDecompress == null)
        aHandler = "OnDataDecompress";
      if (aHandler != null)
        throw new ESolFSError(String.Format("Event handler for {0} not defined", aHandler));
    }
    #endregion

    #region Primary Check
    /// <summary>
    /// -15 maps to "Can not perform this opeartion on not active storage".
    /// </summary>
    protected void CheckActive()
    {
        if (!m_Active)
            CheckStorageResult(-15);
    }
    /// <summary>
    /// -14 maps to "Can not perform this opeartion on active storage". Setters that feed native
    /// create or open parameters use this.
    /// </summary>
    protected void CheckNotActive()
    {
      if (m_Active)
        CheckStorageResult(-14);
    }
    /// <summary>
    /// This is separate from the active check: a closed (disposed) instance throws
    /// ObjectDisposedException even before any storage is opened.
    /// </summary>
    protected void CheckClosed()
    {
      if (m_Closed)
      {
        throw new System.ObjectDisposedException("The storage has been already closed.");
      }
    }
    #endregion 

    #region Open and Create Methods
    protected void PreOpen()
    {
      // Close frees the callback key; an instance opened or used again registers itself anew.
      if (m_This == IntPtr.Zero)
        CreateHash();
    }
    /// <summary>
    /// Runs after every successful native create or open. The handle is stored and m_Active is set
    /// first, because SetEncryption and SetPassword below call CheckActive and would throw -15
    /// otherwise.
    /// </summary>
    protected void Opened(IntPtr storageHandle, bool created)
    {
      m_Storage = storageHandle;
      m_Active = true;
      // A maximum size is pushed only for a new container; for an opened one, it is read back from
      // the container at the end of this method.
      if (created && (m_MaxSize != 0))
      {
        CheckStorageResult(SolFSImport.Storage6SetMaxSize(m_Storage, m_MaxSize, IntPtr.Zero, null));
      }
      // The static key from SetLicenseKey is applied to each storage handle as it opens.
      if (!String.IsNullOrEmpty(m_Key))
      {
        CheckStorageResult(SolFSImport.Storage6SetLicenseKey(m_Storage, m_Key));
      }      
        // Always re-sends the parent-size mode, with the callback when OnParentGetSize is set and
        // with none otherwise.
        SetUseParentSize(m_UseParentSize);
      // Custom encryption and compression handlers are installed before any password is applied.
      // Setting a password may already need them to encrypt data.
      if (IsEncryptionCB())
      {
        CheckEncryptionCB();
        CheckStorageResult(SolFSImport.Storage6SetCustomEncryptionHandlers(m_Storage, m_This, m_OnHashCalculateFunc, m_OnKeyDeriveFunc, m_OnDataEncryptFunc, m_OnDataDecryptFunc));
      }
      if (IsCompressionCB())
      {
        CheckCompressionCB();
        CheckStorageResult(SolFSImport.Storage6SetCustomCompressionHandlers(m_Storage, m_This, m_OnDataCompressFunc, m_OnDataDecompressFunc));
      }
      // A new container gets the full algorithm and password from an empty old password. An
      // existing one is only unlocked with SetPassword, and its algorithm is left as stored.
      if (!String.IsNullOrEmpty(m_StoragePassword))
      {
        if (created)
        {
          SetEncryption(m_StorageEncryption, "", m_StoragePassword);
        }
        else
        {
          SetPassword(m_StoragePassword);
        }
      }
      CheckStorageResult(SolFSImport.Storage6SetAutoCompact(m_Storage, m_AutoCompact, IntPtr.Zero, null));
      byte aEncryption;
      Int64 aCreationTime;
      UInt32 FilesCount, Flags;
      // The capacity is 128 characters, while the size passed is 256, which is 128 two-byte
      // characters.
      StringBuilder aLogo = new StringBuilder(128);
      // Reads the real page size, part size, name length and separator back from the container.
      // For an opened container, these overwrite whatever the caller configured beforehand.
      CheckStorageResult(SolFSImport.Storage6GetInfo(m_Storage, out m_PageSize, out m_PartSize, out FilesCount, out Flags, out m_MaxNonPagedNameLength, out aEncryption, out m_PathSeparator, out aCreationTime, aLogo, 256));
      m_Logo = aLogo.ToString();
      UInt64 CurrentSize, CurrentFreeSpace;
      // m_FixedSize and m_MaxSize are refreshed from the container, so the FixedSize property
      // reflects only the most recent open.
      CheckStorageResult(SolFSImport.Storage6GetSizes(m_Storage, out m_FixedSize, out CurrentSize, out CurrentFreeSpace, out m_MaxSize));
    }
    
    protected void Create(String fileName, bool overwrite, UInt32 pageSize, String logo)
    {
        Create(fileName, overwrite, pageSize, m_PartSize, logo);
    }
    /// <summary>
    /// Shared by the create constructors and Open(StorageOpenMode). The mutex is re-entrant for the
    /// owning thread, so Open can call this while already holding it.
    /// </summary>
    protected void Create(String fileName, bool overwrite, UInt32 pageSize, UInt32 partSize, String logo)
    {
      m_Lock.WaitOne();
      try
      {
        // CheckNotActive throws -14 ("...active storage") when the instance is already open, so
        // the Close that follows only runs for a handle left without m_Active set.
        CheckNotActive();
          if (m_Storage != IntPtr.Zero)
          Close();
        PreOpen();
        m_FileName = fileName;
        IntPtr aStorage = IntPtr.Zero;
        // Transactions, access-time updates, case sensitivity and the separator are fixed at
        // creation from the fields, so they must be set before this call.
        CheckStorageResult(SolFSImport.Storage6Create(out aStorage, fileName, overwrite, pageSize, partSize, m_MaxNonPagedNameLength, logo,
            m_PathSeparator, m_CaseSensitive, m_UseTransactions, m_UseAccessTime, m_UseSystemCache));
        Opened(aStorage, true);
      }
      finally
      {
          m_Lock.ReleaseMutex();        
      }
    }
    
    protected void CreateCB(String fileName, bool overwrite, UInt32 pageSize, String logo)
    {
        CreateCB(fileName, overwrite, pageSize, m_PartSize, logo);
    }
    /// <summary>
    /// This is the same as Create, except that all file I/O goes through the managed callbacks,
    /// with m_This as their UserData.
    /// </summary>
    protected void CreateCB(String fileName, bool overwrite, UInt32 pageSize, UInt32 partSize, String logo)
    {
      m_Lock.WaitOne();
      try
      {
        CheckNotActive();
          if (m_Storage != IntPtr.Zero)
          Close();
        PreOpen();
        m_FileName = fileName;
        IntPtr aStorage = IntPtr.Zero;
        CheckStorageResult(SolFSImport.Storage6CreateCB(out aStorage, fileName, overwrite, pageSize, partSize, m_MaxNonPagedNameLength, logo,
            m_PathSeparator, m_CaseSensitive, m_UseTransactions, m_UseAccessTime, m_This,
            m_OnFileCreateFunc,
            m_OnFileOpenFunc,
            m_OnFileCloseFunc,
            m_OnFileFlushFunc,
            m_OnFileGetSizeFunc,
            m_OnFileSetSizeFunc,
            m_OnFileReadFunc,
            m_OnFileWriteFunc,
            m_OnFileDeleteFunc
            ));
        Opened(aStorage, true);
      }
      finally
      {
          m_Lock.ReleaseMutex();        
      }
    }
    /// <summary>
    /// Decides between creating and opening from OpenMode and the current configuration.
    /// somCreateAlways always creates and overwrites. With callbacks, every other mode opens, since
    /// existence cannot be checked on the local disk. Without callbacks: an existing file throws
    /// for somCreateNew and otherwise opens; a missing file throws for somOpenExisting and
    /// otherwise is created.
    /// </summary>
    public virtual void Open(StorageOpenMode OpenMode)
    {
      m_Lock.WaitOne();
      try
      {
        CheckNotActive();
        // Checking the encryption handlers here reports a half-configured pair before any file is
        // touched.
        if (IsEncryptionCB())
        {
          CheckEncryptionCB();
        }
        // Only somCreateAlways may overwrite. somCreateNew creates only where no file exists.
        bool overwrite = (OpenMode == StorageOpenMode.somCreateAlways);
        bool create;
        if (IsCB())
        {
          create = (OpenMode == StorageOpenMode.somCreateAlways);
        }
        else if (File.Exists(m_FileName))
        {
            if (OpenMode == StorageOpenMode.somCreateNew)
            throw new IOException(String.Format("{0} already exists", m_FileName));
          create = (OpenMode == StorageOpenMode.somCreateAlways);
        }
        else
        {
          if (OpenMode == StorageOpenMode.somOpenExisting)
            throw new FileNotFoundException(String.Format("{0} does not exist",
                                                                    m_FileName));
          create = true;
        }
        // CheckCB requires all eight I/O handlers except OnFileDelete, even if only one of them is
        // set.
        if (IsCB())
        {
          CheckCB();
          if (create)
          {
            CreateCB(m_FileName, overwrite, m_PageSize, m_Logo);
          }
          else
          {
            OpenCB(m_FileName, m_ReadOnly);
          }
        }
        else if (create)
        {
          // This path uses the stored m_PageSize and m_Logo; the part size comes from m_PartSize
          // through the shorter overload.
          Create(m_FileName, overwrite, m_PageSize, m_Logo);
        }
        else
        {
          Open(m_FileName, m_ReadOnly);
        }
      }
      finally
      {
          m_Lock.ReleaseMutex();        
      }
    }
    
    protected void Open(String fileName)
    {
      Open(fileName, false);
    }
      
    /// <summary>
    /// Opens an existing file-based container. As with Create, the mode flags come from the fields
    /// at this moment.
    /// </summary>
    protected void Open(String fileName, bool readOnly)
    {
      m_Lock.WaitOne();
      try
      {
        CheckNotActive();
          if (m_Storage != IntPtr.Zero)
          Close();
        PreOpen();
        m_FileName = fileName;
        IntPtr aStorage = IntPtr.Zero;
        CheckStorageResult(SolFSImport.Storage6Open(out aStorage, fileName, readOnly,
            m_PathSeparator, m_CaseSensitive, m_UseTransactions, m_UseAccessTime, m_UseSystemCache));
        Opened(aStorage, false);
      }
      finally
      {
          m_Lock.ReleaseMutex();        
      }
    }
    protected void OpenCB(String fileName)
    {
      OpenCB(fileName, false);
    }
    /// <summary>
    /// Opens a callback-based container. The file name is handed to OnFileOpen rather than to the
    /// local file system.
    /// </summary>
    protected void OpenCB(String fileName, bool readOnly)
    {
      m_Lock.WaitOne();
      try
      {
        CheckNotActive();
          if (m_Storage != IntPtr.Zero)
          Close();
        PreOpen();
        m_FileName = fileName;
        IntPtr aStorage = IntPtr.Zero;
        CheckStorageResult(SolFSImport.Storage6OpenCB(out aStorage, fileName, readOnly, m_PathSeparator, m_CaseSensitive, m_UseTransactions, 
            m_UseAccessTime,
            m_This,
            m_OnFileCreateFunc,
            m_OnFileOpenFunc,
            m_OnFileCloseFunc,
            m_OnFileFlushFunc,
            m_OnFileGetSizeFunc,
            m_OnFileSetSizeFunc,
            m_OnFileReadFunc,
            m_OnFileWriteFunc,
            m_OnFileDeleteFunc
            ));
        Opened(aStorage, false);
      }
      finally
      {
          m_Lock.ReleaseMutex();        
      }
    }
    #endregion 
    #region Static methods
    /// <summary>
    /// The key is applied process-wide to the native library and also kept for every storage opened
    /// later.
    /// </summary>
    public static void SetLicenseKey(String Key)
    {
      CheckStorageResult(SolFSImport.Storage6SetLicenseKey(IntPtr.Zero, Key));
      m_Key = Key;
    }
    public static int GetVersion()
    {
      uint Version = 0;
      CheckStorageResult(SolFSImport.Storage6GetVersion(out Version));
      return (int)Version;
    }
    #endregion
    #region General properties and methods
    /// <summary>
    /// Only valid while inactive. It tests the file named by FileName.
    /// </summary>
    public bool IsSolFSStorage()
    {
      CheckClosed();
      CheckNotActive();
      return IsSolFSStorage(m_FileName);
    }
    public bool IsSolFSStorage(String fileName)
    {
      int aRetCode = 0;
      UInt32 PageCount, PageSize, FilesCount, Flags, MaxNameSize;
      byte aEncryption;
      PreOpen();
      // In callback mode, the check reads the container through the I/O handlers, so they must be
      // usable before any open.
      if (IsCB())
      {
        aRetCode = SolFSImport.Storage6IsValidStorageCB(fileName, out PageCount, out PageSize, out FilesCount, out Flags, out MaxNameSize, out aEncryption, null, 0, m_This, m_OnFileCreateFunc, m_OnFileOpenFunc, m_OnFileCloseFunc, m_OnFileFlushFunc, m_OnFileGetSizeFunc, m_OnFileSetSizeFunc, m_OnFileReadFunc, m_OnFileWriteFunc, m_OnFileDeleteFunc);
      }
      else
      {
        aRetCode = SolFSImport.Storage6IsValidStorage(fileName, out PageCount, out PageSize, out FilesCount, out Flags, out MaxNameSize, out aEncryption, null, 0);
      }
      if (aRetCode == 0)
      {
        return true;
      }
      // -1 ("Invalid storage file") means the file is not a container, which is a normal false
      // result rather than an error. Any other failure throws.
      if (aRetCode == -1)
      {
        return false;
      }
      CheckStorageResult(aRetCode);
      return false;
    }
    /// <summary>
    /// Runs on the configured file, page size and storage password, while not open.
    /// </summary>
    public void CheckAndRepair(Int32 Flags)
    {
      CheckClosed();
      CheckNotActive();
      CheckAndRepair(m_FileName, m_PageSize, (uint)Flags, m_StoragePassword);
    }
    /// <summary>
    /// Handlers are validated first, so a half-configured pair fails before repair starts. The
    /// password must be non-null; its length is passed in bytes.
    /// </summary>
    public void CheckAndRepair(String fileName, UInt32 pageSize, UInt32 flags, String password)
    {
      PreOpen();
      if (IsCompressionCB())
      {
        CheckCompressionCB();
      }
      if (IsEncryptionCB())
      {
        CheckEncryptionCB();
      }
      if (IsCB())
      {
        CheckCB();
        CheckStorageResult(SolFSImport.Storage6CheckAndRepairCB(fileName, pageSize, flags, password, (uint)(password.Length * 2),
          m_This, m_OnProgressFunc,
          m_This, m_OnHashCalculateFunc, m_OnKeyDeriveFunc, m_OnDataEncryptFunc, m_OnDataDecryptFunc,
          m_This, m_OnDataCompressFunc, m_OnDataDecompressFunc,
          m_This, m_OnFileCreateFunc, m_OnFileOpenFunc, m_OnFileCloseFunc, m_OnFileFlushFunc, m_OnFileGetSizeFunc, m_OnFileSetSizeFunc, m_OnFileReadFunc, m_OnFileWriteFunc, m_OnFileDeleteFunc));
      }
      else
      {
        CheckStorageResult(SolFSImport.Storage6CheckAndRepair(fileName, pageSize, flags, password, (uint)(password.Length * 2),
          m_This, m_OnProgressFunc,
          m_This, m_OnHashCalculateFunc, m_OnKeyDeriveFunc, m_OnDataEncryptFunc, m_OnDataDecryptFunc,
          m_This, m_OnDataCompressFunc, m_OnDataDecompressFunc));
      }

    }
    /// <summary>
    /// Formats the file at the given size without opening it. When a storage password and algorithm
    /// are configured, the file is then opened, encrypted and closed again, because the format call
    /// takes no password.
    /// </summary>
    public void FormatFixedSize(UInt64 fileSize, UInt32 flags)
    {
      CheckClosed();
      PreOpen();
      CheckStorageResult(SolFSImport.Storage6FormatFixedSize(m_FileName, flags,
          fileSize, m_PageSize, m_PartSize, m_MaxNonPagedNameLength, m_Logo,
          m_This, m_OnProgressFunc));
      if (m_StorageEncryption != SolFSEncryption.ecNoEncryption && !String.IsNullOrEmpty(m_StoragePassword))
      {
        Open(StorageOpenMode.somOpenExisting);
        SetEncryption(m_StorageEncryption, "", m_StoragePassword);
        Close();        
      }
    }
    #endregion

      /// <summary>
      /// Initializes the given program by implicitly opening the driver file.
      /// </summary>
      /// <param name="programName">Input. An array containing the application path and filename to initialize.
      /// </param>
      public static void Initialize(string programName)
    {
      // This is static and needs no open storage.
      CheckStorageResult(SolFSImport.Storage6Initialize(programName));
    }

      /// <summary>
      /// Error checking while performing operation in File or Page Level.
      /// </summary>
      /// <param name="Error">Input. Error value returned.
      /// </param>
      /// <returns>
      /// The error value returned after checking.
      /// </returns>
    internal static int CheckStorageResult(int Error)
    {
      String ErrStr;
      int aErrNo = Error;
      // The lower bound keeps the index inside ErrorStrings: -38 would compute index 37, past the
      // end.
      if ((aErrNo < 0) && (aErrNo >= InternalError))
      {
        ErrStr = ErrorStrings[-aErrNo - 1];
        throw new ESolFSError(String.Format("CBFS storage error: {0}", ErrStr), aErrNo);
      }
      else if (aErrNo != 0)
      {
        throw new System.IO.IOException(new System.ComponentModel.Win32Exception(aErrNo).Message, aErrNo);
      }
      else
        return aErrNo;
    }

    #region Private Member variables.
    protected static string m_Key;
    protected bool m_ReadOnly;
    protected bool m_FixedSize;
    protected bool m_UseTransactions;
    protected bool m_UseAccessTime;
    protected bool m_UseSystemCache;
    protected bool m_UseParentSize;
    protected bool m_CaseSensitive;
    protected Char m_PathSeparator;
    protected String m_FileName;
    protected String m_Logo;
    protected String m_FilesPassword;
    protected String m_StoragePassword;
    protected SolFSEncryption m_FilesEncryption;
    protected SolFSEncryption m_StorageEncryption;
    protected SolFSCompression m_Compression;
    protected UInt32 m_AutoCompact;
    protected UInt32 m_PageSize;
    protected UInt32 m_PartSize;
    protected UInt32 m_MaxNonPagedNameLength;
    protected UInt64 m_MaxSize;
    protected UInt32 m_CompressionLevel;
    protected IntPtr m_This;

    protected SolFSFileCreateEvent m_OnFileCreate;
    protected SolFSFileOpenEvent m_OnFileOpen;
    protected SolFSFileCloseEvent m_OnFileClose;
    protected SolFSFileFlushEvent m_OnFileFlush;
    protected SolFSFileGetSizeEvent m_OnFileGetSize;
    protected SolFSFileSetSizeEvent m_OnFileSetSize;
    protected SolFSFileReadEvent m_OnFileRead;
    protected SolFSFileWriteEvent m_OnFileWrite;
    protected SolFSFileDeleteEvent m_OnFileDelete;
    protected SolFSParentGetSizeEvent m_OnParentGetSize;
    protected SolFSHashCalculateEvent m_OnHashCalculate;
    protected SolFSKeyDeriveEvent m_OnKeyDerive;
    protected SolFSDataCryptEvent m_OnDataEncrypt;
    protected SolFSDataCryptEvent m_OnDataDecrypt;
    protected SolFSDataCompressEvent m_OnDataCompress;
    protected SolFSDataDecompressEvent m_OnDataDecompress;
    protected SolFSProgressEvent m_OnProgress;
    #endregion

    internal SolFSImport.SolFSFileCreateFunc m_OnFileCreateFunc;
    internal SolFSImport.SolFSFileOpenFunc m_OnFileOpenFunc;
    internal SolFSImport.SolFSFileCloseFunc m_OnFileCloseFunc;
    internal SolFSImport.SolFSFileFlushFunc m_OnFileFlushFunc;
    internal SolFSImport.SolFSFileGetSizeFunc m_OnFileGetSizeFunc;
    internal SolFSImport.SolFSFileSetSizeFunc m_OnFileSetSizeFunc;
    internal SolFSImport.SolFSFileReadFunc m_OnFileReadFunc;
    internal SolFSImport.SolFSFileWriteFunc m_OnFileWriteFunc;
    internal SolFSImport.SolFSFileDeleteFunc m_OnFileDeleteFunc;
    internal SolFSImport.SolFSParentGetSizeFunc m_OnParentGetSizeFunc;
    internal SolFSImport.SolFSHashCalculateFunc m_OnHashCalculateFunc;
    internal SolFSImport.SolFSKeyDeriveFunc m_OnKeyDeriveFunc;
    internal SolFSImport.SolFSDataCryptFunc m_OnDataEncryptFunc;
    internal SolFSImport.SolFSDataCryptFunc m_OnDataDecryptFunc;
    internal SolFSImport.SolFSDataCompressFunc m_OnDataCompressFunc;
    internal SolFSImport.SolFSDataDecompressFunc m_OnDataDecompressFunc;
    internal SolFSImport.SolFSProgressFunc m_OnProgressFunc;
  }
}
