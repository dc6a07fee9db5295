using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace ControleTemps {
/// <summary>
/// Mises a jour signees de l'agent : verification ECDSA du manifeste,
/// controle de la taille et de l'empreinte, remplacement de l'exe et
/// retour arriere si la nouvelle version echoue.
/// </summary>
public class MiseAJourSignee
{
    /// <summary>La seule application valide pour les mises a jour.
    /// Tout autre nom est immediatement refuse.</summary>
    public const string ProduitAttendu = "temps-ecran-agent";

    /// <summary>Taille maximale du binaire accepte. Une mise a jour
    /// trop grosse est un signe de corruption, de chargement anormal
    /// ou d'attaque par epuisement.</summary>
    public const long TailleMaxExe = 20971520L;

    /// <summary>Nombre maximal de demarrages ratés avant retour
    /// arriere.</summary>
    public const int DemarragesRatesMax = 2;

    /// <summary>Nombre minimal de synchronisations reussies pour
    /// confirmer la mise a jour.</summary>
    public const int SynchrosPourValider = 3;

    /// <summary>Delai apres le demarrage au-dela duquel l'absence de
    /// synchronisation reussie entraine un retour arriere, en secondes.</summary>
    public const int DelaiValidationSecondes = 900;

    public const int StabiliteSecondes = 180;

    // Les chemins sont calcules depuis les proprietes ci-dessous,
    // qui dependent du dossier et de l'exe donnes a l'instance.

    private readonly string dossier;
    private readonly string exe;
    private readonly string versionCourante;
    private readonly long seqCourant;
    private readonly string cleRawB64;
    private readonly string baseUrl;

    /// <summary>Verrou sur les fichiers d'etat.</summary>
    private readonly object verrou = new object();

    /// <summary>Instant courant en secondes UTC, injectable pour les tests.</summary>
    public Func<long> Horloge = () => (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;

    /// <summary>Telecharge une URL avec borne octets et borne temps.
    /// Injectable pour les tests : la version de production utilise
    /// HttpWebRequest, les tests peuvent rendre un fichier local.</summary>
    public Func<string,int,int,byte[]> Telechargeur = TelechargerHttp;

    public Action<string> Journaliser;

    /// <summary>Construit une instance.</summary>
    public MiseAJourSignee(string dossierDonnees, string exeChemin, string versionDeLExe, long seqDeLExe, string clePubliqueRawB64, string baseHttps)
    {
        if (string.IsNullOrEmpty(dossierDonnees)) throw new ArgumentException("dossierDonnees");
        if (string.IsNullOrEmpty(exeChemin)) throw new ArgumentException("exeChemin");
        if (string.IsNullOrEmpty(versionDeLExe)) throw new ArgumentException("versionDeLExe");
        if (string.IsNullOrEmpty(baseHttps) || !baseHttps.EndsWith("/")) throw new ArgumentException("baseHttps doit se terminer par /");
        // The plain http form is allowed only with an explicit port after the local host.
        bool local = baseHttps.StartsWith("http://127.0.0.1:") || baseHttps.StartsWith("http://localhost:");
        if (!baseHttps.StartsWith("https://") && !local) throw new ArgumentException("baseHttps doit etre en https (ou 127.0.0.1 en test)");
        // Called only to validate the key. A bad key throws at construction instead of making
        // every check fail silently.
        BlobPublicDepuisRaw(clePubliqueRawB64);
        dossier = dossierDonnees;
        exe = exeChemin;
        versionCourante = versionDeLExe;
        seqCourant = seqDeLExe;
        cleRawB64 = clePubliqueRawB64;
        baseUrl = baseHttps;
    }

    private string CheminMaj { get { return Path.Combine(dossier, "maj.json"); } }
    private string CheminPending { get { return Path.Combine(dossier, "pending.json"); } }
    private string CheminNouveau { get { return Path.Combine(dossier, "nouveau.exe"); } }
    private string CheminAncien { get { return exe + ".ancien"; } }
    private string CheminEchoue { get { return exe + ".echoue"; } }

    /// <summary>
    /// A failing log callback must never break an update or rollback path.
    /// </summary>
    private void Log(string s) { if (Journaliser != null) { try { Journaliser(s); } catch { } } }

    /// <summary>cle_raw_b64 (65 octets 04||X||Y) -> blob ECS1 P-256 (72 octets) exploitable par CNG.</summary>
    public static byte[] BlobPublicDepuisRaw(string cleRawB64)
    {
        byte[] raw = Convert.FromBase64String(cleRawB64);
        if (raw.Length != 65 || raw[0] != 0x04) throw new ArgumentException("Cle publique : 65 octets 04||X||Y attendus");
        byte[] b = new byte[72];
        // This is an 8-byte header, the "ECS1" magic and then the key length 32 as little-endian
        // bytes. Bytes 5 to 7 stay zero, and X and Y follow, so 8 + 64 = 72.
        b[0]=0x45; b[1]=0x43; b[2]=0x53; b[3]=0x31; b[4]=0x20; // "ECS1", 32
        Buffer.BlockCopy(raw, 1, b, 8, 64);
        return b;
    }

    /// <summary>Verification ECDSA-P256/SHA-256 d'un message signe.</summary>
    public static bool VerifierSignature(string cleRawB64, byte[] m, byte[] signature64)
    {
        try
        {
            // This expects 64 bytes, r then s, 32 bytes each. Any exception, including a bad key,
            // gives false.
            if (m == null || signature64 == null || signature64.Length != 64) return false;
            using (var key = CngKey.Import(BlobPublicDepuisRaw(cleRawB64), CngKeyBlobFormat.EccPublicBlob))
            using (var ecdsa = new ECDsaCng(key))
            {
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                return ecdsa.VerifyData(m, signature64);
            }
        }
        catch (Exception) { return false; }
    }

    // ---------------------------------------------------------------
    // maj.json : memoire des numeros de sequence deja vus et refuses.
    class EtatMaj { public long SeqMax; public List<long> SeqEchoues = new List<long>(); public List<string> VersionsEchouees = new List<string>(); public bool Lu; }

    private EtatMaj LireMaj()
    {
        // The floor starts at the running exe's own seq. A missing or unreadable maj.json never
        // lowers it, and the file can only raise it.
        var e = new EtatMaj(); e.SeqMax = seqCourant;
        try
        {
            if (!File.Exists(CheminMaj)) return e;
            var o = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(CheminMaj, Encoding.UTF8));
            long s;
            if (o.ContainsKey("seq_max") && EntierSur(o["seq_max"], out s) && s > e.SeqMax) e.SeqMax = s;
            if (o.ContainsKey("seq_echoues") && o["seq_echoues"] is IEnumerable)
            {
                foreach (var x in (IEnumerable)o["seq_echoues"]) { long v; if (EntierSur(x, out v)) e.SeqEchoues.Add(v); }
            }
            if (o.ContainsKey("versions_echouees") && o["versions_echouees"] is IEnumerable)
            {
                foreach (var x in (IEnumerable)o["versions_echouees"]) { if (x is string) e.VersionsEchouees.Add((string)x); }
            }
            e.Lu = true;
        }
        catch (Exception) { e.SeqMax = seqCourant; e.SeqEchoues.Clear(); e.VersionsEchouees.Clear(); }
        return e;
    }

    private void EcrireMaj(EtatMaj e)
    {
        var d = new Dictionary<string,object>();
        d["seq_max"] = e.SeqMax;
        d["seq_echoues"] = e.SeqEchoues;
        d["versions_echouees"] = e.VersionsEchouees;
        EcrireAtomique(CheminMaj, new JavaScriptSerializer().Serialize(d));
    }

    /// <summary>Plus grand numero de sequence deja vu.</summary>
    public long SeqMax { get { lock (verrou) { return LireMaj().SeqMax; } } }

    /// <summary>
    /// Only whole numbers are accepted, so 3.0 gives 3 and 3.5 gives false. The double bound stays
    /// under 2^53 (about 9.007e15), where doubles still hold every integer exactly.
    /// </summary>
    private static bool EntierSur(object o, out long v)
    {
        v = 0;
        if (o is int) { v = (int)o; return true; }
        if (o is long) { v = (long)o; return true; }
        if (o is decimal) { decimal d = (decimal)o; if (d == Math.Floor(d) && d >= long.MinValue && d <= long.MaxValue) { v = (long)d; return true; } return false; }
        if (o is double) { double d = (double)o; if (d == Math.Floor(d) && Math.Abs(d) < 9e15) { v = (long)d; return true; } return false; }
        return false;
    }

    /// <summary>Ecriture atomique d'un fichier texte : fichier temporaire
    /// puis remplacement.</summary>
    internal static void EcrireAtomique(string chemin, string texte)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(chemin));
        string tmp = chemin + ".tmp";
        File.WriteAllText(tmp, texte, new UTF8Encoding(false));
        // File.Replace needs an existing destination, so the first write uses Move instead.
        if (File.Exists(chemin)) File.Replace(tmp, chemin, null);
        else File.Move(tmp, chemin);
    }

    // ---------------------------------------------------------------
    // Empreinte sha256 : 64 caracteres hexadecimaux minuscules.
    static readonly Regex Hex64 = new Regex("^[0-9a-f]{64}$", RegexOptions.Compiled);

    /// <summary>Evalue un version.json brut. N'ECRIT RIEN.
    /// Retourne la decision. Utile aux tests et au diagnostic.</summary>
    public ResultatMaj Evaluer(byte[] versionJson)
    {
        Dictionary<string,object> o;
        byte[] m, sig;
        try
        {
            // Encoding.GetString keeps a leading BOM as U+FEFF, which would stop the JSON from
            // parsing.
            o = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(versionJson).TrimStart('\uFEFF'));
            if (!o.ContainsKey("manifeste_b64") || !(o["manifeste_b64"] is string) || !o.ContainsKey("signature_b64") || !(o["signature_b64"] is string))
                return Refus("refuse_format", "Mise a jour refusee : version.json incomplet");
            m = Convert.FromBase64String((string)o["manifeste_b64"]); sig = Convert.FromBase64String((string)o["signature_b64"]);
        }
        catch (Exception) { return Refus("refuse_format", "Mise a jour refusee : version.json illisible"); }
        // 1. Signature AVANT de lire le contenu du manifeste.
        if (!VerifierSignature(cleRawB64, m, sig)) return Refus("refuse_signature", "Mise a jour refusee : signature invalide");
        Manifeste man;
        try { man = LireManifeste(m); }
        catch (Exception e) { return Refus("refuse_format", "Mise a jour refusee : manifeste invalide (" + e.Message + ")"); }
        // 2. Memoire des numeros deja vus.
        EtatMaj mem;
        lock (verrou) { mem = LireMaj(); }
        // An equal seq gives "aucune", meaning nothing new. A lower seq gives "refuse_seq" and is
        // logged.
        if (man.Seq <= mem.SeqMax)
        {
            if (man.Seq < mem.SeqMax) Log("Manifeste ancien refuse (seq " + man.Seq + " < " + mem.SeqMax + ")");
            var rien = ResultatMaj.Non("aucune", "Rien de neuf (seq " + man.Seq + ", deja vu jusqu'a " + mem.SeqMax + ")");
            rien.Manifeste = man;
            if (man.Seq < mem.SeqMax) rien.Code = "refuse_seq";
            return rien;
        }
        // The version list also refuses a failed version that is republished under a higher seq.
        if (mem.SeqEchoues.Contains(man.Seq) || mem.VersionsEchouees.Contains(man.Version))
        {
            var r = ResultatMaj.Non("refuse_liste_noire", "Version " + man.Version + " deja annulee, ignoree");
            r.Manifeste = man; return r;
        }
        return new ResultatMaj { Accepte = true, Code = "accepte", Message = "Nouvelle version " + man.Version + " (seq " + man.Seq + ")", Manifeste = man };
    }

    private ResultatMaj Refus(string code, string message) { Log(message); return ResultatMaj.Non(code, message); }

    private Manifeste LireManifeste(byte[] m)
    {
        var o = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(m).TrimStart('\uFEFF'));
        var man = new Manifeste();
        man.Produit = o.ContainsKey("produit") ? o["produit"] as string : null;
        if (man.Produit != ProduitAttendu) throw new Exception("produit");
        man.Version = o.ContainsKey("version") ? o["version"] as string : null;
        if (string.IsNullOrEmpty(man.Version) || man.Version.Length > 32) throw new Exception("version");
        if (!o.ContainsKey("seq") || !EntierSur(o["seq"], out man.Seq) || man.Seq < 1) throw new Exception("seq");
        man.Sha256 = o.ContainsKey("sha256") ? o["sha256"] as string : null;
        if (man.Sha256 == null || !Hex64.IsMatch(man.Sha256)) throw new Exception("sha256");
        if (!o.ContainsKey("taille") || !EntierSur(o["taille"], out man.Taille) || man.Taille < 1 || man.Taille > TailleMaxExe) throw new Exception("taille");
        man.Url = o.ContainsKey("url") ? o["url"] as string : null;
        // baseUrl always ends with "/", so a longer host name that shares the same prefix cannot
        // match.
        if (man.Url == null || !man.Url.StartsWith(baseUrl, StringComparison.Ordinal) || man.Url.Length > 300) throw new Exception("url");
        // This field is optional. If it is not a whole number, PublieLe stays 0.
        if (o.ContainsKey("publie_le")) EntierSur(o["publie_le"], out man.PublieLe);
        return man;
    }

    /// <summary>Verification et installation avec plafonds et garde-fous.</summary>
    public ResultatMaj VerifierEtInstaller()
    {
        try
        {
            // The changing query value keeps caches from serving an old version.json. The file is
            // capped at 64 KiB and 15 s.
            byte[] vj = Telechargeur(baseUrl + "version.json?t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture), 65536, 15000);
            var r = Evaluer(vj);
            if (!r.Accepte) return r;
            // The exe is capped at TailleMaxExe, 20 × 1024 × 1024 bytes, with 180 s per wait. The
            // cap fits in an int.
            byte[] contenu = Telechargeur(r.Manifeste.Url, (int)TailleMaxExe, 180000);
            return Installer(r.Manifeste, contenu);
        }
        catch (Exception e) { var m = "Verification de mise a jour impossible : " + e.Message; Log(m); return ResultatMaj.Non("erreur", m); }
    }

    /// <summary>Verifie taille + sha256 + seq, puis remplace l'exe et
    /// ecrit pending.json. L'exe actuel devient exe.ancien.
    /// L'agent appelant doit ensuite redemarrer son service pour charger
    /// la nouvelle version.</summary>
    public ResultatMaj Installer(Manifeste m, byte[] contenu)
    {
        lock (verrou)
        {
            try
            {
                if (m == null || contenu == null) return ResultatMaj.Non("erreur", "Installer : parametres vides");
                if (contenu.LongLength != m.Taille) { var refus = "Mise a jour " + m.Version + " refusee : taille differente"; Log(refus); return ResultatMaj.Non("refuse_taille", refus); }
                string sha;
                // Hex gives lowercase output, and the manifest regex forces lowercase, so an
                // ordinal comparison is enough.
                using (var s = SHA256.Create()) sha = Hex(s.ComputeHash(contenu));
                if (sha != m.Sha256)
                {
                    var refus = "Mise a jour " + m.Version + " refusee : empreinte differente"; Log(refus); return ResultatMaj.Non("refuse_empreinte", refus);
                }
                // The seq is checked again under the lock, because the download ran outside it and
                // another call may have installed in the meantime.
                var mem = LireMaj();
                if (m.Seq <= mem.SeqMax) return ResultatMaj.Non("refuse_seq", "Mise a jour refusee : seq " + m.Seq + " <= " + mem.SeqMax);

                Directory.CreateDirectory(dossier);
                File.WriteAllBytes(CheminNouveau, contenu);
                // The copy is written next to exe, so the later move stays within one folder.
                string cheminPreExe = exe + ".nouveau";
                File.WriteAllBytes(cheminPreExe, contenu);
                string shaEcrit;
                // The hash is computed again on the bytes read back from disk, to catch a write
                // that altered the content.
                using (var s = SHA256.Create()) shaEcrit = Hex(s.ComputeHash(File.ReadAllBytes(cheminPreExe)));
                if (shaEcrit != m.Sha256)
                {
                    try { File.Delete(cheminPreExe); } catch (Exception) { }
                    try { File.Delete(CheminNouveau); } catch (Exception) { }
                    var refus = "Mise a jour " + m.Version + " refusee : le fichier ecrit ne correspond plus a l'empreinte"; Log(refus); return ResultatMaj.Non("refuse_empreinte", refus);
                }

                // pending.json pret AVANT le remplacement de l'exe
                var p = new Dictionary<string,object>();
                p["seq"] = m.Seq; p["version"] = m.Version; p["version_precedente"] = versionCourante;
                // en_cours and demarrages_rates are not written here; on reading they default to
                // false and 0.
                p["demarrages"] = 0; p["installe_le"] = Horloge(); p["synchros_reussies"] = 0; p["dernier_demarrage"] = 0L;
                EcrireAtomique(CheminPending, new JavaScriptSerializer().Serialize(p));

                try
                {
                    // Remplacer l'exe : son chemin actuel devient exe.ancien.
                    if (File.Exists(CheminAncien)) File.Delete(CheminAncien);
                    // If the new exe cannot take the old path, the old exe is moved back so the
                    // service still has a binary at exe.
                    File.Move(exe, CheminAncien);
                    try
                    {
                        File.Move(cheminPreExe, exe);
                    }
                    catch (Exception) { File.Move(CheminAncien, exe); throw; }
                }
                catch (Exception)
                {
                    // The swap did not happen, so no rollback record may remain.
                    try { File.Delete(CheminPending); } catch (Exception) { }
                    try { if (File.Exists(cheminPreExe)) File.Delete(cheminPreExe); } catch (Exception) { }
                    throw;
                }
                try { File.Delete(CheminNouveau); } catch (Exception) { }
                // A failure here is only logged. The install has already happened and is still
                // reported as successful.
                try { mem.SeqMax = m.Seq; EcrireMaj(mem); } catch (Exception e) { Log("seq_max non ecrit apres l'installation : " + e.Message); }
                var message = "Mise a jour " + m.Version + " installee";
                Log(message);
                return new ResultatMaj { Accepte = true, Installee = true, Code = "installee", Message = message, Manifeste = m };
            }
            catch (Exception e) { var message = "Installation de la mise a jour impossible : " + e.Message; Log(message); return ResultatMaj.Non("erreur", message); }
        }
    }

    // pending.json : mise a jour installee et pas encore validee.
    class Pending { public long Seq; public string Version; public string VersionPrecedente; public long Demarrages; public long InstalleLe; public long Synchros; public long DernierDemarrage; public bool EnCours; public long Rates; }

    private Pending LirePending()
    {
        if (!File.Exists(CheminPending)) return null;
        try
        {
            var o = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(CheminPending, Encoding.UTF8));
            var p = new Pending();
            // VersionPrecedente falls back to the empty string, and is only used in a log message.
            p.Version = o.ContainsKey("version") ? o["version"] as string : null; p.VersionPrecedente = o.ContainsKey("version_precedente") ? o["version_precedente"] as string : "";
            if (string.IsNullOrEmpty(p.Version)) return null;
            if (o.ContainsKey("seq")) EntierSur(o["seq"], out p.Seq);
            if (o.ContainsKey("demarrages")) EntierSur(o["demarrages"], out p.Demarrages);
            if (o.ContainsKey("installe_le")) EntierSur(o["installe_le"], out p.InstalleLe);
            if (o.ContainsKey("synchros_reussies")) EntierSur(o["synchros_reussies"], out p.Synchros);
            if (o.ContainsKey("dernier_demarrage")) EntierSur(o["dernier_demarrage"], out p.DernierDemarrage);
            if (o.ContainsKey("demarrages_rates")) EntierSur(o["demarrages_rates"], out p.Rates);
            p.EnCours = o.ContainsKey("en_cours") && o["en_cours"] is bool && (bool)o["en_cours"];
            return p;
        }
        catch (Exception) { return null; }
    }

    private void EcrirePending(Pending p)
    {
        var d = new Dictionary<string,object>();
        d["seq"] = p.Seq; d["version"] = p.Version; d["version_precedente"] = p.VersionPrecedente;
        d["demarrages"] = p.Demarrages; d["installe_le"] = p.InstalleLe; d["synchros_reussies"] = p.Synchros;
        d["dernier_demarrage"] = p.DernierDemarrage; d["demarrages_rates"] = p.Rates; d["en_cours"] = p.EnCours;
        EcrireAtomique(CheminPending, new JavaScriptSerializer().Serialize(d));
    }

    private void SupprimerPending() { try { if (File.Exists(CheminPending)) File.Delete(CheminPending); } catch (Exception) { } }

    /// <summary>Decision de demarrage : lit pending.json, incremente le
    /// compteur. Si demarrages_rates >= 2 et un exe.ancien a l'attache,
    /// annuler. Retour : true si un retour arriere a eu lieu (le service
    /// doit alors redemarrer pour utiliser l'ancien exe restaure).</summary>
    public bool DemarrageEnCours()
    {
        lock (verrou)
        {
            try
            {
                if (!File.Exists(CheminPending)) return false;
                var p = LirePending();
                // If the running version differs from the pending one, either a rollback already
                // happened or the swap never took effect. The record no longer applies and is
                // removed. An unreadable file ends up here too.
                if (p == null || p.Version != versionCourante) { SupprimerPending(); return false; }
                // An EnCours flag still true from the previous start means that start never
                // reached MarquerStable or ArretPropre, so it counts as failed. For example, start
                // 1 gives Rates 0, a crash, start 2 gives Rates 1, a crash, and start 3 gives
                // Rates 2 and rolls back.
                p.Demarrages += 1;
                if (p.EnCours) p.Rates += 1;
                p.EnCours = true;
                p.DernierDemarrage = Horloge();
                // The counters are saved before the rollback decision, so a crash during rollback
                // does not lose the count.
                EcrirePending(p);
                if (p.Rates >= DemarragesRatesMax) return RetourArriere(p, "demarrages rates");
                return false;
            }
            catch (Exception e) { Log("Controle de mise a jour au demarrage : " + e.Message); return false; }
        }
    }

    /// <summary>Appele a chaque synchronisation reussie. Apres trois
    /// synchros reussies, la mise a jour est validee : pending.json et
    /// l'ancien exe sont supprimes.</summary>
    public void SynchroReussie()
    {
        lock (verrou)
        {
            try
            {
                var p = LirePending();
                if (p == null || p.Version != versionCourante) return;
                p.Synchros += 1;
                // Successes are saved across restarts. Once the third one is reached, exe.ancien
                // is removed and rollback is no longer possible.
                bool valider = p.Synchros >= SynchrosPourValider;
                if (valider)
                {
                    SupprimerPending();
                    try { if (File.Exists(CheminAncien)) File.Delete(CheminAncien); } catch (Exception) { }
                    Log("Mise a jour " + p.Version + " validee");
                }
                else
                {
                    EcrirePending(p);
                }
            }
            catch (Exception e) { Log("Validation de mise a jour : " + e.Message); }
        }
    }

    /// <summary>Marque le demarrage en cours comme reussi : remet a zero
    /// le compteur de demarrages rates.</summary>
    public void MarquerStable()
    {
        lock (verrou)
        {
            try
            {
                var p = LirePending();
                if (p == null || p.Version != versionCourante) return;
                // Nothing has changed, so the file is not rewritten.
                if (!p.EnCours && p.Rates == 0) return;
                p.EnCours = false;
                p.Rates = 0;
                EcrirePending(p);
            }
            catch (Exception e) { Log("Marque de stabilite : " + e.Message); }
        }
    }

    /// <summary>Appele a l'arret propre du service, pour que cet arret
    /// ne compte pas comme un demarrage rate.</summary>
    public void ArretPropre() { MarquerStable(); }

    /// <summary>Retour arriere immediat si une mise a jour non validee
    /// est en cours.</summary>
    public bool AnnulerSiEnCours(string raison)
    {
        lock (verrou)
        {
            try
            {
                var p = LirePending();
                if (p == null) return false;
                if (p.Version != versionCourante) { SupprimerPending(); return false; }
                // The rollback runs whatever the start and sync counters say.
                return RetourArriere(p, raison);
            }
            catch (Exception e) { Log("Annulation de mise a jour : " + e.Message); return false; }
        }
    }

    /// <summary>Retour arriere si aucune synchro n'a reussi 15 minutes
    /// apres le demarrage alors que le serveur repond.</summary>
    public bool ControlerDelai(long secondesDepuisDemarrage, bool reponseServeur)
    {
        lock (verrou)
        {
            try
            {
                var p = LirePending();
                if (p == null) return false;
                if (p.Version != versionCourante) { SupprimerPending(); return false; }
                // The order matters: any success, less than 900 s (15 min) of runtime, or no
                // server reply each prevent rollback. A network outage therefore never triggers
                // it.
                if (p.Synchros > 0) return false;
                if (secondesDepuisDemarrage < DelaiValidationSecondes) return false;
                if (!reponseServeur) return false;
                return RetourArriere(p, "aucune synchro reussie 15 min apres le demarrage alors que le serveur repond");
            }
            catch (Exception e) { Log("Controle de delai de mise a jour : " + e.Message); return false; }
        }
    }

    /// <summary>
    /// Callers already hold verrou. The blacklist is written before the file swap, so the failed
    /// version stays refused even if restoring the old exe then fails. Raising SeqMax to the failed
    /// seq also makes the same manifest read as nothing new.
    /// </summary>
    private bool RetourArriere(Pending p, string raison)
    {
        // Noter la version refusee pour ne pas la reprendre
        try
        {
            var mem = LireMaj();
            if (!mem.SeqEchoues.Contains(p.Seq)) mem.SeqEchoues.Add(p.Seq);
            if (!mem.VersionsEchouees.Contains(p.Version)) mem.VersionsEchouees.Add(p.Version);
            if (p.Seq > mem.SeqMax) mem.SeqMax = p.Seq;
            EcrireMaj(mem);
        }
        catch (Exception e) { Log("Liste noire de mise a jour non ecrite : " + e.Message); }
        // Once validation has deleted exe.ancien, no rollback is possible; pending.json is dropped
        // so the checks stop firing.
        if (!File.Exists(CheminAncien)) { Log("Mise a jour " + p.Version + " en echec (" + raison + ") mais l'ancien exe est introuvable : pas de retour arriere"); SupprimerPending(); return false; }
        try
        {
            if (File.Exists(CheminEchoue)) File.Delete(CheminEchoue);
            // The running exe is set aside as exe.echoue before the old one comes back. If the
            // restore throws, it is moved back and pending.json stays, so a later call can retry.
            File.Move(exe, CheminEchoue);
            try { File.Move(CheminAncien, exe); }
            catch (Exception) { File.Move(CheminEchoue, exe); throw; }
        }
        catch (Exception e) { Log("Retour arriere impossible : " + e.Message); return false; }
        SupprimerPending();
        Log("Mise a jour " + p.Version + " annulee : retour a " + p.VersionPrecedente + " (" + raison + ")");
        return true;
    }

    // ---------------------------------------------------------------
    private static string Hex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        // Two lowercase digits per byte, so 32 bytes give the 64 characters that Hex64 expects.
        for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>Telechargement borne : octets et temps, TLS 1.2 active.</summary>
    private static byte[] TelechargerHttp(string url, int octetsMax, int delaiMs)
    {
        // TLS 1.2 a activer a la main en plus des protocoles par defaut.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | ServicePointManager.SecurityProtocol; } catch (Exception) { }
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        // Timeout covers getting the response, and ReadWriteTimeout covers each read.
        r.Timeout = delaiMs; r.ReadWriteTimeout = delaiMs;
        r.AllowAutoRedirect = true; r.UserAgent = "TempsEcran-Agent";
        using (WebResponse resp = r.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] buf = new byte[16384]; int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                // Exactly octetsMax bytes are allowed. The check runs after each write, so at most
                // one 16 KiB buffer beyond the limit is read.
                if (ms.Length > octetsMax) throw new Exception("fichier trop gros");
            }
            return ms.ToArray();
        }
    }
}

