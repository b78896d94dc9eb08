// PLATFORM-REPLACEMENT (stub): PbeParameters / PbeEncryptionAlgorithm are absent in net48; the same shape as
// .NET's, consumed by the BouncyCastle-backed IxdaTo.ECDsa (EcdsaCompat.cs).
namespace System.Security.Cryptography;

public enum PbeEncryptionAlgorithm
{
    Unknown = 0,
    Aes128Cbc = 1,
    Aes192Cbc = 2,
    Aes256Cbc = 3,
    TripleDes3KeyPkcs12 = 4,
}

public sealed class PbeParameters
{
    public PbeParameters(PbeEncryptionAlgorithm encryptionAlgorithm, HashAlgorithmName hashAlgorithm, int iterationCount)
    {
        EncryptionAlgorithm = encryptionAlgorithm;
        HashAlgorithm = hashAlgorithm;
        IterationCount = iterationCount;
    }

    public PbeEncryptionAlgorithm EncryptionAlgorithm { get; }
    public HashAlgorithmName HashAlgorithm { get; }
    public int IterationCount { get; }
}
