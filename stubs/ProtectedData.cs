// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist on
// Linux: AES-GCM with a key derived from the OS user and machine names and the caller's entropy.
// Data of another user, machine or entropy, or tampered data, throws CryptographicException.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceUzunlugu = 12, EtiketUzunlugu = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceUzunlugu);
        var sonuc = new byte[NonceUzunlugu + EtiketUzunlugu + userData.Length];
        nonce.CopyTo(sonuc, 0);
        using var aes = new AesGcm(Anahtar(optionalEntropy, scope), EtiketUzunlugu);
        aes.Encrypt(nonce, userData, sonuc.AsSpan(NonceUzunlugu + EtiketUzunlugu),
            sonuc.AsSpan(NonceUzunlugu, EtiketUzunlugu));
        return sonuc;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceUzunlugu + EtiketUzunlugu)
        {
            throw new CryptographicException("Şifreli veri geçersiz.");
        }
        var duz = new byte[encryptedData.Length - NonceUzunlugu - EtiketUzunlugu];
        using var aes = new AesGcm(Anahtar(optionalEntropy, scope), EtiketUzunlugu);
        aes.Decrypt(encryptedData.AsSpan(0, NonceUzunlugu), encryptedData.AsSpan(NonceUzunlugu + EtiketUzunlugu),
            encryptedData.AsSpan(NonceUzunlugu, EtiketUzunlugu), duz);
        return duz;
    }

    private static byte[] Anahtar(byte[]? entropi, DataProtectionScope kapsam)
    {
        var kimlik = kapsam == DataProtectionScope.CurrentUser
            ? Environment.UserName + "\n" + Environment.MachineName
            : Environment.MachineName;
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(kimlik), 32, entropi ?? [],
            Encoding.UTF8.GetBytes(kapsam.ToString()));
    }
}
