using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to indicate progress when creating, opening, saving, flushing or closing a storage file.
    /// 
    /// </summary>
    /// <example>
    /// void SolFSStorage_OnProgress(object sender, ulong operation, ulong progress, ulong total, bool canStop, ref bool stop)
    /// {
    /// Console.WriteLine("Progress - {0}%.", (int)(100 * progress / total));
    /// }
    ///</example>
    public delegate void SolFSProgressEvent
        (
      SolFSStorage sender,
      UInt32 operation,
      UInt32 progress,
      UInt32 total,
      bool canStop,
      ref bool stop
        );
}
