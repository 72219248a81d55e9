// Sustituto (stand-in) de OneDrive / Microsoft Graph (graph.microsoft.com), solo para este equipo y CI.
// Sirve únicamente las llamadas v1.0 que hace CloudBackupService, tal como las envía el cliente de Graph,
// sobre la carpeta $STANDIN_DATA/onedrive. Acepta cualquier token (o ninguno). El id de un elemento es su
// ruta relativa en base64 URL ("root" para la raíz), así que no hace falta ningún índice.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Headers;

namespace StandIn;

public static class OneDrive
{
    const string Host = "graph.microsoft.com", DriveId = "standin-drive";

    public static void Map(WebApplication app, string data)
    {
        var root = Directory.CreateDirectory(Path.Combine(data, "onedrive")).FullName;
        var partial = Directory.CreateDirectory(Path.Combine(data, "onedrive.partial")).FullName;

        // Only id, driveType and name are returned; Graph's answer also carries owner and quota,
        // which this stub leaves out.
        app.MapGet("/v1.0/me/drive", () => Results.Json(new { id = DriveId, driveType = "personal", name = "OneDrive" }))
            .RequireHost(Host);

        // /v1.0/drives/{id}/root:/{ruta}:  /root:/{ruta}:/createUploadSession  /items/{id}  /items/{id}/children
        app.Map("/v1.0/drives/{drive}/{**rest}", (HttpContext ctx, string rest) =>
        {
            rest = rest.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
            var method = ctx.Request.Method;
            string? rel;
            if (rest.StartsWith("root:"))
            {
                var p = rest[5..];
                var upload = p.EndsWith(":/createUploadSession");
                if (upload) p = p[..^":/createUploadSession".Length];
                else if (p.EndsWith(':')) p = p[..^1];
                rel = StandInPaths.Clean(p);
                if (rel == null) return Error(400, "invalidRequest", "Ruta no válida.");
                if (upload && method == "POST" && rel != "")
                {
                    // The request body is not read, so any conflictBehavior is ignored and a
                    // finished upload always replaces an existing file.
                    var session = StandInPaths.NewUpload(rel);
                    return Results.Json(new
                    {
                        uploadUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/v1.0/standin-upload/{session}",
                        expirationDateTime = DateTimeOffset.UtcNow.AddDays(1),
                        nextExpectedRanges = new[] { "0-" },
                    });
                }
                if (upload || method != "GET") return Error(405, "invalidRequest", "Método no admitido.");
                return Item(root, rel) is { } item ? Results.Text(item.ToJsonString(), "application/json")
                    : Error(404, "itemNotFound", "The resource could not be found.");
            }
            var parts = rest.Split('/');
            if (parts.Length is < 2 or > 3 || parts[0] != "items" || (rel = StandInPaths.Rel(parts[1])) == null)
                return Error(400, "invalidRequest", "Llamada no admitida por el sustituto.");
            var full = StandInPaths.Full(root, rel);
            if (parts.Length == 3 && parts[2] == "children" && method == "GET")
            {
                if (!Directory.Exists(full)) return Error(404, "itemNotFound", "The resource could not be found.");
                // All children come back in one response with no @odata.nextLink, whereas Graph
                // pages large folders.
                var value = new JsonArray();
                foreach (var e in Directory.EnumerateFileSystemEntries(full).Order())
                    value.Add(Item(root, StandInPaths.Join(rel, Path.GetFileName(e))));
                return Results.Text(new JsonObject { ["value"] = value }.ToJsonString(), "application/json");
            }
            if (parts.Length == 2 && method == "GET" && Item(root, rel) is { } it)
                return Results.Text(it.ToJsonString(), "application/json");
            if (parts.Length == 2 && method == "DELETE" && rel != "")
            {
                return StandInPaths.Delete(full) ? Results.NoContent() : Error(404, "itemNotFound", "The resource could not be found.");
            }
            // Anything else ends here with an error, including a POST to children to create a
            // folder or a PATCH, both of which Graph supports.
            return Error(parts.Length == 2 ? 404 : 400, "itemNotFound", "The resource could not be found.");
        }).RequireHost(Host);

        // Los PUT de LargeFileUploadTask: cada trozo con Content-Range; los datos esperan en onedrive.partial.
        app.MapPut("/v1.0/standin-upload/{session}", async (HttpContext ctx, string session) =>
        {
            var rel = StandInPaths.UploadRel(session, out var key);
            var range = new RequestHeaders(ctx.Request.Headers).ContentRange;
            if (rel == null) return Error(404, "itemNotFound", "Sesión de carga desconocida.");
            var temp = Path.Combine(partial, key);
            long from = range?.From ?? 0, total;
            await using (var fs = new FileStream(temp, FileMode.OpenOrCreate))
            {
                if (from > fs.Length) return Error(416, "invalidRange", $"Se esperaba el byte {fs.Length}.");
                fs.SetLength(from);
                fs.Position = from;
                await ctx.Request.Body.CopyToAsync(fs);
                total = range?.Length ?? fs.Length;
                if (fs.Length < total)
                    return Results.Json(new { expirationDateTime = DateTimeOffset.UtcNow.AddDays(1), nextExpectedRanges = new[] { $"{fs.Length}-" } },
                        statusCode: 202);
            }
            var full = StandInPaths.Full(root, rel);
            var existed = File.Exists(full);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.Move(temp, full, true);
            return Results.Text(Item(root, rel)!.ToJsonString(), "application/json", statusCode: existed ? 200 : 201);
        }).RequireHost(Host);
    }

