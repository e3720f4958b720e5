/*
 * Checks a library's detached OpenPGP signature against one built-in RSA key. Dearmor strips ASCII
 * armour if there is any, and ReadPacket walks the packets to the first signature packet.
 * VerifySignaturePacket then parses a v3 or v4 body and rejects a wrong class, algorithm or
 * issuer. It hashes the data together with the signed material and compares the result with the
 * PKCS#1 v1.5 encoding recovered using the public key. Most failures come back as SignatureCheck
 * statuses, not exceptions.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace MediaAnalyzer.Viruses.Xvs;

/// <summary>
/// Verify a library against the detached OpenPGP signature shipped beside it
/// (the library's path plus ".sig"), using the author's RSA key coded in below.
/// A format that cannot be read is Unreadable, which is not the same as Invalid.
/// </summary>
public static class XvsSignature
{
    /// <summary>
    /// Issuer id a signature must name; any other id gives UnknownKey before any RSA work.
    /// </summary>
    public const ulong AuthorKeyId = 7281974079673015671UL;

    /// <summary>
    /// Read as unsigned big-endian so a high first byte does not make n negative; its byte length
    /// sets the encoding size.
    /// </summary>
    private static readonly BigInteger AuthorModulus = new(Convert.FromHexString(
        "A6EFC0EB962523591C9C8DA2699C8959158FDF07F8EDF6A4FE3638CDB4587CB7" +
        "08CB861360F6B52430BE45190810CCBDDA984433FB2647F0FA11E96CD00596CD" +
        "B1FEE8CC274BBC14FEE0DA2BDF83DF56E9C3293D7E8E5E0A8899300C731A796B" +
        "3EA66DE999D0AE3E14131F0660D6B3EDB6EBF20E5AEDDF74650EC4D80A831D77"),
        isUnsigned: true, isBigEndian: true);

    private static readonly BigInteger AuthorExponent = 17;

    public static SignatureCheck Verify(string libraryPath)
    {
        // A missing .sig file gives NoSignature; read errors on either file are not caught.
        var path = libraryPath + ".sig";
        if (!File.Exists(path)) return new(SignatureStatus.NoSignature, $"no {Path.GetFileName(path)} beside the library");
        return Verify(File.ReadAllBytes(libraryPath), File.ReadAllBytes(path));
    }

    /// <summary>
    /// Only the first tag 2 packet is checked; a damaged packet before it, or no such packet at
    /// all, gives Unreadable.
    /// </summary>
    public static SignatureCheck Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signatureFile)
    {
        byte[] packets;
        // Bad base64 in the armour throws FormatException here, which is reported as Unreadable.
        try { packets = Dearmor(signatureFile); }
        catch (FormatException e) { return new(SignatureStatus.Unreadable, e.Message); }

        var pos = 0;
        while (pos < packets.Length)
        {
            if (!ReadPacket(packets, ref pos, out var tag, out var body))
                return new(SignatureStatus.Unreadable, "damaged OpenPGP packet");
            // Anything before the signature packet (a marker, a one-pass header)
            // is not what we are looking for.
            if (tag == 2) return VerifySignaturePacket(data, body);
        }
        return new(SignatureStatus.Unreadable, "no signature packet");
    }

    /// <summary>
    /// Collects class, algorithms, issuer, time and the material hashed after the data; pos ends at
    /// the signature MPI.
    /// </summary>
    private static SignatureCheck VerifySignaturePacket(ReadOnlySpan<byte> data, ReadOnlySpan<byte> p)
    {
        if (p.Length < 1) return new(SignatureStatus.Unreadable, "empty signature packet");
        var version = p[0];

        byte[] hashed;
        int sigClass, pubAlgo, hashAlgo;
        ulong keyId = 0;
        uint created = 0;
        int pos;

        if (version is 2 or 3)
        {
            // A v3 body has a fixed size: hashed length 5, class, time, key id, algorithms and two
            // quick-check bytes, with the MPI at offset 19.
            if (p.Length < 19 || p[1] != 5)
                return new(SignatureStatus.Unreadable, "malformed version 3 signature");
            created = ((uint)p[3] << 24) | ((uint)p[4] << 16) | ((uint)p[5] << 8) | p[6];
            // v3 hashes only class and time after the data, with no trailer.
            hashed = p[2..7].ToArray();
            keyId = ReadUInt64(p[7..]);
            pubAlgo = p[15]; hashAlgo = p[16];
            sigClass = p[2];
            pos = 19;
        }
        else if (version == 4)
        {
            // A v4 body holds a two-byte hashed length and its area, then a two-byte unhashed
            // length and its area, then two quick-check bytes and the MPI.
            if (p.Length < 6)
                return new(SignatureStatus.Unreadable, "malformed version 4 signature");
            sigClass = p[1]; pubAlgo = p[2]; hashAlgo = p[3];
            var hashedLen = (p[4] << 8) | p[5];
            if (6 + hashedLen + 2 > p.Length)
                return new(SignatureStatus.Unreadable, "malformed version 4 signature");
            // The hashed material starts at the version byte, so the six header bytes are signed
            // too.
            var hashedArea = p[..(6 + hashedLen)];
            ScanSubpackets(p[6..(6 + hashedLen)], ref keyId, ref created);
            var unhashedAt = 6 + hashedLen;
            var unhashedLen = (p[unhashedAt] << 8) | p[unhashedAt + 1];
            if (unhashedAt + 2 + unhashedLen + 2 > p.Length)
                return new(SignatureStatus.Unreadable, "malformed version 4 signature");
            // A later subpacket overwrites an earlier one, so an issuer or time in the unhashed
            // area wins.
            ScanSubpackets(p[(unhashedAt + 2)..(unhashedAt + 2 + unhashedLen)], ref keyId, ref created);
            hashed = SignedTrailer(hashedArea, 4);
            pos = unhashedAt + 2 + unhashedLen + 2;
        }
        else
            return new(SignatureStatus.Unreadable, $"signature version {version}");

        // Zero means no time was found and gives null; the date is carried on every later result.
        var signed = created != 0 ? DateTimeOffset.FromUnixTimeSeconds(created).UtcDateTime : (DateTime?)null;

        // Only class 0x00, a signature over a binary document, is accepted.
        if (sigClass != 0x00)
            return new(SignatureStatus.Unreadable, $"signature class ${sigClass:X2} is not over a binary file", signed);
        // OpenPGP ids 1 and 3 are the RSA algorithms.
        if (pubAlgo is not (1 or 3))
            return new(SignatureStatus.Unreadable, $"public key algorithm {pubAlgo} is not RSA", signed);
        if (keyId != AuthorKeyId)
            return new(SignatureStatus.UnknownKey, $"signed by key {keyId:X16}, not the author's {AuthorKeyId:X16}", signed);

        if (!TryMpi(p, pos, out var sig))
            return new(SignatureStatus.Unreadable, "damaged signature value", signed);

        var message = Concat(data, hashed);
        byte[] digest;
        string prefix;
        // The hash id picks the hash function and the DER DigestInfo prefix placed before the
        // digest.
        switch (hashAlgo)
        {
            case 1: digest = MD5.HashData(message); prefix = "3020300C06082A864886F70D020505000410"; break;
            case 2: digest = SHA1.HashData(message); prefix = "3021300906052B0E03021A05000414"; break;
            case 8: digest = SHA256.HashData(message); prefix = "3031300D060960864801650304020105000420"; break;
            case 10: digest = SHA512.HashData(message); prefix = "3051300D060960864801650304020305000440"; break;
            default: return new(SignatureStatus.Unreadable, $"hash algorithm {hashAlgo}", signed);
        }

        // sig^17 mod n.
        var size = (int)((AuthorModulus.GetBitLength() + 7) / 8);
        var em = BigInteger.ModPow(sig, AuthorExponent, AuthorModulus).ToByteArray(isUnsigned: true, isBigEndian: true);
        if (em.Length > size)
            return new(SignatureStatus.Invalid, "signature value out of range", signed);
        // A valid encoding starts with 00, which ToByteArray drops, so em is copied right-aligned
        // into a size-byte buffer.
        var emsa = new byte[size];
        em.CopyTo(emsa, size - em.Length);

        // EMSA-PKCS1-v1_5: 00 01 FF…FF 00 ‖ DigestInfo(alg) ‖ digest.
        var expected = Concat(Convert.FromHexString(prefix), digest);
        // fill is the index of the 00 separator. A 128-byte modulus with SHA-256 has expected = 19
        // + 32 = 51 bytes, so fill = 76, FF fills 2..75 and expected sits at 77..127.
        var fill = size - expected.Length - 1;
        // fill >= 10 demands at least eight FF bytes; because it is checked first, it also keeps a
        // too-long hash from indexing below zero.
        var ok = emsa[0] == 0x00 && emsa[1] == 0x01
              && fill >= 10 && emsa[fill] == 0x00
              && emsa[2..fill].AsSpan().IndexOfAnyExcept((byte)0xFF) < 0
              && emsa.AsSpan(fill + 1).SequenceEqual(expected);

        return ok ? new(SignatureStatus.Valid, "signed by the author's key", signed)
                  : new(SignatureStatus.Invalid, "the author's signature does not match this file", signed);
    }

    /// <summary>The bytes a v4 signature is made over: the hashed area, then the six-byte trailer.</summary>
    private static byte[] SignedTrailer(ReadOnlySpan<byte> hashedArea, int version)
        => Concat(hashedArea, [(byte)version, 0xFF, ..BigEndian32((uint)hashedArea.Length)]);

    /// <summary>
    /// Keeps the last creation time and issuer seen; a bad length ends the scan quietly and keeps
    /// what was already found.
    /// </summary>
    private static void ScanSubpackets(ReadOnlySpan<byte> area, ref ulong keyId, ref uint created)
    {
        var pos = 0;
        while (pos < area.Length)
        {
            int length = area[pos++];
            // Bytes C0 05 give ((192 - 192) << 8) + 5 + 192 = 197; the value 255 comes before a
            // four-byte big-endian length.
            if (length is >= 192 and < 255)
            {
                if (pos >= area.Length) return;
                length = ((length - 192) << 8) + area[pos++] + 192;
            }
            else if (length == 255)
            {
                if (pos + 4 > area.Length) return;
                length = (int)(((uint)area[pos] << 24) | ((uint)area[pos + 1] << 16) | ((uint)area[pos + 2] << 8) | area[pos + 3]);
                pos += 4;
            }
            if (length < 1 || pos + length > area.Length) return;

            // Masks off the critical bit; length includes the type byte.
            var type = area[pos] & 0x7F;
            var value = area.Slice(pos + 1, length - 1);
            // 2 = signature creation time, 16 = issuer key id.
            if (type == 2 && value.Length >= 4) created = ((uint)value[0] << 24) | ((uint)value[1] << 16) | ((uint)value[2] << 8) | value[3];
            if (type == 16 && value.Length >= 8) keyId = ReadUInt64(value);
            pos += length;
        }
    }

    /// <summary>
    /// Big-endian; both callers make sure eight bytes are there.
    /// </summary>
    private static ulong ReadUInt64(ReadOnlySpan<byte> b)
    {
        ulong value = 0;
        for (var i = 0; i < 8; i++) value = (value << 8) | b[i];
        return value;
    }

    /// <summary>
    /// Reads a two-byte bit count, then ceil(bits / 8) bytes, so 2047 bits reads 256 bytes.
    /// </summary>
    private static bool TryMpi(ReadOnlySpan<byte> p, int at, out BigInteger value)
    {
        value = default;
        if (at + 2 > p.Length) return false;
        var bits = (p[at] << 8) | p[at + 1];
        var octets = (bits + 7) / 8;
        if (at + 2 + octets > p.Length) return false;
        value = new BigInteger(p.Slice(at + 2, octets), isUnsigned: true, isBigEndian: true);
        return true;
    }

    /// <summary>
    /// Bit 7 must be set, and bit 6 picks the new format. On success pos moves past the body.
    /// </summary>
    private static bool ReadPacket(byte[] b, ref int pos, out int tag, out ReadOnlySpan<byte> body)
    {
        tag = 0; body = default;
        if (pos >= b.Length || (b[pos] & 0x80) == 0) return false;
        var format = b[pos++];

        long length;
        if ((format & 0x40) == 0)                          // old
        {
            tag = (format >> 2) & 0x0F;
            switch (format & 0x03)
            {
                case 0: if (pos + 1 > b.Length) return false; length = b[pos]; pos += 1; break;
                case 1: if (pos + 2 > b.Length) return false; length = (b[pos] << 8) | b[pos + 1]; pos += 2; break;
                case 2: if (pos + 4 > b.Length) return false; length = ((uint)b[pos] << 24) | ((uint)b[pos + 1] << 16) | ((uint)b[pos + 2] << 8) | b[pos + 3]; pos += 4; break;
                // Length type 3 means the body runs to the end of the buffer.
                default: length = b.Length - pos; break;
            }
        }
        else                                               // new
        {
            // First bytes 224 to 254 are partial lengths and are rejected.
            tag = format & 0x3F;
            if (pos >= b.Length) return false;
            var first = b[pos++];
            if (first < 192) length = first;
            else if (first < 224) { if (pos >= b.Length) return false; length = ((first - 192) << 8) + b[pos++] + 192; }
            else if (first == 255) { if (pos + 4 > b.Length) return false; length = ((uint)b[pos] << 24) | ((uint)b[pos + 1] << 16) | ((uint)b[pos + 2] << 8) | b[pos + 3]; pos += 4; }
            else return false;
        }

        // length is a long, so a four-byte length cannot wrap before this bound check.
        if (pos + length > b.Length) return false;
        body = b.AsSpan(pos, (int)length);
        pos += (int)length;
        return true;
    }

    /// <summary>Reverse ASCII armour; a bare binary signature (the .sig form) is passed through.</summary>
    private static byte[] Dearmor(ReadOnlySpan<byte> file)
    {
        // Latin1 maps each byte to one char, so binary input survives the marker search.
        var text = Encoding.Latin1.GetString(file);
        var begin = text.IndexOf("-----BEGIN PGP SIGNATURE-----", StringComparison.Ordinal);
        if (begin < 0) return file.ToArray();

        var sb = new StringBuilder();
        var inBody = false;
        // [1..] drops the rest of the BEGIN line; header lines are skipped up to the first blank
        // line.
        foreach (var raw in text[(begin + "-----BEGIN PGP SIGNATURE-----".Length)..].Replace("\r", "").Split('\n')[1..])
        {
            if (raw.StartsWith("-----END", StringComparison.Ordinal)) break;
            if (!inBody) { if (raw.Trim().Length == 0) inBody = true; continue; }   // skip the header block
            if (raw.StartsWith('=')) break;                                          // the CRC-24 line
            sb.Append(raw.Trim());
        }
        return Convert.FromBase64String(sb.ToString());
    }

    private static byte[] Concat(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
    {
        var result = new byte[first.Length + second.Length];
        first.CopyTo(result);
        second.CopyTo(result.AsSpan(first.Length));
        return result;
    }

    private static byte[] BigEndian32(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
}
