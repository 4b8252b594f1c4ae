// Stands in for System.Security.Cryptography.ECDsa in the .NET Framework 4.8 build of
// QuasaVik.Releases (compiled into that build only). Mono 6.8 has no ECDsa at all (ECDsa.Create
// throws NotImplementedException) and .NET Framework 4.8 lacks the PEM and SubjectPublicKeyInfo
// import/export and the span SignData/VerifyData the release code calls, so this type, found before
// the framework's by the Releases namespaces, carries those members and hands the elliptic-curve
// work to BouncyCastle.Cryptography.
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace QuasaVik.Releases
{
    /// <summary>An ECDSA key: a public key, or a private key with its public half.</summary>
    public sealed class ECDsa : IDisposable
    {
        private ECPublicKeyParameters? m_Public;
        private ECPrivateKeyParameters? m_Private;

        /// <summary>A key object with no key yet, to import one into.</summary>
        public static ECDsa Create() => new();

        /// <summary>A new key pair on a named curve.</summary>
        public static ECDsa Create(ECCurve curve)
        {
            var generator = new ECKeyPairGenerator("EC");
            try
            {
                generator.Init(new ECKeyGenerationParameters(new DerObjectIdentifier(curve.Oid.Value), new SecureRandom()));
            }
            catch (ArgumentException exception)
            {
                throw new PlatformNotSupportedException("Only named curves are supported.", exception);
            }
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            return new ECDsa { m_Public = (ECPublicKeyParameters)pair.Public, m_Private = (ECPrivateKeyParameters)pair.Private };
        }

        /// <summary>The curve's field size in bits (256 for P-256); 0 before a key is imported.</summary>
        public int KeySize => m_Public?.Parameters.Curve.FieldSize ?? 0;

        /// <summary>Imports the one key PEM in the text: PUBLIC KEY, PRIVATE KEY (PKCS#8) or EC PRIVATE KEY.</summary>
        public void ImportFromPem(string input)
        {
            Org.BouncyCastle.Utilities.IO.Pem.PemObject? pem;
            try
            {
                pem = new Org.BouncyCastle.Utilities.IO.Pem.PemReader(new StringReader(input)).ReadPemObject();
            }
            catch (IOException exception)
            {
                throw new ArgumentException("The PEM is malformed.", nameof(input), exception);
            }
            switch (pem?.Type)
            {
                case "PUBLIC KEY":
                    ImportSubjectPublicKeyInfo(pem.Content, out _);
                    break;
                case "PRIVATE KEY":
                    SetPrivate(Decode(() => PrivateKeyFactory.CreateKey(pem.Content)));
                    break;
                case "EC PRIVATE KEY":
                    SetPrivate(Decode(() =>
                    {
                        ECPrivateKeyStructure structure = ECPrivateKeyStructure.GetInstance(Asn1Object.FromByteArray(pem.Content));
                        return PrivateKeyFactory.CreateKey(new PrivateKeyInfo(
                            new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, structure.Parameters), structure));
                    }));
                    break;
                default:
                    throw new ArgumentException("No supported key formats were found.", nameof(input));
            }
        }

        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            byte[] der = source.ToArray();
            m_Public = Decode(() => PublicKeyFactory.CreateKey(der)) as ECPublicKeyParameters
                ?? throw new CryptographicException("The key is not an EC public key.");
            m_Private = null;
            bytesRead = Decode(() => Asn1Object.FromByteArray(der)).GetDerEncoded().Length;
        }

        public byte[] ExportSubjectPublicKeyInfo()
            => SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(PublicKey).GetDerEncoded();

        public string ExportSubjectPublicKeyInfoPem()
        {
            string base64 = Convert.ToBase64String(ExportSubjectPublicKeyInfo());
            var text = new System.Text.StringBuilder("-----BEGIN PUBLIC KEY-----\n");
            for (int at = 0; at < base64.Length; at += 64)
            {
                text.Append(base64, at, Math.Min(64, base64.Length - at)).Append('\n');
            }
            return text.Append("-----END PUBLIC KEY-----").ToString();
        }

        /// <summary>The key's values; asking for the private ones of a public key fails.</summary>
        public ECParameters ExportParameters(bool includePrivateParameters)
        {
            ECPublicKeyParameters key = PublicKey;
            if (includePrivateParameters && m_Private == null)
            {
                throw new CryptographicException("The key holds no private part.");
            }
            int size = (key.Parameters.Curve.FieldSize + 7) / 8;
            return new ECParameters
            {
                Curve = key.PublicKeyParamSet != null ? ECCurve.CreateFromValue(key.PublicKeyParamSet.Id) : default,
                Q = new ECPoint
                {
                    X = key.Q.AffineXCoord.ToBigInteger().ToByteArrayUnsigned().PadLeft(size),
                    Y = key.Q.AffineYCoord.ToBigInteger().ToByteArrayUnsigned().PadLeft(size),
                },
                D = includePrivateParameters ? m_Private!.D.ToByteArrayUnsigned().PadLeft(size) : null,
            };
        }

        public byte[] SignData(ReadOnlySpan<byte> data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            ISigner signer = NewSigner(hashAlgorithm, signatureFormat);
            signer.Init(true, new ParametersWithRandom(m_Private ?? throw new CryptographicException("The key holds no private part."), new SecureRandom()));
            signer.BlockUpdate(data.ToArray(), 0, data.Length);
            return signer.GenerateSignature();
        }

        public bool VerifyData(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            ISigner verifier = NewSigner(hashAlgorithm, signatureFormat);
            verifier.Init(false, PublicKey);
            verifier.BlockUpdate(data.ToArray(), 0, data.Length);
            try
            {
                return verifier.VerifySignature(signature.ToArray());
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is IOException)
            {
                // A signature that does not even decode (a value out of range, bad DER) does not verify.
                return false;
            }
        }

        public void Dispose()
        {
            m_Public = null;
            m_Private = null;
        }

        private ECPublicKeyParameters PublicKey => m_Public ?? throw new CryptographicException("No key has been imported.");

        private void SetPrivate(AsymmetricKeyParameter key)
        {
            m_Private = key as ECPrivateKeyParameters ?? throw new CryptographicException("The key is not an EC private key.");
            m_Public = new ECPublicKeyParameters(m_Private.AlgorithmName, m_Private.Parameters.G.Multiply(m_Private.D).Normalize(), m_Private.Parameters);
        }

        private static ISigner NewSigner(HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
            => SignerUtilities.GetSigner(hashAlgorithm.Name + (signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation ? "withPLAIN-ECDSA" : "withECDSA"));

        /// <summary>BouncyCastle's decoding errors surface as the framework's CryptographicException.</summary>
        private static T Decode<T>(Func<T> decode)
        {
            try
            {
                return decode();
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidCastException || exception is IOException || exception is SecurityUtilityException)
            {
                throw new CryptographicException("The key is not valid DER for its format.", exception);
            }
        }
    }

    internal static class ByteArrayPadding
    {
        public static byte[] PadLeft(this byte[] value, int size)
        {
            if (value.Length >= size)
            {
                return value;
            }
            var padded = new byte[size];
            Buffer.BlockCopy(value, 0, padded, size - value.Length, value.Length);
            return padded;
        }
    }
}
