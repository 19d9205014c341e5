// Mono stand-in for System.Security.Cryptography.RSACng, compiled only outside Windows: Mono's
// RSACng throws NotImplementedException and its RSA providers refuse OAEP-SHA256. Only what the
// maintenance password code calls, handed on to BouncyCastle.
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Garlavex
{
    sealed class RSACng : RSA
    {
        RsaKeyParameters publicKey;
        RsaPrivateCrtKeyParameters privateKey;

        internal RSACng()
        {
        }

        internal RSACng(int keySize)
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), keySize, 100));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            publicKey = (RsaKeyParameters)pair.Public;
            privateKey = (RsaPrivateCrtKeyParameters)pair.Private;
            KeySizeValue = keySize;
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            if (publicKey == null || (includePrivateParameters && privateKey == null))
                throw new CryptographicException("No key.");
            RSAParameters key = new RSAParameters
            {
                Modulus = publicKey.Modulus.ToByteArrayUnsigned(),
                Exponent = publicKey.Exponent.ToByteArrayUnsigned()
            };
            if (!includePrivateParameters) return key;
            key.D = privateKey.Exponent.ToByteArrayUnsigned();
            key.P = privateKey.P.ToByteArrayUnsigned();
            key.Q = privateKey.Q.ToByteArrayUnsigned();
            key.DP = privateKey.DP.ToByteArrayUnsigned();
            key.DQ = privateKey.DQ.ToByteArrayUnsigned();
            key.InverseQ = privateKey.QInv.ToByteArrayUnsigned();
            return key;
        }

        public override void ImportParameters(RSAParameters parameters)
        {
            if (parameters.Modulus == null || parameters.Exponent == null) throw new CryptographicException("No key.");
            BigInteger modulus = new BigInteger(1, parameters.Modulus);
            publicKey = new RsaKeyParameters(false, modulus, new BigInteger(1, parameters.Exponent));
            privateKey = parameters.D == null ? null : new RsaPrivateCrtKeyParameters(modulus, publicKey.Exponent,
                new BigInteger(1, parameters.D), new BigInteger(1, parameters.P), new BigInteger(1, parameters.Q),
                new BigInteger(1, parameters.DP), new BigInteger(1, parameters.DQ), new BigInteger(1, parameters.InverseQ));
            KeySizeValue = modulus.BitLength;
        }

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
        {
            return Process(true, publicKey, data, padding);
        }

        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        {
            return Process(false, privateKey, data, padding);
        }

        static byte[] Process(bool encrypt, ICipherParameters key, byte[] data, RSAEncryptionPadding padding)
        {
            if (padding != RSAEncryptionPadding.OaepSHA256) throw new CryptographicException("Only OAEP-SHA256.");
            if (key == null) throw new CryptographicException("No key.");
            OaepEncoding oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest());
            oaep.Init(encrypt, key);
            try { return oaep.ProcessBlock(data, 0, data.Length); }
            // Callers treat a CryptographicException as a failed check, as with the real type.
            catch (InvalidCipherTextException error) { throw new CryptographicException(error.Message); }
            catch (DataLengthException error) { throw new CryptographicException(error.Message); }
        }
    }
}
