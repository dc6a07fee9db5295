using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ControleTemps.Stubs;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace ControleTemps
{
    /// <summary>Les règles sur lesquelles repose ce que fait l'agent.</summary>
    public partial class Tests
    {
        private static Regles Liste(string liste, string plus)
        {
            return ControleTemps.Regles.Lire(J.Lire(Regles(",\"liste\":[" + liste + "]" + plus)));
        }

        private const string YouTube = "{\"cle\":\"yt\",\"type\":\"site\",\"valeur\":\"youtube.com\",\"nom\":\"YouTube\",\"minutes\":20,\"compte_dans_temps\":true}";

        [Fact]
        public void Classer_choisit_le_site_exact_puis_le_mot_cle_puis_le_titre()
        {
            Regles r = Liste(YouTube + ",{\"cle\":\"tr\",\"type\":\"site\",\"valeur\":\"traduction.example\",\"minutes\":-1,\"compte_dans_temps\":true}", "");
            ResultatCapture w = new ResultatCapture { Appli = "firefox", FenetreVue = true,
                Url = "https://traduction.example/?u=https://youtube.com/watch" };
            Assert.Equal("tr", Moteur.Classer(w, r).Element.Cle);
            w.Url = "https://relais.example/?u=youtube.com/watch";
            Assert.Equal("yt", Moteur.Classer(w, r).Element.Cle);
            w.Url = "https://notyoutube.com/";
            Assert.Equal(TypeClassement.HorsListe, Moteur.Classer(w, r).Type);
            // Address bar not readable: the title names the page.
            w.UrlFiable = false;
            w.Titre = "Chats - YouTube";
            Assert.Equal("yt", Moteur.Classer(w, r).Element.Cle);
        }

        [Fact]
        public void Classer_prend_la_pire_fenetre_et_vide_l_ecran_inactif_sauf_video_ou_manette()
        {
            Regles r = Liste("{\"cle\":\"jeu\",\"type\":\"appli\",\"valeur\":\"jeu\",\"nom\":\"Le jeu\",\"minutes\":0,\"compte_dans_temps\":true}", "");
            ResultatCapture w = new ResultatCapture { Appli = "chrome", FenetreVue = true, Url = "https://fr.wikipedia.org/" };
            w.Autres.Add(new ResultatCapture { Appli = "jeu.exe", Titre = "Le jeu", FenetreVue = true });
            Assert.Equal("jeu", Moteur.Classer(w, r).Element.Cle);
            w.Inactif = 400;
            Classement c = Moteur.Classer(w, r);
            Assert.True(c.Type == TypeClassement.Vide && c.VideParInactivite);
            Assert.Equal(TypeClassement.Element, Moteur.Classer(w, r, true).Type);
            w.Url = "https://m.youtube.com/watch?v=1";
            Assert.Equal(TypeClassement.Element, Moteur.Classer(w, r).Type);
            w.Url = "https://notyoutube.com/";
            w.Autres[0].PleinEcran = true;
            Assert.Equal(TypeClassement.Element, Moteur.Classer(w, r).Type);
            Assert.Equal(TypeClassement.Inconnu, Moteur.Classer(null, r).Type);
            Assert.Equal(TypeClassement.Inconnu, Moteur.Classer(new ResultatCapture { FenetreVue = true }, r).Type);
        }

        [Fact]
        public void Classer_note_un_programme_douteux_et_l_agent_le_signale_une_fois()
        {
            // An app that would be free time, unsigned and outside the system folders.
            Regles r = Liste("{\"cle\":\"dev\",\"type\":\"appli\",\"valeur\":\"devoirs\",\"minutes\":-1,\"compte_dans_temps\":false}", "");
            ResultatCapture w = new ResultatCapture { Appli = "devoirs.exe", FenetreVue = true, Chemin = "D:\\jeux\\devoirs.exe" };
            Classement c = Moteur.Classer(w, r);
            Assert.Equal(TypeClassement.HorsListe, c.Type);
            Assert.Equal("douteux:devoirs", c.Note);
            w.Signe = true;
            w.Editeur = "Editeur";
            Assert.Equal("dev", Moteur.Classer(w, r).Element.Cle);

            Bac b = Poste("{\"regles\":" + Regles("") + "}");
            b.Rel = new ResultatCapture { Appli = "explorer.exe", Classe = "Progman", FenetreVue = true, Chemin = "D:\\x\\explorer.exe" };
            b.Tour(0);
            b.Tour(60);
            Assert.Equal(1, Compter(b.Requetes, "Programme douteux : explorer"));
        }

        [Fact]
        public void PageSure_et_CorrespondSite()
        {
            Assert.True(Moteur.PageSure("https://ecole.example.org/devoirs?a=1&b=2"));
            foreach (string u in new[] { "http://ecole.example.org", "https://10.0.0.1/", "https://localhost/",
                    "https://ecole.example.org/setup.EXE", "https://ecole.example.org/%2e", "https://ecole.example.org:8443/",
                    "https://a@ecole.example.org/", "https://ecole.example.org/a&b" })
                Assert.False(Moteur.PageSure(u), u);
            ElementRegle yt = new ElementRegle { Type = "site", Valeur = "youtube.com" };
            Assert.True(Moteur.CorrespondSite("https://m.youtube.com/watch", "", yt));
            Assert.False(Moteur.CorrespondSite("https://notyoutube.com/", "", yt));
            ElementRegle dev = new ElementRegle { Type = "site", Valeur = "example.org/devoirs", Nom = "Devoirs" };
            Assert.True(Moteur.CorrespondSite("example.org/devoirs/maths", "", dev));
            Assert.False(Moteur.CorrespondSite("example.org/devoirsx", "", dev));
            Assert.True(Moteur.CorrespondSite("https://example.org", "Fractions - Devoirs", dev));
        }

        [Fact]
        public void Gardien_previent_tolere_15_secondes_puis_coupe_et_espace_les_tolerances()
        {
            Regles r = Liste("{\"cle\":\"jeu\",\"type\":\"appli\",\"valeur\":\"jeu\",\"nom\":\"Le jeu\",\"minutes\":0}", "");
            Classement interdit = Classement.De(TypeClassement.Element);
            interdit.Element = r.Liste[0];
            HeureLocale h = new HeureLocale { JourSemaine = 1, Minute = 600, Jour = "2026-11-30" };
            Calcul reste = Moteur.Calculer(r, h, 0, 10);
            Gardien g = new Gardien();
            Func<long, Classement, ActionGarde> evaluer = delegate(long t, Classement c)
            {
                return g.Evaluer(new EntreeGarde { Regles = r, Heure = h, Classement = c, Calcul = reste, Maintenant = t }).Action;
            };
            Assert.Equal(ActionGarde.Prevenir, evaluer(1000, interdit));
            Assert.Equal(ActionGarde.Rien, evaluer(1014, interdit));
            Assert.Equal(ActionGarde.Couper, evaluer(1015, interdit));
            Assert.Equal(ActionGarde.Rien, evaluer(1020, Classement.De(TypeClassement.HorsListe)));
            // A new breach within 300 s of the last warning gets no second tolerance.
            Assert.Equal(ActionGarde.Couper, evaluer(1200, interdit));
            Assert.Equal(ActionGarde.Prevenir, evaluer(1300, interdit));
            // At opening with the quota spent and no tolerance left, a visible window is cut at once.
            Verdict v = g.Evaluer(new EntreeGarde { Regles = r, Heure = h, Classement = Classement.De(TypeClassement.HorsListe),
                Calcul = Moteur.Calculer(r, h, 0, 60), Maintenant = 1310, Ouverture = true });
            Assert.Equal(ActionGarde.Couper, v.Action);
        }

        [Fact]
        public void Compteur_fusionne_sans_baisser_arrondit_et_purge()
        {
            Compteur c = new Compteur();
            c.Ajouter("2026-11-30", 150);
            c.FusionnerMinutes("2026-11-30", 3);
            Assert.Equal(180.0, c.Get("2026-11-30"));
            c.FusionnerMinutes("2026-11-30", 1);
            Assert.Equal(180.0, c.Get("2026-11-30"));
            c.Ajouter("2026-11-30", 59.9);
            Assert.Equal(3, c.Minutes("2026-11-30"));
            c.Ajouter("2026-11-22|yt", 60);
            c.Purger("2026-11-23");
            Assert.Equal(new[] { "2026-11-30" }, c.Secondes.Keys);
        }

        private const string BaseMaj = "http://127.0.0.1:9/maj/";

        /// <summary>Un version.json signé par la clé du test pour ce contenu.</summary>
        private static byte[] VersionJson(ECPrivateKeyParameters cle, string version, long seq, byte[] contenu)
        {
            return Encoding.UTF8.GetBytes(Publication.VersionJson(cle, version, seq, contenu, BaseMaj + "v.exe"));
        }

        [Fact]
        public void MiseAJour_accepte_la_bonne_signature_et_refuse_un_octet_change_ou_un_seq_vu()
        {
            ECPrivateKeyParameters cle = Publication.Cle(Path.Combine(dossier, "cle.txt"));
            MiseAJourSignee m = new MiseAJourSignee(dossier, Path.Combine(dossier, "a.exe"), "1.0.0", 5,
                Publication.ClePublique(cle), BaseMaj);
            byte[] bon = VersionJson(cle, "1.1.0", 6, new byte[] { 1 });
            Assert.Equal("accepte", m.Evaluer(bon).Code);
            Dictionary<string, object> o = J.Lire(Encoding.UTF8.GetString(bon));
            byte[] sig = Convert.FromBase64String((string)o["signature_b64"]);
            sig[10] ^= 1;
            o["signature_b64"] = Convert.ToBase64String(sig);
            Assert.Equal("refuse_signature", m.Evaluer(Encoding.UTF8.GetBytes(J.Ecrire(o))).Code);
            Assert.Equal("aucune", m.Evaluer(VersionJson(cle, "1.0.1", 5, new byte[] { 1 })).Code);
            Assert.Equal("refuse_seq", m.Evaluer(VersionJson(cle, "0.9.0", 4, new byte[] { 1 })).Code);
        }

        [Fact]
        public void MiseAJour_installe_puis_revient_en_arriere_apres_trois_demarrages_rates()
        {
            ECPrivateKeyParameters cle = Publication.Cle(Path.Combine(dossier, "cle.txt"));
            string exe = Path.Combine(dossier, "ControleTemps.exe");
            File.WriteAllText(exe, "v1");
            byte[] v2 = Encoding.UTF8.GetBytes("v2");
            MiseAJourSignee m1 = new MiseAJourSignee(dossier, exe, "1.0.0", 1, Publication.ClePublique(cle), BaseMaj);
            m1.Telechargeur = delegate(string url, int max, int delai)
            {
                return url.StartsWith(BaseMaj + "version.json?") ? VersionJson(cle, "2.0.0", 2, v2) : v2;
            };
            Assert.True(m1.VerifierEtInstaller().Installee);
            Assert.Equal("v2", File.ReadAllText(exe));
            Assert.Equal("v1", File.ReadAllText(exe + ".ancien"));
            Assert.True(File.Exists(Path.Combine(dossier, "pending.json")));

            MiseAJourSignee m2 = new MiseAJourSignee(dossier, exe, "2.0.0", 2, Publication.ClePublique(cle), BaseMaj);
            Assert.False(m2.DemarrageEnCours());
            Assert.False(m2.DemarrageEnCours());
            Assert.True(m2.DemarrageEnCours());
            Assert.Equal("v1", File.ReadAllText(exe));
            Assert.Equal("v2", File.ReadAllText(exe + ".echoue"));
            Assert.Equal("refuse_liste_noire", m1.Evaluer(VersionJson(cle, "2.0.0", 3, v2)).Code);
        }

        [Fact]
        public void Journal_tourne_au_dela_d_un_mega_octet()
        {
            Journal.Muet = false;
            File.WriteAllText(Chemins.Journal, new string('x', 1048577));
            Journal.Ecrire("ligne");
            Assert.Equal(1048577, new FileInfo(Chemins.Journal + ".old").Length);
            Assert.EndsWith("ligne" + Environment.NewLine, File.ReadAllText(Chemins.Journal));
        }

        [Fact]
        public void Config_lit_le_fichier_et_refuse_un_fichier_absent_ou_illisible()
        {
            File.WriteAllText(Chemins.Config, "{\"format\":2,\"api\":\"http://127.0.0.1:8089\",\"pc_id\":\"pc1\",\"pc_token\":\"t\","
                + "\"comptes\":{\"Leo\":\"e1\"},\"maj\":\"" + BaseMaj + "\",\"cle_maj\":\"k\"}");
            Config c = Config.Charger(Chemins.Config);
            Assert.Equal("e1", c.Comptes["LEO"]);
            Assert.Equal(BaseMaj, c.Maj);
            Assert.Equal("k", c.CleMaj);
            File.WriteAllText(Chemins.Config, "pas du json");
            Assert.ThrowsAny<Exception>(delegate { Config.Charger(Chemins.Config); });
            Assert.ThrowsAny<Exception>(delegate { Config.Charger(Path.Combine(dossier, "absent.json")); });
        }

        [Fact]
        public void Le_serveur_simule_rend_les_minutes_des_autres_postes()
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            string famille = Path.Combine(dossier, "famille.json");
            File.WriteAllText(famille, "{\"pcs\":{\"pc1\":\"a\",\"pc2\":\"b\"},\"enfants\":{\"e1\":{\"regles\":" + Regles("") + "}}}");
            ServeurParents s = new ServeurParents(port, famille, null);
            s.Demarrer();
            try
            {
                Api api = new Api("http://127.0.0.1:" + port);
                Func<string, string, int, int, ReponseApi> synchro = delegate(string pc, string jeton, int minutes, int yt)
                {
                    return api.Envoyer("synchro", jeton, new Dictionary<string, object> { { "pc", pc }, { "enfant", "e1" },
                        { "jour", "2026-11-30" }, { "minutes", minutes }, { "elements", new Dictionary<string, int> { { "yt", yt } } } });
                };
                Assert.Equal(401, synchro("pc1", "b", 10, 2).Statut);
                Assert.Equal(200, synchro("pc2", "b", 30, 4).Statut);
                ReponseApi r = synchro("pc1", "a", 10, 2);
                Assert.Equal(30, J.Entier(r.Json, "minutes", 0));
                Assert.Equal(4, J.Minutes(r.Json, "autres")["yt"]);
                Assert.Equal(60, J.Entier(J.Objet(r.Json, "regles"), "semaine_min", 0));
            }
            finally { s.Arreter(); }
        }
    }
}
