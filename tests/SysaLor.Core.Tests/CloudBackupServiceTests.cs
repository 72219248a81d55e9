/*
 * Drives CloudBackupService through both cloud clients and then checks the result on disk, in the
 * per-cloud folders under TestData.StandInData. Uploads are checked by byte comparison and by the
 * progress messages collected in Messages. Retention is checked by seeding dated yyyy/MM/dd
 * folders before the call and then seeing which folders remain. Each test links Google Drive first
 * and deletes the token folder in finally, so later tests start unlinked.
 */
using System.Collections.Concurrent;
using SysaLor.Core.Services;
using Xunit;

namespace SysaLor.Core.Tests;

// Subidas y retención en la nube con el cliente real de Graph y el de Google Drive, contra los
// sustitutos de stubs/run, que guardan OneDrive y Google Drive en $STANDIN_DATA/{onedrive,gdrive}.
public class CloudBackupServiceTests
{
    /// <summary>
    /// These are the folder names under the data root, and each test repeats its disk checks for
    /// both.
    /// </summary>
    static readonly string[] Clouds = { "onedrive", "gdrive" };
    static string TokenStore => TestData.GoogleTokenStore;

    // Progreso síncrono: los mensajes quedan en el orden en que llegan (OneDrive los da desde otro hilo).
    sealed class Messages : IProgress<string>
    {
        public readonly ConcurrentQueue<string> All = new();
        public void Report(string value) => All.Enqueue(value);
        /// <summary>
        /// Has polls for up to 5 seconds because reports come from another thread. On timeout it
        /// returns false, and the caller's assert then fails.
        /// </summary>
        public bool Has(Func<string, bool> match) => SpinWait.SpinUntil(() => All.Any(match), 5000);
    }

    /// <summary>
    /// Builds the path data root/cloud/SysaLor_Backups/parts. Day appends the zero-padded
    /// yyyy/MM/dd folders.
    /// </summary>
    static string Folder(string cloud, params string[] parts) =>
        Path.Combine(new[] { TestData.StandInData, cloud, "SysaLor_Backups" }.Concat(parts).ToArray());

    static string Day(string cloud, DateTime d) => Folder(cloud, $"{d:yyyy}", $"{d:MM}", $"{d:dd}");

    [Fact]
    public async Task Subida_ElZipQuedaEnAmbasNubesConSusBytesYProgreso()
    {
        var today = DateTime.Now;
        // A GUID in the name keeps the file unique in the shared temp folder and in cloud folders
        // that keep data between runs.
        string name = $"SQL_{Guid.NewGuid():N}.zip";
        string zip = Path.Combine(Path.GetTempPath(), name);
        var bytes = new byte[1_000_000]; // más de 320 KB: OneDrive lo manda en varios trozos
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(zip, bytes);
        string cloudPath = $"/SysaLor_Backups/{today:yyyy}/{today:MM}/{today:dd}/BasesDatosSQL"; // como el worker
        var service = new CloudBackupService();
        TestData.LinkGoogleDrive();
        try
        {
            var oneDrive = new Messages();
            Assert.True(await service.UploadToOneDriveAsync(zip, cloudPath, oneDrive));
            var google = new Messages();
            Assert.True(await service.UploadToGoogleDriveAsync(zip, cloudPath, google));

            foreach (var messages in new[] { oneDrive, google })
            {
                // For each cloud the first message must be the start notice, so nothing may be
                // reported before it.
                Assert.Equal($"Iniciando subida de {name} hacia {cloudPath}...", messages.All.First());
                Assert.Contains($"Subida completada: {name}", messages.All);
            }
            Assert.True(oneDrive.Has(m => m.StartsWith($"Subiendo {name} a OneDrive: ") && m.EndsWith("% completado")));
            foreach (var cloud in Clouds)
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Day(cloud, today), "BasesDatosSQL", name)));
        }
        finally
        {
            Directory.Delete(TokenStore, true);
            File.Delete(zip);
        }
    }

    [Fact]
    public async Task Retencion_BorraDiasViejosYMesesYAniosVacios_EnAmbasNubes()
    {
        // With 3 retention days the cutoff is three days before today. The cutoff day itself and
        // today must survive, and the day before the cutoff must go.
        var cutoff = DateTime.Now.Date.AddDays(-3);
        int y = cutoff.Year;
        var old = cutoff.AddDays(-1);
        var kept = new[] { cutoff, DateTime.Now.Date };
        foreach (var cloud in Clouds)
        {
            // The two older dates, January 1 of last year and June 1 of two years back, are the
            // only days in their month or year. Once they are removed, those folders should be
            // pruned as well.
            foreach (var d in kept.Append(old).Append(new DateTime(y - 1, 1, 1)).Append(new DateTime(y - 2, 6, 1)))
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Day(cloud, d), "BasesDatosSQL")).FullName, "a.zip"), "x");
            // Month 02 holds no day folder, only a non-day folder. This keeps last year's folder
            // alive, which shows that pruning removes only folders left empty.
            Directory.CreateDirectory(Folder(cloud, $"{y - 1}", "02", "notas")); // no es un día: se queda
        }

        TestData.LinkGoogleDrive();
        try
        {
            await new CloudBackupService().EnforceRetentionPolicyAsync("SysaLor_Backups", 3);
        }
        finally
        {
            Directory.Delete(TokenStore, true);
        }

        foreach (var cloud in Clouds)
        {
            Assert.False(Directory.Exists(Day(cloud, old)), cloud);
            Assert.All(kept, d => Assert.True(File.Exists(Path.Combine(Day(cloud, d), "BasesDatosSQL", "a.zip")), cloud));
            Assert.False(Directory.Exists(Folder(cloud, $"{y - 1}", "01")), cloud);   // mes que quedó vacío
            Assert.True(Directory.Exists(Folder(cloud, $"{y - 1}", "02", "notas")), cloud);
            Assert.False(Directory.Exists(Folder(cloud, $"{y - 2}")), cloud);         // año que quedó vacío
        }
    }

    [Fact]
    public async Task GoogleDrive_SinCuentaVinculada_DevuelveFalse()
    {
        if (Directory.Exists(TokenStore)) Directory.Delete(TokenStore, true);
        var messages = new Messages();
        // The zip is never created, and the test relies only on the return value and the reported
        // message.
        Assert.False(await new CloudBackupService().UploadToGoogleDriveAsync(
            Path.Combine(Path.GetTempPath(), "sin_cuenta.zip"), "/SysaLor_Backups", messages));
        Assert.Contains("No hay cuenta de Google Drive vinculada.", messages.All);
    }
}
