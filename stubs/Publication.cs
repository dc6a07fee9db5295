// Stand-in for the publisher's side of the updates, which is not part of this project: a P-256
// key made for the occasion (kept in a file of its own, outside the served folder), a manifest
// signed with it in version.json, and the exe copied beside it, in the folder that the server
// stand-in serves under /maj/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace ControleTemps.Stubs
{
    public static class Publication
    {
        private static readonly ECDomainParameters Courbe = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));

        /// <summary>La clé privée du fichier, créée à la première demande.</summary>
        public static ECPrivateKeyParameters Cle(string fichier)
        {
            if (File.Exists(fichier))
                return new ECPrivateKeyParameters(new BigInteger(1, Convert.FromBase64String(File.ReadAllText(fichier).Trim())), Courbe);
            ECKeyPairGenerator g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(Courbe, new SecureRandom()));
            ECPrivateKeyParameters cle = (ECPrivateKeyParameters)g.GenerateKeyPair().Private;
            File.WriteAllText(fichier, Convert.ToBase64String(cle.D.ToByteArrayUnsigned()));
            return cle;
        }

        /// <summary>La clé publique brute 04||X||Y en base64, la "cle_maj" de config.json.</summary>
        public static string ClePublique(ECPrivateKeyParameters cle)
        {
            return Convert.ToBase64String(Courbe.G.Multiply(cle.D).Normalize().GetEncoded(false));
        }

        /// <summary>
        /// version.json pour ce contenu : le manifeste (empreinte, taille, adresse) et sa
        /// signature r||s, en base64.
        /// </summary>
        public static string VersionJson(ECPrivateKeyParameters cle, string version, long seq, byte[] contenu, string url)
        {
            string sha;
            using (SHA256 h = SHA256.Create())
                sha = BitConverter.ToString(h.ComputeHash(contenu)).Replace("-", "").ToLowerInvariant();
            byte[] m = Encoding.UTF8.GetBytes(J.Ecrire(new Dictionary<string, object> {
                { "produit", MiseAJourSignee.ProduitAttendu }, { "version", version }, { "seq", seq },
                { "sha256", sha }, { "taille", contenu.LongLength }, { "url", url },
                { "publie_le", DateTimeOffset.UtcNow.ToUnixTimeSeconds() } }));
            ISigner s = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            s.Init(true, cle);
            s.BlockUpdate(m, 0, m.Length);
            return J.Ecrire(new Dictionary<string, object> {
                { "manifeste_b64", Convert.ToBase64String(m) },
                { "signature_b64", Convert.ToBase64String(s.GenerateSignature()) } });
        }

        /// <summary>
        /// Copie l'exe dans le dossier, écrit version.json pour lui et rend la clé publique.
        /// </summary>
        public static string Publier(string fichierCle, string dossier, string exe, string version, long seq, string urlBase)
        {
            ECPrivateKeyParameters cle = Cle(fichierCle);
            Directory.CreateDirectory(dossier);
            string nom = "ControleTemps-" + version + ".exe";
            byte[] contenu = File.ReadAllBytes(exe);
            File.WriteAllBytes(Path.Combine(dossier, nom), contenu);
            File.WriteAllText(Path.Combine(dossier, "version.json"), VersionJson(cle, version, seq, contenu, urlBase + nom));
            return ClePublique(cle);
        }
    }
}
