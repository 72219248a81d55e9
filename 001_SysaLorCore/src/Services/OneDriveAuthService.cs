using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using SysaLor.Core.Security;

namespace SysaLor.Core.Services
{
    /// <summary>
    /// Inicio de sesión de OneDrive con MSAL (cuentas personales y de trabajo). La caché de tokens se
    /// guarda cifrada con DPAPI junto a config.xml, así la cuenta vinculada sobrevive a un reinicio.
    /// </summary>
    public class OneDriveAuthService
    {
        private const string ClientId = "YOUR_ONEDRIVE_CLIENT_ID";
        private static readonly string[] Scopes = { "Files.ReadWrite" };
        private static readonly string CacheFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onedrive_token.dat");
        private static readonly object _cacheLock = new object();

        private readonly IPublicClientApplication _app;

        public OneDriveAuthService()
        {
            _app = PublicClientApplicationBuilder.Create(ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
                .WithRedirectUri("http://localhost")
                .Build();

            _app.UserTokenCache.SetBeforeAccess(args =>
            {
                lock (_cacheLock)
                {
                    if (!File.Exists(CacheFilePath)) return;
                    string json = DpapiHelper.Decrypt(File.ReadAllText(CacheFilePath));
                    if (!string.IsNullOrEmpty(json)) args.TokenCache.DeserializeMsalV3(Encoding.UTF8.GetBytes(json));
                }
            });
            _app.UserTokenCache.SetAfterAccess(args =>
            {
                if (!args.HasStateChanged) return;
                lock (_cacheLock)
                {
                    File.WriteAllText(CacheFilePath, DpapiHelper.Encrypt(Encoding.UTF8.GetString(args.TokenCache.SerializeMsalV3())));
                }
            });
        }

        /// <summary>
        /// Token de la cuenta en caché, o null si no hay cuenta o no se puede renovar sin el usuario.
        /// </summary>
        public async Task<AuthenticationResult?> GetTokenSilentAsync()
        {
            try
            {
                var account = (await _app.GetAccountsAsync()).FirstOrDefault();
                if (account == null) return null;
                return await _app.AcquireTokenSilent(Scopes, account).ExecuteAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[OneDrive] No se pudo obtener el token: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Inicio de sesión interactivo en el navegador del sistema; devuelve el usuario de la cuenta.
        /// </summary>
        public async Task<string> LoginAsync()
        {
            var result = await _app.AcquireTokenInteractive(Scopes)
                .WithUseEmbeddedWebView(false)
                .ExecuteAsync();
            return result.Account.Username;
        }
    }
}
