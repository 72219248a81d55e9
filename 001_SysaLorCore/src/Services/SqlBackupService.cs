/*
 * Runs SQL Server administration through SqlClient using the server and credentials given to the
 * constructor. It can test a connection, list databases, read company rows from DB_Directory and
 * read a GuidDSL value. It can also back up databases into one ZIP and restore a .bak file into a
 * named database. Every method opens its own short-lived connection, and the constructor settings
 * are the only shared state. A restore runs on a single connection in a fixed order: SINGLE_USER,
 * find the default data and log folders, read the backup's file list, RESTORE with MOVE, then
 * MULTI_USER. If any step fails, a separate connection tries to set MULTI_USER again before the
 * error is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using SysaLor.Core.Models;

namespace SysaLor.Core.Services
{
    public class SqlBackupService
    {
        /// <summary>
        /// Read-only connection settings set by the constructor; _user and _password are used only
        /// when _useWindowsAuth is false.
        /// </summary>
        private readonly string _server;
        private readonly bool _useWindowsAuth;
        private readonly string _user;
        private readonly string _password;

        // Regresa una base a MULTI_USER: al terminar la restauración y cuando esta falla.
        private const string SetMultiUserQuery = "DECLARE @sql NVARCHAR(MAX) = N'ALTER DATABASE ' + QUOTENAME(@dbName) + N' SET MULTI_USER;'; EXEC(@sql);";

        /// <summary>
        /// Stores the values as given, with no validation, and opens no connection; bad settings
        /// show up only when a method first connects.
        /// </summary>
        public SqlBackupService(string server, bool useWindowsAuth, string user, string password)
        {
            _server = server;
            _useWindowsAuth = useWindowsAuth;
            _user = user;
            _password = password;
        }

        /// <summary>
        /// Builds a fresh connection string for each call, defaulting to master. The server
        /// certificate is accepted without validation, and the connection attempt gives up after 10
        /// seconds.
        /// </summary>
        private string GetConnectionString(string database = "master")
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = _server,
                InitialCatalog = database,
                TrustServerCertificate = true,
                ConnectTimeout = 10
            };

            // With integrated security, the stored user name and password are left out entirely.
            if (_useWindowsAuth)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = _user;
                builder.Password = _password;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Reports failure through the return value and message instead of throwing, so callers can
        /// show the text directly.
        /// </summary>
        public bool TestConnection(out string message)
        {
            try
            {
                using (var conn = new SqlConnection(GetConnectionString("master")))
                {
                    conn.Open();
                    message = "Conexión exitosa al servidor SQL.";
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = "Error de conexión: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Lists only databases whose state is 0 (ONLINE) and leaves out tempdb. Errors are written
        /// to the console and rethrown, so a listing failure also stops BackupDatabasesAsync before
        /// any backup starts.
        /// </summary>
        public List<string> GetAllDatabases()
        {
            var databases = new List<string>();
            try
            {
                using (var conn = new SqlConnection(GetConnectionString("master")))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE state = 0 AND name <> 'tempdb'", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            databases.Add(reader.GetString(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error obteniendo bases de datos: " + ex.Message);
                throw;
            }
            return databases;
        }

        /// <summary>
        /// Any error, including a failed connection, returns false, so false can mean either that
        /// the database is absent or that the server could not be reached. Name matching follows
        /// the server's collation.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> CheckDatabaseExistsAsync(string databaseName)
        {
            try
            {
                using (var conn = new SqlConnection(GetConnectionString("master")))
                {
                    await conn.OpenAsync();
                    string query = "SELECT 1 FROM sys.databases WHERE name = @dbName";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@dbName", databaseName);
                        object result = await cmd.ExecuteScalarAsync();
                        return result != null;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error checking database: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Obtiene el listado de empresas o DBs vinculadas en DB_Directory de forma dinámica.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<ContpaqiCompany>> GetContpaqiCompaniesAsync()
        {
            // Reads every row of DatabaseDirectory in the DB_Directory database. The reader
            // indexes 0 to 7 must stay in the same order as the SELECT columns. NULL values become
            // empty strings, and GuidCompany is read as a GUID and turned into text. Errors are
            // logged and rethrown, so callers get either the full list or an exception.
            var companies = new System.Collections.Generic.List<ContpaqiCompany>();
            try
            {
                using (var conn = new SqlConnection(GetConnectionString("DB_Directory")))
                {
                    await conn.OpenAsync();
                    string query = @"SELECT [GuidCompany], [NombreEmpresa], [RFC], 
                                 [DB_DocumentsMetadata], [DB_DocumentsContent], 
                                 [DB_OthersMetadata], [DB_OthersContent], [CompanyPath] 
                                 FROM [dbo].[DatabaseDirectory]";
                    using (var cmd = new SqlCommand(query, conn))
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            companies.Add(new ContpaqiCompany
                            {
                                GuidCompany = reader.IsDBNull(0) ? string.Empty : reader.GetGuid(0).ToString(),
                                NombreEmpresa = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                RFC = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                DB_DocumentsMetadata = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                DB_DocumentsContent = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                DB_OthersMetadata = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                                DB_OthersContent = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                                CompanyPath = reader.IsDBNull(7) ? string.Empty : reader.GetString(7)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogError("Error getting Contpaqi companies", ex);
                throw;
            }
            return companies;
        }

        /// <summary>
        /// Connects straight to the named database rather than master. TOP 1 has no ORDER BY, so
        /// the row chosen is not defined when Parametros holds several rows. A missing row, a NULL
        /// value and any error all return an empty string.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetGuidDslFromDatabaseAsync(string databaseName)
        {
            try
            {
                using (var conn = new SqlConnection(GetConnectionString(databaseName)))
                {
                    await conn.OpenAsync();
                    string query = "SELECT TOP 1 [GuidDSL] FROM [dbo].[Parametros]";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        object? val = await cmd.ExecuteScalarAsync();
                        if (val != null && val != DBNull.Value)
                        {
                            return val.ToString() ?? string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting GuidDSL: " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Realiza el respaldo FULL de una a una las bases de datos, uniendo las que fueron generadas en un solo ZIP.
        /// </summary>
        public async System.Threading.Tasks.Task<int> BackupDatabasesAsync(string outputDirectory, List<string>? selectedDatabases = null, IProgress<int>? progress = null)
        {
            // The BACKUP statement runs on the server, so this path must also be writable by the
            // SQL Server service. The ZIP step later reads the same path from this process.
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            // A null or empty selection means every online database. Otherwise only names found on
            // the server are kept. List.Contains compares case-sensitively, and selected names
            // that do not exist are silently dropped.
            var databases = GetAllDatabases();
            if (selectedDatabases != null && selectedDatabases.Count > 0)
            {
                databases = databases.FindAll(d => selectedDatabases.Contains(d));
            }

            // currentProgress counts every processed database, whether it succeeded or failed, so
            // the last report equals databases.Count. generatedBakFiles collects only successful
            // backups.
            int successCount = 0;
            int currentProgress = 0;
            var generatedBakFiles = new System.Collections.Generic.List<string>();

            foreach (var db in databases)
            {
                try
                {
                    // The query already leaves out tempdb; this check runs anyway, and because
                    // continue still goes through finally, the skip still advances progress.
                    if (db.Equals("tempdb", StringComparison.OrdinalIgnoreCase)) continue;

                    // The timestamp has one-second resolution. Two backups of the same database
                    // within one second get the same file name, and WITH INIT, FORMAT makes the
                    // second overwrite the first.
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                    if (!Directory.Exists(outputDirectory))
                    {
                        Directory.CreateDirectory(outputDirectory);
                    }

                    string filename = $"{db}_FULL_{timestamp}.bak";
                    string filePath = Path.Combine(outputDirectory, filename);
                    // BACKUP accepts variables for both the database name and the disk path, so
                    // neither value is spliced into the SQL text. The STATS messages are not read
                    // here.
                    string backupQuery = "BACKUP DATABASE @dbName TO DISK = @filePath WITH INIT, FORMAT, STATS = 10;";

                    using (var conn = new SqlConnection(GetConnectionString("master")))
                    {
                        await conn.OpenAsync();
                        using (var cmd = new SqlCommand(backupQuery, conn))
                        {
                            cmd.Parameters.AddWithValue("@dbName", db);
                            cmd.Parameters.AddWithValue("@filePath", filePath);
                            // 3600 seconds covers large databases; the connection timeout stays at
                            // 10 seconds.
                            cmd.CommandTimeout = 3600; // Timeout largo (1 hora)
                            await cmd.ExecuteNonQueryAsync();
                            // The path is recorded only after ExecuteNonQueryAsync returns, so a
                            // failed backup is never added to the ZIP or deleted later.
                            generatedBakFiles.Add(filePath);
                            Console.WriteLine($"Backup completado: {db}");
                            LoggerService.LogInfo($"Respaldo exitoso de la base de datos: {db}");
                            successCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A single failure is logged and the loop goes on, so the return value can be
                    // lower than the number of databases attempted.
                    Console.WriteLine($"Error al respaldar {db}: {ex.Message}");
                    LoggerService.LogError($"Error al respaldar {db}", ex);
                    // Continuar en caso de fallo individual
                }
                finally
                {
                    currentProgress++;
                    progress?.Report(currentProgress);
                }
            }

            // Si hubo backups exitosos, comprimirlos todos juntos en un solo ZIP y borrar los .bak
            if (generatedBakFiles.Count > 0)
            {
                // The ZIP gets its own timestamp taken after all backups finish. Create mode fails
                // if a file with this name already exists, and that exception leaves this method
                // with the .bak files still in place.
                string timestampZip = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string zipPath = Path.Combine(outputDirectory, $"Respaldos_SQL_{timestampZip}.zip");
                
                using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // Compression runs on a thread-pool thread. Each entry is named with the file
                    // name only, so every .bak sits at the root of the archive.
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        foreach (var bakPath in generatedBakFiles)
                        {
                            zip.CreateEntryFromFile(bakPath, Path.GetFileName(bakPath), System.IO.Compression.CompressionLevel.Optimal);
                        }
                    });
                }

                // Eliminar los archivos .bak originales
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // Deletion starts only after the using block has disposed the archive, so the
                    // ZIP is complete by then. Delete errors are ignored, which can leave some
                    // .bak files next to the ZIP.
                    foreach (var bakPath in generatedBakFiles)
                    {
                        try { File.Delete(bakPath); } catch { }
                    }
                });
            }

            // Returns the number of successful backups, including when the ZIP step ran or when
            // nothing was produced.
            return successCount;
        }

        /// <summary>
        /// Restaura una base de datos a partir de un archivo .bak local (ubica los mdf/ldf dinámicamente sin conflictos de rutas).
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RestoreDatabaseAsync(string bakFilePath, string targetDatabaseName)
        {
            // Every step shares one connection to master, so this session never takes the
            // single-user slot of the target database. The order matters: users are disconnected
            // before RESTORE, and the file paths must be known before the MOVE clauses are built.
            try
            {
                using (var conn = new SqlConnection(GetConnectionString("master")))
                {
                    await conn.OpenAsync();

                    // 1. Poner la base de datos en modo SINGLE_USER con ROLLBACK IMMEDIATE
                    string alterSingle = @"
                    IF DB_ID(@dbName) IS NOT NULL
                    BEGIN
                        DECLARE @sql NVARCHAR(MAX) = N'ALTER DATABASE ' + QUOTENAME(@dbName) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;';
                        EXEC(@sql);
                    END";
                    // ALTER DATABASE cannot take the name as a parameter, so it is wrapped with
                    // QUOTENAME and run through dynamic SQL. DB_ID returning NULL skips this for a
                    // restore into a new name. ROLLBACK IMMEDIATE ends other sessions' open
                    // transactions.
                    using (var cmdSingle = new SqlCommand(alterSingle, conn))
                    {
                        cmdSingle.Parameters.AddWithValue("@dbName", targetDatabaseName);
                        await cmdSingle.ExecuteNonQueryAsync();

                        // 2. Obtener las rutas por defecto de Datos y Logs del Servidor SQL dinámicamente
                        string defaultDataPath = "";
                        // Both folders start empty; an empty value is what triggers the fallback
                        // below.
                        string defaultLogPath = "";
                        // A NULL SERVERPROPERTY result arrives as DBNull, whose ToString is empty,
                        // so it falls through to the master_files lookup.
                        string queryPath = "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS NVARCHAR(MAX)) AS DefaultData, CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS NVARCHAR(MAX)) AS DefaultLog";
                        using (var cmdPath = new SqlCommand(queryPath, conn))
                        using (var readerPath = await cmdPath.ExecuteReaderAsync())
                        {
                            if (await readerPath.ReadAsync())
                            {
                                defaultDataPath = readerPath["DefaultData"]?.ToString() ?? "";
                                defaultLogPath = readerPath["DefaultLog"]?.ToString() ?? "";
                            }
                        }

                        // Si no se obtuvieron rutas por defecto, intentar con master_files
                        if (string.IsNullOrEmpty(defaultDataPath) || string.IsNullOrEmpty(defaultLogPath))
                        {
                            // database_id 1 is master. The folder of its first .mdf and the folder
                            // of its first .ldf fill only whichever default is still empty.
                            string queryMaster = "SELECT physical_name FROM sys.master_files WHERE database_id = 1";
                            using (var cmdMaster = new SqlCommand(queryMaster, conn))
                            using (var readerMaster = await cmdMaster.ExecuteReaderAsync())
                            {
                                while (await readerMaster.ReadAsync())
                                {
                                    string p = readerMaster["physical_name"]?.ToString() ?? "";
                                    if (p.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(defaultDataPath))
                                    {
                                        defaultDataPath = Path.GetDirectoryName(p) ?? "";
                                    }
                                    else if (p.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(defaultLogPath))
                                    {
                                        defaultLogPath = Path.GetDirectoryName(p) ?? "";
                                    }
                                }
                            }
                        }

                        // Si no hay ruta de logs, usar la misma de datos
                        if (string.IsNullOrEmpty(defaultLogPath))
                        {
                            // If neither query found a log folder, log files go next to the data
                            // files.
                            defaultLogPath = defaultDataPath;
                        }

                        // 3. Consultar los archivos lógicos contenidos en el .bak para re-ubicarlos de forma segura
                        string queryFileList = "RESTORE FILELISTONLY FROM DISK = @bakPath";
                        // RESTORE FILELISTONLY reads the backup's file list without restoring
                        // anything. The loop only reads the LogicalName, Type and PhysicalName
                        // columns.
                        var logicalFiles = new List<(string LogicalName, string Type, string PhysicalName)>();
                        using (var cmdFileList = new SqlCommand(queryFileList, conn))
                        {
                            // The .bak path is read by the SQL Server service, not by this
                            // process.
                            cmdFileList.Parameters.AddWithValue("@bakPath", bakFilePath);
                            using (var reader = await cmdFileList.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                {
                                    string logical = reader["LogicalName"]?.ToString() ?? "";
                                    string type = reader["Type"]?.ToString() ?? ""; // 'D' data, 'L' log
                                    string physical = reader["PhysicalName"]?.ToString() ?? "";
                                    logicalFiles.Add((logical, type, physical));
                                }
                            }
                        }

                        // Construir dinámicamente la sentencia RESTORE usando MOVE
                        string restoreQuery = "RESTORE DATABASE @dbName FROM DISK = @bakPath WITH REPLACE";
                        // The MOVE parameters are collected here and added after the command is
                        // created, in the same order as their clauses.
                        var moveParameters = new List<SqlParameter>();
                        
                        // The counters give unique physical names. For a target named Shop with
                        // two data files and two log files, the names are Shop.mdf, Shop_1.mdf,
                        // Shop_log.ldf and Shop_log1.ldf.
                        int dataCounter = 0;
                        int logCounter = 0;
                        int moveIndex = 0;
                        foreach (var file in logicalFiles)
                        {
                            string newPhysicalName = "";
                            if (file.Type.Equals("D", StringComparison.OrdinalIgnoreCase))
                            {
                                string suffix = dataCounter == 0 ? "" : $"_{dataCounter}";
                                newPhysicalName = Path.Combine(defaultDataPath, $"{targetDatabaseName}{suffix}.mdf");
                                dataCounter++;
                            }
                            else if (file.Type.Equals("L", StringComparison.OrdinalIgnoreCase))
                            {
                                string suffix = logCounter == 0 ? "_log" : $"_log{logCounter}";
                                newPhysicalName = Path.Combine(defaultLogPath, $"{targetDatabaseName}{suffix}.ldf");
                                logCounter++;
                            }
                            else
                            {
                                // File types other than D and L keep their original extension and
                                // add the logical name, so each stays unique within the data
                                // folder.
                                string ext = Path.GetExtension(file.PhysicalName);
                                newPhysicalName = Path.Combine(defaultDataPath, $"{targetDatabaseName}_{file.LogicalName}{ext}");
                            }

                            // moveIndex gives each MOVE its own pair of parameter names, so no
                            // logical or physical name is placed into the SQL text.
                            restoreQuery += $", MOVE @logical{moveIndex} TO @physical{moveIndex}";
                            moveParameters.Add(new SqlParameter($"@logical{moveIndex}", file.LogicalName));
                            moveParameters.Add(new SqlParameter($"@physical{moveIndex}", newPhysicalName));
                            moveIndex++;
                        }

                        // Ejecutar el RESTORE
                        using (var cmdRestore = new SqlCommand(restoreQuery, conn))
                        {
                            // WITH REPLACE overwrites an existing database of this name even when
                            // the backup came from a different database.
                            cmdRestore.Parameters.AddWithValue("@dbName", targetDatabaseName);
                            cmdRestore.Parameters.AddWithValue("@bakPath", bakFilePath);
                            foreach (var parameter in moveParameters)
                            {
                                cmdRestore.Parameters.Add(parameter);
                            }
                            // Same one-hour limit as the backup command.
                            cmdRestore.CommandTimeout = 3600; // Timeout largo
                            await cmdRestore.ExecuteNonQueryAsync();

                            // 4. Regresar la base de datos a modo MULTI_USER
                            using (var cmdMulti = new SqlCommand(SetMultiUserQuery, conn))
                            {
                                // MULTI_USER is set only after a successful RESTORE. This is the
                                // only path that returns true.
                                cmdMulti.Parameters.AddWithValue("@dbName", targetDatabaseName);
                                await cmdMulti.ExecuteNonQueryAsync();
                                LoggerService.LogInfo($"Restauración exitosa de la base de datos: {targetDatabaseName} desde {bakFilePath}");
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in any step ends here, including one during the SINGLE_USER, path or
                // file-list steps.
                LoggerService.LogError($"Error al restaurar base de datos {targetDatabaseName} desde {bakFilePath}", ex);
                // Regresar a MULTI_USER la base que quedó en SINGLE_USER; si no existe, no hay nada que regresar.
                try
                {
                    // A new connection is opened because the original one may be unusable after
                    // the error. The database may be missing or already in MULTI_USER, so every
                    // error here is ignored.
                    using (var conn = new SqlConnection(GetConnectionString("master")))
                    using (var cmdMulti = new SqlCommand(SetMultiUserQuery, conn))
                    {
                        await conn.OpenAsync();
                        cmdMulti.Parameters.AddWithValue("@dbName", targetDatabaseName);
                        await cmdMulti.ExecuteNonQueryAsync();
                    }
                }
                catch { }
                // Wraps the original exception as the inner exception with a prefixed message;
                // callers never get false from this method.
                throw new Exception("Error al restaurar: " + ex.Message, ex);
            }
        }
    }
}
