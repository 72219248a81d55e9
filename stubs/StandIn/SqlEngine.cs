// Sustituto (stand-in) de SQL Server, solo para este equipo y CI: las bases de datos y las sentencias.
// Cada base es un JSON en $STANDIN_DATA/sql/<nombre>.json con sus archivos lógicos y sus tablas:
//   { "Name": "X", "Mode": "MULTI_USER",
//     "Files":  [ { "LogicalName": "X", "Type": "D", "PhysicalName": ".../X.mdf" } ],
//     "Tables": { "Parametros": { "Columns": { "GuidDSL": "uniqueidentifier", "Nombre": "nvarchar", "N": "int" },
//                                 "Rows": [ { "GuidDSL": "…", "Nombre": "…", "N": 1 } ] } } }
// Regla de tipos: cada tabla declara el tipo de sus columnas (nvarchar, int o uniqueidentifier); en una
// fila el valor que falta o es null es NULL. Un .bak del stand-in es { "Format": "StandIn SQL backup 1",
// "Database": { …la base como arriba… } }. Solo se reconocen, palabra por palabra (con los espacios
// normalizados), las sentencias que manda SqlBackupService; cualquier otra recibe un error.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StandIn;

public sealed class SqlFile
{
    public string LogicalName { get; set; } = "";
    public string Type { get; set; } = "D";
    public string PhysicalName { get; set; } = "";
}

public sealed class SqlTable
{
    public Dictionary<string, string> Columns { get; set; } = [];
    public List<Dictionary<string, JsonElement>> Rows { get; set; } = [];
}

public sealed class SqlDb
{
    public string Name { get; set; } = "";
    public string Mode { get; set; } = "MULTI_USER";
    public List<SqlFile> Files { get; set; } = [];
    public Dictionary<string, SqlTable> Tables { get; set; } = [];
}

public sealed class SqlBak
{
    public const string Marker = "StandIn SQL backup 1";
    public string Format { get; set; } = "";
    public SqlDb? Database { get; set; }
}

