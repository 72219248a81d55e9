using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using SysaLor.Core.Models;

namespace SysaLor.Core.Services
{
    /// <summary>
    /// Respaldo de carpetas en ZIP, completo o incremental (con un catálogo JSON de los archivos).
    /// </summary>
    public class FileBackupService
    {
        /// <summary>
        /// Comprime todo el árbol de la carpeta en zipPath, con rutas relativas a la carpeta.
        /// </summary>
        public void BackupFolder(string sourcePath, string zipPath, bool isSqlDataFolder)
        {
            var files = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);
            WriteZip(sourcePath, zipPath, files, isSqlDataFolder);
        }

        /// <summary>
        /// Comprime solo los archivos nuevos o modificados desde el último respaldo. Si no hay
        /// catálogo o el último completo es más antiguo que retentionDays, vuelve a hacer uno
        /// completo. Devuelve false, sin escribir ZIP, cuando no hay nada que respaldar.
        /// </summary>
        public bool BackupFolderIncremental(string sourcePath, string zipPath, bool isSqlDataFolder, string catalogPath, int retentionDays)
        {
            FolderCatalog? catalog = null;
            if (File.Exists(catalogPath))
            {
                catalog = JsonSerializer.Deserialize<FolderCatalog>(File.ReadAllText(catalogPath));
            }

            bool fullBackup = catalog == null || catalog.LastFullBackup < DateTime.Now.AddDays(-retentionDays);
            var newCatalog = new FolderCatalog
            {
                SourcePath = sourcePath,
                LastFullBackup = fullBackup ? DateTime.Now : catalog!.LastFullBackup
            };

            var filesToBackup = new List<string>();
            foreach (var file in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                var info = new FileInfo(file);
                string relative = Path.GetRelativePath(sourcePath, file);
                var state = new FileState { Size = info.Length, LastWriteTimeUtc = info.LastWriteTimeUtc };
                newCatalog.Files[relative] = state;

                if (fullBackup || !catalog!.Files.TryGetValue(relative, out var previous) ||
                    previous.Size != state.Size || previous.LastWriteTimeUtc != state.LastWriteTimeUtc)
                {
                    filesToBackup.Add(file);
                }
            }

            if (filesToBackup.Count == 0) return false;

            WriteZip(sourcePath, zipPath, filesToBackup, isSqlDataFolder);
            File.WriteAllText(catalogPath, JsonSerializer.Serialize(newCatalog));
            return true;
        }

        private static void WriteZip(string sourcePath, string zipPath, IEnumerable<string> files, bool isSqlDataFolder)
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            foreach (var file in files)
            {
                string entryName = Path.GetRelativePath(sourcePath, file).Replace('\\', '/');
                if (!isSqlDataFolder)
                {
                    zip.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
                    continue;
                }

                // Perfil SQL Data: el servidor mantiene abiertos sus archivos, se leen compartidos y
                // el que aún no se pueda leer se registra y se omite.
                try
                {
                    using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                    entry.LastWriteTime = File.GetLastWriteTime(file);
                    using var output = entry.Open();
                    input.CopyTo(output);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    LoggerService.LogError($"No se pudo leer el archivo {file}, se omite del respaldo", ex);
                }
            }
        }
    }
}
