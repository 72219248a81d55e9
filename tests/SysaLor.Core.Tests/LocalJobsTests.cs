/*
 * Exercises the offline services against a temp folder per test class instance, which Dispose
 * deletes. Config and logs are the exception, since they live beside the binary. MakeSource builds
 * a three-file tree, one file in a subfolder, and Entries reads back sorted entry names for exact
 * comparison. The incremental test depends on successive calls sharing one catalog file.
 */
using System.IO.Compression;
using SysaLor.Core.Helpers;
using SysaLor.Core.Security;
using SysaLor.Core.Services;
using Xunit;

namespace SysaLor.Core.Tests;

// Trabajos que corren sin red: configuración, bitácora, respaldo de carpetas y retención local.
public class LocalJobsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("sysalor_").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string MakeSource()
    {
        string src = Path.Combine(_root, "Origen");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "a.txt"), "uno");
        File.WriteAllText(Path.Combine(src, "b.txt"), "dos");
        File.WriteAllText(Path.Combine(src, "sub", "c.txt"), "tres");
        return src;
    }

    private static string[] Entries(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        // Sorting makes the comparison independent of write order. Names use '/' separators as
        // stored in the zip, e.g. sub/c.txt.
        return archive.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
    }

    [Fact]
    public void ConfigManager_Load_CreaConfigConIdYPasswordSmtpCifrado()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "config.xml");
        // Removing the file forces Load down its first-run path, which must create the file.
        File.Delete(path);

        var config = ConfigManager.Load();

        Assert.True(File.Exists(path));
        Assert.Equal(13, config.ClienteId.Length);
        // The password is stored encrypted: the stored text differs from the default, but
        // DpapiHelper.Decrypt gives the default back.
        Assert.NotEqual("CHANGE_ME_SMTP_PASSWORD", config.EncryptedSmtpPassword);
        Assert.Equal("CHANGE_ME_SMTP_PASSWORD", DpapiHelper.Decrypt(config.EncryptedSmtpPassword));

        config.EmpresaEmail = "cliente@example.com";
        config.SmtpHost = "otro.example";
        config.FolderBackups.Add(new Models.FolderBackupConfig { SourcePath = "/datos", IsSqlDataFolder = true });
        ConfigManager.Save(config);
        var reloaded = ConfigManager.Load();
        Assert.Equal(config.ClienteId, reloaded.ClienteId);
        Assert.Equal("cliente@example.com", reloaded.EmpresaEmail);
        // SmtpHost is not kept from the saved value and comes back as the default host after
        // reload. EmpresaEmail and the folder list do round-trip.
        Assert.Equal("smtp.hostinger.com", reloaded.SmtpHost);
        Assert.True(reloaded.FolderBackups[0].IsSqlDataFolder);
        File.Delete(path);
    }

    [Fact]
    public void LoggerService_LogError_SeLeeComoIssueConElMensajeDeLaExcepcion()
    {
        string marker = Guid.NewGuid().ToString();
        LoggerService.LogInfo("info " + marker);
        LoggerService.LogError("fallo " + marker, new InvalidOperationException("detalle " + marker));

        // Filtering by the GUID marker isolates this test's two lines from anything else in
        // today's log.
        var entries = LoggerService.ReadLogs(DateTime.Today).Where(e => e.Description.Contains(marker)).ToList();

        // LogInfo reads back with status Success and LogError with Issue, in write order. The
        // exception's message ends up in the description.
        Assert.Equal(new[] { "Success", "Issue" }, entries.Select(e => e.Status));
        Assert.Contains("detalle " + marker, entries[1].Description);
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), entries[1].Date);
        // A day with no log yields an empty list rather than an exception.
        Assert.Empty(LoggerService.ReadLogs(new DateTime(2001, 1, 1)));
    }

    [Fact]
    public void BackupFolder_ComprimeTodoConRutasRelativas()
    {
        string zip = Path.Combine(_root, "full.zip");
        new FileBackupService().BackupFolder(MakeSource(), zip, false);
        Assert.Equal(new[] { "a.txt", "b.txt", "sub/c.txt" }, Entries(zip));
    }

    [Fact]
    public void BackupFolderIncremental_CompletoLuegoCambiosLuegoNada()
    {
        string src = MakeSource();
        string catalog = Path.Combine(_root, "catalog.json");
        var service = new FileBackupService();

        // The first run, with no catalog yet, is a full backup of all 3 files, and it leaves the
        // catalog that the later calls read.
        Assert.True(service.BackupFolderIncremental(src, Path.Combine(_root, "1.zip"), false, catalog, 3));
        Assert.Equal(3, Entries(Path.Combine(_root, "1.zip")).Length);

        File.WriteAllText(Path.Combine(src, "sub", "c.txt"), "tres cambiado");
        // After c.txt is edited, only that file differs from the catalog, so the second zip holds
        // just it.
        Assert.True(service.BackupFolderIncremental(src, Path.Combine(_root, "2.zip"), false, catalog, 3));
        Assert.Equal(new[] { "sub/c.txt" }, Entries(Path.Combine(_root, "2.zip")));

        // With nothing changed the method returns false and writes no zip at all.
        Assert.False(service.BackupFolderIncremental(src, Path.Combine(_root, "3.zip"), false, catalog, 3));
        Assert.False(File.Exists(Path.Combine(_root, "3.zip")));

        // Pasado el periodo de retención, el siguiente vuelve a ser completo.
        string json = File.ReadAllText(catalog);
        var old = System.Text.Json.JsonSerializer.Deserialize<Models.FolderCatalog>(json)!;
        // Moving LastFullBackup 4 days back puts it past the 3-day period given as the last
        // argument, so the next call is full again.
        old.LastFullBackup = DateTime.Now.AddDays(-4);
        File.WriteAllText(catalog, System.Text.Json.JsonSerializer.Serialize(old));
        Assert.True(service.BackupFolderIncremental(src, Path.Combine(_root, "4.zip"), false, catalog, 3));
        Assert.Equal(3, Entries(Path.Combine(_root, "4.zip")).Length);
    }

    [Fact]
    public void BackupFolder_ArchivoBloqueado_FallaSinPerfilSqlYSeOmiteConPerfilSql()
    {
        string src = MakeSource();
        // FileShare.None holds an exclusive lock on b.txt until the test ends.
        using var held = new FileStream(Path.Combine(src, "b.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var service = new FileBackupService();

        // With false as the last argument, a locked file aborts the whole backup with an
        // IOException.
        Assert.ThrowsAny<IOException>(() => service.BackupFolder(src, Path.Combine(_root, "x.zip"), false));

        string zip = Path.Combine(_root, "sql.zip");
        // With true, the locked file is skipped. The zip keeps the other two files, and an Issue
        // entry naming the locked path is logged.
        service.BackupFolder(src, zip, true);
        Assert.Equal(new[] { "a.txt", "sub/c.txt" }, Entries(zip));
        Assert.Contains(LoggerService.ReadLogs(DateTime.Today), e => e.Status == "Issue" && e.Description.Contains(Path.Combine(src, "b.txt")));
    }

    [Fact]
    public void BackupCleaner_BorraDiasViejosYCarpetasQueQuedanVacias()
    {
        string Day(DateTime d) => Path.Combine(_root, d.ToString("yyyy"), d.ToString("MM"), d.ToString("dd"));
        var cutoff = DateTime.Today.AddDays(-3);
        Directory.CreateDirectory(Day(cutoff.AddDays(-1)));
        Directory.CreateDirectory(Day(cutoff));
        // This old day is the only one in its year, so its month and year folders must go too.
        // Otros is not a year folder and must stay.
        Directory.CreateDirectory(Day(new DateTime(2001, 5, 7)));
        Directory.CreateDirectory(Path.Combine(_root, "Otros"));

        BackupCleaner.EnforceLocalRetentionPolicy(_root, 3);

        Assert.False(Directory.Exists(Day(cutoff.AddDays(-1))));
        Assert.True(Directory.Exists(Day(cutoff)));
        Assert.False(Directory.Exists(Path.Combine(_root, "2001")));
        Assert.True(Directory.Exists(Path.Combine(_root, "Otros")));
    }
}
