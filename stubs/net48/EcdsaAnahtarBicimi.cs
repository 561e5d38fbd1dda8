// STAND-IN (yer tutucu): .NET Framework 4.8'de ECDsa'nın anahtar biçimi üyeleri yoktur ve buradaki
// tek net48 çalışma ortamı olan Mono'da ECDsa hiç yoktur. Bu dosya yalnızca kütüphanenin net48
// derlemesine girer; LicenseCrypto derlensin diye dört üyeyi verir, hepsi PlatformNotSupportedException
// fırlatır. ECDSA (imzalama, doğrulama) yalnızca net8.0 derlemesinde çalışır.
using System;
using System.Security.Cryptography;

namespace SktTakip.Licensing;

internal static class EcdsaAnahtarBicimi
{
    private const string Mesaj = "ECDSA anahtar işlemleri bu platformda desteklenmiyor (yalnızca net8.0 derlemesinde).";

    public static void ImportSubjectPublicKeyInfo(this ECDsa ecdsa, ReadOnlySpan<byte> kaynak, out int okunan) =>
        throw new PlatformNotSupportedException(Mesaj);

    public static byte[] ExportSubjectPublicKeyInfo(this ECDsa ecdsa) =>
        throw new PlatformNotSupportedException(Mesaj);

    public static byte[] ExportEncryptedPkcs8PrivateKey(this ECDsa ecdsa, ReadOnlySpan<char> parola, PbeParameters parametreler) =>
        throw new PlatformNotSupportedException(Mesaj);

    public static void ImportEncryptedPkcs8PrivateKey(this ECDsa ecdsa, ReadOnlySpan<char> parola, ReadOnlySpan<byte> kaynak, out int okunan) =>
        throw new PlatformNotSupportedException(Mesaj);
}
