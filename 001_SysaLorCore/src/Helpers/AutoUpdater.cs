/*
 * Checks a remote version text file and, when it names a higher version, downloads an installer
 * into the temp folder and starts it. The check and the download are separate static calls, and
 * each creates its own HttpClient. The check result is not passed to the download, so callers
 * decide whether to download. Both methods catch every exception, log it through LoggerService,
 * and report failure through the return value instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SysaLor.Core.Services;

namespace SysaLor.Core.Helpers
{
    public static class AutoUpdater
    {
        private const string VersionUrl = "https://updates.example/+QRespaldos/version+qrespaldo.txt";
        private const string InstallerUrl = "https://updates.example/+QRespaldos/Instalador+QRespaldos.exe";

        /// <summary>
        /// Checks if a newer version is available online.
        /// </summary>
        public static async Task<(bool HasUpdate, string NewVersion)> CheckForUpdatesAsync(string currentVersionString)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // Caps the request at 15 seconds. A timeout throws into the catch, so a slow
                    // server reads as "no update".
                    client.Timeout = TimeSpan.FromSeconds(15);
                    // The tick-count query parameter makes every request URL different, so a
                    // cached copy of the version file isn't served in place of the current one.
                    string versionUrl = $"{VersionUrl}?t={DateTime.UtcNow.Ticks}";
                    // Every 'v' or 'V' is removed, not just a leading one, so "v2.1.0" becomes
                    // "2.1.0".
                    string onlineVersionStr = (await client.GetStringAsync(versionUrl)).Trim().Replace("v", "").Replace("V", "");
                    
                    string cleanCurrent = currentVersionString.Trim().Replace("v", "").Replace("V", "");
                    
                    // Both strings must parse as System.Version, or the method falls through to
                    // (false, empty). Components compare numerically, so 1.10 is newer than 1.9. A
                    // missing component ranks below zero, so 1.2.0 is newer than 1.2.
                    if (Version.TryParse(onlineVersionStr, out Version? onlineVersion) &&
                        Version.TryParse(cleanCurrent, out Version? currentVersion))
                    {
                        if (onlineVersion > currentVersion)
                        {
                            // Returns the normalized form, so an online "v2.0" comes back as
                            // "2.0".
                            return (true, onlineVersion.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogError("Error al verificar actualizaciones en el servidor", ex);
            }
            // Reached when the versions are equal or older, when either string fails to parse, and
            // after any error.
            return (false, string.Empty);
        }

        /// <summary>
        /// Downloads the installer executable and runs it in silent mode.
        /// </summary>
        public static async Task<bool> DownloadAndRunInstallerAsync(IProgress<int>? progress = null)
        {
            try
            {
                string tempFolder = Path.GetTempPath();
                string tempPath = Path.Combine(tempFolder, "Instalador_QRespaldos_Update.exe");

                // Delete throws if the file is still open, for example by a previous installer
                // that is still running, and that ends in the catch with false.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                using (var client = new HttpClient())
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // in 8 KB chunks instead of being buffered whole, which makes progress
                    // reporting possible.
                    using (var response = await client.GetAsync(InstallerUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // A non-success status throws here, before any file is created.
                        response.EnsureSuccessStatusCode();
                        // Null when the server sends no Content-Length. The download still
                        // completes, but no progress is reported.
                        var totalBytes = response.Content.Headers.ContentLength;
                        
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                            {
                                var buffer = new byte[8192];
                                var isMoreToRead = true;
                                long totalRead = 0;
                                int lastReportedPercent = 0;

                                do
                                {
                                    var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                                    // A zero-byte read marks the end of the stream.
                                    if (read == 0)
                                    {
                                        isMoreToRead = false;
                                    }
                                    else
                                    {
                                        await fileStream.WriteAsync(buffer, 0, read);
                                        totalRead += read;

                                        if (totalBytes.HasValue)
                                        {
                                            // For example, 409,600 of 819,200 bytes gives 50. The
                                            // cast truncates, so 100 appears only when every byte
                                            // has arrived.
                                            int percent = (int)((double)totalRead / totalBytes.Value * 100.0);
                                            // Only increases are reported, so 0 is never sent and
                                            // at most 100 reports occur, however many chunks
                                            // arrive.
                                            if (percent > lastReportedPercent)
                                            {
                                                lastReportedPercent = percent;
                                                progress?.Report(percent);
                                            }
                                        }
                                    }
                                }
                                while (isMoreToRead);
                                
                                // Closing flushes the data and releases the FileShare.None handle.
                                // Without this, the file would still be locked by this process
                                // when the installer starts.
                                fileStream.Close();

                                // Run silent installer
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = tempPath,
                                    Arguments = "/SILENT /SUPPRESSMSGBOXES",
                                    UseShellExecute = true
                                });
                                
                                // True means the process was started, not that installation
                                // succeeded, because Process.Start doesn't wait for it to exit.
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any network, file or launch failure ends here, possibly after some progress has
                // already been reported.
                LoggerService.LogError("Error al descargar o ejecutar la actualización", ex);
                return false;
            }
        }
    }
}
