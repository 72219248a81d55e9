// Sustituto (stand-in) de SQL Server, solo para este equipo y CI: escucha TDS en el puerto 1433 y hace
// de SQL Server Browser en UDP 1434 (instancia SQLEXPRESS -> tcp;1433), para que la cadena de conexión
// de SysaLor (localhost\SQLEXPRESS, inicio de sesión SQL) llegue sin cambios. Sin cifrado: el PRELOGIN
// responde ENCRYPT_NOT_SUP. La contraseña se compara con STANDIN_SQL_PASSWORD si está definida.
// Las bases de datos y lo que se hace con ellas están en SqlEngine.cs.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIn;

/// <summary>
/// Serves a small TDS endpoint on TCP 1433 and a Browser responder on UDP 1434. RunAsync binds both
/// (dual-stack when it can) and runs them until cancellation stops them. AcceptAsync gives each
/// connection its own SqlSession with a new process id. A session reads whole messages and answers
/// PRELOGIN and LOGIN7. It passes SQL batches and sp_executesql RPCs to the one shared SqlEngine,
/// then splits its replies into type-4 packets of the negotiated size.
/// </summary>
public static class SqlServer
{
    public const string Instance = "SQLEXPRESS";
    public static readonly string ServerName = Environment.MachineName + "\\" + Instance;
    static int _spid = 50;

    public static Task RunAsync(string data, CancellationToken ct)
    {
        var engine = new SqlEngine(data);
        var tcp = Bind(v6 =>
        {
            var l = new TcpListener(v6 ? IPAddress.IPv6Any : IPAddress.Any, 1433);
            if (v6) l.Server.DualMode = true;
            l.Start();
            return l;
        });
        var udp = Bind(v6 =>
        {
            var u = new UdpClient(v6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
            if (v6) u.Client.DualMode = true;
            u.Client.Bind(new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, 1434));
            return u;
        });
        ct.Register(() => { tcp.Stop(); udp.Dispose(); });
        return Task.WhenAll(AcceptAsync(tcp, engine, ct), BrowserAsync(udp, ct));
    }

    // Doble pila (IPv4 e IPv6) si se puede; si no, solo IPv4.
    static T Bind<T>(Func<bool, T> open)
    {
        try { return open(true); }
        catch (SocketException) { return open(false); }
    }

    static async Task AcceptAsync(TcpListener tcp, SqlEngine engine, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await tcp.AcceptTcpClientAsync(ct); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            _ = Task.Run(async () =>
            {
                using (c)
                    try { await new SqlSession(c.GetStream(), engine, Interlocked.Increment(ref _spid)).RunAsync(ct); }
                    catch (Exception e) when (e is IOException or SocketException or OperationCanceledException) { }
                    catch (Exception e) { Console.Error.WriteLine("SQL stand-in: " + e); }
            }, ct);
        }
    }

    // SQL Server Browser ([MC-SQLR]): CLNT_BCAST_EX (2), CLNT_UCAST_EX (3) y CLNT_UCAST_INST (4).
    static async Task BrowserAsync(UdpClient udp, CancellationToken ct)
    {
        var info = $"ServerName;{Environment.MachineName};InstanceName;{Instance};IsClustered;No;Version;15.0.2000.5;tcp;1433;;";
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(ct); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            var b = r.Buffer;
            if (b.Length == 0) continue;
            bool ask = b[0] is 2 or 3;
            if (b[0] == 4)
            {
                var name = Encoding.ASCII.GetString(b, 1, b.Length - 1).TrimEnd('\0');
                ask = name.Equals(Instance, StringComparison.OrdinalIgnoreCase);
            }
            if (!ask) continue;
            var text = Encoding.ASCII.GetBytes(info);
            var resp = new byte[3 + text.Length];
            resp[0] = 5; resp[1] = (byte)text.Length; resp[2] = (byte)(text.Length >> 8);
            text.CopyTo(resp, 3);
            try { await udp.SendAsync(resp, r.RemoteEndPoint, ct); } catch (SocketException) { }
        }
    }
}

