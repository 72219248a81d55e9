using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Drive.v3;
using Google.Apis.Util.Store;

namespace SysaLor.Core.Services
{
    /// <summary>
    /// Cuenta de Google Drive vinculada: el token se guarda en la carpeta GoogleDriveToken junto a
    /// config.xml.
    /// </summary>
    public class GoogleDriveAuthService
    {
        private const string ClientId = "YOUR_GOOGLE_CLIENT_ID";
        private const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        private const string UserKey = "user";
        private static readonly string[] Scopes = { DriveService.Scope.Drive };
        private static readonly string TokenFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoogleDriveToken");

        private static ClientSecrets Secrets => new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret };

        /// <summary>
        /// Credencial con el token guardado, sin pedir nada al usuario; null si no hay cuenta vinculada.
        /// </summary>
        public async Task<UserCredential?> GetCredentialAsync()
        {
            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = Secrets,
                Scopes = Scopes,
                DataStore = new FileDataStore(TokenFolder, true)
            });

            var token = await flow.LoadTokenAsync(UserKey, CancellationToken.None);
            if (token == null) return null;
            return new UserCredential(flow, UserKey, token);
        }

        /// <summary>
        /// Inicio de sesión en el navegador; devuelve el correo de la cuenta vinculada.
        /// </summary>
        public async Task<string> LoginAsync()
        {
            var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                Secrets, Scopes, UserKey, CancellationToken.None, new FileDataStore(TokenFolder, true));

            using var service = new DriveService(new Google.Apis.Services.BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "SysaLor",
            });
            var request = service.About.Get();
            request.Fields = "user(emailAddress)";
            var about = await request.ExecuteAsync();
            return about.User.EmailAddress;
        }
    }
}
