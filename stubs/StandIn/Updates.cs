// Sustituto del servidor de actualizaciones (updates.example), solo este equipo y CI: sirve la versión
// publicada y el instalador desde $STANDIN_DATA/updates; 404 si el archivo no está.
namespace StandIn;

public static class Updates
{
    public static void Map(WebApplication app, string data)
    {
        var dir = Path.Combine(data, "updates");
        Directory.CreateDirectory(dir);
        foreach (var (name, type) in new[]
        {
            ("version+qrespaldo.txt", "text/plain"),
            ("Instalador+QRespaldos.exe", "application/octet-stream"),
        })
        {
            var file = Path.Combine(dir, name);
            // Results.File con ruta física pone Content-Length (la barra de progreso lo necesita).
            app.MapMethods("/+QRespaldos/" + name, ["GET", "HEAD"], () => File.Exists(file) ? Results.File(file, type) : Results.NotFound())
               .RequireHost("updates.example");
        }
    }
}
