// Sustituto (stand-in) de SQL Server, solo para este equipo y CI: lectura y escritura de lo poco del
// protocolo TDS 7.4 ([MS-TDS]) que System.Data.SqlClient usa con SqlBackupService.
using System.Text;

namespace StandIn;

// Tipos de columna que el stand-in sabe devolver.
public enum SqlType { NVarChar, Int, Guid }

public sealed record SqlColumn(string Name, SqlType Type);

// Conjunto de resultados de una sentencia (null en una fila = NULL).
public sealed class SqlResult
{
    public List<SqlColumn> Columns { get; } = [];
    public List<object?[]> Rows { get; } = [];
}

// Error con el número, la clase y el estado que daría SQL Server; And() encadena el mensaje siguiente
// (p. ej. 3201 seguido de 3013) como lo manda el servidor real.
public sealed class SqlError(int number, string message, byte @class = 16, byte state = 1) : Exception(message)
{
    public List<(int Number, string Text, byte Class, byte State)> All { get; } = [(number, message, @class, state)];
    public SqlError And(int number, string message, byte @class = 16)
    {
        All.Add((number, message, @class, 1));
        return this;
    }
}

// Flujo de tokens de respuesta (little-endian salvo donde TDS dice otra cosa).
sealed class TdsOut
{
    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, CI/AI-kana/width, sort id 52.
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    public const int Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const int More = 0x01, Fail = 0x02, Count = 0x10, Attn = 0x20;

    readonly MemoryStream _m = new();
    public void U8(int v) => _m.WriteByte((byte)v);
    public void U16(int v) { U8(v); U8(v >> 8); }
    public void U32(long v) { U16((int)v); U16((int)(v >> 16)); }
    public void U64(long v) { U32(v); U32(v >> 32); }
    public void Bytes(ReadOnlySpan<byte> b) => _m.Write(b);
    public void BVarChar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public byte[] ToArray() => _m.ToArray();

    // Token con longitud de 2 bytes: se escribe el cuerpo y luego se corrige la longitud.
    void Sized(int token, Action body)
    {
        U8(token);
        int at = (int)_m.Length;
        U16(0);
        body();
        int len = (int)_m.Length - at - 2;
        var buf = _m.GetBuffer();
        buf[at] = (byte)len; buf[at + 1] = (byte)(len >> 8);
    }

    public void EnvChange(int type, string now, string before) =>
        Sized(0xE3, () => { U8(type); BVarChar(now); BVarChar(before); });

    public void EnvChangeBytes(int type, byte[] now) =>
        Sized(0xE3, () => { U8(type); U8(now.Length); Bytes(now); U8(0); });

    public void LoginAck() => Sized(0xAD, () =>
    {
        U8(1);                                  // SQL_TSQL
        Bytes([0x74, 0x00, 0x00, 0x04]);        // TDS 7.4, en orden de red
        BVarChar("Microsoft SQL Server");
        Bytes([15, 0, 0x07, 0xD0]);             // 15.0.2000
    });

    public void Error(int number, string text, byte @class, byte state) =>
        Sized(@class <= 10 ? 0xAB : 0xAA, () =>
        {
            U32(number); U8(state); U8(@class);
            USVarChar(text); BVarChar(SqlServer.ServerName); BVarChar(""); U32(1);
        });

    public void DoneToken(int token, int status, int curCmd, long rows) { U8(token); U16(status); U16(curCmd); U64(rows); }

    public void ReturnStatus(int value) { U8(0x79); U32(value); }

    public void Result(SqlResult r)
    {
        U8(0x81); U16(r.Columns.Count);
        foreach (var c in r.Columns)
        {
            U32(0); U16(0x0001);                // UserType, Flags: admite NULL
            switch (c.Type)
            {
                case SqlType.NVarChar: U8(0xE7); U16(8000); Bytes(Collation); break;
                case SqlType.Int: U8(0x26); U8(4); break;
                default: U8(0x24); U8(16); break;
            }
            BVarChar(c.Name);
        }
        foreach (var row in r.Rows)
        {
            U8(0xD1);
            for (int i = 0; i < r.Columns.Count; i++)
            {
                var v = row[i];
                if (v is null) { if (r.Columns[i].Type == SqlType.NVarChar) U16(0xFFFF); else U8(0); continue; }
                switch (r.Columns[i].Type)
                {
                    case SqlType.NVarChar:
                        var b = Encoding.Unicode.GetBytes((string)v);
                        if (b.Length > 8000) throw new SqlError(8152, "String or binary data would be truncated.");
                        U16(b.Length); Bytes(b); break;
                    case SqlType.Int: U8(4); U32((int)v); break;
                    default: U8(16); Bytes(((Guid)v).ToByteArray()); break;
                }
            }
        }
    }
}

// Lector de un mensaje del cliente.
sealed class TdsIn(byte[] b, int pos = 0)
{
    public int Pos = pos;
    public bool More => Pos < b.Length;
    public int U8() => b[Pos++];
    public int U16() { int v = b[Pos] | b[Pos + 1] << 8; Pos += 2; return v; }
    public uint U32() { uint v = BitConverter.ToUInt32(b, Pos); Pos += 4; return v; }
    public ulong U64() { ulong v = BitConverter.ToUInt64(b, Pos); Pos += 8; return v; }
    public byte[] Bytes(int n) { var r = b.AsSpan(Pos, n).ToArray(); Pos += n; return r; }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));
    public string BVarChar() => Chars(U8());

    // Salta ALL_HEADERS (longitud total de 4 bytes que se cuenta a sí misma).
    public void SkipAllHeaders() => Pos = (int)BitConverter.ToUInt32(b, Pos);

    // Valor de un parámetro RPC: TYPE_INFO seguido del dato. Solo los tipos que SqlClient manda aquí.
    public object? Value(int index, string name)
    {
        int type = U8();
        switch (type)
        {
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:           // NVARCHAR, NCHAR, VARCHAR, CHAR
                int max = U16(); Pos += 5;                         // + collation
                byte[]? raw;
                if (max == 0xFFFF)                                 // (MAX): PLP en trozos
                {
                    if (U64() == ulong.MaxValue) raw = null;
                    else
                    {
                        var ms = new MemoryStream();
                        for (int n; (n = (int)U32()) != 0;) ms.Write(Bytes(n));
                        raw = ms.ToArray();
                    }
                }
                else { int n = U16(); raw = n == 0xFFFF ? null : Bytes(n); }
                if (raw is null) return null;
                return type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
            case 0x26:                                             // INTN
                U8();
                return U8() switch { 0 => null, 1 => U8(), 2 => (short)U16(), 4 => (int)U32(), _ => (long)U64() };
            case 0x38: return (int)U32();                          // INT
            default:
                throw new SqlError(8009, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter {index} (\"{name}\"): Data type 0x{type:X2} is unknown.");
        }
    }
}
