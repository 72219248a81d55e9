using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SysaLor.Core.Services;

namespace SysaLor.UI;

/// <summary>
/// Lógica de interacción para App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    private readonly IHost _host;
    private bool _isSilentStart;

    public App()
    {
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) =>
            {
                services.AddSingleton<MainWindow>();
                services.AddHostedService<BackupWorkerService>();
            })
            .Build();
    }

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Detectar bandera silenciosa desde el inicio de Windows
        _isSilentStart = System.Linq.Enumerable.Contains(e.Args, "--background");

        // The host is started before the window is resolved, so the hosted backup worker runs even
        // under --background, when no window is ever shown.
        await _host.StartAsync();

        var window = _host.Services.GetRequiredService<MainWindow>();
        if (!_isSilentStart)
        {
            window.Show();
        }

        base.OnStartup(e);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Exit waits here for StopAsync, since the process ends once OnExit returns; the 5-second
        // limit caps how long it waits for the backup worker to stop. The host is then disposed.
        using (_host)
        {
            _host.StopAsync(System.TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }

        base.OnExit(e);
    }
}
