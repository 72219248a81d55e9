// System.Data.SqlClient es el cliente que usa SysaLor.Core (obsoleto para el compilador).
#pragma warning disable CS0618
using System.Data.SqlClient;
using System.IO.Compression;
using System.Text.RegularExpressions;
using SysaLor.Core.Services;
using Xunit;

namespace SysaLor.Core.Tests;

// SqlBackupService contra el SQL Server sustituto (stubs/StandIn) por localhost\SQLEXPRESS con inicio
// de sesión SQL. Las bases de partida se crean restaurando .bak en el formato del sustituto, como un
// usuario restaura uno; cada prueba usa nombres propios porque los datos del sustituto persisten.
public class SqlBackupServiceTests : IDisposable
{
    /// <summary>
    /// This named instance on the local machine is used both by the service and by the raw
    /// connection in the restore test.
    /// </summary>
    private const string Server = @"localhost\SQLEXPRESS";
    /// <summary>
    /// Read from an environment variable when it is set, otherwise from a fixed default.
    /// </summary>
    private static readonly string Password = Environment.GetEnvironmentVariable("STANDIN_SQL_PASSWORD") ?? "Respaldo#2024";
    private readonly string _root = Directory.CreateTempSubdirectory("sysalor_sql_").FullName;
    private readonly SqlBackupService _sql = new(Server, false, "sa", Password);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Eight hex characters of a new GUID, e.g. ctEmpresa_3f2a9c1b, keep each test's databases
    /// apart from those left by earlier runs.
    /// </summary>
    private static string Unique(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..8];

    private string WriteBak(string name, string tables) => TestData.WriteBak(_root, name, tables);

    /// <summary>
    /// Writes a .bak whose only table, Parametros, has one GuidDSL row with the given value. The
    /// empty default still yields one row.
    /// </summary>
    private string Company(string guidDsl) => WriteBak(Unique("ctEmpresa"),
        $$"""{"Parametros": {"Columns": {"GuidDSL": "nvarchar"}, "Rows": [{"GuidDSL": "{{guidDsl}}"}] } }""");

    /// <summary>
    /// Restores that .bak under a second fresh name, so the database name differs from the name
    /// recorded inside the backup.
    /// </summary>
    private async Task<string> RestoredCompany(string guidDsl = "")
    {
        string name = Unique("ctEmpresa");
        Assert.True(await _sql.RestoreDatabaseAsync(Company(guidDsl), name));
        return name;
    }

    [Fact]
    public void TestConnection_ConLaContrasenaCorrecta_Conecta()
    {
        // The message is passed as the assert text so a failure shows the server's error.
        Assert.True(_sql.TestConnection(out string message), message);
    }

    [Fact]
    public void TestConnection_ConOtraContrasena_FallaConElLoginRechazado()
    {
        Assert.False(new SqlBackupService(Server, false, "sa", "incorrecta").TestConnection(out string message));
        // On failure the message carries the server's login error text.
        Assert.Contains("Login failed for user 'sa'", message);
    }

    [Fact]
    public async Task BackupDatabasesAsync_DosDeTres_DejaUnZipConSusDosBak()
    {
        var names = new[] { await RestoredCompany(), await RestoredCompany(), await RestoredCompany() };
        string output = Path.Combine(_root, "Respaldos");

        // The return value is the count of databases backed up, and the unlisted third database is
        // left out.
        Assert.Equal(2, await _sql.BackupDatabasesAsync(output, [names[0], names[2]]));

        string zip = Assert.Single(Directory.GetFiles(output));
        // The zip name ends in Respaldos_SQL_ followed by 8 date digits and 6 time digits.
        Assert.Matches(@"Respaldos_SQL_\d{8}_\d{6}\.zip$", zip);
        using var archive = ZipFile.OpenRead(zip);
        // Each entry is named database_FULL_date_time.bak, and the capture group recovers the
        // database name. An entry that does not match gives an empty string and fails the
        // comparison.
        var backedUp = archive.Entries.Select(e => Regex.Match(e.FullName, @"^(.+)_FULL_\d{8}_\d{6}\.bak$").Groups[1].Value);
        Assert.Equal(new[] { names[0], names[2] }.Order(), backedUp.Order());
    }

