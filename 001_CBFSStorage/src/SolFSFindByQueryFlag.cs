using System;

namespace CBFS_Storage
{
    /// <summary>
    /// In recurseSubDir flag, indicates whether to recursively report subdirectories found in
    /// the search path or just report only the top level
    /// </summary>
	public struct SolFSFindByQueryFlag
    {
		/// <summary>
		/// This is the only query flag defined; bit 0 turns on recursion.
		/// </summary>
		public const Int32 fqfRecurseSubdirectories = 1;
	}
}
