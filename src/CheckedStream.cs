/*
 * A read-only pass-through stream that stands between an upload and the blob storage. It counts
 * what was read, refuses more than the allowed bytes with TooLargeException, keeps the first bytes
 * for the content signature and hashes everything with SHA-256 on the way.
 */
using System.Security.Cryptography;

namespace NorreRo.Plugin.Ablage;

/// <summary>Mehr Bytes als erlaubt.</summary>
public sealed class TooLargeException : IOException
{
    public TooLargeException(long maxBytes) : base("More than " + maxBytes + " bytes.") { }
}

/// <summary>Liest durch, zählt, begrenzt, merkt sich den Anfang und bildet den SHA-256.</summary>
public sealed class CheckedStream : Stream
{
    /// <summary>How many of the first bytes Head keeps.</summary>
    private const int HeadSize = 4096;

    private readonly Stream _inner;
    private readonly long _max;
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly MemoryStream _head = new();
    private long _length;

    public CheckedStream(Stream inner, long maxBytes) { _inner = inner; _max = maxBytes; }

    /// <summary>Die ersten Bytes des Inhalts.</summary>
    public byte[] Head => _head.ToArray();

    /// <summary>Der SHA-256 des bisher Gelesenen, 64 Hex-Ziffern klein.</summary>
    public string Sha256Hex() => Convert.ToHexString(_hash.GetCurrentHash()).ToLowerInvariant();

    public override int Read(Span<byte> buffer) => Seen(buffer, _inner.Read(buffer));
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        var n = await _inner.ReadAsync(buffer, ct);
        return Seen(buffer.Span, n);
    }
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    private int Seen(ReadOnlySpan<byte> buffer, int n)
    {
        var got = buffer[..n];
        _length += n;
        if (_length > _max) throw new TooLargeException(_max);
        if (_head.Length < HeadSize) _head.Write(got[..Math.Min(n, HeadSize - (int)_head.Length)]);
        _hash.AppendData(got);
        return n;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>Bytes read so far.</summary>
    public override long Length => _length;
    public override long Position { get => _length; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _hash.Dispose(); _head.Dispose(); }
        base.Dispose(disposing);
    }
}
