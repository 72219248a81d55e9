// Ejemplo: hospeda BackupWorkerService con el host genérico, igual que App.xaml.cs en la interfaz.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SysaLor.Core.Services;

var host = Host.CreateDefaultBuilder(args)
    .ConfigureServices((context, services) =>
    {
        services.AddHostedService<BackupWorkerService>();
    })
    .Build();

await host.RunAsync();
