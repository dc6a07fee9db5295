// Stand-in for the Windows station, which does not exist off Windows: a Systeme whose sessions
// and screen readings come from a station file (poste.json) re-read on every call. Messages and
// opened pages are printed; Couper marks the session inactive in the file and Fermer removes it.
// Photo gives the reading with a blank placeholder image of its size. It runs the agent's own
// loop, Program.Executer, with its folder as the agent's data folder.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;

namespace ControleTemps.Stubs
{
    /// <summary>
    /// Le poste simulé. Fichier poste :
    /// {"sessions":[{"id":1,"utilisateur":"leo","active":true,"verrouillee":false,"admin":false,
    /// "releve":{champs de ResultatCapture}}]}
    /// </summary>
    public static class PosteSimule
    {
        /// <summary>config.json, poste.json, etat.json et journal.log sont dans le dossier.</summary>
        public static int Executer(string dossier, WaitHandle arret)
        {
            Chemins.Surcharge = Path.GetFullPath(dossier);
            Journal.VersConsole = true;
            return Program.Executer(Systeme(Path.Combine(Chemins.Surcharge, "poste.json")), arret);
        }

        public static Systeme Systeme(string fichier)
        {
            Systeme s = new Systeme();
            s.Sessions = delegate()
            {
                List<InfoSession> l = new List<InfoSession>();
                foreach (Dictionary<string, object> d in Sessions(Lire(fichier)))
                    l.Add(new InfoSession {
                        Id = J.Entier(d, "id", 0), Utilisateur = J.Texte(d, "utilisateur", ""),
                        Active = J.Booleen(d, "active"), Verrouillee = J.Booleen(d, "verrouillee") });
                return l;
            };
            s.EstAdmin = delegate(int id) { return J.Booleen(Session(fichier, id), "admin"); };
            s.Releve = delegate(int id) { return Releve(fichier, id); };
            s.Photo = delegate(int id)
            {
                ResultatCapture r = Releve(fichier, id);
                if (r != null) r.Image = ImageVide(r.Largeur, r.Hauteur);
                return r;
            };
            s.Message = delegate(int id, string titre, string texte)
            {
                Console.WriteLine("[session " + id + "] message \"" + titre + "\" : " + texte);
            };
            s.OuvrirSite = delegate(int id, string url) { Console.WriteLine("[session " + id + "] page ouverte : " + url); };
            s.Couper = delegate(int id)
            {
                Console.WriteLine("[session " + id + "] deconnectee");
                Changer(fichier, id, delegate(List<object> l, Dictionary<string, object> d) { d["active"] = false; });
            };
            s.Fermer = delegate(int id)
            {
                Console.WriteLine("[session " + id + "] fermee");
                Changer(fichier, id, delegate(List<object> l, Dictionary<string, object> d) { l.Remove(d); });
            };
            return s;
        }

        private static Dictionary<string, object> Lire(string fichier)
        {
            return J.Lire(File.ReadAllText(fichier, Encoding.UTF8));
        }

        private static IEnumerable<Dictionary<string, object>> Sessions(Dictionary<string, object> poste)
        {
            foreach (object o in J.Liste(poste, "sessions"))
                if (o is Dictionary<string, object>) yield return (Dictionary<string, object>)o;
        }

        private static Dictionary<string, object> Session(string fichier, int id)
        {
            foreach (Dictionary<string, object> d in Sessions(Lire(fichier)))
                if (J.Entier(d, "id", 0) == id) return d;
            return null;
        }

        private static ResultatCapture Releve(string fichier, int id)
        {
            Dictionary<string, object> r = J.Objet(Session(fichier, id), "releve");
            return r == null ? null : J.Lire<ResultatCapture>(J.Ecrire(r));
        }

        private static void Changer(string fichier, int id, Action<List<object>, Dictionary<string, object>> changement)
        {
            Dictionary<string, object> poste = Lire(fichier);
            List<object> l = J.Liste(poste, "sessions");
            foreach (Dictionary<string, object> d in Sessions(poste))
                if (J.Entier(d, "id", 0) == id) { changement(l, d); break; }
            poste["sessions"] = l;
            File.WriteAllText(fichier, J.Ecrire(poste), new UTF8Encoding(false));
        }

        /// <summary>Une image JPEG blanche de la taille de la fenêtre, en base64.</summary>
        private static string ImageVide(int largeur, int hauteur)
        {
            using (Bitmap b = new Bitmap(Math.Max(1, largeur), Math.Max(1, hauteur)))
            using (Graphics g = Graphics.FromImage(b))
            using (MemoryStream m = new MemoryStream())
            {
                g.Clear(Color.White);
                b.Save(m, ImageFormat.Jpeg);
                return Convert.ToBase64String(m.ToArray());
            }
        }
    }
}
