using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This enum defines the format/type of the tag value.
    /// </summary>
	public enum SolFSTagDataType
    { 
        /// <summary>Array of arbitrary bytes</summary>
		tdtRawData = 0,
        /// <summary>Boolean value</summary>
		tdtBoolean = 1,
        /// <summary>Unicode zero-terminated string</summary>
		tdtString = 2,
        /// <summary>File's date/time</summary>
		tdtDateTime = 3,
        /// <summary>32-bit integer</summary>
		tdtNumber = 4,
        /// <summary>ASCII zero-terminated string</summary>
		tdtAnsiString = 5}
// The numeric values are part of the stored tag format and must not be renumbered.
;
}
