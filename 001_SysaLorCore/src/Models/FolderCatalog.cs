/*
 * Holds one folder's catalog: its source path, the time of its last full backup, and each file's
 * size and UTC write time, keyed by path with case-insensitive matching.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SysaLor.Core.Models
{
    public class FolderCatalog
    {
        public string SourcePath { get; set; } = string.Empty;
        public DateTime LastFullBackup { get; set; }
        public Dictionary<string, FileState> Files { get; set; } = new Dictionary<string, FileState>(StringComparer.OrdinalIgnoreCase);
    }

    public class FileState
    {
        public long Size { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
    }
}
