// PLATFORM-REPLACEMENT (stub): stands in for System.Security.Cryptography.ECDsa (P-256), which Mono 6.8
// does not implement (ECDsa.Create() throws NotImplementedException), and for the net48-missing
// RSA.ImportFromPem and Rfc2898DeriveBytes.Pbkdf2. Declared in namespace IxdaTo so every file of
// IxdaTo.Core / IxdaTo.WinForms binds "ECDsa" here without a changed line. The crypto is done by the
// served package BouncyCastle.Cryptography; signatures are IEEE P1363 (r||s) like .NET's ECDsa.SignData.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace IxdaTo;

/// <summary>ECDSA P-256 dengan SHA-256 (pengganti ECDsa .NET di Mono).</summary>
public sealed class ECDsa : IDisposable
{
    private ECPrivateKeyParameters? _priv;
    private ECPublicKeyParameters? _pub;

    public static ECDsa Create() => new();

    /// <summary>Buat pasangan kunci baru (kurva P-256; hanya kurva ini yang dipakai program).</summary>
    public static ECDsa Create(ECCurve curve)
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return new ECDsa { _priv = (ECPrivateKeyParameters)pair.Private, _pub = (ECPublicKeyParameters)pair.Public };
    }

    public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
    {
        var signer = SignerUtilities.GetSigner(SignerName(hashAlgorithm));
        signer.Init(true, _priv ?? throw new CryptographicException("Kunci privat belum ada."));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
    {
        var signer = SignerUtilities.GetSigner(SignerName(hashAlgorithm));
        signer.Init(false, _pub ?? throw new CryptographicException("Kunci publik belum ada."));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        _pub = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(source.ToArray());
        _priv = null;
        bytesRead = source.Length;
    }

    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_pub).GetEncoded();

    /// <summary>PKCS#8 terenkripsi (PBES2) seperti yang ditulis .NET.</summary>
    public byte[] ExportEncryptedPkcs8PrivateKey(ReadOnlySpan<char> password, PbeParameters pbeParameters)
    {
        var cipher = pbeParameters.EncryptionAlgorithm switch
        {
            PbeEncryptionAlgorithm.Aes128Cbc => NistObjectIdentifiers.IdAes128Cbc,
            PbeEncryptionAlgorithm.Aes192Cbc => NistObjectIdentifiers.IdAes192Cbc,
            _ => NistObjectIdentifiers.IdAes256Cbc,
        };
        var prf = pbeParameters.HashAlgorithm.Name switch
        {
            "SHA384" => PkcsObjectIdentifiers.IdHmacWithSha384,
            "SHA512" => PkcsObjectIdentifiers.IdHmacWithSha512,
            _ => PkcsObjectIdentifiers.IdHmacWithSha256,
        };
        var random = new SecureRandom();
        var salt = new byte[16];
        random.NextBytes(salt);
        return EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(cipher, prf, password.ToArray(), salt,
            pbeParameters.IterationCount, random, _priv).GetEncoded();
    }

    public void ImportEncryptedPkcs8PrivateKey(ReadOnlySpan<char> password, ReadOnlySpan<byte> source, out int bytesRead)
    {
        _priv = (ECPrivateKeyParameters)PrivateKeyFactory.DecryptKey(password.ToArray(), source.ToArray());
        _pub = new ECPublicKeyParameters(_priv.Parameters.G.Multiply(_priv.D).Normalize(), _priv.Parameters);
        bytesRead = source.Length;
    }

    static string SignerName(HashAlgorithmName hash) => hash.Name + "withPLAIN-ECDSA";

    public void Dispose()
    {
        _priv = null;
        _pub = null;
    }
}

/// <summary>Anggota BCL .NET modern yang tidak ada di net48.</summary>
internal static class CryptoCompat
{
    extension(RSA rsa)
    {
        /// <summary>Impor kunci publik RSA dari PEM "BEGIN PUBLIC KEY" (SubjectPublicKeyInfo).</summary>
        public void ImportFromPem(ReadOnlySpan<char> input)
        {
            var b64 = string.Concat(input.ToString().Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith("-----")));
            var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(b64));
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = key.Modulus.ToByteArrayUnsigned(),
                Exponent = key.Exponent.ToByteArrayUnsigned(),
            });
        }
    }

    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return pbkdf2.GetBytes(outputLength);
        }
    }
}
