// Stand-in for the parents' server, which is not part of this project: a small HttpListener on
// 127.0.0.1 that answers the agent's three POSTs (synchro, evenement, photo) and serves update
// files under GET /maj/<file>. Each child's rules, bonus, bloque and photo request come from the
// family file, re-read on every request so that it can be edited while the server runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ControleTemps.Stubs
{
    /// <summary>
    /// Le serveur des parents simulé. Fichier famille :
    /// {"pcs":{"pc1":"jeton"},"enfants":{"e1":{"regles":{...},"bonus":0,"bloque":false,"photo":false}}}
    /// </summary>
    public class ServeurParents
    {
        private readonly HttpListener ecoute = new HttpListener();
        private readonly string famille;
        private readonly string dossierMaj;
        private readonly string dossierPhotos;
        private Thread boucle;

        /// <summary>Minutes du jour par "pc|enfant|jour".</summary>
        private readonly Dictionary<string, int> usage = new Dictionary<string, int>();
        /// <summary>Minutes par élément, par "pc|enfant|jour".</summary>
        private readonly Dictionary<string, Dictionary<string, int>> elements =
            new Dictionary<string, Dictionary<string, int>>();
        /// <summary>Par enfant, l'écriture du fichier famille dont la photo a déjà été demandée.</summary>
        private readonly Dictionary<string, DateTime> photosDemandees = new Dictionary<string, DateTime>();

        public ServeurParents(int port, string fichierFamille, string dossierMisesAJour)
        {
            famille = Path.GetFullPath(fichierFamille);
            dossierMaj = dossierMisesAJour;
            dossierPhotos = Path.GetDirectoryName(famille);
            ecoute.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Demarrer()
        {
            ecoute.Start();
            boucle = new Thread(delegate()
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = ecoute.GetContext(); }
                    catch (Exception) { return; }
                    try { Traiter(ctx); }
                    catch (Exception e) { Console.WriteLine("Erreur : " + e.Message); Repondre(ctx, 500, "{}"); }
                }
            });
            boucle.IsBackground = true;
            boucle.Start();
        }

        public void Arreter()
        {
            ecoute.Close();
        }

        private void Traiter(HttpListenerContext ctx)
        {
            string chemin = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.HttpMethod == "GET" && chemin.StartsWith("/maj/", StringComparison.Ordinal))
            {
                string fichier = dossierMaj == null ? null
                    : Path.Combine(dossierMaj, Path.GetFileName(chemin.Substring(5)));
                if (fichier == null || !File.Exists(fichier)) { Repondre(ctx, 404, "{}"); return; }
                Console.WriteLine("maj : " + Path.GetFileName(fichier) + " servi");
                Envoyer(ctx, 200, File.ReadAllBytes(fichier));
                return;
            }
            string corps;
            using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) corps = r.ReadToEnd();
            Dictionary<string, object> demande = J.Lire(corps);
            Dictionary<string, object> fam = J.Lire(File.ReadAllText(famille, Encoding.UTF8));
            if (ctx.Request.HttpMethod != "POST" || demande == null || fam == null) { Repondre(ctx, 400, "{}"); return; }
            string pc = J.Texte(demande, "pc", "");
            string jeton = J.Texte(J.Objet(fam, "pcs"), pc, null);
            if (jeton == null || ctx.Request.Headers["Authorization"] != "Bearer " + jeton)
            {
                Console.WriteLine("refuse (jeton) : " + chemin + " de " + pc);
                Repondre(ctx, 401, "{}");
                return;
            }
            string id = J.Texte(demande, "enfant", "");
            Dictionary<string, object> enfant = J.Objet(J.Objet(fam, "enfants"), id);
            if (enfant == null) { Repondre(ctx, 404, "{}"); return; }
            switch (chemin)
            {
                case "/synchro":
                    Repondre(ctx, 200, J.Ecrire(Synchro(pc, id, enfant, demande)));
                    break;
                case "/evenement":
                    Console.WriteLine("evenement " + pc + " " + id + " : " + J.Texte(demande, "texte", ""));
                    Repondre(ctx, 200, "{}");
                    break;
                case "/photo":
                    string nom = Path.Combine(dossierPhotos, "photo-" + id + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".jpg");
                    File.WriteAllBytes(nom, Convert.FromBase64String(J.Texte(demande, "image", "")));
                    Console.WriteLine("photo " + pc + " " + id + " : " + J.Entier(demande, "largeur", 0) + "x"
                        + J.Entier(demande, "hauteur", 0) + " " + J.Texte(demande, "appli", "") + " \""
                        + J.Texte(demande, "titre", "") + "\" " + J.Texte(demande, "url", "") + " -> " + nom);
                    Repondre(ctx, 200, "{}");
                    break;
                default:
                    Repondre(ctx, 404, "{}");
                    break;
            }
        }

        /// <summary>
        /// Garde l'usage du PC, puis rend les règles de l'enfant, le plus grand usage du jour
        /// d'un PC et les minutes par élément des autres PC additionnées.
        /// </summary>
        private Dictionary<string, object> Synchro(string pc, string id, Dictionary<string, object> enfant,
            Dictionary<string, object> demande)
        {
            string jour = J.Texte(demande, "jour", "");
            string suffixe = "|" + id + "|" + jour;
            usage[pc + suffixe] = J.Entier(demande, "minutes", 0);
            elements[pc + suffixe] = J.Minutes(demande, "elements");
            int minutes = 0;
            foreach (KeyValuePair<string, int> kv in usage)
                if (kv.Key.EndsWith(suffixe, StringComparison.Ordinal)) minutes = Math.Max(minutes, kv.Value);
            Dictionary<string, int> autres = new Dictionary<string, int>();
            foreach (KeyValuePair<string, Dictionary<string, int>> kv in elements)
            {
                if (!kv.Key.EndsWith(suffixe, StringComparison.Ordinal) || kv.Key == pc + suffixe) continue;
                foreach (KeyValuePair<string, int> el in kv.Value)
                {
                    int avant;
                    autres.TryGetValue(el.Key, out avant);
                    autres[el.Key] = avant + el.Value;
                }
            }
            // A photo is asked once for each write of the family file that sets it.
            bool photo = false;
            DateTime ecrit = File.GetLastWriteTimeUtc(famille);
            DateTime deja;
            if (J.Booleen(enfant, "photo") && !(photosDemandees.TryGetValue(id, out deja) && deja == ecrit))
            {
                photosDemandees[id] = ecrit;
                photo = true;
            }
            Console.WriteLine("synchro " + pc + " " + id + " " + jour + " : " + usage[pc + suffixe]
                + " min sur ce PC, " + minutes + " min au plus" + Detail(elements[pc + suffixe])
                + (photo ? ", photo demandee" : ""));
            return new Dictionary<string, object> {
                { "regles", J.Objet(enfant, "regles") }, { "bonus", J.Entier(enfant, "bonus", 0) },
                { "bloque", J.Booleen(enfant, "bloque") }, { "minutes", minutes }, { "autres", autres },
                { "photo", photo },
                { "heure", DateTimeOffset.UtcNow.ToUnixTimeSeconds() } };
        }

        private static string Detail(Dictionary<string, int> el)
        {
            StringBuilder b = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in el) b.Append(", " + kv.Key + " " + kv.Value + " min");
            return b.ToString();
        }

        private static void Repondre(HttpListenerContext ctx, int statut, string json)
        {
            ctx.Response.ContentType = "application/json";
            Envoyer(ctx, statut, Encoding.UTF8.GetBytes(json));
        }

        private static void Envoyer(HttpListenerContext ctx, int statut, byte[] octets)
        {
            try
            {
                ctx.Response.StatusCode = statut;
                ctx.Response.ContentLength64 = octets.Length;
                ctx.Response.OutputStream.Write(octets, 0, octets.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }
    }
}
