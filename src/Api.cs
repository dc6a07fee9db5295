using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace ControleTemps
{
    /// <summary>La réponse du serveur des parents : Statut 0 quand il n'a pas répondu.</summary>
    public class ReponseApi
    {
        public int Statut;
        public Dictionary<string, object> Json;
    }

    /// <summary>
    /// Le serveur des parents : un POST JSON par appel, avec le jeton du PC. Transport
    /// peut être remplacé (tests, poste simulé).
    /// </summary>
    public class Api
    {
        public const int DelaiMs = 15000;

        private readonly string baseUrl;

        /// <summary>(chemin, jeton, corps) -> réponse.</summary>
        public Func<string, string, string, ReponseApi> Transport;

        public Api(string baseUrl)
        {
            this.baseUrl = (baseUrl ?? "").TrimEnd('/');
            Transport = PostHttp;
        }

        /// <summary>Envoie le corps en JSON à baseUrl/chemin.</summary>
        public ReponseApi Envoyer(string chemin, string jeton, object corps)
        {
            return Transport(chemin, jeton, J.Ecrire(corps)) ?? new ReponseApi();
        }

        private ReponseApi PostHttp(string chemin, string jeton, string corps)
        {
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(baseUrl + "/" + chemin);
                r.Method = "POST";
                r.ContentType = "application/json; charset=utf-8";
                r.Headers[HttpRequestHeader.Authorization] = "Bearer " + jeton;
                r.Timeout = DelaiMs; r.ReadWriteTimeout = DelaiMs;
                byte[] octets = Encoding.UTF8.GetBytes(corps);
                using (Stream s = r.GetRequestStream()) s.Write(octets, 0, octets.Length);
                HttpWebResponse rep;
                try { rep = (HttpWebResponse)r.GetResponse(); }
                catch (WebException e)
                {
                    // An HTTP error status is still an answer from the server.
                    rep = e.Response as HttpWebResponse;
                    if (rep == null) return new ReponseApi();
                }
                using (rep)
                using (StreamReader lecteur = new StreamReader(rep.GetResponseStream(), Encoding.UTF8))
                    return new ReponseApi { Statut = (int)rep.StatusCode, Json = J.Lire(lecteur.ReadToEnd()) };
            }
            catch (Exception) { return new ReponseApi(); }
        }
    }
}
