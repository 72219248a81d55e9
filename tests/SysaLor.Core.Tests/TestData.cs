using MimeKit;

namespace SysaLor.Core.Tests;

// Ayudas compartidas por las pruebas.
public static class TestData
{
    // Deja el token de Google Drive como lo guarda una cuenta vinculada (FileDataStore, usuario "user").
    public static readonly string GoogleTokenStore = Path.Combine(AppContext.BaseDirectory, "GoogleDriveToken");

    public static void LinkGoogleDrive()
    {
        Directory.CreateDirectory(GoogleTokenStore);
        File.WriteAllText(Path.Combine(GoogleTokenStore, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"),
            "{\"access_token\":\"caducado\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"refresh-de-prueba\"}");
    }

    public static string StandInData => Environment.GetEnvironmentVariable("STANDIN_DATA")
        ?? throw new InvalidOperationException("Las pruebas corren dentro de stubs/run (falta STANDIN_DATA).");

    // Busca, hasta 60 s, el correo con ese asunto (y ese texto en el cuerpo) que guardó el SMTP sustituto.
    public static MimeMessage? FindMail(string subject, string bodyText = "")
    {
        string folder = Path.Combine(StandInData, "mail");
        for (int i = 0; i < 240; i++)
        {
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder, "*.eml"))
                {
                    var message = MimeMessage.Load(file);
                    if (message.Subject == subject && (message.HtmlBody ?? "").Contains(bodyText)) return message;
                }
            }
            Thread.Sleep(250);
        }
        return null;
    }

    // .bak en el formato del SQL Server sustituto: la base con sus archivos lógicos y sus tablas.
    public static string WriteBak(string folder, string name, string tables = "{}")
    {
        string path = Path.Combine(folder, name + ".bak");
        File.WriteAllText(path, $$"""
            {"Format": "StandIn SQL backup 1", "Database": {"Name": "{{name}}",
              "Files": [{"LogicalName": "{{name}}", "Type": "D", "PhysicalName": "C:\\Datos\\{{name}}.mdf"},
                        {"LogicalName": "{{name}}_log", "Type": "L", "PhysicalName": "C:\\Datos\\{{name}}_log.ldf"}],
              "Tables": {{tables}} } }
            """);
        return path;
    }
}
