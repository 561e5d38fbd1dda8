/*
 * Builds, serializes and parses license key blocks. PayloadOlustur lays out the unsigned fields.
 * Birlestir appends the 64-byte signature and turns the bytes into dash-grouped Base32 text. Parse
 * reverses that path and splits the bytes back into fields without checking the signature.
 * Normalize removes separators and case, so the same key typed in different ways decodes and
 * fingerprints the same. ParmakIziBytes hashes that normalized text to give the six-byte reference
 * that extension payloads carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SktTakip.Licensing;

/// <summary>
/// Anahtar metninin BINARY ÇÖZÜMLEMESİ ve Base32 kodlaması.
///
/// İmzalı veri bloğu şu yapıdadır:
///   sürüm(1) + tür(1) + gün(2) + uzunluk(1) + firma(N) + benzersizlik(6)
///   + referans(6) + imza(64)
///
/// Tür 0 yeni lisans, tür 1 uzatma anahtarıdır.
/// Uzatma anahtarının "referans" alanı müşterinin aldığı ANA anahtarın parmak izidir
/// (SHA-256'nın 6 byte'ı); BU yapı sayesinde bir ana anahtara yalnızca o anahtara ait
/// bir uzatma anahtarı uygulanabilir.
/// </summary>
internal static class KeyCodec
{
    /// <summary>
    /// Parse rejects any block whose first byte differs from this value.
    /// </summary>
    public const byte Version = 1;
    public const byte TypeNew = 0;
    public const byte TypeExtension = 1;

    /// <summary>
    /// The random part makes two keys with identical type, days and company still differ in bytes,
    /// so they also differ in fingerprint.
    /// </summary>
    public const int UniqueLen = 6;
    public const int RefLen = 6;
    public const int SignatureLen = 64;
    /// <summary>
    /// The company length is stored in a single byte. This cap is applied when building and checked
    /// again in Parse.
    /// </summary>
    public const int MaxCompanyBytes = 60;

    /// <summary>
    /// RFC 4648 Base32 alphabet. No '=' padding is produced, and the decoder skips any character
    /// not listed here.
    /// </summary>
    private const string Base32Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// Returns the unsigned payload: version, type, two-byte big-endian day count, company length,
    /// company bytes, six random bytes and the six-byte reference.
    /// </summary>
    public static byte[] PayloadOlustur(byte type, int days, string company, byte[] referans)
    {
        // A null company becomes zero bytes. Longer names are cut at 60 bytes, not at 60
        // characters.
        var companyBytes = Encoding.UTF8.GetBytes(company ?? "");
        if (companyBytes.Length > MaxCompanyBytes)
            Array.Resize(ref companyBytes, MaxCompanyBytes);

        var unique = RandomNumberGenerator.GetBytes(UniqueLen);
        var refBytes = new byte[RefLen];
        // A null reference leaves six zero bytes. A longer array is cut to six bytes, and a
        // shorter one is zero-padded on the right.
        if (referans != null)
            Array.Copy(referans, refBytes, Math.Min(RefLen, referans.Length));

        // Days are split high byte first: 365 gives 0x01 then 0x6D. Only the low 16 bits are kept.
        var list = new List<byte>(5 + companyBytes.Length + UniqueLen + RefLen)
        {
            Version,
            type,
            (byte)((days >> 8) & 0xFF),
            (byte)(days & 0xFF),
            (byte)companyBytes.Length
        };
        list.AddRange(companyBytes);
        list.AddRange(unique);
        list.AddRange(refBytes);
        return list.ToArray();
    }

    /// <summary>
    /// Parse result. When Ok is false, the other fields keep their defaults and must not be used.
    /// </summary>
    public sealed class Coz
    {
        public bool Ok;
        public byte Type;
        public int Days;
        public string Company = "";
        public string Ref = "";
        public byte[] Payload;
        public byte[] Signature;
    }

    /// <summary>
    /// Anahtar metnini çözüp yapısal parçalara ayırır. İmza DOĞRULANMAZ — bu fonksiyon
    /// güvenli değildir, yalnızca çözümleme yapar. Doğrulama çağıran tarafın sorumluluğundadır.
    /// </summary>
    public static Coz Parse(string anahtarMetni)
    {
        // Any exception below, such as from malformed input, ends in this Ok=false result.
        var sonuc = new Coz { Ok = false };
        try
        {
            var all = Base32Coz(Normalize(anahtarMetni));
            // 81 is the smallest valid block: a 5-byte header, an empty company, 6 unique bytes, 6
            // reference bytes and a 64-byte signature.
            if (all.Length < 81)
                return sonuc;
            if (all[0] != Version)
                return sonuc;

            var type = all[1];
            if (type != TypeNew && type != TypeExtension)
                return sonuc;

            // Read back big-endian, so the range is 0 to 65535. Callers apply their own upper
            // limit.
            var days = (all[2] << 8) | all[3];
            var companyLen = all[4];
            if (companyLen > MaxCompanyBytes)
                return sonuc;

            // With a 3-byte company, payloadLen = 5 + 3 + 6 + 6 = 20, and the total must be
            // exactly 84 bytes.
            var payloadLen = 1 + 1 + 2 + 1 + companyLen + UniqueLen + RefLen;
            if (all.Length != payloadLen + SignatureLen)
                return sonuc;

            var company = Encoding.UTF8.GetString(all, 5, companyLen);
            var refBytes = new byte[RefLen];
            // The reference starts right after the company and the unique bytes.
            Array.Copy(all, 5 + companyLen + UniqueLen, refBytes, 0, RefLen);

            var dataPayload = new byte[payloadLen];
            // The payload is exactly the byte range that was signed, so it can be passed unchanged
            // to signature verification.
            Array.Copy(all, 0, dataPayload, 0, payloadLen);

            var sig = new byte[SignatureLen];
            Array.Copy(all, payloadLen, sig, 0, SignatureLen);

            sonuc.Ok = true;
            sonuc.Type = type;
            sonuc.Days = days;
            sonuc.Company = company;
            // Uppercase hex of 12 characters, in the same form that ParmakIzi returns.
            sonuc.Ref = Convert.ToHexString(refBytes);
            sonuc.Payload = dataPayload;
            sonuc.Signature = sig;
            return sonuc;
        }
        catch
        {
            return sonuc;
        }
    }

    public static string Birlestir(byte[] payload, byte[] imza)
    {
        var all = new byte[payload.Length + imza.Length];
        Array.Copy(payload, 0, all, 0, payload.Length);
        Array.Copy(imza, 0, all, payload.Length, imza.Length);
        // An 84-byte block is 672 bits, which gives 135 Base32 characters. These are shown as 17
        // dash-separated groups.
        return Bicimlendir(Base32Kodla(all));
    }

    /// <summary>
    /// Bir anahtar metninden SHA-256 ile 6 byte'lık parmak izi üretir.
    /// Uzatma anahtarının referans alanı bu değeri taşır.
    /// </summary>
    public static byte[] ParmakIziBytes(string anahtarMetni)
    {
        // The hash covers the normalized text, not the decoded bytes. As a result, dashes, spaces,
        // line breaks and letter case do not change the fingerprint.
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Normalize(anahtarMetni)));
        var idb = new byte[RefLen];
        Array.Copy(hash, idb, RefLen);
        return idb;
    }

    public static string ParmakIzi(string anahtarMetni) =>
        Convert.ToHexString(ParmakIziBytes(anahtarMetni));

    public static string Normalize(string s)
    {
        // '-' ve boşluklar görsel ayırıcı, karakter kaybı yapmaz.
        return (s ?? "").Replace("-", "").Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("\t", "")
            .Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Puts a dash before every eighth character after the first: "ABCDEFGHIJ" becomes
    /// "ABCDEFGH-IJ".
    /// </summary>
    private static string Bicimlendir(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0 && i % 8 == 0)
                sb.Append('-');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    private static string Base32Kodla(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            // Emits each complete 5-bit group, starting from the highest pending bits. At most
            // four bits stay pending after each byte.
            while (bits >= 5)
            {
                int idx = (buffer >> (bits - 5)) & 31;
                sb.Append(Base32Chars[idx]);
                bits -= 5;
            }
        }
        // Leftover bits are shifted up and zero-filled into one final character. For example, 81
        // bytes give 129 full groups plus one 3-bit remainder.
        if (bits > 0)
        {
            int idx = (buffer << (5 - bits)) & 31;
            sb.Append(Base32Chars[idx]);
        }
        return sb.ToString();
    }

    private static byte[] Base32Coz(string input)
    {
        var list = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in input ?? "")
        {
            int idx = Base32Chars.IndexOf(ch);
            // Dashes, '=' and any other character outside the alphabet are skipped rather than
            // rejected.
            if (idx < 0) continue;
            buffer = (buffer << 5) | idx;
            bits += 5;
            // Trailing bits that never fill a byte are dropped. Because of this, the zero fill
            // added by Base32Kodla disappears when decoding.
            if (bits >= 8)
            {
                list.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        return list.ToArray();
    }
}
