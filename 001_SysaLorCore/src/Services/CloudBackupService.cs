/*
 * Uploads backup files to Google Drive or OneDrive and prunes old dated backups from both. The
 * Google upload gets a credential, resolves or creates each segment of the target folder path from
 * the Drive root, and then sends the file in one media upload. The OneDrive upload builds a Graph
 * client whose nested TokenProvider asks the shared _authService for a silent token, opens an
 * upload session at the item path with replace-on-conflict, and streams the file in chunks.
 * Retention walks a year/month/day folder tree under a base folder in each cloud, deletes day
 * folders older than a cutoff, and then removes month and year folders left empty. Upload methods
 * report status through the console and an optional IProgress<string>, and return false instead of
 * throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession;
using Microsoft.Kiota.Abstractions.Authentication;
using Google.Apis.Drive.v3;
using Google.Apis.Upload;
using Google.Apis.Auth.OAuth2;
using System.Collections.Generic;


namespace SysaLor.Core.Services
{
    public class CloudBackupService
    {
        /// <summary>
        /// Every TokenProvider built in this class wraps this same instance, so uploads and
        /// retention draw their Graph tokens from one object.
        /// </summary>
        private readonly OneDriveAuthService _authService;

        public CloudBackupService()
        {
            _authService = new OneDriveAuthService();
        }

        /// <summary>
        /// Returns true only when the final upload status is Completed. It returns false when no
        /// Google account is linked, when the upload ends in any other status, or when any
        /// exception is thrown while resolving folders, opening the file or uploading. Each
        /// exception is caught and reported, never rethrown.
        /// </summary>
        public async Task<bool> UploadToGoogleDriveAsync(string filePath, string cloudRelativePath, IProgress<string> progressReporter = null)
        {
            string startMsg = $"Iniciando subida de {Path.GetFileName(filePath)} hacia {cloudRelativePath}...";
            Console.WriteLine("[Google Drive] " + startMsg);
            progressReporter?.Report(startMsg);

            // A new auth service is created on every call. A null credential is the only signal
            // that no account is linked.
            var googleAuth = new GoogleDriveAuthService();
            var credential = await googleAuth.GetCredentialAsync();

            if (credential == null)
            {
                string errMsg = "No hay cuenta de Google Drive vinculada.";
                Console.WriteLine("[Google Drive] " + errMsg);
                progressReporter?.Report(errMsg);
                return false;
            }

            // The `using var` declaration disposes the client when the method returns, which is
            // after the awaited upload has finished.
            using var service = new DriveService(new Google.Apis.Services.BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "SysaLor",
            });

            try
            {
                // The folder id has to be known before the metadata is built, because Parents
                // needs it.
                string targetFolderId = await GetOrCreateGoogleDriveFolderAsync(service, cloudRelativePath);

                // Files.Create always adds a new file. No existing file of the same name is looked
                // up or replaced, which differs from the OneDrive path's replace behaviour.
                var fileMetadata = new Google.Apis.Drive.v3.Data.File()
                {
                    Name = Path.GetFileName(filePath),
                    Parents = new List<string>() { targetFolderId }
                };

                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // This only builds the request. Nothing is sent until UploadAsync is awaited.
                    var request = service.Files.Create(fileMetadata, stream, "application/octet-stream");

                    // Starting at -10 lets the first event at 0% pass the threshold below, since 0
                    // - (-10) = 10.
                    int lastReportedPercent = -10;

                    request.ProgressChanged += (IUploadProgress progress) =>
                    {
                        if (progress.Status == UploadStatus.Uploading)
                        {
                            // BytesSent is cumulative. For example, 3,500,000 bytes sent of a
                            // 10,000,000-byte stream gives 35.
                            int percent = (int)((double)progress.BytesSent / stream.Length * 100);
                            // Reports are throttled to steps of at least 10 points, and 100% is
                            // always reported. With the last report at 0, an event at 7 is
                            // skipped, one at 12 is reported and becomes the new base, and the
                            // next report then needs 22 or more.
                            if (percent - lastReportedPercent >= 10 || percent == 100)
                            {
                                lastReportedPercent = percent;
                                progressReporter?.Report($"Subiendo {Path.GetFileName(filePath)} a Google Drive: {percent}% completado");
                            }
                        }
                    };

                    // A failed upload can come back as a non-Completed status with Exception set
                    // instead of throwing, so the status is checked here. The `?.` covers a failed
                    // status that carries no exception.
                    var uploadProgress = await request.UploadAsync();
                    if (uploadProgress.Status == UploadStatus.Completed)
                    {
                        string successMsg = $"Subida completada: {Path.GetFileName(filePath)}";
                        Console.WriteLine("[Google Drive] " + successMsg);
                        progressReporter?.Report(successMsg);
                        return true;
                    }
                    else
                    {
                        string failMsg = $"Falló la subida de {Path.GetFileName(filePath)}: {uploadProgress.Exception?.Message}";
                        Console.WriteLine("[Google Drive] " + failMsg);
                        progressReporter?.Report(failMsg);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch covers failures in folder lookup or creation, in opening the local
                // file, and any API error thrown during the upload.
                string errMsg = $"Error al subir el archivo {Path.GetFileName(filePath)} a Google Drive: {ex.Message}";
                Console.WriteLine("[Google Drive] " + errMsg);
                progressReporter?.Report(errMsg);
                return false;
            }
        }

        /// <summary>
        /// Walks the slash-separated path starting from "root" and returns the id of the last
        /// segment. Empty segments are dropped, so "Backups//A/" yields Backups then A. A path that
        /// is empty or only slashes returns "root" itself, which places the file at the Drive root.
        /// When several same-named folders exist under one parent, the first one listed is used.
        /// </summary>
        private async Task<string> GetOrCreateGoogleDriveFolderAsync(DriveService service, string fullPath)
        {
            var folders = fullPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string parentId = "root";

            foreach (var folder in folders)
            {
                // Both the name and the parent id are escaped because they sit inside
                // single-quoted literals of the Drive query. Trashed folders are excluded so that
                // a deleted folder is not reused.
                string query = $"name = '{EscapeDriveQueryValue(folder)}' and '{EscapeDriveQueryValue(parentId)}' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false";
                var listReq = service.Files.List();
                listReq.Q = query;
                // This field mask limits each listed file to its id and name, which is all the
                // walk needs.
                listReq.Fields = "files(id, name)";

                var result = await listReq.ExecuteAsync();
                if (result.Files != null && result.Files.Count > 0)
                {
                    parentId = result.Files[0].Id;
                }
                else
                {
                    var folderMetadata = new Google.Apis.Drive.v3.Data.File()
                    {
                        Name = folder,
                        MimeType = "application/vnd.google-apps.folder",
                        Parents = new List<string>() { parentId }
                    };
                    // Requesting only "id" is enough here, because the new folder's id becomes the
                    // parent for the next segment.
                    var createReq = service.Files.Create(folderMetadata);
                    createReq.Fields = "id";

                    var folderRes = await createReq.ExecuteAsync();
                    // A newly created folder is used directly as the parent for the following
                    // segment, so the rest of the path is created beneath it.
                    parentId = folderRes.Id;
                }
            }
            return parentId;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. In the reverse order, the backslash
        /// added for each quote would itself be doubled. For example, a'b\c becomes a\'b\\c. A null
        /// value becomes an empty string.
        /// </summary>
        private static string EscapeDriveQueryValue(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Sube un archivo a OneDrive usando Microsoft Graph SDK.
        /// Utiliza una sesión de carga por fragmentos.
        /// </summary>
        public async Task<bool> UploadToOneDriveAsync(string filePath, string cloudRelativePath, IProgress<string> progressReporter = null)
        {
            string startMsg = $"Iniciando subida de {Path.GetFileName(filePath)} hacia {cloudRelativePath}...";
            Console.WriteLine("[OneDrive] " + startMsg);
            progressReporter?.Report(startMsg);

            // The bearer provider asks TokenProvider for a token on each Graph request.
            var authProvider = new BaseBearerTokenAuthenticationProvider(
                new TokenProvider(_authService));

            var graphClient = new GraphServiceClient(authProvider);

            try
            {
                var fileInfo = new FileInfo(filePath);
                var fileName = fileInfo.Name;

                // The path is relative to the drive root, so "Backups/A" with x.zip becomes
                // "Backups/A/x.zip". cloudRelativePath is used exactly as given, with no splitting
                // or trimming.
                var drivePath = $"{cloudRelativePath}/{fileName}";

                // 1. Crear sesión de carga
                var uploadSessionRequestBody = new CreateUploadSessionPostRequestBody
                {
                    Item = new DriveItemUploadableProperties
                    {
                        AdditionalData = new Dictionary<string, object>
                        {
                            { "@microsoft.graph.conflictBehavior", "replace" }
                        }
                    }
                };

                // The drive id is fetched first because the upload session is addressed through
                // Drives[driveId]. A missing id is thrown as an exception, which the catch below
                // turns into false.
                var drive = await graphClient.Me.Drive.GetAsync();
                if (drive?.Id == null)
                {
                    throw new Exception("No se encontró el Drive del usuario.");
                }
                var driveId = drive.Id;

                // The session carries the conflictBehavior "replace" set in the body above, so an
                // existing file at this path is overwritten rather than renamed or rejected.
                var uploadSession = await graphClient.Drives[driveId]
                    .Root
                    .ItemWithPath(drivePath)
                    .CreateUploadSession
                    .PostAsync(uploadSessionRequestBody);

                // 2. Subir el archivo por fragmentos con progreso
                const int chunkSize = 320 * 1024; // Fragmentos de 320 KB
                // Graph upload sessions require chunk sizes that are a multiple of 320 KiB, and
                // 320 * 1024 is exactly one such unit.
                using (var fileStream = System.IO.File.OpenRead(filePath))
                {
                    // Chunks are sent to the session's upload URL, which carries its own
                    // authorization. For that reason this adapter uses anonymous authentication
                    // instead of the bearer provider.
                    var requestAdapter = new Microsoft.Kiota.Http.HttpClientLibrary.HttpClientRequestAdapter(new Microsoft.Kiota.Abstractions.Authentication.AnonymousAuthenticationProvider());
                    var fileUploadTask = new LargeFileUploadTask<DriveItem>(
                        uploadSession, 
                        fileStream, 
                        chunkSize, 
                        requestAdapter
                    );

                    // The same -10 start as in the Google upload lets the first report at 0% pass
                    // the 10-point threshold.
                    int lastReportedPercent = -10;

                    // Subida con reporte de progreso
                    IProgress<long> progressCallback = new Progress<long>(uploadedBytes =>
                    {
                        // uploadedBytes is cumulative. Progress<long> queues each callback on the
                        // context captured at construction, or on the thread pool, so these lines
                        // may interleave with or follow the final status messages.
                        int percent = (int)((double)uploadedBytes / fileInfo.Length * 100);
                        if (percent - lastReportedPercent >= 10 || percent == 100)
                        {
                            lastReportedPercent = percent;
                            progressReporter?.Report($"Subiendo {fileName} a OneDrive: {percent}% completado");
                            Console.WriteLine($"[OneDrive] Progreso: {uploadedBytes} / {fileInfo.Length} bytes ({percent}%)");
                        }
                    });

                    // The 3 is the maximum number of tries for each slice before the upload gives
                    // up.
                    var uploadResult = await fileUploadTask.UploadAsync(progressCallback, 3);

                    // On success, ItemResponse holds the DriveItem that Graph created or replaced.
                    if (uploadResult.UploadSucceeded)
                    {
                        string successMsg = $"Subida completada: {fileName}";
                        Console.WriteLine($"[OneDrive] {successMsg} (ID: {uploadResult.ItemResponse.Id})");
                        progressReporter?.Report(successMsg);
                        return true;
                    }
                    else
                    {
                        string failMsg = $"Falló la subida de {fileName}";
                        Console.WriteLine("[OneDrive] " + failMsg);
                        progressReporter?.Report(failMsg);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Graph errors, a missing local file and the missing-drive exception thrown above
                // all end here as a false result.
                string errMsg = $"Error al subir el archivo {Path.GetFileName(filePath)} a OneDrive: {ex.Message}";
                Console.WriteLine("[OneDrive] " + errMsg);
                progressReporter?.Report(errMsg);
                return false;
            }
        }

        /// <summary>
        /// Elimina de la nube los archivos/carpetas de respaldo que superan el periodo establecido (respectivo a la data)
        /// </summary>
        public async Task EnforceRetentionPolicyAsync(string cloudBasePath, int retentionDays)
        {
            // Zero or a negative number of days turns retention off entirely.
            if (retentionDays <= 0) return;

            // The cutoff is local midnight today minus retentionDays, and a day folder is deleted
            // only when its date is strictly earlier. With 7 days, the folder for today-7 is kept
            // and the one for today-8 is removed.
            DateTime cutoffDate = DateTime.Now.Date.AddDays(-retentionDays);
            Console.WriteLine($"[Cloud] Ejecutando política de retención: Eliminando backups mayores a {retentionDays} días (antes de {cutoffDate:yyyy-MM-dd}).");

            // 1. Retención en OneDrive
            await EnforceOneDriveRetentionAsync(cloudBasePath, cutoffDate);

            // 2. Retención en Google Drive
            await EnforceGoogleDriveRetentionAsync(cloudBasePath, cutoffDate);

            Console.WriteLine("[Cloud] Política de retención aplicada en nubes configuradas.");
        }

        /// <summary>
        /// Resolves cloudBasePath as a drive-root path and expects year, month and day folders
        /// beneath it, each named by a number. A missing drive or base folder simply ends the pass.
        /// </summary>
        private async Task EnforceOneDriveRetentionAsync(string cloudBasePath, DateTime cutoffDate)
        {
            try
            {
                var authProvider = new BaseBearerTokenAuthenticationProvider(new TokenProvider(_authService));
                var graphClient = new GraphServiceClient(authProvider);

                var drive = await graphClient.Me.Drive.GetAsync();
                if (drive == null || string.IsNullOrEmpty(drive.Id)) return;
                
                string driveId = drive.Id;

                // Resolver carpeta base
                var folderRoot = await graphClient.Drives[driveId].Root.ItemWithPath(cloudBasePath).GetAsync();
                if (folderRoot == null || string.IsNullOrEmpty(folderRoot.Id)) return;

                // Listar años
                var yearsResponse = await graphClient.Drives[driveId].Items[folderRoot.Id].Children.GetAsync();
                if (yearsResponse?.Value == null) return;

                foreach (var yearItem in yearsResponse.Value)
                {
                    // Non-folders and names that are not integers are skipped. A name such as "05"
                    // parses to 5.
                    if (yearItem.Folder == null || !int.TryParse(yearItem.Name, out int year)) continue;

                    // Listar meses de cada año
                    var monthsResponse = await graphClient.Drives[driveId].Items[yearItem.Id].Children.GetAsync();
                    if (monthsResponse?.Value == null) continue;

                    foreach (var monthItem in monthsResponse.Value)
                    {
                        if (monthItem.Folder == null || !int.TryParse(monthItem.Name, out int month)) continue;

                        // Listar días de cada mes
                        var daysResponse = await graphClient.Drives[driveId].Items[monthItem.Id].Children.GetAsync();
                        if (daysResponse?.Value == null) continue;

                        foreach (var dayItem in daysResponse.Value)
                        {
                            if (dayItem.Folder == null || !int.TryParse(dayItem.Name, out int day)) continue;

                            try
                            {
                                // Impossible dates, such as month 13 or day 31 in a 30-day month,
                                // throw here. The inner catch logs them and continues with the
                                // next day.
                                DateTime folderDate = new DateTime(year, month, day);
                                if (folderDate < cutoffDate)
                                {
                                    // Eliminar carpeta/día antiguo
                                    await graphClient.Drives[driveId].Items[dayItem.Id].DeleteAsync();
                                    // The log formats month and day with two digits whatever the
                                    // folder's actual name was.
                                    Console.WriteLine($"[OneDrive] Eliminado respaldo antiguo: {cloudBasePath}/{year}/{month:D2}/{day:D2}");
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[OneDrive] Error al eliminar carpeta día {dayItem.Name}: {ex.Message}");
                            }
                        }

                        // Limpiar mes si quedó vacío
                        var currentDays = await graphClient.Drives[driveId].Items[monthItem.Id].Children.GetAsync();
                        if (currentDays?.Value == null || currentDays.Value.Count == 0)
                        {
                            try { await graphClient.Drives[driveId].Items[monthItem.Id].DeleteAsync(); } catch { }
                        }
                    }

                    // Limpiar año si quedó vacío
                    var currentMonths = await graphClient.Drives[driveId].Items[yearItem.Id].Children.GetAsync();
                    if (currentMonths?.Value == null || currentMonths.Value.Count == 0)
                    {
                        try { await graphClient.Drives[driveId].Items[yearItem.Id].DeleteAsync(); } catch { }
                    }
                }
            }
            catch (ODataError ex)
            {
                // ODataError keeps the server's message in Error.Message. The exception's own
                // message is used when that is absent.
                Console.WriteLine($"[OneDrive] Error general en retención: {ex.Error?.Message ?? ex.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OneDrive] Error general en retención: {ex.Message}");
            }
        }

        /// <summary>
        /// cloudBasePath is matched as one folder name directly under the root and is not split on
        /// '/'. Only the first matching folder is used, and the pass stops silently if none is
        /// found.
        /// </summary>
        private async Task EnforceGoogleDriveRetentionAsync(string cloudBasePath, DateTime cutoffDate)
        {
            try
            {
                var googleAuth = new GoogleDriveAuthService();
                var credential = await googleAuth.GetCredentialAsync();
                if (credential == null) return;

                using var service = new DriveService(new Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "SysaLor",
                });

                // Buscar carpeta base
                string query = $"name = '{EscapeDriveQueryValue(cloudBasePath)}' and 'root' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false";
                var folderListReq = service.Files.List();
                folderListReq.Q = query;
                folderListReq.Fields = "files(id, name)";
                var folderListRes = await folderListReq.ExecuteAsync();

                if (folderListRes.Files == null || folderListRes.Files.Count == 0) return;
                string baseFolderId = folderListRes.Files[0].Id;

                // Listar años
                var yearListReq = service.Files.List();
                yearListReq.Q = $"'{baseFolderId}' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false";
                yearListReq.Fields = "files(id, name)";
                var yearsRes = await yearListReq.ExecuteAsync();
                if (yearsRes.Files == null) return;

                foreach (var yearItem in yearsRes.Files)
                {
                    // The listing query already keeps only non-trashed folders, so only the name
                    // needs checking.
                    if (!int.TryParse(yearItem.Name, out int year)) continue;

                    // Listar meses
                    var monthListReq = service.Files.List();
                    monthListReq.Q = $"'{yearItem.Id}' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false";
                    monthListReq.Fields = "files(id, name)";
                    var monthsRes = await monthListReq.ExecuteAsync();

                    // When the month listing returns null, the year's empty-folder check is
                    // skipped as well.
                    if (monthsRes.Files != null)
                    {
                        foreach (var monthItem in monthsRes.Files)
                        {
                            if (!int.TryParse(monthItem.Name, out int month)) continue;

                            // Listar días
                            var dayListReq = service.Files.List();
                            dayListReq.Q = $"'{monthItem.Id}' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false";
                            dayListReq.Fields = "files(id, name)";
                            var daysRes = await dayListReq.ExecuteAsync();

                            if (daysRes.Files != null)
                            {
                                foreach (var dayItem in daysRes.Files)
                                {
                                    if (!int.TryParse(dayItem.Name, out int day)) continue;

                                    try
                                    {
                                        // As on OneDrive, impossible day/month combinations throw
                                        // here and are logged by the inner catch.
                                        DateTime folderDate = new DateTime(year, month, day);
                                        if (folderDate < cutoffDate)
                                        {
                                            // Files.Delete removes the folder permanently instead
                                            // of moving it to the trash.
                                            await service.Files.Delete(dayItem.Id).ExecuteAsync();
                                            Console.WriteLine($"[Google Drive] Eliminado respaldo antiguo: {cloudBasePath}/{year}/{month:D2}/{day:D2}");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine($"[Google Drive] Error al eliminar carpeta día {dayItem.Name}: {ex.Message}");
                                    }
                                }

                                // Limpiar mes si quedó vacío
                                var checkDayReq = service.Files.List();
                                // This check has no mimeType filter, so any remaining non-trashed
                                // item, not just folders, keeps the month in place.
                                checkDayReq.Q = $"'{monthItem.Id}' in parents and trashed = false";
                                checkDayReq.Fields = "files(id)";
                                var dayCheckRes = await checkDayReq.ExecuteAsync();
                                if (dayCheckRes.Files == null || dayCheckRes.Files.Count == 0)
                                {
                                    try { await service.Files.Delete(monthItem.Id).ExecuteAsync(); } catch { }
                                }
                            }
                        }

                        // Limpiar año si quedó vacío
                        var checkMonthReq = service.Files.List();
                        // Like the month check, any remaining non-trashed child keeps the year
                        // folder. A failed delete is ignored.
                        checkMonthReq.Q = $"'{yearItem.Id}' in parents and trashed = false";
                        checkMonthReq.Fields = "files(id)";
                        var monthCheckRes = await checkMonthReq.ExecuteAsync();
                        if (monthCheckRes.Files == null || monthCheckRes.Files.Count == 0)
                        {
                            try { await service.Files.Delete(yearItem.Id).ExecuteAsync(); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Credential, listing and base-folder errors end the whole Google pass here.
                // Per-day errors were already handled inside the loop.
                Console.WriteLine($"[Google Drive] Error general en retención: {ex.Message}");
            }
        }

        /// <summary>
        /// Implementación de IAccessTokenProvider para el SDK de Microsoft Graph
        /// </summary>
        private class TokenProvider : IAccessTokenProvider
        {
            /// <summary>
            /// This is the outer class's shared OneDriveAuthService, passed in by each Graph client
            /// builder.
            /// </summary>
            private readonly OneDriveAuthService _auth;

            public TokenProvider(OneDriveAuthService auth)
            {
                _auth = auth;
                // graph.microsoft.com is listed as the only allowed host for this provider.
                AllowedHostsValidator = new AllowedHostsValidator(new[] { "graph.microsoft.com" });
            }

            public AllowedHostsValidator AllowedHostsValidator { get; }

            public async Task<string> GetAuthorizationTokenAsync(
                Uri uri,
                Dictionary<string, object> additionalAuthenticationContext = null,
                System.Threading.CancellationToken cancellationToken = default)
            {
                // A token is acquired silently for every request, and the uri and context
                // arguments are not used. A null result becomes an empty string, and the failed
                // Graph call that follows is handled by the callers' catch blocks.
                var result = await _auth.GetTokenSilentAsync();
                return result?.AccessToken ?? string.Empty;
            }
        }
    }
}
