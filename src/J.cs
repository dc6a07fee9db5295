using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ControleTemps
{
    /// <summary>
    /// Lecture et écriture du JSON (JavaScriptSerializer), et les petits lecteurs
    /// qui tolèrent une clé absente ou d'un autre type.
    /// </summary>
    public static class J
    {
        private static JavaScriptSerializer Serialiseur()
        {
            // Photos in base64 go past the default limit of about 2 million characters.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>L'objet JSON du texte ; null quand le texte est vide ou n'est pas un objet.</summary>
        public static Dictionary<string, object> Lire(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return Serialiseur().DeserializeObject(json) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        public static string Ecrire(object o)
        {
            return Serialiseur().Serialize(o);
        }

        public static T Lire<T>(string json)
        {
            return Serialiseur().Deserialize<T>(json);
        }

        public static object Valeur(Dictionary<string, object> o, string cle)
        {
            object v;
            return o != null && o.TryGetValue(cle, out v) ? v : null;
        }

        public static Dictionary<string, object> Objet(Dictionary<string, object> o, string cle)
        {
            return Valeur(o, cle) as Dictionary<string, object>;
        }

        public static string Texte(Dictionary<string, object> o, string cle, string defaut)
        {
            return Valeur(o, cle) as string ?? defaut;
        }

        public static bool Booleen(Dictionary<string, object> o, string cle)
        {
            object v = Valeur(o, cle);
            return v is bool && (bool)v;
        }

        /// <summary>Les types qu'un nombre JSON prend à la lecture.</summary>
        private static bool EstNombre(object v)
        {
            return v is int || v is long || v is decimal || v is double;
        }

        public static double Nombre(object v)
        {
            return EstNombre(v) ? Convert.ToDouble(v) : 0.0;
        }

        public static long Long(Dictionary<string, object> o, string cle, long defaut)
        {
            object v = Valeur(o, cle);
            return EstNombre(v) ? (long)Nombre(v) : defaut;
        }

        public static int Entier(Dictionary<string, object> o, string cle, int defaut)
        {
            return Entier(Valeur(o, cle), defaut);
        }

        public static int Entier(object v, int defaut)
        {
            return EstNombre(v) ? (int)Nombre(v) : defaut;
        }

        public static List<object> Liste(Dictionary<string, object> o, string cle)
        {
            return Liste(Valeur(o, cle));
        }

        /// <summary>Les éléments d'un tableau JSON ; vide pour tout le reste.</summary>
        public static List<object> Liste(object v)
        {
            List<object> l = new List<object>();
            if (v is IEnumerable && !(v is string) && !(v is IDictionary))
                foreach (object x in (IEnumerable)v) l.Add(x);
            return l;
        }

        /// <summary>Un objet JSON de nombres, comme {"yt": 12}.</summary>
        public static Dictionary<string, int> Minutes(Dictionary<string, object> o, string cle)
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            Dictionary<string, object> x = Objet(o, cle);
            if (x != null)
                foreach (KeyValuePair<string, object> kv in x) d[kv.Key] = Entier(kv.Value, 0);
            return d;
        }
    }
}
