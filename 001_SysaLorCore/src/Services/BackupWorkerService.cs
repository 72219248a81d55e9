/*
 * Runs a hosted background loop that wakes about once a minute to run the scheduled daily backup
 * and a periodic error alert. Each pass reloads the shared configuration through ConfigManager. If
 * the schedule is enabled, the pass checks the day, the time and the license, then runs the SQL
 * phase, then the folder phase, then the email notification, then retention cleanup, then the
 * customer update. Progress flags in config.CurrentState are saved after each step, so a failed or
 * interrupted run resumes at its first unfinished step on a later pass. Independently, every six
 * hours it collects newly logged "Issue" entries and emails them.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaLor.Core.Models;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SysaLor.Core.Services
{
    /// <summary>
    /// Hosted worker whose only job is the ExecuteAsync loop. It keeps no state between passes
    /// except what it saves into the configuration.
    /// </summary>
    public class BackupWorkerService : BackgroundService
    {
        /// <summary>
        /// Host logger, used only for start, stop and loop-level exceptions. Backup progress goes
        /// through the static LoggerService instead.
        /// </summary>
        private readonly ILogger<BackupWorkerService> _logger;

        public BackupWorkerService(ILogger<BackupWorkerService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Loops until the host cancels stoppingToken. Each pass has two independent try blocks,
        /// the backup and the error alert, so a failure in one does not stop the other. The pass
        /// ends with a one-minute delay.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("+QRespaldos Worker Service iniciado.");

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The configuration is reloaded on every pass, so changes made elsewhere take
                    // effect within a minute. Every state change below only lasts if it is written
                    // back with ConfigManager.Save.
                    var config = SysaLor.Core.Helpers.ConfigManager.Load();

                    if (config.EnableSchedule)
                    {
                        var now = DateTime.Now;
                        var todayString = now.ToString("yyyy-MM-dd");
                        // DayOfWeek numbers Sunday as 0, which is why the Spanish abbreviations
                        // start with "Dom".
                        var currentDayEs = new[] { "Dom", "Lun", "Mar", "Mie", "Jue", "Vie", "Sab" }[(int)now.DayOfWeek];
                        // English three-letter form, for example Wednesday gives "Wed".
                        // ScheduleDays is matched by case-insensitive substring, so either "Mie"
                        // or "Wed" in it selects Wednesday.
                        var currentDayEn = now.DayOfWeek.ToString().Substring(0, 3);

                        // If ScheduleTime does not parse, the whole backup branch is skipped on
                        // every pass. No message is logged.
                        if (TimeSpan.TryParse(config.ScheduleTime, out var scheduledTime))
                        {
                            var currentTime = now.TimeOfDay;
                            // The check is "at or after" rather than an exact minute. With a
                            // schedule of 02:00 and a machine switched on at 09:00, the day's
                            // backup still runs at the first pass after start, as long as
                            // LastBackupDate is not today.
                            bool isTimeMet = currentTime >= scheduledTime;

                            // Check if today is a scheduled day and the time has been reached, and we haven't finished today's backup
                            if ((config.ScheduleDays.Contains(currentDayEs, StringComparison.OrdinalIgnoreCase) || 
                                 config.ScheduleDays.Contains(currentDayEn, StringComparison.OrdinalIgnoreCase)) && 
                                isTimeMet && config.LastBackupDate != todayString)
                            {
                                _logger.LogInformation("Ejecutando respaldo programado para hoy ({Today}).", todayString);

                                // ---------------------------------------------------------------------------------
                                // VERIFICAR LICENCIA Y BLOQUEO
                                // ---------------------------------------------------------------------------------
                                bool licenseValid = true;
                                // Defaults used when there is no ClienteId or the API lookup
                                // fails: the license is treated as valid, and 999 stays outside
                                // the 1–15 day warning range used in the email.
                                int daysLeft = 999;

                                if (!string.IsNullOrEmpty(config.ClienteId))
                                {
                                    // Only the success flag and the next-payment date are used
                                    // from the customer lookup. An unparsable date leaves the
                                    // defaults in place.
                                    var (success, nextPayment, _, _) = await SysaLor.Core.Services.ApiService.GetCustomerDataAsync(config.ClienteId);
                                    if (success && !string.IsNullOrEmpty(nextPayment) && DateTime.TryParse(nextPayment, out var payDate))
                                    {
                                        // TimeSpan.Days truncates. A payment date ten hours away
                                        // gives 0, which already counts as expired below.
                                        daysLeft = (payDate - DateTime.Now).Days;
                                        if (daysLeft <= 0)
                                        {
                                            licenseValid = false;
                                            SysaLor.Core.Services.LoggerService.LogError("Respaldo automático cancelado: La licencia del sistema ha expirado.");
                                        }
                                    }
                                }

                                if (!licenseValid)
                                {
                                    // An expired license still marks today as processed, so the
                                    // day is not retried. The continue skips the rest of this
                                    // pass, including the error alert and the one-minute delay.
                                    config.LastBackupDate = todayString;
                                    SysaLor.Core.Helpers.ConfigManager.Save(config);
                                    continue; // Salta el respaldo y marca día como procesado
                                }
                                // ---------------------------------------------------------------------------------

                                // Persistence of Daily State
                                if (config.CurrentState.Date != todayString)
                                {
                                    // New day, reset state
                                    config.FechaUltimoRespaldo = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                    // A new day discards the previous day's step flags and zip
                                    // lists. StartTime is kept for the customer update at the end
                                    // of the run.
                                    config.CurrentState = new DailyBackupState
                                    {
                                        Date = todayString,
                                        StartTime = config.FechaUltimoRespaldo
                                    };
                                    SysaLor.Core.Helpers.ConfigManager.Save(config);
                                }

                                string year = now.ToString("yyyy");
                                string month = now.ToString("MM");
                                string day = now.ToString("dd");
                                // Local output goes under LocalBackupPath/yyyy/MM/dd, with
                                // separate BasesDatosSQL and Carpetas subfolders for SQL and
                                // folder zips.
                                string localDateFolder = System.IO.Path.Combine(config.LocalBackupPath, year, month, day);

                                string sqlLocalFolder = System.IO.Path.Combine(localDateFolder, "BasesDatosSQL");
                                string folderLocalFolder = System.IO.Path.Combine(localDateFolder, "Carpetas");

                                // Each subfolder is only created when its phase has something to
                                // back up.
                                if (config.SelectedSqlDatabases.Count > 0 && !System.IO.Directory.Exists(sqlLocalFolder))
                                    System.IO.Directory.CreateDirectory(sqlLocalFolder);

                                if (config.FolderBackups.Count > 0 && !System.IO.Directory.Exists(folderLocalFolder))
                                    System.IO.Directory.CreateDirectory(folderLocalFolder);

                                string baseCloudPath = "/SysaLor_Backups";
                                // The cloud destination mirrors the local year/month/day layout
                                // under a fixed root folder.
                                string cloudSqlPath = $"{baseCloudPath}/{year}/{month}/{day}/BasesDatosSQL";
                                string cloudFolderPath = $"{baseCloudPath}/{year}/{month}/{day}/Carpetas";

                                var cloudService = new CloudBackupService();

                                // Decrypt SQL Password
                                string sqlPassword = string.Empty;
                                // The SQL password is stored DPAPI-encrypted and decrypted only
                                // for this run. It stays empty when none is saved.
                                if (!string.IsNullOrEmpty(config.EncryptedSqlPassword))
                                    sqlPassword = Core.Security.DpapiHelper.Decrypt(config.EncryptedSqlPassword);

                                // Records the files uploaded during this pass only; it is never
                                // persisted. After a resumed run the report lists just what this
                                // pass uploaded. A SQL zip sent to both providers appears twice.
                                var uploadedFiles = new List<string>();
                                // Set by any failed upload or local folder step. It is checked
                                // after each phase, so the next phase never starts after an error.
                                bool hasErrors = false;

                                // --- SQL PHASE ---
                                if (config.SelectedSqlDatabases.Count > 0)
                                {
                                    // The local SQL dump runs once per day. After it succeeds,
                                    // later retries only redo the uploads.
                                    if (!config.CurrentState.SqlLocalBackupDone)
                                    {
                                        LoggerService.LogInfo($"Iniciando respaldo local de {config.SelectedSqlDatabases.Count} bases de datos SQL...");
                                        var sqlBackup = new SqlBackupService(config.SqlServerName, config.UseWindowsAuthentication, config.SqlUsername, sqlPassword);
                                        await sqlBackup.BackupDatabasesAsync(sqlLocalFolder, config.SelectedSqlDatabases);
                                        // The zip list is taken from whatever .zip files are in
                                        // today's SQL folder, not from a return value of
                                        // BackupDatabasesAsync. It is saved so that upload retries
                                        // on later passes use the same list.
                                        config.CurrentState.LocalSqlZips = System.IO.Directory.GetFiles(sqlLocalFolder, "*.zip").ToList();
                                        config.CurrentState.SqlLocalBackupDone = true;
                                        SysaLor.Core.Helpers.ConfigManager.Save(config);
                                    }

                                    // Runs only when SQL upload to OneDrive is enabled, an account
                                    // is linked and the step is not done yet. When disabled, the
                                    // flag stays false, which blocks nothing.
                                    if (config.UploadSqlToOneDrive && !string.IsNullOrEmpty(config.OneDriveLinkedAccount) && !config.CurrentState.SqlOneDriveUploadDone)
                                    {
                                        LoggerService.LogInfo("Iniciando subida de respaldos SQL a OneDrive...");
                                        var progress = new Progress<string>(msg => { LoggerService.LogInfo(msg); });
                                        bool allSuccess = true;
                                        // Zips that no longer exist on disk are skipped silently
                                        // and do not count as failures.
                                        foreach (var file in config.CurrentState.LocalSqlZips)
                                        {
                                            if (System.IO.File.Exists(file))
                                            {
                                                if (!await cloudService.UploadToOneDriveAsync(file, cloudSqlPath, progress)) allSuccess = false;
                                                else uploadedFiles.Add(file);
                                            }
                                        }
                                        // A single failed file leaves the step undone. The next
                                        // retry uploads every zip again, including those that
                                        // already went up.
                                        if (allSuccess)
                                        {
                                            LoggerService.LogInfo("Subida de SQL a OneDrive completada.");
                                            config.CurrentState.SqlOneDriveUploadDone = true;
                                            SysaLor.Core.Helpers.ConfigManager.Save(config);
                                        }
                                        else hasErrors = true;
                                    }

                                    // Same pattern as the OneDrive step, with its own flag. Both
                                    // providers are attempted before hasErrors is checked.
                                    if (config.UploadSqlToGoogleDrive && !string.IsNullOrEmpty(config.GoogleDriveLinkedAccount) && !config.CurrentState.SqlGoogleDriveUploadDone)
                                    {
                                        LoggerService.LogInfo("Iniciando subida de respaldos SQL a Google Drive...");
                                        var progress = new Progress<string>(msg => { LoggerService.LogInfo(msg); });
                                        bool allSuccess = true;
                                        foreach (var file in config.CurrentState.LocalSqlZips)
                                        {
                                            if (System.IO.File.Exists(file))
                                            {
                                                if (!await cloudService.UploadToGoogleDriveAsync(file, cloudSqlPath, progress)) allSuccess = false;
                                                else uploadedFiles.Add(file);
                                            }
                                        }
                                        if (allSuccess)
                                        {
                                            LoggerService.LogInfo("Subida de SQL a Google Drive completada.");
                                            config.CurrentState.SqlGoogleDriveUploadDone = true;
                                            SysaLor.Core.Helpers.ConfigManager.Save(config);
                                        }
                                        else hasErrors = true;
                                    }
                                }
                                else
                                {
                                    // With no databases selected, the SQL steps are marked done in
                                    // memory. They are saved only at the end of the run.
                                    config.CurrentState.SqlLocalBackupDone = true;
                                    config.CurrentState.SqlOneDriveUploadDone = true;
                                    config.CurrentState.SqlGoogleDriveUploadDone = true;
                                }

                                // Waits a minute and restarts the pass. The saved flags make the
                                // next attempt skip the local dump and any provider that already
                                // finished.
                                if (hasErrors)
                                {
                                    LoggerService.LogError("El respaldo automático tuvo errores de subida de SQL. Se reintentará en el próximo ciclo.");
                                    await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
                                    continue;
                                }

                                // --- FOLDERS PHASE ---
                                if (config.FolderBackups.Count > 0)
                                {
                                    // The local folder step is all-or-nothing. An exception leaves
                                    // FoldersLocalBackupDone false, so the next pass rebuilds
                                    // every zip from scratch.
                                    if (!config.CurrentState.FoldersLocalBackupDone)
                                    {
                                        try
                                        {
                                            LoggerService.LogInfo("Iniciando respaldo de carpetas locales...");
                                            var fileBackup = new FileBackupService();
                                            // LocalFolderZips is index-aligned with FolderBackups.
                                            // Each source gets exactly one entry, and an empty
                                            // string marks an entry with no usable zip.
                                            config.CurrentState.LocalFolderZips.Clear();
                                            foreach (var folder in config.FolderBackups)
                                            {
                                                if (!string.IsNullOrEmpty(folder.SourcePath))
                                                {
                                                    // DirectoryInfo.Name takes the last path segment. A
                                                    // source folder named Ventas backed up at 14:30:05
                                                    // produces Ventas_143005.zip, or
                                                    // Ventas_Inc_143005.zip when incremental.
                                                    var folderName = new System.IO.DirectoryInfo(folder.SourcePath).Name;
                                                    if (folder.IsIncremental)
                                                    {
                                                        // The hex MD5 of the source path, with dashes
                                                        // removed, gives a stable per-folder name. Each
                                                        // incremental source therefore keeps its own catalog
                                                        // file at the root of LocalBackupPath, outside the
                                                        // dated folders.
                                                        string hash = BitConverter.ToString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(folder.SourcePath))).Replace("-", "");
                                                        string catalogPath = System.IO.Path.Combine(config.LocalBackupPath, $"catalog_{hash}.json");
                                                        string backupFileName = $"{folderName}_Inc_{DateTime.Now.ToString("HHmmss")}.zip";
                                                        string localZipFile = System.IO.Path.Combine(folderLocalFolder, backupFileName);
                                                        // A false result from the incremental backup keeps
                                                        // the index slot with an empty entry.
                                                        // File.Exists("") is false, so the upload loops skip
                                                        // that folder.
                                                        if (fileBackup.BackupFolderIncremental(folder.SourcePath, localZipFile, folder.IsSqlDataFolder, catalogPath, config.RetentionDays))
                                                            config.CurrentState.LocalFolderZips.Add(localZipFile);
                                                        else
                                                            config.CurrentState.LocalFolderZips.Add("");
                                                    }
                                                    else
                                                    {
                                                        string backupFileName = $"{folderName}_{DateTime.Now.ToString("HHmmss")}.zip";
                                                        string localZipFile = System.IO.Path.Combine(folderLocalFolder, backupFileName);
                                                        // The full backup's result is not checked. Only an
                                                        // exception keeps its path out of the list.
                                                        fileBackup.BackupFolder(folder.SourcePath, localZipFile, folder.IsSqlDataFolder);
                                                        config.CurrentState.LocalFolderZips.Add(localZipFile);
                                                    }
                                                }
                                                else
                                                    config.CurrentState.LocalFolderZips.Add("");
                                            }
                                            // Saved only after every source has been processed.
                                            config.CurrentState.FoldersLocalBackupDone = true;
                                            SysaLor.Core.Helpers.ConfigManager.Save(config);
                                            LoggerService.LogInfo("Respaldo de carpetas completado.");
                                        }
                                        catch (Exception ex)
                                        {
                                            // The failure is only logged and flagged. Because the
                                            // done flag stays false, the upload blocks below are
                                            // skipped on this pass.
                                            LoggerService.LogInfo("Error al respaldar carpetas: " + ex.Message);
                                            hasErrors = true;
                                        }
                                    }

                                    // The upload steps wait until the local step has finished, so
                                    // a failed local step is not followed by uploads of a partial
                                    // LocalFolderZips marked done.
                                    if (config.CurrentState.FoldersLocalBackupDone && !config.CurrentState.FoldersOneDriveUploadDone)
                                    {
                                        bool allSuccess = true;
                                        var progress = new Progress<string>(msg => { LoggerService.LogInfo(msg); });
                                        for (int i = 0; i < config.FolderBackups.Count; i++)
                                        {
                                            var folder = config.FolderBackups[i];
                                            // The configuration is reloaded each pass, so
                                            // FolderBackups can have grown since the zips were
                                            // made. This guard keeps extra folders from indexing
                                            // past the saved list.
                                            if (i < config.CurrentState.LocalFolderZips.Count)
                                            {
                                                var file = config.CurrentState.LocalFolderZips[i];
                                                // Each folder has its own OneDrive switch. Folders
                                                // that are not selected, or whose zip is missing,
                                                // are skipped without counting as a failure.
                                                if (folder.UploadToOneDrive && !string.IsNullOrEmpty(config.OneDriveLinkedAccount) && System.IO.File.Exists(file))
                                                {
                                                    if (!await cloudService.UploadToOneDriveAsync(file, cloudFolderPath, progress)) allSuccess = false;
                                                    else uploadedFiles.Add(file);
                                                }
                                            }
                                        }
                                        // As with SQL, any failed file leaves the whole step
                                        // undone, so all selected folders are uploaded again on
                                        // retry.
                                        if (allSuccess)
                                        {
                                            config.CurrentState.FoldersOneDriveUploadDone = true;
                                            SysaLor.Core.Helpers.ConfigManager.Save(config);
                                        }
                                        else hasErrors = true;
                                    }

                                    // Google Drive counterpart, gated per folder by
                                    // UploadToGoogleDrive and tracked by its own flag.
                                    if (config.CurrentState.FoldersLocalBackupDone && !config.CurrentState.FoldersGoogleDriveUploadDone)
                                    {
                                        bool allSuccess = true;
                                        var progress = new Progress<string>(msg => { LoggerService.LogInfo(msg); });
                                        for (int i = 0; i < config.FolderBackups.Count; i++)
                                        {
                                            var folder = config.FolderBackups[i];
                                            if (i < config.CurrentState.LocalFolderZips.Count)
                                            {
                                                var file = config.CurrentState.LocalFolderZips[i];
                                                if (folder.UploadToGoogleDrive && !string.IsNullOrEmpty(config.GoogleDriveLinkedAccount) && System.IO.File.Exists(file))
                                                {
                                                    if (!await cloudService.UploadToGoogleDriveAsync(file, cloudFolderPath, progress)) allSuccess = false;
                                                    else uploadedFiles.Add(file);
                                                }
                                            }
                                        }
                                        if (allSuccess)
                                        {
                                            config.CurrentState.FoldersGoogleDriveUploadDone = true;
                                            SysaLor.Core.Helpers.ConfigManager.Save(config);
                                        }
                                        else hasErrors = true;
                                    }
                                }
                                else
                                {
                                    // No folders configured means nothing to do. The flags are
                                    // marked done in memory only.
                                    config.CurrentState.FoldersLocalBackupDone = true;
                                    config.CurrentState.FoldersOneDriveUploadDone = true;
                                    config.CurrentState.FoldersGoogleDriveUploadDone = true;
                                }

                                // Same retry rule as the SQL phase. Email, retention and
                                // LastBackupDate are only reached when both phases finished
                                // without errors.
                                if (hasErrors)
                                {
                                    LoggerService.LogError("El respaldo automático tuvo errores de subida en carpetas. Se reintentará en el próximo ciclo.");
                                    await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
                                    continue;
                                }

                                // --- NOTIFICATION PHASE ---
                                if (!string.IsNullOrEmpty(config.EmpresaEmail) && !string.IsNullOrEmpty(config.SmtpUser))
                                {
                                    // The report is built as an HTML list. It is then substituted
                                    // into EmailTemplateHtml for both the "{BackupResult}" and
                                    // "(BackupResult)" placeholders, and a fixed success sentence
                                    // replaces "{MESSAGE}".
                                    var resultsHtml = "<ul>";
                                    
                                    // The warning only appears for 1 to 15 days left. Expired
                                    // licenses never reach this point, and the default 999 is out
                                    // of range.
                                    if (daysLeft > 0 && daysLeft <= 15)
                                    {
                                        resultsHtml = $"<p style='color:red; font-weight:bold;'>AVISO: Su licencia vencerá en {daysLeft} días. Por favor, renuévela para no perder la protección de sus respaldos.</p>" + resultsHtml;
                                    }

                                    // The detailed report names each source folder, database and
                                    // uploaded file, or prints "Ninguna"/"Ninguno" when a list is
                                    // empty. The short form only gives counts.
                                    if (config.DetailedEmailReport)
                                    {
                                        resultsHtml += $"<li><b>Carpetas respaldadas:</b> {(config.FolderBackups.Count > 0 ? string.Join(", ", config.FolderBackups.Select(f => f.SourcePath)) : "Ninguna")}</li>";
                                        resultsHtml += $"<li><b>Bases de datos respaldadas:</b> {(config.SelectedSqlDatabases.Count > 0 ? string.Join(", ", config.SelectedSqlDatabases) : "Ninguna")}</li>";
                                        resultsHtml += $"<li><b>Archivos subidos exitosamente a la nube:</b><ul>";
                                        foreach (var f in uploadedFiles)
                                        {
                                            resultsHtml += $"<li>{System.IO.Path.GetFileName(f)}</li>";
                                        }
                                        if (uploadedFiles.Count == 0) resultsHtml += "<li>Ninguno</li>";
                                        resultsHtml += $"</ul></li>";
                                    }
                                    else
                                    {
                                        resultsHtml += $"<li><b>Carpetas respaldadas:</b> {config.FolderBackups.Count}</li>";
                                        resultsHtml += $"<li><b>Bases de datos respaldadas:</b> {config.SelectedSqlDatabases.Count}</li>";
                                        resultsHtml += $"<li><b>Archivos subidos exitosamente a la nube:</b> {uploadedFiles.Count}</li>";
                                    }
                                    resultsHtml += "</ul>";

                                    // Apply the HTML template
                                    var emailBodyHtml = config.EmailTemplateHtml
                                        .Replace("{MESSAGE}", "El respaldo automatizado ha concluido exitosamente sin errores de red.")
                                        .Replace("(BackupResult)", resultsHtml)
                                        .Replace("{BackupResult}", resultsHtml);

                                    // The SMTP password is DPAPI-decrypted only for this send. It
                                    // stays empty when none is stored.
                                    string smtpPassword = string.Empty;
                                    if (!string.IsNullOrEmpty(config.EncryptedSmtpPassword))
                                        smtpPassword = Core.Security.DpapiHelper.Decrypt(config.EncryptedSmtpPassword);
                                    
                                    var notifyService = new SysaLor.Core.Services.NotificationService(
                                        config.SmtpHost, config.SmtpPort, config.SmtpUser, smtpPassword);

                                    // If sending throws, the outer catch handles it before
                                    // LastBackupDate is saved. Since every step flag is already
                                    // done, the next pass goes straight back to this notification.
                                    await notifyService.SendEmailAsync(
                                        config.EmpresaEmail,
                                        "+QRespaldos: Respaldo Automatizado Completado",
                                        emailBodyHtml);

                                    LoggerService.LogInfo("Notificación por correo enviada exitosamente.");
                                }

                                // Cleanup retention based on days
                                SysaLor.Core.Helpers.BackupCleaner.EnforceLocalRetentionPolicy(
                                    config.LocalBackupPath,
                                    config.RetentionDays);

                                // Cloud retention is passed the root folder name and the same
                                // RetentionDays used for local cleanup.
                                await cloudService.EnforceRetentionPolicyAsync(
                                    "SysaLor_Backups",
                                    config.RetentionDays);

                                // Set before the API call, but only persisted by the final Save. A
                                // failure in UpdateCustomerAsync therefore repeats the
                                // notification and cleanup on the next pass.
                                config.LastBackupDate = todayString;
                                // Register final backup to the administration API if activated
                                if (!string.IsNullOrEmpty(config.ClienteId))
                                {
                                    // Reports company data, the schedule string and the day's
                                    // StartTime to the administration API. This only happens when
                                    // a ClienteId is configured.
                                    await Services.ApiService.UpdateCustomerAsync(
                                        config.EmpresaNombre, config.EmpresaTelefono, config.ClienteId,
                                        config.EmpresaEmail, config.ScheduleDays, config.CurrentState.StartTime);
                                }

                                // Persisting LastBackupDate is what stops the day check above from
                                // starting another run today.
                                SysaLor.Core.Helpers.ConfigManager.Save(config);
                                LoggerService.LogInfo("Respaldo programado finalizado al 100% exitosamente.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches any exception from the backup block. It includes a cancelled
                    // Task.Delay inside it, so the pass always continues to the error alert.
                    _logger.LogError(ex, "Error en el ciclo del worker de respaldos.");
                }

                // Check for errors and send alerts every 6 hours
                try
                {
                    // Loaded separately from the backup block because that block may have saved
                    // newer values. This check runs whether or not the schedule is enabled.
                    var configCheck = SysaLor.Core.Helpers.ConfigManager.Load();
                    // A default LastErrorCheckTime gives a huge difference, so the first pass runs
                    // the check immediately.
                    if ((DateTime.Now - configCheck.LastErrorCheckTime).TotalHours >= 6)
                    {
                        var lastCheck = configCheck.LastErrorCheckTime;
                        var allLogs = new System.Collections.Generic.List<SysaLor.Core.Models.LogEntry>();
                        // Read logs since the last check, at most two days back
                        var startDate = lastCheck.Date;
                        // Caps the log scan at two days. For example, if the last check was a week
                        // ago, only the last two days and today are read.
                        if ((DateTime.Now.Date - startDate).TotalDays > 2)
                            startDate = DateTime.Now.Date.AddDays(-2);

                        // Reads one daily log per calendar day, inclusive of both ends. A last
                        // check yesterday at 20:00 and a run today at 08:00 read yesterday's and
                        // today's logs.
                        for (var date = startDate; date <= DateTime.Now.Date; date = date.AddDays(1))
                        {
                            allLogs.AddRange(SysaLor.Core.Services.LoggerService.ReadLogs(date));
                        }
                        // Keeps only "Issue" entries whose combined date and time parse and fall
                        // after the last check. Entries that cannot be parsed are dropped.
                        var newErrors = allLogs
                            .Where(l => l.Status == "Issue" && DateTime.TryParse(l.Date + " " + l.Time, out var logTime) && logTime > lastCheck && logTime <= DateTime.Now)
                            .ToList();

                        // Errors are only emailed when a recipient and SMTP user are configured.
                        // Otherwise they are passed over but still marked as checked below.
                        if (newErrors.Count > 0 && !string.IsNullOrEmpty(configCheck.EmpresaEmail) && !string.IsNullOrEmpty(configCheck.SmtpUser))
                        {
                            var errorHtml = "<ul>";
                            foreach (var err in newErrors)
                            {
                                // Each error becomes one list item with its logged date, time and
                                // description. The list then fills the same template placeholders
                                // as the backup report.
                                errorHtml += $"<li><b>{err.Date} {err.Time}</b>: {err.Description}</li>";
                            }
                            errorHtml += "</ul>";

                            var emailBodyHtml = configCheck.EmailTemplateHtml
                                .Replace("{MESSAGE}", $"Se han detectado {newErrors.Count} errores en el sistema de respaldos en las últimas horas.")
                                .Replace("(BackupResult)", errorHtml)
                                .Replace("{BackupResult}", errorHtml);

                            string smtpPassword = string.Empty;
                            if (!string.IsNullOrEmpty(configCheck.EncryptedSmtpPassword))
                                smtpPassword = Core.Security.DpapiHelper.Decrypt(configCheck.EncryptedSmtpPassword);

                            var notifyService = new SysaLor.Core.Services.NotificationService(
                                configCheck.SmtpHost, configCheck.SmtpPort, configCheck.SmtpUser, smtpPassword);

                            await notifyService.SendEmailAsync(
                                configCheck.EmpresaEmail,
                                "+QRespaldos: Alerta de Errores",
                                emailBodyHtml);
                        }

                        // Moving the check time forward means each error is reported at most once.
                        // A failed send throws before this line, so that window is retried on the
                        // next pass.
                        configCheck.LastErrorCheckTime = DateTime.Now;
                        SysaLor.Core.Helpers.ConfigManager.Save(configCheck);
                    }
                }
                catch (Exception ex)
                {
                    // Failures here only delay the alert. They do not affect the next backup pass.
                    _logger.LogError(ex, "Error al verificar errores periódicos.");
                }

                // Wait for 1 minute before next check
                await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
            }

            // Reached when the loop sees cancellation at its top. Cancellation during the final
            // delay instead ends the method with the exception thrown by Task.Delay.
            _logger.LogInformation("+QRespaldos Worker Service detenido.");
        }
    }
}
