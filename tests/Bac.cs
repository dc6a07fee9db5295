/*
 * A simulated Windows around an Agent: its clock, sessions, admin check, screen capture, messages
 * and API transport are delegates that read and write this object's public fields. Nouveau wires
 * them up and builds the Agent. A test then adds sessions with Session, sets Reponse, Rel or
 * Photo, and calls Tour to advance the monotonic clock and run one Agent.Tick. Every call and its
 * effects are logged in the string lists for assertions.
 */
using System;
using System.Collections.Generic;

namespace ControleTemps {
    /// <summary>
    /// Un Windows simulé : une horloge, des sessions, l'API, la fenêtre de premier
    /// plan et le relevé. On y branche des scénarios et on fait avancer le temps.
    /// </summary>
    public class Bac {
        public long Mono = 5000000L;        // horloge interne, toujours croissante (comme GetTickCount64)
        public long Utc;                    // l'UTC qu'elle croit avoir au départ
        public List<InfoSession> Sessions = new List<InfoSession>();
        public HashSet<string> Admins = new HashSet<string>();
        public ResultatCapture Rel;
        public List<string> Msgs = new List<string>();
        public List<string> Coupures = new List<string>();
        public List<string> Fermetures = new List<string>();
        public List<string> Pages = new List<string>();
        public List<string> Requetes = new List<string>();
        public Func<string, string, ReponseApi> Reponse;     // (endpoint, corps) -> réponse
        public string Photo;                                 // l'image que rend la fenêtre au premier plan

        public Systeme Sys;
        public Config Cfg;
        public Agent A;
        public Horloge H;

        public static Bac Nouveau(string compte, string enfantId) {
            Bac b = new Bac();
            b.Utc = Tests.Ts(2026, 11, 30, 17, 0);
            b.Cfg = new Config(); b.Cfg.Format = 2; b.Cfg.Api = "http://127.0.0.1:1";
            b.Cfg.PcId = "pc1"; b.Cfg.PcToken = "pc_TEST";
            if (compte != null) b.Cfg.Comptes[compte] = enfantId;
            b.H = new Horloge();
            b.H.Monotone = delegate { return b.Mono; };
            // UTC moves one unit per 1000 ms of the monotonic clock, with integer division: after
            // Tour(90), Mono is 5 090 000 and this returns Utc + 90.
            b.H.UtcSysteme = delegate { return b.Utc + (b.Mono - 5000000L) / 1000; };
            Api a = new Api("http://127.0.0.1:1");
            // Each request is logged as path plus body; if Reponse is null, a default ReponseApi
            // is returned.
            a.Transport = delegate(string chemin, string jeton, string corps) {
                b.Requetes.Add(chemin + " " + corps);
                return b.Reponse == null ? new ReponseApi() : b.Reponse(chemin, corps);
            };
            Systeme s = new Systeme();
            // Hands out a copy, so the Agent never alters the test's own list.
            s.Sessions = delegate { return new List<InfoSession>(b.Sessions); };
            s.EstAdmin = delegate(int id) {
                foreach (InfoSession x in b.Sessions)
                    if (x.Id == id) return b.Admins.Contains(x.Utilisateur.ToLowerInvariant());
                return false;
            };
            s.Releve = delegate { return b.Rel; };
            // A null Photo simulates a failed capture.
            s.Photo = delegate { return b.Photo == null ? null : new ResultatCapture {
                Appli = "chrome", Titre = "Test", Url = "exemple.fr",
                Image = b.Photo, Largeur = 1280, Hauteur = 720 }; };
            s.Message = delegate(int id, string titre, string texte) { b.Msgs.Add(texte); };
            s.OuvrirSite = delegate(int id, string url) { b.Pages.Add(url); };
            // Logged as "s" plus the id, so session 3 gives "s3".
            s.Couper = delegate(int id) { b.Coupures.Add("s" + id); };
            s.Fermer = delegate(int id) { b.Fermetures.Add("s" + id); };
            b.Sys = s;
            b.A = new Agent(b.Cfg, a, s, b.H);
            return b;
        }

        public InfoSession Session(string nom, int id, bool active, bool verrouillee) {
            InfoSession x = new InfoSession();
            x.Id = id; x.Utilisateur = nom; x.Active = active; x.Verrouillee = verrouillee;
            // A session with the same id is replaced, not duplicated.
            Sessions.RemoveAll(delegate(InfoSession o) { return o.Id == id; });
            Sessions.Add(x);
            return x;
        }

        public void Tour(int secondes) {
            // The 1000L makes the product long, so large second counts cannot overflow int.
            Mono += secondes * 1000L;
            A.Tick();
        }

        /// Une réponse 200 de l'API, construite à partir de son JSON.
        public static ReponseApi Rep(string json) {
            return new ReponseApi { Statut = 200, Json = J.Lire(json) };
        }
    }
}
