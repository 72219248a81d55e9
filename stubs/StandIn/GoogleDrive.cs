// Sustituto (stand-in) de Google Drive (www.googleapis.com, API v3) y de la renovación de su token
// (oauth2.googleapis.com/token), solo para este equipo y CI. Sirve las llamadas que hace CloudBackupService
// sobre la carpeta $STANDIN_DATA/gdrive ("root" es la carpeta de arriba). El id de un archivo o carpeta es su
// ruta relativa en base64 URL, así que no hace falta ningún índice. Cualquier refresh_token recibe un token.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Headers;

namespace StandIn;

public static class GoogleDrive
{
    const string Host = "www.googleapis.com", FolderMime = "application/vnd.google-apps.folder";
    const string Lit = @"'((?:[^'\\]|\\.)*)'";

    // Una condición de q (las que escribe CloudBackupService), seguida de "and" o del final.
    static readonly Regex Clause = new(@"\G\s*(?:name\s*=\s*" + Lit + @"|" + Lit + @"\s+in\s+parents|mimeType\s*(!?=)\s*" + Lit
        + @"|trashed\s*=\s*(true|false))\s*(?:and\b|$)", RegexOptions.IgnoreCase);

    public static void Map(WebApplication app, string data)
    {
        var root = Directory.CreateDirectory(Path.Combine(data, "gdrive")).FullName;
        var partial = Directory.CreateDirectory(Path.Combine(data, "gdrive.partial")).FullName;

        // The request body is never read, so grant_type, client_id and client_secret go unchecked
        // as well; Google's token endpoint answers a bad grant with an error.
        app.MapPost("/token", () => Results.Json(new
        {
            access_token = "standin-" + Guid.NewGuid().ToString("N"),
            expires_in = 3600,
            token_type = "Bearer",
            scope = "https://www.googleapis.com/auth/drive.file",
        })).RequireHost("oauth2.googleapis.com");

        // files.list
        app.MapGet("/drive/v3/files", (string? q, string? fields) =>
        {
            string? name = null, parent = null, mimeOp = null, mime = null;
            var trashed = false;
            for (int at = 0; q != null && at < q.Length && !string.IsNullOrWhiteSpace(q[at..]);)
            {
                var m = Clause.Match(q, at);
                // Only name, in parents, mimeType and trashed conditions joined by and are
                // understood; other Drive query operators, such as contains or or, get a 400 here.
                if (!m.Success) return Error(400, "invalid", $"Invalid Value: q no admitida por el sustituto en «{q[at..]}».");
                if (m.Groups[1].Success) name = Unescape(m.Groups[1].Value);
                if (m.Groups[2].Success) parent = Unescape(m.Groups[2].Value);
                if (m.Groups[3].Success) (mimeOp, mime) = (m.Groups[3].Value, Unescape(m.Groups[4].Value));
                if (m.Groups[5].Success) trashed = m.Groups[5].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                at = m.Index + m.Length;
            }
            var files = new JsonArray();
            var from = parent == null ? "" : StandInPaths.Rel(parent);
            var dir = from == null ? null : StandInPaths.Full(root, from);
            if (!trashed && dir != null && Directory.Exists(dir))
            {
                var wanted = Regex.Match(fields ?? "", @"files\(([^)]*)\)") is { Success: true } f ? f.Groups[1].Value : null;
                var entries = Directory.EnumerateFileSystemEntries(dir, "*",
                    parent == null ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Order();
                foreach (var e in entries)
                {
                    var isFolder = Directory.Exists(e);
                    if (name != null && Path.GetFileName(e) != name) continue;
                    // Every non-folder counts as application/octet-stream here and in File,
                    // whatever mimeType the client sent when creating it, whereas Drive keeps the
                    // type it was given.
                    if (mime != null && (mimeOp == "=") != ((isFolder ? FolderMime : "application/octet-stream") == mime)) continue;
                    files.Add(File(root, Path.GetRelativePath(root, e).Replace(Path.DirectorySeparatorChar, '/'), wanted));
                }
            }
            // All matches come back in one response with no nextPageToken, and pageSize is
            // ignored, whereas Drive splits long lists into pages.
            return Json(new JsonObject { ["kind"] = "drive#fileList", ["files"] = files });
        }).RequireHost(Host);

        // files.create sin contenido (una carpeta, o un archivo vacío)
        app.MapPost("/drive/v3/files", async (HttpContext ctx, string? fields) =>
        {
            var (rel, error) = await Target(ctx, root);
            if (rel == null) return error!;
            var full = StandInPaths.Full(root, rel);
            var meta = ctx.Items["meta"] as JsonNode;
            // Drive lets two files in one folder share a name, but here the name is the path, so
            // creating a name that already exists returns that folder or file instead of a new
            // one, and a finished upload overwrites it.
            if ((string?)meta?["mimeType"] == FolderMime) Directory.CreateDirectory(full);
            else if (!System.IO.File.Exists(full)) await System.IO.File.WriteAllBytesAsync(full, []);
            return Json(File(root, rel, fields));
        }).RequireHost(Host);

        app.MapDelete("/drive/v3/files/{id}", (string id) =>
        {
            var rel = StandInPaths.Rel(id);
            return rel is not (null or "") && StandInPaths.Delete(StandInPaths.Full(root, rel))
                ? Results.NoContent() : Error(404, "notFound", $"File not found: {id}.");
        }).RequireHost(Host);

        // Subida reanudable de files.create: el POST da la dirección (Location) y los PUT traen los bytes.
        app.MapPost("/upload/drive/v3/files", async (HttpContext ctx, string? uploadType) =>
        {
            if (uploadType != "resumable") return Error(400, "invalid", "Solo uploadType=resumable.");
            var (rel, error) = await Target(ctx, root);
            if (rel == null) return error!;
            var id = StandInPaths.NewUpload(rel);
            ctx.Response.Headers.Location = $"{ctx.Request.Scheme}://{ctx.Request.Host}/upload/drive/v3/files?uploadType=resumable&upload_id={id}";
            return Results.Ok();
        }).RequireHost(Host);

        app.MapPut("/upload/drive/v3/files", async (HttpContext ctx, string? upload_id) =>
        {
            var rel = StandInPaths.UploadRel(upload_id, out var key);
            if (rel is null or "") return Error(404, "notFound", "Subida desconocida.");
            var temp = Path.Combine(partial, key);
            var range = new RequestHeaders(ctx.Request.Headers).ContentRange;
            await using (var fs = new FileStream(temp, FileMode.OpenOrCreate))
            {
                if (range?.HasRange ?? true)
                {
                    long from = range?.From ?? 0;
                    if (from > fs.Length) return Error(400, "badRequest", $"Se esperaba el byte {fs.Length}.");
                    fs.SetLength(from);
                    fs.Position = from;
                    await Body(ctx).CopyToAsync(fs);
                }
                var total = range?.Length ?? (range == null ? fs.Length : null);
                if (total == null || fs.Length < total)
                {
                    if (fs.Length > 0) ctx.Response.Headers["Range"] = $"bytes=0-{fs.Length - 1}";
                    return Results.StatusCode(308);
                }
            }
            var full = StandInPaths.Full(root, rel);
            System.IO.File.Move(temp, full, true);
            return Json(File(root, rel, null));
        }).RequireHost(Host);
    }

    // Lee los metadatos (name, parents) del cuerpo y da la ruta relativa del archivo nuevo.
    static async Task<(string?, IResult?)> Target(HttpContext ctx, string root)
    {
        JsonNode? meta;
        try { meta = await JsonNode.ParseAsync(Body(ctx)); }
        catch (System.Text.Json.JsonException) { return (null, Error(400, "parseError", "JSON no válido.")); }
        ctx.Items["meta"] = meta;
        var name = (string?)meta?["name"];
        var parentId = (string?)meta?["parents"]?[0] ?? "root";
        var parent = StandInPaths.Rel(parentId);
        // A slash in a name is refused here even though Drive accepts one, because the name
        // becomes a path segment.
        if (string.IsNullOrEmpty(name) || name.Contains('/') || StandInPaths.Clean(name) != name)
            return (null, Error(400, "invalid", "Nombre no válido."));
        if (parent == null || !Directory.Exists(StandInPaths.Full(root, parent)))
            return (null, Error(404, "notFound", $"File not found: {parentId}."));
        return (StandInPaths.Join(parent, name), null);
    }

    // El archivo en JSON con los campos pedidos ("id, name"); sin fields, los de siempre de la API.
    static JsonObject File(string root, string rel, string? fields)
    {
        var full = StandInPaths.Full(root, rel);
        var folder = Directory.Exists(full);
        var parent = rel.Contains('/') ? rel[..rel.LastIndexOf('/')] : "";
        var all = new JsonObject
        {
            ["kind"] = "drive#file",
            ["id"] = StandInPaths.Id(rel),
            ["name"] = Path.GetFileName(rel),
            ["mimeType"] = folder ? FolderMime : "application/octet-stream",
            ["parents"] = new JsonArray(StandInPaths.Id(parent)),
            ["size"] = folder ? null : new FileInfo(full).Length.ToString(),
        };
        var keep = fields?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            ?? ["kind", "id", "name", "mimeType"];
        var result = new JsonObject();
        foreach (var k in keep)
            if (all[k] is { } v) result[k] = v.DeepClone();
        return result;
    }

    // El cliente de Google comprime con gzip los cuerpos que envía.
    static Stream Body(HttpContext ctx) => ctx.Request.Headers.ContentEncoding == "gzip"
        ? new System.IO.Compression.GZipStream(ctx.Request.Body, System.IO.Compression.CompressionMode.Decompress) : ctx.Request.Body;

    static string Unescape(string s) => Regex.Replace(s, @"\\(.)", "$1");

    static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

    static IResult Error(int code, string reason, string message) => Results.Json(new
    {
        error = new { code, message, errors = new[] { new { domain = "global", reason, message } } },
    }, statusCode: code);
}