public enum ActionGarde
{
    Rien = 0,
    Couper = 1,
    Prevenir = 2,
    OuvrirPage = 3,
}

public enum TypeClassement
{
    Element = 0,
    HorsListe = 1,
    Vide = 2,
    Inconnu = 3,
}
}

namespace ControleTemps {
/// <summary>Le contenu signe d'une mise a jour (manifeste de version.json).</summary>
public class Manifeste
{
    public string Produit;
    public string Version;
    public string Sha256;
    public string Url;
    public long Seq;
    public long Taille;
    public long PublieLe;
}

/// <summary>La decision sur une mise a jour : acceptee, installee ou refusee (Code).</summary>
public class ResultatMaj
{
    public bool Accepte;
    public bool Installee;
    public string Code;
    public string Message;
    public Manifeste Manifeste;

    public static ResultatMaj Non(string code, string message)
    {
        return new ResultatMaj { Accepte = false, Code = code, Message = message };
    }
}

/// <summary>Un site ou une appli de la liste des parents.</summary>
public class ElementRegle
{
    public string Cle = "";
    /// <summary>"site" ou "appli".</summary>
    public string Type = "";
    public string Valeur = "";
    public string Nom = "";
    /// <summary>Negatif : pas de limite propre ; 0 : interdit ; positif : minutes par jour.</summary>
    public int Minutes;
    public bool CompteDansTemps;
}

/// <summary>Les regles des parents pour un enfant, telles que le serveur les envoie.</summary>
public class Regles
{
    /// <summary>"par_jour", sinon semaine et week-end.</summary>
    public string Mode = "";
    public int SemaineMin;
    public int WeekendMin;
    /// <summary>Le quota de chaque jour, lundi en premier.</summary>
    public int[] ParJourMin = new int[7];
    public int BonusMaxJour;
    public bool PlagesActif;
    /// <summary>Pour chaque jour, lundi en premier, les plages {debut, fin} en minutes depuis minuit.</summary>
    public List<int[]>[] Plages = { new List<int[]>(), new List<int[]>(), new List<int[]>(),
        new List<int[]>(), new List<int[]>(), new List<int[]>(), new List<int[]>() };
    /// <summary>Negatif : hors-temps illimite.</summary>
    public int HorsTempsMax = -1;
    public List<ElementRegle> Liste = new List<ElementRegle>();
    public string PageOuverture = "";
    /// <summary>"permis" ou "bloque".</summary>
    public string HorsListe = "permis";

