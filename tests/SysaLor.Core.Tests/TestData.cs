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
            "{\"access_token\":\"caducado\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"refresh-de-prueba\",\"issued_utc\":\"2020-01-01T00:00:00Z\"}");
    }
}