    static JsonObject? Item(string root, string rel)
    {
        var full = StandInPaths.Full(root, rel);
        FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
        if (!info.Exists) return null;
        var parent = rel.Contains('/') ? rel[..rel.LastIndexOf('/')] : "";
        var item = new JsonObject
        {
            ["id"] = StandInPaths.Id(rel),
            ["name"] = rel == "" ? "root" : info.Name,
            ["createdDateTime"] = info.CreationTimeUtc.ToString("o"),
            ["lastModifiedDateTime"] = info.LastWriteTimeUtc.ToString("o"),
        };
        if (rel != "")
            item["parentReference"] = new JsonObject { ["driveId"] = DriveId, ["id"] = StandInPaths.Id(parent), ["path"] = "/drive/root:/" + parent };
        if (info is FileInfo f)
        {
            item["size"] = f.Length;
            // The mimeType is always application/octet-stream, whereas Graph reports a type that
            // matches the file's content.
            item["file"] = new JsonObject { ["mimeType"] = "application/octet-stream" };
        }
        else item["folder"] = new JsonObject { ["childCount"] = Directory.EnumerateFileSystemEntries(full).Count() };
        if (rel == "") item["root"] = new JsonObject();
        return item;
    }

    static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);
}

// Rutas relativas ("a/b/c", "" para la raíz) e ids derivados de ellas; también la usa GoogleDrive.cs.
static class StandInPaths
{
    public static string Id(string rel) => rel == "" ? "root"
        : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rel)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string? Rel(string id)
    {
        if (id == "root") return "";
        try
        {
            var b = id.Replace('-', '+').Replace('_', '/');
            return Clean(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='))));
        }
        catch (FormatException) { return null; }
    }

    // Quita las barras sobrantes; null si la ruta intenta salir de la carpeta.
    public static string? Clean(string path)
    {
        var segs = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segs.Any(s => s is "." or ".." || s.Contains(Path.DirectorySeparatorChar) || s.Contains('\0')) ? null : string.Join('/', segs);
    }

    // Una subida en curso: "<guid>.<id>"; el guid nombra sus datos parciales y el id dice dónde quedará.
    public static string NewUpload(string rel) => Guid.NewGuid().ToString("N") + "." + Id(rel);

    public static string? UploadRel(string? upload, out string key)
    {
        var dot = upload?.IndexOf('.') ?? -1;
        key = dot > 0 ? upload![..dot] : "";
        return dot > 0 && Regex.IsMatch(key, "^[0-9a-f]{32}$") ? Rel(upload![(dot + 1)..]) : null;
    }

    // Borra un archivo o una carpeta con su contenido; false si no existe.
    public static bool Delete(string full)
    {
        if (Directory.Exists(full)) Directory.Delete(full, true);
        else if (File.Exists(full)) File.Delete(full);
        else return false;
        return true;
    }

    public static string Join(string rel, string name) => rel == "" ? name : rel + "/" + name;

    public static string Full(string root, string rel) => rel == "" ? root : Path.Combine(root, rel);
}