    /// <summary>Lit le JSON des regles ; une cle absente garde sa valeur par defaut.</summary>
    public static Regles Lire(Dictionary<string, object> o)
    {
        Regles r = new Regles();
        r.Mode = J.Texte(o, "mode", r.Mode);
        r.SemaineMin = J.Entier(o, "semaine_min", 0);
        r.WeekendMin = J.Entier(o, "weekend_min", 0);
        int i = 0;
        foreach (object m in J.Liste(o, "par_jour_min"))
            if (i < 7) r.ParJourMin[i++] = J.Entier(m, 0);
        r.BonusMaxJour = J.Entier(o, "bonus_max_jour", 0);
        r.PlagesActif = J.Booleen(o, "plages_actif");
        i = 0;
        foreach (object jour in J.Liste(o, "plages"))
        {
            if (i >= 7) break;
            foreach (object p in J.Liste(jour))
            {
                List<object> bornes = J.Liste(p);
                if (bornes.Count == 2) r.Plages[i].Add(new[] { J.Entier(bornes[0], 0), J.Entier(bornes[1], 0) });
            }
            i++;
        }
        r.HorsTempsMax = J.Entier(o, "hors_temps_max", -1);
        r.HorsListe = J.Texte(o, "hors_liste", r.HorsListe);
        r.PageOuverture = J.Texte(o, "page_ouverture", r.PageOuverture);
        foreach (object x in J.Liste(o, "liste"))
        {
            Dictionary<string, object> e = x as Dictionary<string, object>;
            if (e == null) continue;
            r.Liste.Add(new ElementRegle {
                Cle = J.Texte(e, "cle", ""), Type = J.Texte(e, "type", ""),
                Valeur = J.Texte(e, "valeur", ""), Nom = J.Texte(e, "nom", ""),
                Minutes = J.Entier(e, "minutes", 0), CompteDansTemps = J.Booleen(e, "compte_dans_temps") });
        }
        return r;
    }
}

/// <summary>L'heure locale du poste : jour de la semaine (1 = lundi), minute depuis minuit,
/// et la cle du jour "yyyy-MM-dd".</summary>
public class HeureLocale
{
    public int JourSemaine;
    public int Minute;
    public string Jour;
}

/// <summary>Le calcul du temps restant (Moteur.Calculer), en minutes.</summary>
public class Calcul
{
    public int Q, B, U, R, Rp, Rstar, HtMax, HtUtilise, Hr;
}

/// <summary>Ce qu'on a vu a l'ecran, rapporte aux regles.</summary>
public class Classement
{
    public TypeClassement Type;
    public ElementRegle Element;
    /// <summary>"douteux:appli" pour un programme a signaler.</summary>
    public string Note;
    public bool VideParInactivite;

    public static Classement De(TypeClassement type)
    {
        return new Classement { Type = type };
    }
}
}
