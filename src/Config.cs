using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ControleTemps
{
    /// <summary>config.json : le serveur des parents, ce PC et ses comptes d'enfants.</summary>
    public class Config
    {
        public int Format;
        public string Api;
        public string PcId;
        public string PcToken;
        /// <summary>Compte Windows -> identifiant de l'enfant, sans égard à la casse.</summary>
        public Dictionary<string, string> Comptes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Adresse des mises à jour et leur clé publique ; facultatives.</summary>
        public string Maj;
        public string CleMaj;

        /// <summary>Lit config.json ; une exception quand il manque ou ne se lit pas.</summary>
        public static Config Charger(string chemin)
        {
            Dictionary<string, object> o = J.Lire(File.ReadAllText(chemin, Encoding.UTF8));
            if (o == null) throw new InvalidDataException(chemin + " : JSON illisible");
            Config c = new Config();
            c.Format = J.Entier(o, "format", 0);
            c.Api = J.Texte(o, "api", null);
            c.PcId = J.Texte(o, "pc_id", null);
            c.PcToken = J.Texte(o, "pc_token", null);
            Dictionary<string, object> comptes = J.Objet(o, "comptes");
            if (comptes != null)
                foreach (KeyValuePair<string, object> kv in comptes)
                    if (kv.Value is string) c.Comptes[kv.Key] = (string)kv.Value;
            c.Maj = J.Texte(o, "maj", null);
            c.CleMaj = J.Texte(o, "cle_maj", null);
            return c;
        }
    }
}
