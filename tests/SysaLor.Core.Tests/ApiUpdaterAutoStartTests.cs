using SysaLor.Core.Helpers;
using SysaLor.Core.Services;
using Xunit;

namespace SysaLor.Core.Tests;

// ApiService, AutoUpdater y RegistryHelper sobre los sustitutos de stubs/run (licencias, actualizaciones,
// schtasks.exe y xdg-open).
public class ApiUpdaterAutoStartTests
{
    const string Refusal = "Solicitud rechazada: el servicio de licencias no está disponible en este entorno de pruebas.";

    static string Updates()
    {
        string dir = Path.Combine(TestData.StandInData, "updates");
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task ApiService_ElServicioRechazaLasTresLlamadas()
    {
        // Each license call must return its failure shape with Refusal as the message: an empty
        // id, false, or false with two empty fields.
        var insert = await ApiService.InsertCustomerAsync("Cliente", "5550000000", "xaxx010101000", "c@example.com");
        Assert.Equal(("", Refusal), insert);

        var update = await ApiService.UpdateCustomerAsync("Cliente", "5550000000", "XAXX010101000", "c@example.com", "1,2,3", "2026-01-01");
        Assert.Equal((false, Refusal), update);

        var data = await ApiService.GetCustomerDataAsync("XAXX010101000");
        Assert.Equal((false, "", "", Refusal), data);
    }

    [Fact]
    public async Task CheckForUpdatesAsync_SoloVersionMasNueva()
    {
        // The served text has a leading v and a trailing newline, yet 2.5.0 comes back bare. 2.4.9
        // is older, so the result is true. An equal version, even written v2.5.0, gives (false,
        // "").
        File.WriteAllText(Path.Combine(Updates(), "version+qrespaldo.txt"), "v2.5.0\n");

        Assert.Equal((true, "2.5.0"), await AutoUpdater.CheckForUpdatesAsync("2.4.9"));
        Assert.Equal((false, ""), await AutoUpdater.CheckForUpdatesAsync("v2.5.0"));
    }

    [Fact]
    public async Task DownloadAndRunInstallerAsync_DescargaConProgresoYLoAbre()
    {
        // 300,000 random bytes make the download long enough to report progress more than once.
        var installer = new byte[300_000];
        Random.Shared.NextBytes(installer);
        File.WriteAllBytes(Path.Combine(Updates(), "Instalador+QRespaldos.exe"), installer);
        string opened = Path.Combine(TestData.StandInData, "opened.txt");
        File.Delete(opened);
        var progress = new Reports();

        Assert.True(await AutoUpdater.DownloadAndRunInstallerAsync(progress));

        Assert.Equal(100, progress.Values.Last());
        Assert.True(progress.Values.Count > 1);
        string downloaded = Path.Combine(Path.GetTempPath(), "Instalador_QRespaldos_Update.exe");
        Assert.Equal(installer, File.ReadAllBytes(downloaded));
        // xdg-open corre aparte: se espera a que anote el archivo.
        for (int i = 0; i < 50 && !File.Exists(opened); i++) await Task.Delay(100);
        Assert.Contains(downloaded, File.ReadAllText(opened));
    }

    [Fact]
    public void SetAutoStart_CreaYBorraLaTarea()
    {
        RegistryHelper.SetAutoStart(true);
        Assert.True(RegistryHelper.IsAutoStartEnabled());
        Assert.Contains("--background", File.ReadAllText(Path.Combine(TestData.StandInData, "schtasks", "SysaLor_AutoStart")));

        RegistryHelper.SetAutoStart(false);
        Assert.False(RegistryHelper.IsAutoStartEnabled());
    }

    // Progress<int> publica los avisos de forma asíncrona; este los guarda al momento.
    sealed class Reports : IProgress<int>
    {
        public List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }
}
