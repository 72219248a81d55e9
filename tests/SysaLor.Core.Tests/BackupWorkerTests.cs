/*
 * Runs the backup worker inside a generic host and checks what it leaves behind. It covers the
 * local and cloud ZIPs, the mail it sends, the log entries it writes and the configuration it
 * saves. Each test first saves a configuration through ConfigManager and counts how often the
 * awaited message is already logged. It then starts the host, polls the log until a new entry
 * appears, and stops the host before reading results back. The configuration is saved before
 * StartWorker so that the first pass works from it.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SysaLor.Core.Helpers;
using SysaLor.Core.Models;
using SysaLor.Core.Security;
using SysaLor.Core.Services;
using Xunit;

namespace SysaLor.Core.Tests;

// BackupWorkerService hospedado como lo hace App (host genérico), sobre los sustitutos de stubs/run.
// El servicio espera un minuto entre pasadas: cada prueba lo detiene al terminar la pasada que espera.
public class BackupWorkerTests : IDisposable
{
    /// <summary>
    /// LoggedCount matches these texts against each entry's Description with exact equality, so
    /// they must match the worker's log messages word for word.
    /// </summary>
    private const string Finished = "Respaldo programado finalizado al 100% exitosamente.";
    private const string FolderUploadErrors = "El respaldo automático tuvo errores de subida en carpetas. Se reintentará en el próximo ciclo.";

    /// <summary>
    /// Each test gets its own temporary root because xUnit creates a new instance of the class for
    /// every test, and Dispose deletes that root recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sysalor_worker_").FullName;

    public void Dispose()
    {
        Directory.Delete(_root, true);
        // The token store that TestData.LinkGoogleDrive may have written is also removed, so a
        // Google link made in one test does not carry into the next.
        string store = TestData.GoogleTokenStore;
        if (Directory.Exists(store)) Directory.Delete(store, true);
    }

    /// <summary>
    /// Start returns once the hosted services have started, and BackupWorkerService keeps running
    /// in the background until the caller stops or disposes the host.
    /// </summary>
    private static IHost StartWorker()
    {
        var host = Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) => services.AddHostedService<BackupWorkerService>())
            .Build();
        host.Start();
        return host;
    }

    // Configuración con el respaldo de hoy pendiente y ya en hora.
    private static AppConfig DueToday()
    {
        // The test starts from the saved configuration so that unrelated settings are kept.
        // Listing every day with time 00:00 puts any moment of today past the scheduled time. The
        // empty LastBackupDate and the fresh state mean nothing has been done today yet.
        // LastErrorCheckTime is set to now, unlike the alert test, which sets it seven hours back.
        var config = ConfigManager.Load();
        config.EnableSchedule = true;
        config.ScheduleDays = "Lun,Mar,Mie,Jue,Vie,Sab,Dom";
        config.ScheduleTime = "00:00";
        config.LastBackupDate = string.Empty;
        config.CurrentState = new DailyBackupState();
        config.LastErrorCheckTime = DateTime.Now;
        return config;
    }

    // La bitácora guarda la hora al segundo: se cuentan las entradas para no tomar la de una prueba anterior.
    private static int LoggedCount(string description) =>
        LoggerService.ReadLogs(DateTime.Today).Count(e => e.Description == description);

    /// <summary>
    /// Polling runs at most 360 times with 250 ms between tries, about 90 seconds. That is longer
    /// than the minute the worker waits between passes. Only an entry beyond countBefore counts as
    /// new.
    /// </summary>
    private static async Task WaitForLog(string description, int countBefore)
    {
        for (int i = 0; i < 360; i++)
        {
            if (LoggedCount(description) > countBefore)
                return;
            await Task.Delay(250);
        }
        Assert.Fail("No se registró: " + description);
    }

    [Fact]
    public async Task PasadaProgramada_RespaldaSubeAvisaDepuraYGuardaElDia()
    {
        string password = Environment.GetEnvironmentVariable("STANDIN_SQL_PASSWORD") ?? "Respaldo#2024";
        var sql = new SqlBackupService(@"localhost\SQLEXPRESS", false, "sa", password);
        // The random eight-character suffix keeps database names and the mail address unique to
        // this run.
        string suffix = Guid.NewGuid().ToString("N")[..8];
        var databases = new[] { "Ventas_" + suffix, "Nomina_" + suffix, "Otra_" + suffix };
        foreach (var db in databases)
            Assert.True(await sql.RestoreDatabaseAsync(TestData.WriteBak(_root, db), db));

        string documents = Directory.CreateDirectory(Path.Combine(_root, "Documentos")).FullName;
        File.WriteAllText(Path.Combine(documents, "factura.txt"), "factura");
        string sqlData = Directory.CreateDirectory(Path.Combine(_root, "DATA")).FullName;
        File.WriteAllText(Path.Combine(sqlData, "empresa.mdf"), "datos");

        string local = Path.Combine(_root, "Respaldos");
        string onedrive = Path.Combine(TestData.StandInData, "onedrive", "SysaLor_Backups");
        string gdrive = Path.Combine(TestData.StandInData, "gdrive", "SysaLor_Backups");
        // Each root gets an old 2001/01/01 day folder, which is far older than RetentionDays = 3
        // and must be gone after the pass.
        foreach (var root in new[] { local, onedrive, gdrive })
            Directory.CreateDirectory(Path.Combine(root, "2001", "01", "01"));
        TestData.LinkGoogleDrive();

        var config = DueToday();
        config.UseWindowsAuthentication = false;
        config.SqlUsername = "sa";
        config.EncryptedSqlPassword = DpapiHelper.Encrypt(password);
        // Only two of the three restored databases are selected, so a SQL ZIP with exactly two
        // entries shows the third was left out.
        config.SelectedSqlDatabases = new List<string> { databases[0], databases[1] };
        config.UploadSqlToOneDrive = config.UploadSqlToGoogleDrive = true;
        config.OneDriveLinkedAccount = "usuario@outlook.example";
        config.GoogleDriveLinkedAccount = "usuario@gmail.example";
        config.FolderBackups = new List<FolderBackupConfig>
        {
            new() { SourcePath = documents, IsIncremental = true, UploadToOneDrive = true, UploadToGoogleDrive = true },
            new() { SourcePath = sqlData, IsSqlDataFolder = true, UploadToOneDrive = true, UploadToGoogleDrive = true },
        };
        config.LocalBackupPath = local;
        config.RetentionDays = 3;
        config.EmpresaEmail = $"respaldos-{suffix}@example.com";
        config.DetailedEmailReport = true;
        ConfigManager.Save(config);

        int logged = LoggedCount(Finished);
        using (var host = StartWorker())
        {
            await WaitForLog(Finished, logged);
            await host.StopAsync();
        }

        // Day folders are laid out as yyyy/MM/dd under each backup root, matching the paths built
        // here.
        string today = Path.Combine(DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), DateTime.Now.ToString("dd"));
        string sqlZip = Assert.Single(Directory.GetFiles(Path.Combine(local, today, "BasesDatosSQL"), "Respaldos_SQL_*.zip"));
        using (var zip = ZipFile.OpenRead(sqlZip))
            Assert.Equal(2, zip.Entries.Count);
        var folderZips = Directory.GetFiles(Path.Combine(local, today, "Carpetas")).Select(Path.GetFileName).ToList();
        Assert.Equal(2, folderZips.Count);
        foreach (var cloud in new[] { onedrive, gdrive })
        {
            Assert.True(File.Exists(Path.Combine(cloud, today, "BasesDatosSQL", Path.GetFileName(sqlZip))));
            // Both cloud day folders must hold exactly the same ZIP names as the local Carpetas
            // folder, and ordering both sides makes the comparison independent of file enumeration
            // order.
            Assert.Equal(folderZips.Order(), Directory.GetFiles(Path.Combine(cloud, today, "Carpetas")).Select(Path.GetFileName).Order());
            Assert.False(Directory.Exists(Path.Combine(cloud, "2001")));
        }
        Assert.False(Directory.Exists(Path.Combine(local, "2001")));

        // The mail is looked up by its subject and the SQL ZIP name. With DetailedEmailReport on,
        // the second database's name must appear in the HTML body.
        var mail = TestData.FindMail("+QRespaldos: Respaldo Automatizado Completado", Path.GetFileName(sqlZip));
        Assert.NotNull(mail);
        Assert.Equal(config.EmpresaEmail, mail!.To.Mailboxes.Single().Address);
        Assert.Contains(databases[1], mail.HtmlBody);
        // A LastBackupDate equal to today's yyyy-MM-dd is what the saved configuration holds once
        // the day's backup is done.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), ConfigManager.Load().LastBackupDate);
    }

    [Fact]
    public async Task PasadaConCarpetaFaltante_NoDaLaSubidaPorHechaYSubeCadaZipConLaCarpetaQueLeToca()
    {
        string documents = Directory.CreateDirectory(Path.Combine(_root, "Documentos")).FullName;
        File.WriteAllText(Path.Combine(documents, "factura.txt"), "factura");
        // Only the path is built here; the folder is created after the first pass.
        string missing = Path.Combine(_root, "Faltante");

        var config = DueToday();
        config.SelectedSqlDatabases = new List<string>();
        config.OneDriveLinkedAccount = "usuario@outlook.example";
        // Una entrada sin ruta antes de las demás y una carpeta que aún no existe.
        config.FolderBackups = new List<FolderBackupConfig>
        {
            new() { SourcePath = "" },
            new() { SourcePath = documents, UploadToOneDrive = true },
            new() { SourcePath = missing, UploadToOneDrive = true },
        };
        config.LocalBackupPath = Path.Combine(_root, "Respaldos");
        // An empty EmpresaEmail sets no recipient for this run.
        config.EmpresaEmail = string.Empty;
        ConfigManager.Save(config);

        int logged = LoggedCount(FolderUploadErrors);
        using (var host = StartWorker())
        {
            await WaitForLog(FolderUploadErrors, logged);
            await host.StopAsync();
        }
        // Because of the missing folder, the first pass logs folder upload errors and leaves
        // FoldersOneDriveUploadDone false, so the day is not marked as uploaded.
        Assert.False(ConfigManager.Load().CurrentState.FoldersOneDriveUploadDone);

        Directory.CreateDirectory(missing);
        File.WriteAllText(Path.Combine(missing, "nomina.txt"), "nomina");
        await Task.Delay(1000); // otro segundo: los ZIP llevan HHmmss en el nombre
        logged = LoggedCount(Finished);
        using (var host = StartWorker())
        {
            await WaitForLog(Finished, logged);
            await host.StopAsync();
        }

        // After the second pass the state lists three local folder ZIPs. Every one after the first
        // must be present in today's OneDrive Carpetas folder.
        var zips = ConfigManager.Load().CurrentState.LocalFolderZips;
        Assert.Equal(3, zips.Count);
        string cloud = Path.Combine(TestData.StandInData, "onedrive", "SysaLor_Backups",
            DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), DateTime.Now.ToString("dd"), "Carpetas");
        foreach (var zip in zips.Skip(1))
            Assert.True(File.Exists(Path.Combine(cloud, Path.GetFileName(zip))), zip);
        Directory.Delete(cloud, true); // la otra pasada compara la carpeta del día completa
    }

    [Fact]
    public async Task AlertaDeErrores_EnviaLosProblemasRegistradosYMueveLaHora()
    {
        var config = ConfigManager.Load();
        // With the schedule disabled, this run exercises only the error alert. LastErrorCheckTime
        // is set seven hours back so that a check is due.
        config.EnableSchedule = false;
        config.EmpresaEmail = "alertas@example.com";
        config.LastErrorCheckTime = DateTime.Now.AddHours(-7);
        ConfigManager.Save(config);
        // The GUID makes the logged problem unique, so FindMail can only match this run's alert.
        string problem = "Fallo de prueba " + Guid.NewGuid();
        LoggerService.LogError(problem);

        var started = DateTime.Now;
        using (var host = StartWorker())
        {
            Assert.NotNull(TestData.FindMail("+QRespaldos: Alerta de Errores", problem));
            await host.StopAsync();
        }

        // Moving the check time to at least the moment the host started shows the alert pass
        // recorded its check.
        Assert.True(ConfigManager.Load().LastErrorCheckTime >= started);
    }
}
