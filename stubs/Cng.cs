// Stand-in for Windows' CNG (CngKey, CngKeyBlobFormat, CngAlgorithm, ECDsaCng), compiled into
// ControleTemps.exe only off Windows: Mono has no CNG, and MiseAJourSignee.VerifierSignature
// needs it. It verifies ECDSA P-256 / SHA-256 signatures given as r||s with the BouncyCastle
// package. Only the members MiseAJourSignee calls; internal, so that nothing else binds to it.
using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    internal sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    internal sealed class CngAlgorithm
    {
        public static readonly CngAlgorithm Sha256 = new CngAlgorithm();
    }

    /// <summary>Une clé publique P-256 importée d'un blob "ECS1" de 72 octets.</summary>
    internal sealed class CngKey : IDisposable
    {
        internal ECPublicKeyParameters Cle;

        public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
        {
            // "ECS1", the key length 32 (little-endian), then X and Y, 32 bytes each.
            if (format != CngKeyBlobFormat.EccPublicBlob || blob == null || blob.Length != 72
                    || blob[0] != 0x45 || blob[1] != 0x43 || blob[2] != 0x53 || blob[3] != 0x31
                    || BitConverter.ToInt32(blob, 4) != 32)
                throw new CryptographicException("Blob ECS1 de 72 octets attendu");
            byte[] x = new byte[32], y = new byte[32];
            Buffer.BlockCopy(blob, 8, x, 0, 32);
            Buffer.BlockCopy(blob, 40, y, 0, 32);
            ECDomainParameters domaine = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));
            // ECPublicKeyParameters refuses a point that is not on the curve.
            return new CngKey { Cle = new ECPublicKeyParameters(domaine.Curve.CreatePoint(
                new Org.BouncyCastle.Math.BigInteger(1, x), new Org.BouncyCastle.Math.BigInteger(1, y)), domaine) };
        }

        public void Dispose() { }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey cle;

        public CngAlgorithm HashAlgorithm { get; set; }

        public ECDsaCng(CngKey key)
        {
            cle = key;
        }

        /// <summary>Vérifie une signature r||s (64 octets) de SHA-256(data).</summary>
        public bool VerifyData(byte[] data, byte[] signature)
        {
            if (HashAlgorithm != CngAlgorithm.Sha256) throw new CryptographicException("SHA-256 seulement");
            ISigner verif = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            verif.Init(false, cle.Cle);
            verif.BlockUpdate(data, 0, data.Length);
            return verif.VerifySignature(signature);
        }

        public void Dispose() { }
    }
}
