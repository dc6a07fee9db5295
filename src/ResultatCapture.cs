using System.Collections.Generic;

namespace ControleTemps
{
    /// <summary>Résultat d'une capture (fenêtre ou poste entier).</summary>
    public class ResultatCapture
    {
        /// <summary>
        /// All string fields start empty rather than null, so readers need no null checks.
        /// </summary>
        public int Largeur;
        public int Hauteur;
        public int Inactif;
        public bool FenetreVue;
        public bool Signe;
        public int Manettes;
        public string Appli = "";
        public string Titre = "";
        public string Url = "";
        public string Image = "";
        public string Classe = "";
        public string Chemin = "";
        public string Editeur = "";
        public bool PleinEcran;
        public bool Navigateur;
        /// <summary>
        /// Starts true and stays true unless the capture lowers it.
        /// </summary>
        public bool UrlFiable = true;
        /// <summary>
        /// -1 is the starting value, distinct from any real packet count of zero or more.
        /// </summary>
        public long ManettePaquets = -1L;
        public List<ResultatCapture> Autres = new List<ResultatCapture>();
    }
}
