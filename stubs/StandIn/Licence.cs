// Sustituto del servicio de clientes y licencias (api.backupservice.example), solo este equipo y CI:
// sus tres puntos siempre rechazan (status false y un mensaje); nunca dan número de cliente ni fecha.
namespace StandIn;

public static class Licence
{
    public const string Message = "Solicitud rechazada: el servicio de licencias no está disponible en este entorno de pruebas.";

    public static void Map(WebApplication app)
    {
        foreach (var path in new[]
        {
            "/facturacion/ws/api/objects/addcustomerb.php",
            "/facturacion/ws/api/objects/updcustomerb.php",
            "/facturacion/ws/api/customer/customer_datab.php",
        })
            app.MapMethods(path, ["GET", "POST"], () => Results.Json(new { status = false, message = Message }))
               .RequireHost("api.backupservice.example");
    }
}
