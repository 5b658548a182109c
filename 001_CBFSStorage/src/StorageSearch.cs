/*
 * Wraps the native search record SolFSImport.TStorageSearch and exposes its fields as managed
 * values. Pointer fields become Unicode strings, file times become local DateTime values, and
 * encryption and compression codes become enums. Each property reads the record on every call, so
 * its results follow whatever is currently written into m_Search.
 */
using System;
using System.Runtime.InteropServices;

namespace CBFS_Storage
{
	public class StorageSearch
	{
		/// <summary>
		/// Internal so that code in the same assembly can fill this record directly during a
		/// search.
		/// </summary>
		internal SolFSImport.TStorageSearch	m_Search;

		public StorageSearch()
		{
			m_Search = new SolFSImport.TStorageSearch();
		}
		
		public IntPtr SearchHandle
		{
			get { return m_Search.SearchHandle; }
		}
		public string FullName 
		{
			// The string is copied from the unmanaged pointer on each read, and a zero pointer
			// gives null.
			get { return Marshal.PtrToStringUni(m_Search.FullName); }
		}
		public string FileName
		{
			get { return Marshal.PtrToStringUni(m_Search.FileName); }
		}
		public UInt32 FileID
		{
			get { return m_Search.FileID; }
		}
		public UInt32 Attributes
		{
			get { return m_Search.Attributes; }
		}
		public UInt32 FileMode
		{
			get { return m_Search.FileMode; }
		}
		public UInt32 OwnerID
		{
			get { return m_Search.OwnerID; }
		}
		public UInt32 GroupID
		{
			get { return m_Search.GroupID; }
		}
		public DateTime Creation
		{
			// This and the other time fields are Windows file times turned into local time.
			get { return DateTime.FromFileTime(m_Search.Creation).ToLocalTime(); }
		}
		public DateTime Modification
		{
			get { return DateTime.FromFileTime(m_Search.Modification).ToLocalTime(); }
		}
		public DateTime LastAccess
		{
			get { return DateTime.FromFileTime(m_Search.LastAccess).ToLocalTime(); }
		}
		public DateTime LastChange
		{
			get { return DateTime.FromFileTime(m_Search.LastChange).ToLocalTime(); }
		}
		public DateTime LastArchiving
		{
			get { return DateTime.FromFileTime(m_Search.LastArchiving).ToLocalTime(); }
		}
		public string LinkDestination
		{
			get { return Marshal.PtrToStringUni(m_Search.LinkDestination); }
		}
		public UInt64 FileSize
		{
			get { return m_Search.FileSize; }
		}
		public UInt64 AllocationSize
		{
			get { return m_Search.AllocationSize; }
		}
		public UInt64 CompressedSize
		{
			get { return m_Search.CompressedSize; }
		}
		public UInt64 MetadataSize
		{
			get { return m_Search.MetadataSize; }
		}
		public SolFSEncryption Encryption
		{
			// Casts without checking, so an unknown native code comes through as an unnamed enum
			// value.
			get { return (SolFSEncryption)m_Search.Encryption; }
		}
		public SolFSCompression Compression
		{
			get { return (SolFSCompression)m_Search.Compression; }
		}
		public UInt16 CompressLevel
		{
			get { return m_Search.CompressLevel; }
		}
		public UInt16 PagesPerCluster
		{
			get { return m_Search.PagesPerCluster; }
		}
	}
}
