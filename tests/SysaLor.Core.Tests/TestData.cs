using MimeKit;

namespace SysaLor.Core.Tests;

// Ayudas compartidas por las pruebas.
public static class TestData
{
    // Deja el token de Google Drive como lo guarda una cuenta vinculada (FileDataStore, usuario "user").
    public static void LinkGoogleDrive()
    {
        string store = Path.Combine(AppContext.BaseDirectory, "GoogleDriveToken");
        Directory.CreateDirectory(store);
        File.WriteAllText(Path.Combine(store, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"),
            "{\"access_token\":\"caducado\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"refresh-de-prueba\"}");
    }

    public static string StandInData => Environment.GetEnvironmentVariable("STANDIN_DATA")
        ?? throw new InvalidOperationException("Las pruebas corren dentro de stubs/run (falta STANDIN_DATA).");

    // Busca, hasta 60 s, el correo con ese asunto que guardó el SMTP sustituto.
    public static MimeMessage? FindMail(string subject, int seconds = 60)
    {
        string folder = Path.Combine(StandInData, "mail");
        for (int i = 0; i < seconds * 4; i++)
        {
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder, "*.eml"))
                {
                    var message = MimeMessage.Load(file);
                    if (message.Subject == subject) return message;
                }
            }
            Thread.Sleep(250);
        }
        return null;
    }
}
