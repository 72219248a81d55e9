// Stand-in (sustituto) de todos los servidores externos que SysaLor.Core usa, solo para este equipo y CI:
// SQL Server (TDS 1433 y Browser UDP 1434), HTTPS 443 por nombre de host (servicio de licencias,
// actualizaciones, OneDrive/Graph, Google Drive, token de Google), HTTP 80 (lista de revocación) y
// SMTPS 465. Todo lo que guarda queda bajo $STANDIN_DATA. Lo arranca stubs/run, que espera la línea
// "STANDIN READY" (se imprime cuando todos los puertos aceptan conexiones).
using System.Net.Sockets;
using StandIn;

var data = Environment.GetEnvironmentVariable("STANDIN_DATA") ?? Path.Combine(Path.GetTempPath(), "standin");
Directory.CreateDirectory(data);
var certs = Certificates.Create(data);

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    k.ListenAnyIP(80);
    k.ListenAnyIP(443, o => o.UseHttps(certs.Server));
});
var app = builder.Build();

certs.Map(app);
Licence.Map(app);
Updates.Map(app, data);
OneDrive.Map(app, data);
GoogleDrive.Map(app, data);

using var stop = new CancellationTokenSource();
var sql = SqlServer.RunAsync(data, stop.Token);
var smtp = Smtp.RunAsync(data, certs.Server, stop.Token);

await app.StartAsync();
foreach (var (name, port, task) in new[] { ("SMTP", 465, smtp), ("SQL", 1433, sql) })
{
    // Un servidor cuya tarea ya terminó no escucha: si falló se informa y se sale.
    while (!task.IsCompleted && !await Answers(port)) await Task.Delay(100);
    if (task.IsFaulted)
    {
        Console.Error.WriteLine($"STANDIN FAILED {name}: {task.Exception}");
        return 1;
    }
}
Console.WriteLine("STANDIN READY");
await app.WaitForShutdownAsync();
stop.Cancel();
return 0;

static async Task<bool> Answers(int port)
{
    try
    {
        using var c = new TcpClient();
        await c.ConnectAsync("127.0.0.1", port);
        return true;
    }
    catch (SocketException) { return false; }
}
