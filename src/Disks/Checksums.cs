namespace MediaAnalyzer.Disks;

using System.Security.Cryptography;


// Sizes and checksums of a byte source.
public sealed record Checksums(long Size, uint Crc32, byte[] Md5, byte[] Sha1, byte[] Sha256) {

    public static Checksums Of(ReadOnlySpan<byte> bytes) {
        using Builder builder = new();
        builder.Append(bytes);
        return builder.Finish();
    }

    // Builds checksums over data given in pieces.
    public sealed class Builder : IDisposable {

        private readonly IncrementalHash md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        private readonly IncrementalHash sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        private readonly IncrementalHash sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private uint crc;
        private long size;

        public void Append(ReadOnlySpan<byte> bytes) {
            crc = MediaAnalyzer.Viruses.Crc32.Append(crc, bytes);
            md5.AppendData(bytes);
            sha1.AppendData(bytes);
            sha256.AppendData(bytes);
            size += bytes.Length;
        }

        public Checksums Finish() =>
            new(size, crc, md5.GetHashAndReset(), sha1.GetHashAndReset(), sha256.GetHashAndReset());

        public void Dispose() {
            md5.Dispose();
            sha1.Dispose();
            sha256.Dispose();
        }
    }
}

// One file of an export result.
public sealed record ExportFile(string Name, byte[] Bytes);

// Files written by an export, and the lines describing how the writing went.
public sealed record ExportResult(IReadOnlyList<ExportFile> Files, bool Verified, IReadOnlyList<string> Lines) {
    // The single file of a single file export, otherwise the first file.
    public byte[] File => Files[0].Bytes;
}