// Una conexión TDS: PRELOGIN, LOGIN7 y después lotes SQL, RPC y ATTENTION.
sealed class SqlSession(Stream s, SqlEngine engine, int spid)
{
    int _packetSize = 4096;
    string _db = "master", _loginDb = "master";

    public async Task RunAsync(CancellationToken ct)
    {
        while (await ReadAsync(ct) is var (type, status, msg))
        {
            var o = new TdsOut();
            bool close = false;
            switch (type)
            {
                case 0x12: await SendAsync(PreLogin(), ct); continue;
                case 0x10: close = !Login(msg, o); break;
                case 0x01 or 0x03:
                    if ((status & 0x18) != 0)                    // RESETCONNECTION(SKIPTRAN): sp_reset_connection
                    {
                        _db = _loginDb;
                        o.EnvChangeBytes(18, []);
                    }
                    Request(type == 0x03, msg, o);
                    break;
                case 0x06: o.DoneToken(TdsOut.Done, TdsOut.Attn, 0, 0); break;
                default:
                    // Unlike SQL Server, which handles bulk-load and transaction-manager packets,
                    // this stub answers every packet type other than PRELOGIN, LOGIN7, batch, RPC
                    // and ATTENTION with error 50000.
                    o.Error(50000, $"Stand-in de SQL Server: tipo de paquete TDS 0x{type:X2} no soportado.", 16, 1);
                    o.DoneToken(TdsOut.Done, TdsOut.Fail, 0, 0);
                    break;
            }
            await SendAsync(o.ToArray(), ct);
            if (close) return;
        }
    }

    // Un mensaje completo (uno o más paquetes hasta EOM): tipo, estado del primer paquete y datos.
    async Task<(int, int, byte[])?> ReadAsync(CancellationToken ct)
    {
        var head = new byte[8];
        var body = new MemoryStream();
        int type = -1, status = 0;
        while (true)
        {
            try { await s.ReadExactlyAsync(head, ct); }
            catch (EndOfStreamException) { return null; }
            if (type < 0) { type = head[0]; status = head[1]; }
            var part = new byte[(head[2] << 8 | head[3]) - 8];
            await s.ReadExactlyAsync(part, ct);
            body.Write(part);
            if ((head[1] & 1) != 0) return (type, status, body.ToArray());
        }
    }

    // Respuesta en paquetes de tipo 4 (resultado tabular) del tamaño negociado.
    async Task SendAsync(byte[] data, CancellationToken ct)
    {
        int pos = 0, id = 1;
        do
        {
            int n = Math.Min(_packetSize - 8, data.Length - pos);
            var p = new byte[n + 8];
            p[0] = 4; p[1] = (byte)(pos + n >= data.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = (byte)id++;
            data.AsSpan(pos, n).CopyTo(p.AsSpan(8));
            await s.WriteAsync(p, ct);
            pos += n;
        } while (pos < data.Length);
        await s.FlushAsync(ct);
    }

    // PRELOGIN: versión 15.0.2000, ENCRYPT_NOT_SUP, instancia correcta, sin hilo, sin MARS.
    static byte[] PreLogin()
    {
        (byte Token, byte[] Value)[] opts = [(0, [15, 0, 0x07, 0xD0, 0, 0]), (1, [2]), (2, [0]), (3, []), (4, [0])];
        var b = new List<byte>();
        int off = opts.Length * 5 + 1;
        foreach (var (tok, val) in opts)
        {
            b.AddRange([tok, (byte)(off >> 8), (byte)off, 0, (byte)val.Length]);
            off += val.Length;
        }
        b.Add(0xFF);
        foreach (var (_, val) in opts) b.AddRange(val);
        return [.. b];
    }

    // LOGIN7 con inicio de sesión SQL. Devuelve false si el inicio se rechaza (y se cierra la conexión).
    bool Login(byte[] m, TdsOut o)
    {
        var r = new TdsIn(m);
        string Str(int at, bool password = false)
        {
            r.Pos = at; int off = r.U16(), len = r.U16();
            var b = m.AsSpan(off, len * 2).ToArray();
            if (password)   // ofuscado: nibbles intercambiados y XOR 0xA5
                for (int i = 0; i < b.Length; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)(x << 4 | x >> 4); }
            return Encoding.Unicode.GetString(b);
        }
        bool integrated = (m[25] & 0x80) != 0;
        r.Pos = 8;
        int size = (int)r.U32();
        string user = Str(40), password = Str(44, true), db = Str(68);
        if (db.Length == 0) db = "master";
        // Unlike SQL Server, which always checks an SQL login's password, this stub accepts any
        // password when STANDIN_SQL_PASSWORD is unset or empty. It also refuses every integrated
        // (Windows) login.
        var expected = Environment.GetEnvironmentVariable("STANDIN_SQL_PASSWORD");
        if (integrated)
            o.Error(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14, 1);
        else if (!string.IsNullOrEmpty(expected) && password != expected)
            o.Error(18456, $"Login failed for user '{user}'.", 14, 8);
        else if (!engine.Exists(db))
        {
            o.Error(4060, $"Cannot open database \"{db}\" requested by the login. The login failed.", 11, 1);
            o.Error(18456, $"Login failed for user '{user}'.", 14, 1);
        }
        else
        {
            _db = _loginDb = engine.Canonical(db);
            o.EnvChange(1, _db, "master");
            o.EnvChangeBytes(7, TdsOut.Collation);
            o.LoginAck();
            int ask = size == 0 ? 4096 : Math.Clamp(size, 512, 32767);
            o.EnvChange(4, ask.ToString(), _packetSize.ToString());
            o.DoneToken(TdsOut.Done, 0, 0, 0);
            _packetSize = ask;   // se aplica a partir de la respuesta siguiente
            return true;
        }
        o.DoneToken(TdsOut.Done, TdsOut.Fail, 0, 0);
        return false;
    }

