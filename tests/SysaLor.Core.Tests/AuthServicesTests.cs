/*
 * Both tests delete any stored token before asking for credentials, so the null results come from
 * an empty cache and not from earlier tests. The Google test then links an account and removes the
 * token folder even when an assert fails.
 */
using SysaLor.Core.Services;
using Xunit;

namespace SysaLor.Core.Tests;

// Cuentas vinculadas: sin cuenta no hay token; con el token que deja una vinculación, hay credencial.
public class AuthServicesTests
{
    [Fact]
    public async Task OneDrive_SinCuentaEnCache_DevuelveNull()
    {
        // File.Delete does not throw when the file is absent, so this works on a clean output
        // folder too.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "onedrive_token.dat"));
        Assert.Null(await new OneDriveAuthService().GetTokenSilentAsync());
    }

    [Fact]
    public async Task GoogleDrive_CredencialSoloConTokenGuardado()
    {
        string store = TestData.GoogleTokenStore;
        if (Directory.Exists(store)) Directory.Delete(store, true);
        Assert.Null(await new GoogleDriveAuthService().GetCredentialAsync());

        TestData.LinkGoogleDrive();
        try
        {
            var credential = await new GoogleDriveAuthService().GetCredentialAsync();
            Assert.NotNull(credential);
            // The refresh token must match the one TestData writes, which shows the credential was
            // read from that file.
            Assert.Equal("refresh-de-prueba", credential!.Token.RefreshToken);
        }
        finally
        {
            Directory.Delete(store, true);
        }
    }
}
