/*
 * Deletes local backup folders laid out as year/month/day subfolders of a base path whose date is
 * before today minus the retention period, then removes month and year folders left empty. Folders
 * with names that don't parse as integers are skipped. A bad date or a failed delete is logged per
 * day folder and the sweep goes on. Any other error stops the rest of the sweep and is logged
 * once.
 */
using System;
using System.IO;
using SysaLor.Core.Services;

namespace SysaLor.Core.Helpers;

public static class BackupCleaner
{
    public static void EnforceLocalRetentionPolicy(string baseLocalPath, int retentionDays)
    {
        // Does nothing if the path is null, empty or missing, or if the retention is zero or less.
        if (string.IsNullOrEmpty(baseLocalPath) || !Directory.Exists(baseLocalPath) || retentionDays <= 0)
            return;

        // The cutoff is local midnight. With retentionDays 7 on March 10 the limit is March 3, so
        // the March 3 folder is kept and only strictly earlier dates are deleted.
        DateTime limitDate = DateTime.Now.Date.AddDays(-retentionDays);

        try
        {
            string[] yearDirs = Directory.GetDirectories(baseLocalPath);
            foreach (string yearDir in yearDirs)
            {
                string yearName = Path.GetFileName(yearDir);
                if (!int.TryParse(yearName, out int year)) continue;

                string[] monthDirs = Directory.GetDirectories(yearDir);
                foreach (string monthDir in monthDirs)
                {
                    string monthName = Path.GetFileName(monthDir);
                    if (!int.TryParse(monthName, out int month)) continue;

                    string[] dayDirs = Directory.GetDirectories(monthDir);
                    foreach (string dayDir in dayDirs)
                    {
                        string dayName = Path.GetFileName(dayDir);
                        if (!int.TryParse(dayName, out int day)) continue;

                        try
                        {
                            // A name like day "31" under month "2" throws here, and the catch
                            // below logs it as a failed deletion.
                            DateTime dirDate = new DateTime(year, month, day);
                            
                            if (dirDate < limitDate)
                            {
                                Directory.Delete(dayDir, true);
                                LoggerService.LogInfo($"Depurado respaldo local antiguo (más de {retentionDays} días): {dayDir}");
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggerService.LogError($"No se pudo eliminar el respaldo antiguo {dayDir}", ex);
                        }
                    }
                    
                    // The month folder is removed only if nothing at all remains, including kept
                    // or unparsed day folders and loose files, and the delete is not recursive.
                    if (Directory.GetDirectories(monthDir).Length == 0 && Directory.GetFiles(monthDir).Length == 0)
                    {
                        Directory.Delete(monthDir);
                    }
                }
                
                if (Directory.GetDirectories(yearDir).Length == 0 && Directory.GetFiles(yearDir).Length == 0)
                {
                    Directory.Delete(yearDir);
                }
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogError("Error al ejecutar política de retención local.", ex);
        }
    }
}