    // Lote SQL (texto tras ALL_HEADERS) o RPC sp_executesql (sentencia, declaraciones y parámetros).
    void Request(bool rpc, byte[] m, TdsOut o)
    {
        try
        {
            var r = new TdsIn(m);
            r.SkipAllHeaders();
            string sql;
            var ps = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (!rpc) sql = Encoding.Unicode.GetString(m, r.Pos, m.Length - r.Pos);
            else
            {
                int n = r.U16();
                // Unlike SQL Server, which runs any existing stored procedure by RPC, this stub
                // only accepts sp_executesql or sys.sp_executesql. Any other name raises error
                // 2812.
                string proc = n == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Chars(n);
                if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && !proc.Equals("sys.sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
                r.U16();                                           // OptionFlags
                var vals = new List<(string, object?)>();
                while (r.More)
                {
                    string name = r.BVarChar(); r.U8();               // nombre, StatusFlags
                    vals.Add((name, r.Value(vals.Count + 1, name)));
                }
                if (vals.Count == 0 || vals[0].Item2 is not string stmt)
                    throw new SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
                sql = stmt;
                foreach (var (name, v) in vals.Skip(2)) ps[name] = v;
            }
            var result = engine.Execute(sql, ps, _db);
            var t = new TdsOut();                                  // aparte: un error a medias no deja tokens sueltos
            if (result != null)
                t.Result(result);
            if (rpc)
            {
                if (result != null) t.DoneToken(TdsOut.DoneInProc, TdsOut.More | TdsOut.Count, 0xC1, result.Rows.Count);
                t.ReturnStatus(0);
                t.DoneToken(TdsOut.DoneProc, 0, 0, 0);
            }
            else t.DoneToken(TdsOut.Done, result != null ? TdsOut.Count : 0, result != null ? 0xC1 : 0, result?.Rows.Count ?? 0);
            o.Bytes(t.ToArray());
        }
        catch (Exception e)
        {
            var err = e as SqlError ?? new SqlError(50000, "Stand-in de SQL Server: " + e.Message);
            foreach (var (num, text, cls, state) in err.All) o.Error(num, text, cls, state);
            o.DoneToken(rpc ? TdsOut.DoneProc : TdsOut.Done, TdsOut.Fail, 0, 0);
        }
    }
}
