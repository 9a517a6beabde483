/*
 * Keeps dictionary rows in memory up to a byte budget, estimated per row, and writes every later
 * row to a temporary file. Each spilled row is a separate AES-GCM record under a random 256-bit
 * key that is created on the first spill. Add decides where each row goes. Drain yields the
 * in-memory rows first, then decrypts the file records in write order, and after the last one
 * calls Dispose, which closes and deletes the file and zeroes the key. Spilled rows pass through a
 * private tagged binary format.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace DorvaRo.Application.Services.Health;

/// <summary>Spills oversized datasets to disk, encrypted (AES-GCM, per-run key).</summary>
public sealed class PendingRows : IDisposable
{
    /// <summary>
    /// 64 MiB, compared against Estimate's rough byte counts rather than actual heap usage.
    /// </summary>
    public const long DefaultMemoryLimit = 64L * 1024 * 1024;

    private readonly long _memoryLimit;
    private readonly List<IDictionary<string, object>> _memory = new();
    private long _memoryBytes;
    private FileStream? _spill;
    private byte[]? _key;
    /// <summary>
    /// Number of encrypted records in the spill file; Drain reads exactly this many, and Dispose
    /// resets it to zero.
    /// </summary>
    private long _spilled;

    public PendingRows(long memoryLimit = DefaultMemoryLimit) => _memoryLimit = memoryLimit;

    /// <summary>
    /// Rows not yet drained, in memory and on disk together.
    /// </summary>
    public long Count => _memory.Count + _spilled;
    public long Spilled => _spilled;

    public void Add(IDictionary<string, object> row)
    {
        // Once a spill file exists, every later row is spilled, even one that would fit, so
        // Drain's memory-then-file order keeps insertion order. The first row that pushes the
        // estimate past the limit starts spilling.
        if (_spill == null && _memoryBytes + Estimate(row) <= _memoryLimit)
        {
            _memory.Add(row);
            _memoryBytes += Estimate(row);
            return;
        }
        if (_spill == null)
        {
            // The key and the file are created lazily on the first spill. DeleteOnClose removes
            // the file when the stream is disposed, and CreateNew with a fresh GUID name refuses
            // to open an existing file.
            _key = RandomNumberGenerator.GetBytes(32);
            _spill = new FileStream(
                Path.Combine(DorvaRo.Domain.WorkDirs.Temp, $"rows-{Guid.NewGuid():N}.enc"),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536,
                FileOptions.DeleteOnClose);
        }
        var body = Serialize(row);
        // A fresh 12-byte nonce per record keeps nonces distinct under the single run key. With a
        // 16-byte tag, the ciphertext is the same length as the plaintext.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[body.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(_key!, 16)) gcm.Encrypt(nonce, body, ciphertext, tag);
        // The plaintext buffer is wiped as soon as it has been encrypted.
        CryptographicOperations.ZeroMemory(body);
        using var w = new BinaryWriter(_spill, Encoding.UTF8, leaveOpen: true);
        // Record layout is a 4-byte length, a 12-byte nonce, a 16-byte tag, then the ciphertext,
        // so a 100-byte body takes 132 bytes. Drain reads the fields back in this same order.
        w.Write(ciphertext.Length);
        w.Write(nonce);
        w.Write(tag);
        w.Write(ciphertext);
        _spilled++;
    }

    /// <summary>Memory first, then spilled rows in write order; discards them once read.</summary>
    public IEnumerable<IDictionary<string, object>> Drain()
    {
        foreach (var row in _memory) yield return row;
        _memory.Clear();
        _memoryBytes = 0;
        if (_spill == null) yield break;
        // Rewinds to the first record, since the writes left the stream at its end.
        _spill.Position = 0;
        using var r = new BinaryReader(_spill, Encoding.UTF8, leaveOpen: true);
        for (long k = 0; k < _spilled; k++)
        {
            int len = r.ReadInt32();
            var nonce = r.ReadBytes(12);
            var tag = r.ReadBytes(16);
            var ciphertext = r.ReadBytes(len);
            var body = new byte[len];
            // Decrypt throws if the tag does not match, so an altered record surfaces as an
            // exception during enumeration.
            using (var gcm = new AesGcm(_key!, 16)) gcm.Decrypt(nonce, ciphertext, tag, body);
            yield return Deserialize(body)!;
        }
        // Reached only after every spilled row has been yielded. It closes and deletes the file
        // and wipes the key.
        Dispose();
    }

    public void Dispose()
    {
        _spill?.Dispose();
        _spill = null;
        if (_key != null) CryptographicOperations.ZeroMemory(_key);
        _key = null;
        _spilled = 0;
    }

    /// <summary>
    /// Rough size: 64 per entry, plus two bytes per key character and per string character, byte
    /// arrays by their length, and 16 for any other value. For example, {"Name":"Ann","Age":5}
    /// gives (64+8+6)+(64+6+16)=164.
    /// </summary>
    private static long Estimate(IDictionary<string, object> row) =>
        row.Sum(kv => 64 + kv.Key.Length * 2L + kv.Value switch
        {
            string s => s.Length * 2L,
            byte[] b => b.Length,
            _ => 16
        });

    private enum ValueKind2 : byte
    {
        Null, String, Bool, Byte, Short, Int, Long, Float, Double, Decimal,
        DateTime, DateTimeOffset, TimeSpan, Guid, Bytes, DateOnly, TimeOnly
    }

    /// <summary>
    /// Writes the entry count, then for each entry the key, a one-byte kind tag and the value.
    /// Deserialize must read the same tags in the same order.
    /// </summary>
    private static byte[] Serialize(IDictionary<string, object> row)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);
        w.Write(row.Count);
        foreach (var (key, v) in row)
        {
            w.Write(key);
            switch (v)
            {
                // DBNull and null share the Null tag, so both come back as null.
                case null or DBNull: w.Write((byte)ValueKind2.Null); break;
                case string s: w.Write((byte)ValueKind2.String); w.Write(s); break;
                case bool b: w.Write((byte)ValueKind2.Bool); w.Write(b); break;
                case byte b: w.Write((byte)ValueKind2.Byte); w.Write(b); break;
                case short b: w.Write((byte)ValueKind2.Short); w.Write(b); break;
                case int b: w.Write((byte)ValueKind2.Int); w.Write(b); break;
                case long b: w.Write((byte)ValueKind2.Long); w.Write(b); break;
                case float b: w.Write((byte)ValueKind2.Float); w.Write(b); break;
                case double b: w.Write((byte)ValueKind2.Double); w.Write(b); break;
                case decimal b: w.Write((byte)ValueKind2.Decimal); w.Write(b); break;
                case DateTime b: w.Write((byte)ValueKind2.DateTime); w.Write(b.ToBinary()); break;
                case DateTimeOffset b:
                    // Stores the local ticks plus the offset in whole minutes, which Deserialize
                    // passes back to the constructor.
                    w.Write((byte)ValueKind2.DateTimeOffset); w.Write(b.Ticks); w.Write((short)b.Offset.TotalMinutes);
                    break;
                case TimeSpan b: w.Write((byte)ValueKind2.TimeSpan); w.Write(b.Ticks); break;
                case Guid b: w.Write((byte)ValueKind2.Guid); w.Write(b.ToByteArray()); break;
                case byte[] b: w.Write((byte)ValueKind2.Bytes); w.Write(b.Length); w.Write(b); break;
                // Stored as a count of days since 0001-01-01.
                case DateOnly b: w.Write((byte)ValueKind2.DateOnly); w.Write((int)(b.ToDateTime(TimeOnly.MinValue).Ticks / TimeSpan.TicksPerDay)); break;
                case TimeOnly b: w.Write((byte)ValueKind2.TimeOnly); w.Write(b.Ticks); break;
                // Any other type is stored as its invariant-culture string and is read back as a
                // string, not as its original type.
                default:
                    w.Write((byte)ValueKind2.String);
                    w.Write(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "");
                    break;
            }
        }
        return ms.ToArray();
    }

    private static Dictionary<string, object?> Deserialize(byte[] body)
    {
        using var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
        int n = r.ReadInt32();
        // Restored rows use a case-insensitive key comparer, whatever comparer the added
        // dictionary had.
        var row = new Dictionary<string, object?>(n, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < n; i++)
        {
            string key = r.ReadString();
            row[key] = (ValueKind2)r.ReadByte() switch
            {
                ValueKind2.Null => null,
                ValueKind2.String => r.ReadString(),
                ValueKind2.Bool => r.ReadBoolean(),
                ValueKind2.Byte => r.ReadByte(),
                ValueKind2.Short => r.ReadInt16(),
                ValueKind2.Int => r.ReadInt32(),
                ValueKind2.Long => r.ReadInt64(),
                ValueKind2.Float => r.ReadSingle(),
                ValueKind2.Double => r.ReadDouble(),
                ValueKind2.Decimal => r.ReadDecimal(),
                ValueKind2.DateTime => DateTime.FromBinary(r.ReadInt64()),
                ValueKind2.DateTimeOffset => new DateTimeOffset(r.ReadInt64(), TimeSpan.FromMinutes(r.ReadInt16())),
                ValueKind2.TimeSpan => new TimeSpan(r.ReadInt64()),
                ValueKind2.Guid => new Guid(r.ReadBytes(16)),
                ValueKind2.Bytes => r.ReadBytes(r.ReadInt32()),
                ValueKind2.DateOnly => new DateOnly(new DateTime(r.ReadInt32() * TimeSpan.TicksPerDay)),
                ValueKind2.TimeOnly => new TimeOnly(r.ReadInt64()),
                _ => throw new InvalidDataException($"Unknown spilled tag {(ValueKind2)body[r.BaseStream.Position - 1]}")
            };
        }
        return row;
    }
}
