using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ControleTemps
{
    /// <summary>
    /// La boucle de l'agent. À chaque Tick, pour chaque session d'enfant : la synchro
    /// avec le serveur des parents, le relevé de l'écran, le compte des minutes, le
    /// verdict du Gardien et ce qu'il demande, les avertissements et les signalements.
    /// L'état des enfants est gardé dans Chemins.Etat.
    /// </summary>
    public class Agent
    {
        public const string Titre = "Contrôle du temps";
        public const int SynchroSecondes = 60;
        public const int JoursGardes = 7;
        private static readonly int[] Seuils = { 10, 5, 1 };

        /// <summary>Ce qu'on sait d'un enfant ; tout sauf les deux derniers champs est gardé.</summary>
        private class Enfant
        {
            public string Id;
            public Dictionary<string, object> ReglesJson;
            public Regles Regles;
            public int Bonus;
            public bool Bloque;
            /// <summary>Minutes du jour de chaque élément sur les autres PC.</summary>
            public Dictionary<string, int> Autres = new Dictionary<string, int>();
            public Compteur Usage = new Compteur();
            /// <summary>Secondes de chaque élément, sous jour + "|" + cle.</summary>
            public Compteur Elements = new Compteur();
            public HashSet<string> Marques = new HashSet<string>();
            public long DerniereSynchro = -1;
            public bool PhotoDemandee;
        }

        private class EtatSession
        {
            public Enfant Enfant;
            public Gardien Gardien = new Gardien();
            public Suivi Suivi;
            public bool Actif;
            public bool Juge;
            public int Rates;
            public long Paquets = -1L;
        }

        private readonly Config cfg;
        private readonly Api api;
        private readonly Systeme sys;
        private readonly Horloge horloge;
        private readonly Dictionary<string, Enfant> enfants = new Dictionary<string, Enfant>();
        private readonly Dictionary<int, EtatSession> sessions = new Dictionary<int, EtatSession>();
        private long dernierTick = -1;

        /// <summary>Vrai quand le serveur a répondu à la dernière synchro.</summary>
        public bool ServeurRepond;
        /// <summary>Appelé après chaque synchro réussie.</summary>
        public Action SynchroReussie;

        public Agent(Config cfg, Api api, Systeme sys, Horloge horloge)
        {
            this.cfg = cfg;
            this.api = api;
            this.sys = sys;
            this.horloge = horloge;
            Charger();
        }

        public void Tick()
        {
            long mono = horloge.Monotone();
            double dt = dernierTick < 0 ? 0.0 : Math.Max(0.0, Math.Min(60.0, (mono - dernierTick) / 1000.0));
            dernierTick = mono;
            List<InfoSession> liste;
            try { liste = sys.Sessions(); }
            catch (Exception e) { Journal.Ecrire("Liste des sessions illisible : " + e.Message); return; }
            HashSet<int> vues = new HashSet<int>();
            foreach (InfoSession s in liste)
            {
                string id;
                if (s.Utilisateur == null || !cfg.Comptes.TryGetValue(s.Utilisateur, out id)
                        || sys.EstAdmin(s.Id)) continue;
                vues.Add(s.Id);
                Enfant e = EnfantDe(id);
                EtatSession es;
                if (!sessions.TryGetValue(s.Id, out es) || es.Enfant != e)
                {
                    es = new EtatSession { Enfant = e, Suivi = new Suivi(e.Marques) };
                    sessions[s.Id] = es;
                }
                if (!s.Active || s.Verrouillee) { es.Actif = false; es.Juge = false; continue; }
                try { Surveiller(s.Id, es, dt, mono); }
                catch (Exception x) { Journal.Ecrire("Session " + s.Id + " : " + x.Message); }
            }
            foreach (int id in new List<int>(sessions.Keys))
                if (!vues.Contains(id)) sessions.Remove(id);
            Sauver();
        }

        private Enfant EnfantDe(string id)
        {
            Enfant e;
            if (!enfants.TryGetValue(id, out e)) enfants[id] = e = new Enfant { Id = id };
            return e;
        }

        private void Surveiller(int id, EtatSession es, double dt, long mono)
        {
            Enfant e = es.Enfant;
            bool ouvre = !es.Actif;
            es.Actif = true;
            if (ouvre || e.DerniereSynchro < 0 || mono - e.DerniereSynchro >= SynchroSecondes * 1000L)
                Synchroniser(e, mono);

            long maintenant = horloge.Maintenant();
            HeureLocale h = horloge.Locale(maintenant);
            string jour = h.Jour;
            ResultatCapture rel = sys.Releve(id);
            bool manette = false;
            if (rel == null) es.Rates++;
            else
            {
                es.Rates = 0;
                manette = rel.ManettePaquets >= 0 && rel.ManettePaquets != es.Paquets;
                es.Paquets = rel.ManettePaquets;
            }
            Regles regles = e.Regles ?? new Regles();
            Classement c = Moteur.Classer(rel, regles, manette);
            string cleElement = c.Type == TypeClassement.Element ? jour + "|" + c.Element.Cle : null;
            if (c.Type != TypeClassement.Vide)
            {
                if (cleElement == null || c.Element.CompteDansTemps) e.Usage.Ajouter(jour, dt);
                if (cleElement != null) e.Elements.Ajouter(cleElement, dt);
            }
            // Sans règles reçues, on compte mais on ne juge pas.
            if (e.Regles == null) return;

            int libres = Moteur.HorsTempsAutres(regles, e.Autres);
            foreach (ElementRegle x in regles.Liste)
                if (Moteur.EntameLeQuotaDevoirs(x)) libres += e.Elements.Minutes(jour + "|" + x.Cle);
            Calcul calc = Moteur.Calculer(regles, h, e.Bonus, e.Usage.Minutes(jour), libres);
            EntreeGarde g = new EntreeGarde {
                Regles = regles, Heure = h, Bloque = e.Bloque, Classement = c,
                Ouverture = !es.Juge, Calcul = calc, Maintenant = maintenant, RelevesRates = es.Rates };
            if (cleElement != null)
            {
                int ailleurs;
                e.Autres.TryGetValue(c.Element.Cle, out ailleurs);
                g.ResteElement = c.Element.Minutes - (e.Elements.Minutes(cleElement) + ailleurs);
            }
            es.Juge = true;
            Verdict v = es.Gardien.Evaluer(g);

            if (c.Note != null && e.Marques.Add(jour + "|" + c.Note))
                Signaler(e, "Programme douteux : " + c.Note.Substring(c.Note.IndexOf(':') + 1));
            switch (v.Action)
            {
                case ActionGarde.Prevenir:
                    Message(id, v.Texte);
                    break;
                case ActionGarde.OuvrirPage:
                    Message(id, v.Texte);
                    string page = Moteur.PageAOuvrir(regles);
                    if (page != null && Moteur.DevoirsRestent(regles, calc)) sys.OuvrirSite(id, page);
                    break;
                case ActionGarde.Couper:
                    Message(id, v.Texte);
                    string texte = es.Suivi.EvenementRefus(v.Raison, v.NomElement, jour,
                        DateTimeOffset.FromUnixTimeSeconds(maintenant).UtcDateTime);
                    if (texte != null) Signaler(e, texte);
                    if (v.Raison == "bloque") sys.Fermer(id);
                    else sys.Couper(id);
                    break;
            }
            if (v.Permis) Avertir(id, es, c, g, jour);

            if (e.PhotoDemandee)
            {
                e.PhotoDemandee = false;
                ResultatCapture p = sys.Photo(id);
                if (p != null)
                    api.Envoyer("photo", cfg.PcToken, new Dictionary<string, object> {
                        { "pc", cfg.PcId }, { "enfant", e.Id }, { "image", p.Image },
                        { "largeur", p.Largeur }, { "hauteur", p.Hauteur }, { "appli", p.Appli },
                        { "titre", p.Titre }, { "url", p.Url } });
            }
        }

        /// <summary>La situation est permise : message d'ouverture et avertissements.</summary>
        private void Avertir(int id, EtatSession es, Classement c, EntreeGarde g, string jour)
        {
            Enfant e = es.Enfant;
            Calcul calc = g.Calcul;
            es.Suivi.Autorise();
            if (g.Ouverture) Message(id, "Il te reste " + calc.Rstar + " minutes aujourd'hui.");
            if (Moteur.Avertissement(calc.Rstar, Seuils, e.Marques, jour, calc.B) > 0)
                Message(id, "Plus que " + calc.Rstar + " minute(s) aujourd'hui.");
            if (c.Type != TypeClassement.Element) return;
            if (Moteur.AvertissementElement(g.ResteElement, c.Element.Cle, e.Marques, jour))
                Message(id, c.Element.Nom + " : plus que " + g.ResteElement + " minute(s) aujourd'hui.");
            if (!c.Element.CompteDansTemps && Moteur.AvertissementDevoirs(calc.Hr, e.Marques, jour) > 0)
                Message(id, "Plus que " + calc.Hr + " minute(s) de devoirs aujourd'hui.");
        }

        private void Message(int id, string texte)
        {
            sys.Message(id, Titre, texte);
        }

        private void Signaler(Enfant e, string texte)
        {
            api.Envoyer("evenement", cfg.PcToken, new Dictionary<string, object> {
                { "pc", cfg.PcId }, { "enfant", e.Id }, { "texte", texte } });
        }

        private void Synchroniser(Enfant e, long mono)
        {
            e.DerniereSynchro = mono;
            string jour = horloge.Locale(horloge.Maintenant()).Jour;
            string prefixe = jour + "|";
            Dictionary<string, object> elements = new Dictionary<string, object>();
            foreach (string cle in e.Elements.Secondes.Keys)
                if (cle.StartsWith(prefixe, StringComparison.Ordinal))
                    elements[cle.Substring(prefixe.Length)] = e.Elements.Minutes(cle);
            ReponseApi r = api.Envoyer("synchro", cfg.PcToken, new Dictionary<string, object> {
                { "pc", cfg.PcId }, { "enfant", e.Id }, { "jour", jour },
                { "minutes", e.Usage.Minutes(jour) }, { "elements", elements } });
            ServeurRepond = r.Statut != 0;
            if (r.Statut != 200 || r.Json == null) return;
            Dictionary<string, object> regles = J.Objet(r.Json, "regles");
            if (regles != null) { e.ReglesJson = regles; e.Regles = Regles.Lire(regles); }
            e.Bonus = J.Entier(r.Json, "bonus", 0);
            e.Bloque = J.Booleen(r.Json, "bloque");
            e.Autres = J.Minutes(r.Json, "autres");
            if (J.Booleen(r.Json, "photo")) e.PhotoDemandee = true;
            long heure = J.Long(r.Json, "heure", 0);
            if (heure > 0)
            {
                horloge.Recaler(heure);
                jour = horloge.Locale(heure).Jour;
            }
            e.Usage.FusionnerMinutes(jour, J.Entier(r.Json, "minutes", 0));
            if (SynchroReussie != null) SynchroReussie();
        }

        private void Charger()
        {
            Dictionary<string, object> o = null;
            try { if (File.Exists(Chemins.Etat)) o = J.Lire(File.ReadAllText(Chemins.Etat, Encoding.UTF8)); }
            catch (Exception x) { Journal.Ecrire("Etat illisible : " + x.Message); }
            Dictionary<string, object> tous = J.Objet(o, "enfants");
            if (tous == null) return;
            foreach (KeyValuePair<string, object> kv in tous)
            {
                Dictionary<string, object> d = kv.Value as Dictionary<string, object>;
                if (d == null) continue;
                Enfant e = EnfantDe(kv.Key);
                e.ReglesJson = J.Objet(d, "regles");
                if (e.ReglesJson != null) e.Regles = Regles.Lire(e.ReglesJson);
                e.Bonus = J.Entier(d, "bonus", 0);
                e.Bloque = J.Booleen(d, "bloque");
                e.Autres = J.Minutes(d, "autres");
                LireCompteur(J.Objet(d, "usage"), e.Usage);
                LireCompteur(J.Objet(d, "elements"), e.Elements);
                foreach (object m in J.Liste(d, "marques"))
                    if (m is string) e.Marques.Add((string)m);
            }
        }

        private static void LireCompteur(Dictionary<string, object> o, Compteur c)
        {
            if (o == null) return;
            foreach (KeyValuePair<string, object> kv in o) c.Secondes[kv.Key] = J.Nombre(kv.Value);
        }

        private void Sauver()
        {
            string limite = horloge.Locale(horloge.Maintenant() - JoursGardes * 86400L).Jour;
            Dictionary<string, object> tous = new Dictionary<string, object>();
            foreach (Enfant e in enfants.Values)
            {
                e.Usage.Purger(limite);
                e.Elements.Purger(limite);
                e.Marques.RemoveWhere(delegate(string m)
                {
                    int i = m.IndexOf('|');
                    return string.CompareOrdinal(i < 0 ? m : m.Substring(0, i), limite) < 0;
                });
                tous[e.Id] = new Dictionary<string, object> {
                    { "regles", e.ReglesJson }, { "bonus", e.Bonus }, { "bloque", e.Bloque },
                    { "autres", e.Autres }, { "usage", e.Usage.Secondes },
                    { "elements", e.Elements.Secondes }, { "marques", e.Marques } };
            }
            try { MiseAJourSignee.EcrireAtomique(Chemins.Etat, J.Ecrire(new Dictionary<string, object> { { "enfants", tous } })); }
            catch (Exception x) { Journal.Ecrire("Etat non ecrit : " + x.Message); }
        }
    }
}
