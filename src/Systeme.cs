using System;
using System.Collections.Generic;
using System.Threading;

namespace ControleTemps
{
    /// <summary>
    /// Ce que l'agent demande au poste : les sessions, le relevé de l'écran d'une
    /// session, les messages et la coupure. Windows() le joint à Win et Capture.
    /// </summary>
    public class Systeme
    {
        public Func<List<InfoSession>> Sessions;
        public Func<int, bool> EstAdmin;
        /// <summary>null quand rien n'a pu être lu.</summary>
        public Func<int, ResultatCapture> Releve;
        /// <summary>Le relevé avec l'image de la fenêtre ; null quand rien n'a pu être lu.</summary>
        public Func<int, ResultatCapture> Photo;
        /// <summary>(session, titre, texte)</summary>
        public Action<int, string, string> Message;
        public Action<int, string> OuvrirSite;
        public Action<int> Couper;
        public Action<int> Fermer;

        public static Systeme Windows()
        {
            Systeme s = new Systeme();
            s.Sessions = Win.ListerSessions;
            s.EstAdmin = Win.EstAdministrateur;
            s.Releve = delegate(int id) { return Capture.DansSession(id, false); };
            s.Photo = delegate(int id) { return Capture.DansSession(id, true); };
            s.Message = delegate(int id, string titre, string texte)
            {
                // The message box blocks until it is closed or times out, so it gets its own
                // thread.
                Thread t = new Thread(delegate()
                {
                    try { Win.Message(id, titre, texte, 60); }
                    catch (Exception e) { Journal.Ecrire("Message impossible : " + e.Message); }
                });
                t.IsBackground = true;
                t.Start();
            };
            s.OuvrirSite = Win.OuvrirSite;
            s.Couper = Win.Deconnecter;
            s.Fermer = Win.FermerSession;
            return s;
        }
    }
}
