using System.Text;

namespace DorvaRo.Infrastructure.Observability;

/// <summary>One minimal span as an OTLP/HTTP protobuf export request (ExportTraceServiceRequest), for the
/// telemetry settings' connection test.</summary>
internal static class TestSpan
{
    public const string ContentType = "application/x-protobuf";

    public static byte[] OtlpRequest()
    {
        var now = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks * 100;
        var traceId = Guid.NewGuid().ToByteArray();
        var spanId = Guid.NewGuid().ToByteArray().Take(8).ToArray();
        var span = Concat(Bytes(1, traceId), Bytes(2, spanId), Text(5, "dorvaro.telemetry.test"),
            Varint(6 << 3, 1), Fixed64(7, now - 1_000_000), Fixed64(8, now));
        var scopeSpans = Concat(Bytes(1, Text(1, "dorvaro")), Bytes(2, span));
        var attribute = Concat(Text(1, "service.name"), Bytes(2, Text(1, "dorvaro")));
        var resourceSpans = Concat(Bytes(1, Bytes(1, attribute)), Bytes(2, scopeSpans));
        return Bytes(1, resourceSpans);
    }

    private static byte[] Text(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

    private static byte[] Bytes(int field, byte[] value) => Concat(Varint((ulong)(field << 3 | 2)), Varint((ulong)value.Length), value);

    private static byte[] Fixed64(int field, ulong value) => Concat(Varint((ulong)(field << 3 | 1)), BitConverter.GetBytes(value));

    private static byte[] Varint(ulong tag, ulong value) => Concat(Varint(tag), Varint(value));

    private static byte[] Varint(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            var b = (byte)(value & 0x7F);
            value >>= 7;
            bytes.Add(value == 0 ? b : (byte)(b | 0x80));
        } while (value != 0);
        return bytes.ToArray();
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
