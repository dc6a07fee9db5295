using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

// Chemins and Journal are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ControleTemps
{
    /// <summary>
    /// Ce que fait l'agent, à travers Bac, comme le programme joint les parties, puis les
    /// règles sur lesquelles cela repose (TestsRegles.cs). Chaque test a son dossier de
    /// données.
    /// </summary>
    public partial class Tests : IDisposable
    {
        private readonly string dossier;

        public Tests()
        {
            dossier = Path.Combine(Path.GetTempPath(), "ct-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            Chemins.Surcharge = dossier;
            Journal.Muet = true;
        }

        public void Dispose()
        {
            Chemins.Surcharge = null;
            try { Directory.Delete(dossier, true); } catch (Exception) { }
        }

        /// <summary>Heure locale du poste → secondes UTC.</summary>
        public static long Ts(int annee, int mois, int jour, int heure, int minute)
        {
            return new DateTimeOffset(new DateTime(annee, mois, jour, heure, minute, 0, DateTimeKind.Local)).ToUnixTimeSeconds();
        }

        /// <summary>Des règles de 60 minutes en semaine, plus ce qu'ajoute le test.</summary>
        private static string Regles(string plus)
        {
            return "{\"mode\":\"semaine\",\"semaine_min\":60,\"weekend_min\":60" + plus + "}";
        }

        /// <summary>Un Bac dont le serveur répond toujours ce JSON à la synchro.</summary>
        private static Bac Poste(string reponse)
        {
            Bac b = Bac.Nouveau("leo", "e1");
            b.Session("leo", 1, true, false);
            b.Rel = new ResultatCapture { Appli = "chrome", Titre = "Castor", Url = "https://fr.wikipedia.org/wiki/Castor", FenetreVue = true };
            b.Reponse = delegate(string chemin, string corps) { return Bac.Rep(chemin == "synchro" ? reponse : "{}"); };
            return b;
        }

        private static int Compter(List<string> l, string morceau)
        {
            return l.FindAll(delegate(string x) { return x.Contains(morceau); }).Count;
        }

        [Fact]
        public void Avertit_a_10_5_1_minutes_puis_coupe_au_quota()
        {
            Bac b = Poste("{\"regles\":" + Regles("") + ",\"minutes\":45}");
            b.Tour(0);
            for (int i = 0; i < 14; i++) b.Tour(60);
            Assert.Empty(b.Coupures);
            b.Tour(60);
            Assert.Equal(new[] { "Il te reste 15 minutes aujourd'hui.", "Plus que 10 minute(s) aujourd'hui.",
                "Plus que 5 minute(s) aujourd'hui.", "Plus que 1 minute(s) aujourd'hui.", "Temps fini pour aujourd'hui." }, b.Msgs);
            Assert.Equal(new[] { "s1" }, b.Coupures);
            Assert.Equal(1, Compter(b.Requetes, "evenement {\"pc\":\"pc1\",\"enfant\":\"e1\",\"texte\":\"Temps fini"));
        }

        [Fact]
        public void Ouverture_avec_le_quota_fini_ouvre_la_page_puis_coupe_apres_la_tolerance()
        {
            Bac b = Poste("{\"regles\":" + Regles(",\"page_ouverture\":\"https://ecole.example.org\"") + ",\"minutes\":60}");
            b.Tour(0);
            Assert.Equal(new[] { "Temps fini pour aujourd'hui." }, b.Msgs);
            Assert.Equal(new[] { "https://ecole.example.org" }, b.Pages);
            b.Tour(10);
            Assert.Empty(b.Coupures);
            b.Tour(6);
            Assert.Equal(new[] { "s1" }, b.Coupures);
        }

        [Fact]
        public void Un_element_interdit_est_prevenu_puis_coupe()
        {
            Bac b = Poste("{\"regles\":" + Regles(",\"liste\":[{\"cle\":\"jeu\",\"type\":\"appli\",\"valeur\":\"jeu\","
                + "\"nom\":\"Le jeu\",\"minutes\":0,\"compte_dans_temps\":true}]") + "}");
            b.Rel = new ResultatCapture { Appli = "Jeu.exe", Titre = "Le jeu", FenetreVue = true };
            b.Tour(0);
            Assert.Equal(new[] { "Le jeu n'est pas permis. Ferme-le, sinon la session se ferme dans 15 secondes." }, b.Msgs);
            b.Tour(10);
            Assert.Empty(b.Coupures);
            b.Tour(6);
            Assert.Equal(new[] { "s1" }, b.Coupures);
            Assert.Equal(1, Compter(b.Requetes, "Le jeu interdit"));
        }

        [Fact]
        public void Bloque_ferme_la_session_signale_une_fois_puis_la_reconnexion()
        {
            Bac b = Poste("{\"regles\":" + Regles("") + ",\"bloque\":true}");
            b.Tour(0);
            Assert.Equal(new[] { "s1" }, b.Fermetures);
            Assert.Empty(b.Coupures);
            for (int i = 0; i < 4; i++) b.Tour(60);
            Assert.Equal(5, b.Fermetures.Count);
            Assert.Equal(1, Compter(b.Requetes, "evenement "));
            b.Tour(60);
            Assert.Equal(2, Compter(b.Requetes, "evenement "));
            Assert.Equal(1, Compter(b.Requetes, "Tentative de reconnexion"));
        }

        [Fact]
        public void La_synchro_prend_regles_minutes_et_heure_et_garde_les_regles_sans_serveur()
        {
            long heure = Ts(2026, 11, 30, 18, 0);
            Bac b = Poste("{\"regles\":" + Regles(",\"semaine_min\":31,\"liste\":[{\"cle\":\"yt\",\"type\":\"site\","
                + "\"valeur\":\"youtube.com\",\"nom\":\"YouTube\",\"minutes\":30,\"compte_dans_temps\":true}]")
                + ",\"minutes\":20,\"autres\":{\"yt\":26},\"heure\":" + heure + "}");
            b.Rel.Url = "https://www.youtube.com/watch?v=1";
            b.Tour(0);
            Assert.StartsWith("synchro {\"pc\":\"pc1\",\"enfant\":\"e1\",\"jour\":\"2026-11-30\",\"minutes\":0", b.Requetes[0]);
            Assert.Equal(new[] { "Il te reste 11 minutes aujourd'hui.", "YouTube : plus que 4 minute(s) aujourd'hui." }, b.Msgs);
            b.Reponse = null;
            b.Tour(60);
            b.Rel.Url = "https://fr.wikipedia.org/";
            for (int i = 0; i < 5; i++) b.Tour(60);
            Assert.Contains("\"elements\":{\"yt\":1}", b.Requetes[2]);
            Assert.Equal("Plus que 5 minute(s) aujourd'hui.", b.Msgs[b.Msgs.Count - 1]);
            Assert.Equal(heure + 360, b.H.Maintenant());
        }

        [Fact]
        public void Une_photo_demandee_est_envoyee()
        {
            Bac b = Poste("{\"regles\":" + Regles("") + ",\"photo\":true}");
            b.Photo = "aW1hZ2U=";
            b.Tour(0);
            Assert.Equal(1, Compter(b.Requetes, "photo {\"pc\":\"pc1\",\"enfant\":\"e1\",\"image\":\"aW1hZ2U=\",\"largeur\":1280,\"hauteur\":720"));
        }

        [Fact]
        public void Les_minutes_restent_pour_un_nouvel_agent()
        {
            Bac b = Poste("{\"regles\":" + Regles("") + "}");
            b.Tour(0);
            for (int i = 0; i < 10; i++) b.Tour(60);
            Bac b2 = Poste("{\"regles\":" + Regles("") + "}");
            b2.Tour(0);
            Assert.Contains("\"minutes\":10", b2.Requetes[0]);
            Assert.Equal("Il te reste 50 minutes aujourd'hui.", b2.Msgs[0]);
        }

        [Fact]
        public void Le_programme_tourne_avec_sa_config_et_s_arrete_sans()
        {
            int lus = 0;
            Systeme s = new Systeme();
            s.Sessions = delegate { lus++; return new List<InfoSession>(); };
            ManualResetEvent arret = new ManualResetEvent(true);
            Assert.Equal(2, Program.Executer(s, arret));
            Assert.Equal(0, lus);
            File.WriteAllText(Chemins.Config, "{\"format\":2,\"api\":\"http://127.0.0.1:1\",\"pc_id\":\"pc1\",\"pc_token\":\"t\",\"comptes\":{}}");
            Assert.Equal(0, Program.Executer(s, arret));
            Assert.Equal(1, lus);
            Assert.True(File.Exists(Chemins.Etat));
        }
    }
}