    [Fact]
    public async Task RestoreDatabaseAsync_BakDeUnRespaldoConOtroNombre_CreaLaBaseEnLaCarpetaDeDatos()
    {
        string source = await RestoredCompany("guid-origen");
        string output = Path.Combine(_root, "Respaldos");
        await _sql.BackupDatabasesAsync(output, [source]);
        // Extracting into _root puts the .bak beside the other test files, and the pattern on the
        // source name picks the one just made.
        ZipFile.ExtractToDirectory(Directory.GetFiles(output, "*.zip").Single(), _root);
        string bak = Directory.GetFiles(_root, source + "_FULL_*.bak").Single();
        string target = Unique("Restaurada");

        // The .bak names its files after the source database, but the checks below expect
        // target.mdf and target_log.ldf in the instance's default data and log folders.
        Assert.True(await _sql.RestoreDatabaseAsync(bak, target));

        Assert.Contains(target, _sql.GetAllDatabases());
        Assert.Equal("guid-origen", await _sql.GetGuidDslFromDatabaseAsync(target));
        using var conn = new SqlConnection(new SqlConnectionStringBuilder { DataSource = Server, UserID = "sa", Password = Password }.ConnectionString);
        conn.Open();
        // SERVERPROPERTY returns those default data and log folders as column 0 and column 1.
        using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS NVARCHAR(MAX)) AS DefaultData, CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS NVARCHAR(MAX)) AS DefaultLog", conn);
        using var reader = cmd.ExecuteReader();
        Assert.True(reader.Read());
        Assert.True(File.Exists(Path.Combine(reader.GetString(0), target + ".mdf")));
        Assert.True(File.Exists(Path.Combine(reader.GetString(1), target + "_log.ldf")));
    }

    [Fact]
    public async Task RestoreDatabaseAsync_SinElBakOConUnoDanado_LanzaErrorYLaBaseQuedaMultiUser()
    {
        var ex = await Assert.ThrowsAnyAsync<Exception>(
            () => _sql.RestoreDatabaseAsync(Path.Combine(_root, "no-existe.bak"), Unique("Nada")));
        // A missing file fails with an exception whose message starts with the service's
        // restore-error prefix.
        Assert.StartsWith("Error al restaurar", ex.Message);

        // Sobre una base existente, un .bak dañado falla después de SINGLE_USER: la base vuelve a MULTI_USER.
        string name = await RestoredCompany();
        string damaged = Path.Combine(_root, "danado.bak");
        File.WriteAllText(damaged, "no es un respaldo");
        await Assert.ThrowsAnyAsync<Exception>(() => _sql.RestoreDatabaseAsync(damaged, name));
        // The database's state is read back from its JSON file under the sql data folder, whose
        // name is the database name in lower case.
        Assert.Contains("\"Mode\": \"MULTI_USER\"", File.ReadAllText(Path.Combine(TestData.StandInData, "sql", name.ToLowerInvariant() + ".json")));
    }

    [Fact]
    public async Task GetContpaqiCompaniesAsync_ListaLasEmpresasDeDbDirectoryConSuGuid()
    {
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        string bak = WriteBak("DB_Directory", $$"""
            {"DatabaseDirectory": {
              "Columns": {"GuidCompany": "uniqueidentifier", "NombreEmpresa": "nvarchar", "RFC": "nvarchar",
                          "DB_DocumentsMetadata": "nvarchar", "DB_DocumentsContent": "nvarchar",
                          "DB_OthersMetadata": "nvarchar", "DB_OthersContent": "nvarchar", "CompanyPath": "nvarchar"},
              "Rows": [{"GuidCompany": "{{a}}", "NombreEmpresa": "Panadería Uno", "RFC": "PUN010101AA1",
                        "DB_DocumentsMetadata": "document_{{a}}_metadata", "CompanyPath": "C:\\Compac\\Empresas\\ctUno"},
                       {"GuidCompany": "{{b}}", "NombreEmpresa": "Ferretería Dos", "RFC": null}] } }
            """);
        // Restored under the fixed name DB_Directory, replacing any copy left by earlier runs.
        Assert.True(await _sql.RestoreDatabaseAsync(bak, "DB_Directory"));

        var companies = await _sql.GetContpaqiCompaniesAsync();

        // Companies come back in table row order with their GUIDs as strings, and the second row
        // leaves most columns out.
        Assert.Equal(new[] { a.ToString(), b.ToString() }, companies.Select(c => c.GuidCompany));
        Assert.Equal("Panadería Uno", companies[0].NombreEmpresa);
        Assert.Equal($"document_{a}_metadata", companies[0].DB_DocumentsMetadata);
        Assert.Equal(@"C:\Compac\Empresas\ctUno", companies[0].CompanyPath);
        // A null RFC is returned as an empty string.
        Assert.Equal("", companies[1].RFC);

        // Si la consulta del directorio falla, el error llega a quien lista las empresas.
        Assert.True(await _sql.RestoreDatabaseAsync(WriteBak("DB_Directory", "{}"), "DB_Directory"));
        await Assert.ThrowsAnyAsync<Exception>(() => _sql.GetContpaqiCompaniesAsync());
    }

    [Fact]
    public async Task GetGuidDslFromDatabaseAsync_DeUnaEmpresaRestaurada_YDeUnaBaseQueNoExiste()
    {
        // Upper case checks that the value comes back exactly as stored.
        string guid = Guid.NewGuid().ToString().ToUpperInvariant();
        string name = await RestoredCompany(guid);

        Assert.Equal(guid, await _sql.GetGuidDslFromDatabaseAsync(name));
        // A database that does not exist yields an empty string rather than an exception.
        Assert.Equal("", await _sql.GetGuidDslFromDatabaseAsync(Unique("NoExiste")));
    }
}