sealed class SqlEngine
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    const string SingleUser = "IF DB_ID(@dbName) IS NOT NULL BEGIN DECLARE @sql NVARCHAR(MAX) = N'ALTER DATABASE ' + QUOTENAME(@dbName) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;'; EXEC(@sql); END";
    const string MultiUser = "DECLARE @sql NVARCHAR(MAX) = N'ALTER DATABASE ' + QUOTENAME(@dbName) + N' SET MULTI_USER;'; EXEC(@sql);";
    const string Paths = "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS NVARCHAR(MAX)) AS DefaultData, CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS NVARCHAR(MAX)) AS DefaultLog";
    static readonly Regex Restore = new(@"^RESTORE DATABASE @dbName FROM DISK = @bakPath WITH REPLACE((?:, MOVE @logical\d+ TO @physical\d+)*)$", RegexOptions.IgnoreCase);
    static readonly Regex Select = new(@"^SELECT (?:TOP (\d+) )?(.+?) FROM \[dbo\]\.\[([^\]]+)\]$", RegexOptions.IgnoreCase);

    readonly string _dir, _data, _log, _backups;
    readonly object _lock = new();

    public SqlEngine(string data)
    {
        _dir = Path.Combine(Path.GetFullPath(data), "sql");
        _data = Path.Combine(_dir, "data") + Path.DirectorySeparatorChar;
        _log = Path.Combine(_dir, "log") + Path.DirectorySeparatorChar;
        _backups = Path.Combine(_dir, "backup");
        foreach (var d in new[] { _data, _log, _backups }) Directory.CreateDirectory(d);
        if (Load("master") is null)
        {
            var master = new SqlDb
            {
                Name = "master",
                Files = [new() { LogicalName = "master", Type = "D", PhysicalName = _data + "master.mdf" },
                         new() { LogicalName = "mastlog", Type = "L", PhysicalName = _log + "mastlog.ldf" }],
            };
            Touch(master);
            Save(master);
        }
    }

    string FileOf(string name) => Path.Combine(_dir, Uri.EscapeDataString(name.ToLowerInvariant()) + ".json");
    SqlDb? Load(string name) => File.Exists(FileOf(name)) ? JsonSerializer.Deserialize<SqlDb>(File.ReadAllText(FileOf(name)), Json) : null;
    void Save(SqlDb db) => File.WriteAllText(FileOf(db.Name), JsonSerializer.Serialize(db, Json));
    List<SqlDb> All() => Directory.GetFiles(_dir, "*.json")
        .Select(f => JsonSerializer.Deserialize<SqlDb>(File.ReadAllText(f), Json)!)
        .OrderBy(d => d.Name != "master").ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public bool Exists(string name) { lock (_lock) return Load(name) != null; }
    public string Canonical(string name) { lock (_lock) return Load(name)?.Name ?? name; }

    // Escribe un archivo pequeño en cada ruta física, como harían los .mdf/.ldf reales.
    static void Touch(SqlDb db)
    {
        foreach (var f in db.Files)
            File.WriteAllText(f.PhysicalName, $"Stand-in de SQL Server: archivo {f.Type} '{f.LogicalName}' de la base '{db.Name}'.\n");
    }

    static SqlResult Table(string[] names, SqlType[] types, IEnumerable<object?[]> rows)
    {
        var r = new SqlResult();
        for (int i = 0; i < names.Length; i++) r.Columns.Add(new(names[i], types[i]));
        r.Rows.AddRange(rows);
        return r;
    }

    // Ejecuta una sentencia en la base 'current'. Devuelve el conjunto de resultados o null si no tiene.
    public SqlResult? Execute(string sql, IReadOnlyDictionary<string, object?> ps, string current)
    {
        string n = Regex.Replace(sql, @"\s+", " ").Trim();
        // A parameter whose value is null or DBNull is read as the empty string, whereas SQL
        // Server would see NULL.
        string P(string name) => ps.TryGetValue(name, out var v)
            ? v?.ToString() ?? ""
            : throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15, 2);
        bool Is(string text) => n.Equals(text, StringComparison.OrdinalIgnoreCase);

        lock (_lock)
        {
            // Only master and the databases made by RESTORE exist here, so model and msdb, which
            // SQL Server would also list, never appear.
            if (Is("SELECT name FROM sys.databases WHERE state = 0 AND name <> 'tempdb'"))
                return Table(["name"], [SqlType.NVarChar], All().Select(d => new object?[] { d.Name }));
            if (Is("SELECT 1 FROM sys.databases WHERE name = @dbName"))
                return Table([""], [SqlType.Int], Load(P("@dbName")) is null ? [] : [[1]]);
            if (Is(Paths))
                return Table(["DefaultData", "DefaultLog"], [SqlType.NVarChar, SqlType.NVarChar], [[_data, _log]]);
            if (Is("SELECT physical_name FROM sys.master_files WHERE database_id = 1"))
                return Table(["physical_name"], [SqlType.NVarChar], Load("master")!.Files.Select(f => new object?[] { f.PhysicalName }));
            // No progress or completion messages are sent, although STATS = 10 makes SQL Server
            // report every ten percent.
            if (Is("BACKUP DATABASE @dbName TO DISK = @filePath WITH INIT, FORMAT, STATS = 10;"))
                return Backup(P("@dbName"), P("@filePath"));
            if (Is("RESTORE FILELISTONLY FROM DISK = @bakPath"))
            {
                var bak = ReadBak(P("@bakPath"), "RESTORE FILELIST");
                // Only these three columns are returned; SQL Server's RESTORE FILELISTONLY returns
                // many more, such as Size and FileId.
                return Table(["LogicalName", "PhysicalName", "Type"], [SqlType.NVarChar, SqlType.NVarChar, SqlType.NVarChar],
                    bak.Files.Select(f => new object?[] { f.LogicalName, f.PhysicalName, f.Type }));
            }
            if (Restore.Match(n) is { Success: true } rm)
            {
                var moves = Regex.Matches(rm.Groups[1].Value, @"@logical(\d+) TO @physical(\d+)")
                    .Select(m => (P("@logical" + m.Groups[1].Value), P("@physical" + m.Groups[2].Value))).ToList();
                return RestoreDb(P("@dbName"), P("@bakPath"), moves);
            }
            if (Is(SingleUser) || Is(MultiUser))
            {
                bool single = Is(SingleUser);
                var db = Load(P("@dbName"));
                if (db is null && single) return null;   // IF DB_ID(...) IS NOT NULL: no hace nada
                if (db is null)
                    throw new SqlError(5011, $"User does not have permission to alter database '{P("@dbName")}', the database does not exist, or the database is not in a state that allows access checks.", 14, 5)
                        .And(5069, "ALTER DATABASE statement failed.");
                // The mode is only recorded, and no connection is refused or rolled back, unlike
                // SQL Server's SINGLE_USER, which admits one connection and with ROLLBACK
                // IMMEDIATE ends the others.
                db.Mode = single ? "SINGLE_USER" : "MULTI_USER";
                Save(db);
                return null;
            }
            // Only a SELECT with an optional TOP from a dbo table is recognised, with no WHERE or
            // ORDER BY, and rows come back in their stored order.
            if (Select.Match(n) is { Success: true } sm)
                return SelectFrom(current, sm.Groups[3].Value, sm.Groups[2].Value.Split(','),
                    sm.Groups[1].Success ? int.Parse(sm.Groups[1].Value) : int.MaxValue);
        }
        Console.Error.WriteLine("SQL stand-in: sentencia no reconocida: " + n);
        throw new SqlError(50000, "Stand-in de SQL Server: sentencia no reconocida: " + n);
    }

    SqlResult? Backup(string name, string path)
    {
        var db = Load(name) ?? throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.")
            .And(3013, "BACKUP DATABASE is terminating abnormally.");
        path = Path.GetFullPath(path, _backups);
        try { File.WriteAllText(path, JsonSerializer.Serialize(new SqlBak { Format = SqlBak.Marker, Database = db }, Json)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SqlError(3201, $"Cannot open backup device '{path}'. Operating system error {OsError(e)}.")
                .And(3013, "BACKUP DATABASE is terminating abnormally.");
        }
        return null;
    }

    static string OsError(Exception e) => e switch
    {
        FileNotFoundException => "2(The system cannot find the file specified.)",
        DirectoryNotFoundException => "3(The system cannot find the path specified.)",
        UnauthorizedAccessException => "5(Access is denied.)",
        _ => "32(The process cannot access the file because it is being used by another process.)",
    };

    SqlDb ReadBak(string path, string what)
    {
        path = Path.GetFullPath(path, _backups);
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SqlError(3201, $"Cannot open backup device '{path}'. Operating system error {OsError(e)}.")
                .And(3013, $"{what} is terminating abnormally.");
        }
        SqlBak? bak = null;
        try { bak = JsonSerializer.Deserialize<SqlBak>(text, Json); } catch (JsonException) { }
        if (bak is not { Format: SqlBak.Marker, Database: not null })
            throw new SqlError(3241, $"The media family on device '{path}' is incorrectly formed. SQL Server cannot process this media family.")
                .And(3013, $"{what} is terminating abnormally.");
        return bak.Database;
    }

    SqlResult? RestoreDb(string name, string path, List<(string Logical, string Physical)> moves)
    {
        const string Abort = "RESTORE DATABASE is terminating abnormally.";
        var db = ReadBak(path, "RESTORE DATABASE");
        foreach (var (logical, physical) in moves)
        {
            var f = db.Files.Find(x => x.LogicalName.Equals(logical, StringComparison.OrdinalIgnoreCase))
                ?? throw new SqlError(3234, $"Logical file '{logical}' is not part of database '{name}'. Use RESTORE FILELISTONLY to list the logical file names.").And(3013, Abort);
            f.PhysicalName = physical;
        }
        foreach (var f in db.Files)
        {
            if (!Directory.Exists(Path.GetDirectoryName(f.PhysicalName)))
                throw new SqlError(5133, $"Directory lookup for the file \"{f.PhysicalName}\" failed with the operating system error 3(The system cannot find the path specified.).").And(3013, Abort);
            var owner = All().Find(o => !o.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && o.Files.Any(x => x.PhysicalName.Equals(f.PhysicalName, StringComparison.OrdinalIgnoreCase)));
            if (owner != null)
                throw new SqlError(1834, $"The file '{f.PhysicalName}' cannot be overwritten.  It is being used by database '{owner.Name}'.").And(3013, Abort);
        }
        db.Name = Load(name)?.Name ?? name;
        db.Mode = "MULTI_USER";
        // Each physical file gets one short line of text, not database pages; the tables live only
        // in the JSON that Save writes.
        Touch(db);
        Save(db);
        return null;
    }

    SqlResult SelectFrom(string dbName, string tableName, string[] columns, int top)
    {
        var db = Load(dbName)!;
        var table = db.Tables.FirstOrDefault(t => t.Key.Equals(tableName, StringComparison.OrdinalIgnoreCase)).Value
            ?? throw new SqlError(208, $"Invalid object name 'dbo.{tableName}'.");
        var cols = new List<(string Name, string Stored, SqlType Type)>();
        foreach (var raw in columns)
        {
            var c = raw.Trim();
            // Only plain or bracketed column names are accepted; *, expressions and aliases, which
            // SQL Server allows, raise an error here.
            if (Regex.Match(c, @"^\[([^\]]+)\]$|^(\w+)$") is not { Success: true } m)
                throw new SqlError(50000, "Stand-in de SQL Server: columna no reconocida: " + c);
            c = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            var (stored, type) = table.Columns.FirstOrDefault(x => x.Key.Equals(c, StringComparison.OrdinalIgnoreCase));
            if (stored is null) throw new SqlError(207, $"Invalid column name '{c}'.");
            cols.Add((stored, stored, type.ToLowerInvariant() switch
            {
                "int" => SqlType.Int,
                "uniqueidentifier" => SqlType.Guid,
                _ => SqlType.NVarChar,
            }));
        }
        return Table(cols.Select(c => c.Name).ToArray(), cols.Select(c => c.Type).ToArray(),
            table.Rows.Take(top).Select(row => cols.Select(c => Value(row, c.Stored, c.Type)).ToArray()));
    }

    static object? Value(Dictionary<string, JsonElement> row, string col, SqlType type)
    {
        var (_, v) = row.FirstOrDefault(x => x.Key.Equals(col, StringComparison.OrdinalIgnoreCase));
        if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        string s = v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();
        return type switch
        {
            SqlType.Int => int.TryParse(s, out var i) ? i : throw new SqlError(245, $"Conversion failed when converting the nvarchar value '{s}' to data type int."),
            SqlType.Guid => Guid.TryParse(s, out var g) ? g : throw new SqlError(8169, "Conversion failed when converting from a character string to uniqueidentifier."),
            _ => s,
        };
    }
}
