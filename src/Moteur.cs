using System;
using System.Collections.Generic;

namespace ControleTemps
{
    /// La logique de décision du contrôle du temps.
    public static class Moteur
    {
        public static string NormaliserUrl(string u)
        {
            string x = (u ?? "").Trim().ToLowerInvariant();
            int i = x.IndexOf("://", StringComparison.Ordinal);
            if (i >= 0 && i <= 10) x = x.Substring(i + 3);
            else if (x.StartsWith("//")) x = x.Substring(2);
            if (x.StartsWith("www.")) x = x.Substring(4);
            return x;
        }

        public static string NormaliserAppli(string a)
        {
            string x = (a ?? "").Trim().ToLowerInvariant();
            // This runs after lowercasing, so "Chrome.EXE" gives "chrome".
            if (x.EndsWith(".exe", StringComparison.Ordinal)) x = x.Substring(0, x.Length - 4);
            return x;
        }

        /// Le quota du jour de la semaine.
        public static int Quota(Regles r, int jourSemaine)
        {
            if (r.Mode == "par_jour")
                return r.ParJourMin[Math.Max(0, Math.Min(6, jourSemaine - 1))];
            // Days 6 and above use the weekend quota.
            return jourSemaine >= 6 ? r.WeekendMin : r.SemaineMin;
        }

        /// Le bonus/malus retenu pour le jour : plafonné vers le haut par
        /// BonusMaxJour, et le malus ne descend pas sous -quota.
        public static int BonusRetenu(Regles r, int quota, int bonusMin)
        {
            // Example: quota 60, bonus -90, cap 30 gives -60, so the bonus never makes Q+B
            // negative. A bonus of 45 gives 30.
            return Math.Max(-quota, Math.Min(bonusMin, r.BonusMaxJour));
        }

        /// La fin, en minutes depuis minuit, de la plage qui commence ou se prolonge à
        /// cette minute ; -1 si rien n'est permis à cette minute.
        private static int FinDePlage(Regles r, HeureLocale h)
        {
            List<int[]> plages = r.Plages[Math.Max(0, Math.Min(6, h.JourSemaine - 1))];
            int fin = -1;
            foreach (int[] p in plages)
            {
                // Once a range holds the minute, later ranges that start at or before the current
                // end extend it. The end is exclusive. Only ranges listed after the one holding
                // the minute are checked, so chaining relies on start order. Example: [480,600]
                // and [600,720] at minute 500 give 720.
                if (fin < 0)
                {
                    if (h.Minute >= p[0] && h.Minute < p[1]) fin = p[1];
                }
                else if (p[0] <= fin && p[1] > fin)
                    fin = p[1];   // reliées : on regarde plus loin
            }
            return fin;
        }

        /// Vrai quand l'ordinateur n'est pas permis à cette heure-ci de la semaine.
        public static bool HorsPlage(Regles r, HeureLocale h)
        {
            return r.PlagesActif && FinDePlage(r, h) < 0;
        }

        public static Calcul Calculer(Regles r, HeureLocale h, int bonusMin, int utiliseMin)
        {
            return Calculer(r, h, bonusMin, utiliseMin, 0);
        }

        public static Calcul Calculer(Regles r, HeureLocale h, int bonusMin, int utiliseMin,
                                      int horsTempsUtilise)
        {
            Calcul c = new Calcul();
            c.HtMax = r.HorsTempsMax;
            c.HtUtilise = horsTempsUtilise;
            // A negative HorsTempsMax means unlimited.
            c.Hr = r.HorsTempsMax < 0 ? int.MaxValue : r.HorsTempsMax - horsTempsUtilise;
            c.Q = Quota(r, h.JourSemaine);
            c.B = BonusRetenu(r, c.Q, bonusMin);
            c.U = utiliseMin;
            // Example: Q 120, B 30, U 100 gives 50. R can go negative.
            c.R = c.Q + c.B - c.U;
            // With time ranges off this stays at int.MaxValue, so Rstar equals R. Outside any
            // range Rp is 0, so Rstar is 0.
            c.Rp = int.MaxValue;
            if (r.PlagesActif)
            {
                int fin = FinDePlage(r, h);
                c.Rp = fin < 0 ? 0 : fin - h.Minute;
            }
            c.Rstar = Math.Min(c.R, c.Rp);
            return c;
        }

        /// Vrai dès que la liste permet quelque chose qui ne compte pas dans le temps
        /// (devoirs et tout ce qu'on y a ajouté) à côté du quota.
        public static bool ADesElementsLibres(Regles r)
        {
            foreach (ElementRegle e in r.Liste)
                if (!e.CompteDansTemps) return true;
            return false;
        }

        /// Vrai pour un élément permis qui ne compte pas dans le temps : il entame
        /// le hors-temps.
        public static bool EntameLeQuotaDevoirs(ElementRegle e)
        {
            // Zero minutes means forbidden, so it draws on nothing.
            return !e.CompteDansTemps && e.Minutes != 0;
        }

        /// Vrai quand le hors-temps permis est limité et dépensé.
        public static bool DevoirsEpuises(Calcul c)
        {
            return c != null && c.HtMax >= 0 && c.Hr <= 0;
        }

        /// Vrai s'il n'y a aucun élément libre ou si le hors-temps n'est pas
        /// dépensé.
        public static bool DevoirsRestent(Regles r, Calcul c)
        {
            return !ADesElementsLibres(r) || !DevoirsEpuises(c);
        }

        /// <summary>
        /// Minutes déjà prises ailleurs sur le hors-temps.
        /// </summary>
        public static int HorsTempsAutres(Regles r,
            Dictionary<string, int> autres)
        {
            int utilise = 0;
            // A null dictionary gives 0. Only entries that draw on free time are summed.
            if (autres == null) return 0;
            int vu;
            foreach (ElementRegle e in r.Liste)
                if (EntameLeQuotaDevoirs(e)
                        && autres.TryGetValue(e.Cle, out vu))
                    utilise += vu;
            return utilise;
        }

        /// <summary>
        /// Le dernier palier franchi pour le hors-temps (5 puis 1) qui n'avait pas
        /// encore servi ; 0 si aucun. Chaque palier franchi est marqué pour ne
        /// servir qu'une fois.
        /// </summary>
        public static int AvertissementDevoirs(int reste,
            HashSet<string> deja, string jour)
        {
            int[] seuils = { 5, 1 };
            int retenu = 0;
            if (reste <= 0) return 0;
            for (int i = 0; i < seuils.Length; i++)
            {
                // Every threshold reached that was not yet used gets marked in the caller's set.
                // The one latest in the array is returned: dropping from 10 to 1 marks 5 and 1 and
                // returns 1.
                if (reste > seuils[i]) continue;
                string cle = jour + "|dev|" + seuils[i];
                if (deja.Contains(cle)) continue;
                deja.Add(cle);
                retenu = seuils[i];
            }
            return retenu;
        }

        /// <summary>
        /// La page à ouvrir : celle des parents, sinon le premier site libre.
        /// </summary>
        public static string PageAOuvrir(Regles r)
        {
            if (PageSure(r.PageOuverture)) return r.PageOuverture;
            foreach (ElementRegle e in r.Liste)
                if (e.Type == "site" && !e.CompteDansTemps && e.Minutes != 0
                        && PageSure("https://" + e.Valeur))
                    return "https://" + e.Valeur;
            return null;
        }

        /// <summary>
        /// Ce qu'on ose demander à Chrome : une adresse en https, sans espace ni
        /// caractère qui changerait le sens du texte, longue de 300 caractères au
        /// plus, et qui ne descend pas vers un fichier à lancer.
        /// </summary>
        public static bool PageSure(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url) || url.Length > 300) return false;
                if (!url.StartsWith("https://",
                        StringComparison.OrdinalIgnoreCase)) return false;
                foreach (char c in url)
                {
                    // This refuses control characters, spaces, non-ASCII and the listed
                    // characters, "%" included, so no encoded text gets past the checks below.
                    if (c <= ' ' || c >= 127 || "\"<>^`|\\{}%".IndexOf(c) >= 0)
                        return false;
                }
                int q = url.IndexOf('?');
                string chemin = q < 0 ? url : url.Substring(0, q);
                // "&" is accepted only after "?".
                if (chemin.IndexOf('&') >= 0) return false;
                Uri u;
                if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
                if (u.Scheme != Uri.UriSchemeHttps) return false;
                if (!string.IsNullOrEmpty(u.UserInfo) || !u.IsDefaultPort) return false;
                // Only DNS names pass, so IP literals are refused.
                if (u.HostNameType != UriHostNameType.Dns) return false;
                string hote = u.Host.ToLowerInvariant();
                // The host needs a dot that is not its first character and no trailing dot.
                // "localhost" fails here, having no dot.
                if (hote.IndexOf('.') < 1 || hote.EndsWith(".")
                        || hote.EndsWith(".local") || hote.EndsWith(".localhost")
                        || hote.EndsWith(".internal")) return false;
                // Only the path is checked, lowercased, so "/a/setup.EXE" is refused.
                string fin = u.AbsolutePath.ToLowerInvariant();
                foreach (string ext in ExtensionsInterdites)
                    if (fin.EndsWith(ext, StringComparison.Ordinal)) return false;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// Le message quand le quota est fini.
        public static string MessageQuotaFini(Regles r)
        {
            if (!ADesElementsLibres(r))
                return "Temps fini pour aujourd'hui.";
            return "Temps fini pour aujourd'hui. Seuls les sites de devoirs restent permis.";
        }

        public static string MessageQuotaFini(Regles r, Calcul c)
        {
            if (ADesElementsLibres(r) && DevoirsEpuises(c))
                return "Temps fini pour aujourd'hui, devoirs compris.";
            return MessageQuotaFini(r);
        }

        /// Vrai si l'adresse est celle du site : même hôte ou sous-domaine, ou, pour
        /// un site donné avec un chemin, ce chemin suivi d'un séparateur.
        public static bool CorrespondSite(string url, string titre, ElementRegle el)
        {
            string x = NormaliserUrl(url);
            if (x.Length == 0) return false;
            int fin = x.IndexOfAny(new[] { '/', '?', '#' });
            string hote = fin < 0 ? x : x.Substring(0, fin);
            int port = hote.IndexOf(':');
            if (port >= 0) hote = hote.Substring(0, port);
            string site = NormaliserUrl(el.Valeur).TrimEnd('/');
            if (site.Length == 0) return false;
            if (site.IndexOf('/') >= 0)
            {
                // Seul l'hôte est lisible : le titre tranche.
                if (fin < 0 && hote == site.Substring(0, site.IndexOf('/')))
                {
                    string nom = (el.Nom ?? "").Trim();
                    if (nom.Length >= 3 && TitreFinitPar(titre, nom)) return true;
                }
                if (x == site) return true;
                // A prefix must be followed by "/", "?" or "#": "site.com/a" matches
                // "site.com/a/b", not "site.com/ab".
                if (x.StartsWith(site, StringComparison.Ordinal) && x.Length > site.Length)
                {
                    char suite = x[site.Length];
                    return suite == '/' || suite == '?' || suite == '#';
                }
                return false;
            }
            // "m.youtube.com" matches "youtube.com"; "notyoutube.com" does not, because a dot is
            // required.
            return hote == site || hote.EndsWith("." + site, StringComparison.Ordinal);
        }

        /// Les applis toujours à l'écran qui n'ont rien à faire dans le
        /// classement.
        private static readonly string[] Ignores =
        {
            "lockapp", "shellexperiencehost", "startmenuexperiencehost",
            "searchhost", "searchapp", "textinputhost", "controletemps"
        };

        /// Ce qu'on ne confie jamais à Chrome : la page est renvoyée au
        /// navigateur qu'il faut tenir, et un fichier à lancer en ferait partie.
        private static readonly string[] ExtensionsInterdites =
        {
            ".exe", ".bat", ".cmd", ".com", ".msi", ".msp", ".scr", ".lnk", ".pif",
            ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
            ".jar", ".reg", ".dll", ".cpl", ".inf", ".url", ".appref-ms",
            ".application", ".gadget"
        };

        /// Les racines des emplacements qu'on considère comme le système ; chemins
        /// en minuscules avec "\" final. Chargées à la première vérification.
        private static string[] racinesProtegees = null;
        private static string racineWindows = null;

        /// Les sous-dossiers de Windows où l'on peut écrire : un programme lancé
        /// de là n'est pas du système.
        private static readonly string[] SousDossiersInscriptibles =
        {
            "\\temp\\", "\\tasks\\", "\\tracing\\", "\\registration\\crmlog\\",
            "\\system32\\spool\\", "\\system32\\microsoft\\crypto\\",
            "\\system32\\tasks\\", "\\syswow64\\tasks\\",
            "\\system32\\com\\dmp\\", "\\debug\\wia\\"
        };

        private static void ChargerRacines()
        {
            if (racinesProtegees != null) return;
            List<string> racines = new List<string>();
            string systeme = Environment.GetEnvironmentVariable("SystemRoot");
            // Used when SystemRoot is missing or empty.
            if (string.IsNullOrEmpty(systeme)) systeme = "C:\\Windows";
            racineWindows = systeme.TrimEnd('\\').ToLowerInvariant() + "\\";
            string[] candidats =
            {
                Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                Environment.GetEnvironmentVariable("ProgramW6432"),
                "C:\\Program Files", "C:\\Program Files (x86)", systeme, "C:\\Windows"
            };
            foreach (string c in candidats)
            {
                if (string.IsNullOrEmpty(c)) continue;
                // The trailing backslash stops "c:\program files" from matching "c:\program
                // filesx". Candidates often repeat, so duplicates are skipped.
                string racine = c.TrimEnd('\\').ToLowerInvariant() + "\\";
                if (!racines.Contains(racine)) racines.Add(racine);
            }
            racinesProtegees = racines.ToArray();
        }

        /// Vrai pour un chemin d'emplacement système : sous les racines du système
        /// (hors sous-dossiers inscriptibles sous Windows), ni chemin réseau ni
        /// remontée par "..".
        public static bool CheminProtege(string chemin)
        {
            if (string.IsNullOrEmpty(chemin)) return false;
            ChargerRacines();
            string x = chemin.Trim().Replace('/', '\\');
            // The "\\?\" prefix is stripped so long-path forms compare like plain paths.
            if (x.StartsWith("\\\\?\\", StringComparison.Ordinal))
                x = x.Substring(4);
            if (x.StartsWith("\\\\", StringComparison.Ordinal)) return false;
            if (x.IndexOf("\\..\\", StringComparison.Ordinal) >= 0
                    || x.EndsWith("\\..", StringComparison.Ordinal)) return false;
            string n = x.ToLowerInvariant();
            foreach (string racine in racinesProtegees)
            {
                if (!n.StartsWith(racine, StringComparison.Ordinal)) continue;
                // Writable subfolders are excluded only under the Windows root; the other roots
                // are accepted whole.
                if (racine == racineWindows)
                {
                    // The root's trailing backslash is kept, so patterns starting with "\" match
                    // right under Windows. Example: "c:\windows\temp\a.exe" leaves "\temp\a.exe".
                    // A pattern found deeper in the path also excludes it.
                    string fin = n.Substring(racine.Length - 1);
                    foreach (string sous in SousDossiersInscriptibles)
                        if (fin.IndexOf(sous, StringComparison.Ordinal) >= 0)
                            return false;
                }
                return true;
            }
            return false;
        }

        /// Système, c'est d'abord l'emplacement : un programme livré avec
        /// Windows, mais tourné ailleurs, ne l'est pas.
        public static bool SystemeSur(ResultatCapture w)
        {
            return !w.FenetreVue || CheminProtege(w.Chemin);
        }

        /// Approuvé : rien de vu, un emplacement système, ou un programme signé
        /// dont on connaît l'éditeur.
        public static bool Approuve(ResultatCapture w)
        {
            if (!w.FenetreVue) return true;
            if (CheminProtege(w.Chemin)) return true;
            return w.Signe && !string.IsNullOrEmpty(w.Editeur);
        }

        /// Vrai pour un élément qui donne un avantage : libre du temps, ou permis
        /// alors que le hors-liste est bloqué.
        public static bool DonneUnAvantage(ElementRegle el, Regles regles)
        {
            if (!el.CompteDansTemps) return true;
            return regles.HorsListe == "bloque" && el.Minutes != 0;
        }

        /// <summary>
        /// Vrai pour ce qu'un site douteux ne peut pas prendre : interdit ou limité
        /// en minutes.
        /// </summary>
        public static bool Restrictif(ElementRegle el)
        {
            return el.Minutes >= 0;
        }

        /// <summary>
        /// Le nom se trouve en fin de titre, précédé d'un séparateur : « Vidéo -
        /// YouTube », pas « MonYouTube ».
        /// </summary>
        public static bool TitreFinitPar(string titre, string nom)
        {
            string t = (titre ?? "").Trim();
            string n = (nom ?? "").Trim();
            if (n.Length == 0 || t.Length < n.Length) return false;
            if (!t.EndsWith(n, StringComparison.OrdinalIgnoreCase)) return false;
            if (t.Length == n.Length) return true;
            string avant = t.Substring(0, t.Length - n.Length).TrimEnd(' ');
            // An unchanged length means no space before the name, so "MonYouTube" and
            // "Vidéo-YouTube" fail. "Vidéo - YouTube" leaves "Vidéo -", which passes.
            if (avant.Length == t.Length - n.Length) return false;
            return avant.EndsWith("-", StringComparison.Ordinal)
                || avant.EndsWith("|", StringComparison.Ordinal)
                || avant.EndsWith("–", StringComparison.Ordinal)
                || avant.EndsWith("—", StringComparison.Ordinal)
                || avant.EndsWith(":", StringComparison.Ordinal);
        }

        private static bool ContientMot(string texte, string mot)
        {
            int i = 0;
            while ((i = texte.IndexOf(mot, i,
                        StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                bool avant = i == 0
                    || !char.IsLetterOrDigit(texte[i - 1]);
                int fin = i + mot.Length;
                bool apres = fin >= texte.Length
                    || !char.IsLetterOrDigit(texte[fin]);
                if (avant && apres) return true;
                // Advancing by one retries overlapping occurrences. A boundary is any character
                // that is not a letter or digit.
                i++;
            }
            return false;
        }

        /// <summary>
        /// Le nom du site, son adresse ou le radical de son domaine se trouvent
        /// dans le titre en mot entier.
        /// </summary>
        public static bool CorrespondTitreRestrictif(string titre, ElementRegle el)
        {
            string t = (titre ?? "").Trim();
            if (t.Length == 0 || !Restrictif(el) || el.Type != "site") return false;
            string adresse = NormaliserUrl(el.Valeur).TrimEnd('/');
            if (adresse.Length == 0) return false;
            string nom = (el.Nom ?? "").Trim();
            if (nom.Length >= 3 && ContientMot(t, nom)) return true;
            if (ContientMot(t, adresse)) return true;
            if (adresse.IndexOf('/') < 0)
            {
                int p = adresse.IndexOf('.');
                // Only for host-only sites: the part before the first dot, at least 4 characters.
                // "youtube.com" gives "youtube"; "x.com" gives nothing usable.
                string radical = p > 0 ? adresse.Substring(0, p) : adresse;
                if (radical.Length >= 4 && ContientMot(t, radical)) return true;
            }
            return false;
        }

        /// <summary>
        /// L'adresse du site avec un séparateur après : « youtube.com/watch »,
        /// pas « youtube.company ».
        /// </summary>
        public static bool UrlContientSite(string url, ElementRegle el)
        {
            if (!Restrictif(el) || el.Type != "site") return false;
            string mot = NormaliserUrl(el.Valeur).TrimEnd('/');
            if (mot.Length < 4) return false;
            string u = (url ?? "").ToLowerInvariant();
            if (u.Length == 0) return false;
            // Only encoded "/", ":" and "?" are decoded, after lowercasing, so addresses inside
            // redirect parameters are found.
            u = u.Replace("%2f", "/").Replace("%3a", ":").Replace("%3f", "?");
            // A second form with dashes as dots lets "youtube-com" match "youtube.com".
            string forme = u.Replace('-', '.');
            foreach (string h in new[] { u, forme })
            {
                int i = 0;
                while ((i = h.IndexOf(mot, i,
                            StringComparison.Ordinal)) >= 0)
                {
                    bool avant = i == 0
                        || "/.=:@&?#".IndexOf(h[i - 1]) >= 0;
                    int fin = i + mot.Length;
                    bool apres = fin >= h.Length
                        || "/?#&:.".IndexOf(h[fin]) >= 0;
                    if (avant && apres) return true;
                    i++;
                }
            }
            return false;
        }

        private static bool EstBureau(ResultatCapture w, string titre)
        {
            if (!string.IsNullOrEmpty(w.Classe))
                return w.Classe == "Progman" || w.Classe == "WorkerW"
                    || w.Classe == "Shell_TrayWnd"
                    || w.Classe == "Shell_SecondaryTrayWnd";
            return titre.Length == 0
                || titre.Equals("Program Manager", StringComparison.OrdinalIgnoreCase);
        }

        private static Classement ClasserFenetre(ResultatCapture w, Regles regles,
                                                 bool principale)
        {
            string appli = (w.Appli ?? "").Trim();
            string titre = (w.Titre ?? "").Trim();
            string a = NormaliserAppli(appli);
            if (a.Length == 0 && titre.Length == 0)
                return Classement.De(principale && w.FenetreVue
                    ? TypeClassement.Inconnu : TypeClassement.Vide);

            string note = null;
            bool systeme = (a == "explorer" && EstBureau(w, titre))
                || Array.IndexOf(Ignores, a) >= 0;
            if (systeme)
            {
                // Même nom, ailleurs que chez soi : c'est x.exe, pas l'explorer.
                if (SystemeSur(w)) return Classement.De(TypeClassement.Vide);
                note = "douteux:" + a;
            }

            Classement res = new Classement();
            res.Note = note;
            bool navigateur = Capture.EstNavigateur(a) || w.Navigateur;
            if (navigateur)
            {
                string url = w.UrlFiable ? (w.Url ?? "") : "";
                if (url.Trim().Length > 0)
                {
                    // Exact site matches are tried over the whole list first, so an exact match
                    // late in the list beats a keyword match earlier in it.
                    foreach (ElementRegle el in regles.Liste)
                    {
                        if (el.Type != "site") continue;
                        if (CorrespondSite(url, w.Titre, el))
                        {
                            res.Type = TypeClassement.Element;
                            res.Element = el;
                            return res;
                        }
                    }
                    // Mot-clé inclus dans l'adresse (qui a un séparateur après) :
                    // ordre de la liste, comme les autres correspondances.
                    foreach (ElementRegle el in regles.Liste)
                    {
                        if (UrlContientSite(url, el))
                        {
                            res.Type = TypeClassement.Element;
                            res.Element = el;
                            return res;
                        }
                    }
                }
                else
                {
                    // Lecture bloquée : le titre dit la page.
                    foreach (ElementRegle el in regles.Liste)
                    {
                        if (CorrespondTitreRestrictif(w.Titre, el))
                        {
                            res.Type = TypeClassement.Element;
                            res.Element = el;
                            return res;
                        }
                    }
                }
            }
            else
            {
                foreach (ElementRegle el in regles.Liste)
                {
                    if (el.Type != "appli" || el.Valeur != a) continue;
                    // A listed app that would give an advantage but is neither approved nor in a
                    // system location is marked doubtful. It then falls through to off-list, and
                    // later entries with the same name are not tried.
                    if (DonneUnAvantage(el, regles) && !Approuve(w))
                    {
                        res.Note = "douteux:" + a;
                        break;
                    }
                    res.Type = TypeClassement.Element;
                    res.Element = el;
                    return res;
                }
            }
            res.Type = TypeClassement.HorsListe;
            return res;
        }

        /// La gravité d'un classement : plus elle est haute, plus la fenêtre pèse
        /// dans le verdict. Libre < compté < hors-liste permis < limité <
        /// hors-liste bloqué < interdit.
        private static int Gravite(Classement c, Regles regles)
        {
            // Empty and unknown rank 0. Negative Minutes means no per-element limit: 3 if it
            // counts toward the quota, 1 if it is free.
            if (c.Type == TypeClassement.HorsListe)
                return regles.HorsListe == "bloque" ? 7 : 4;
            if (c.Type != TypeClassement.Element) return 0;
            if (c.Element.Minutes == 0) return 8;
            if (c.Element.Minutes > 0) return 6;
            return c.Element.CompteDansTemps ? 3 : 1;
        }

        /// Le verdict pour la session entière : la pire des fenêtres ouvertes.
        public static Classement Classer(ResultatCapture r, Regles regles)
        {
            return Classer(r, regles, false);
        }

        public static Classement Classer(ResultatCapture r, Regles regles,
                                         bool ignorerInactivite)
        {
            if (r == null) return Classement.De(TypeClassement.Inconnu);
            Classement principal = ClasserFenetre(r, regles, true);
            // An unknown main window decides alone; other windows are not looked at.
            if (principal.Type == TypeClassement.Inconnu) return principal;
            List<Classement> candidats = new List<Classement>();
            List<ResultatCapture> etats = new List<ResultatCapture>();
            if (principal.Type != TypeClassement.Vide)
            {
                candidats.Add(principal);
                etats.Add(r);
            }
            foreach (ResultatCapture w in r.Autres)
            {
                Classement c = ClasserFenetre(w, regles, false);
                if (c.Type == TypeClassement.Vide
                        || c.Type == TypeClassement.Inconnu) continue;
                candidats.Add(c);
                etats.Add(w);
            }
            if (candidats.Count == 0) return principal;
            // Only non-empty windows are looked at. One video or full-screen window keeps
            // inactivity from emptying the verdict.
            if (r.Inactif >= 300 && !ignorerInactivite)
            {
                // Le dernier frôlement n'a rien à voir avec ce qui reste à
                // l'écran : vidéo, jeu ou film en plein écran veulent être regardés.
                bool aregarder = false;
                foreach (ResultatCapture w in etats)
                    if (Capture.EstVideo(w) || w.PleinEcran) aregarder = true;
                if (!aregarder)
                {
                    Classement vide = Classement.De(TypeClassement.Vide);
                    vide.VideParInactivite = true;
                    return vide;
                }
            }
            // The comparison is strict, so on equal gravity the earliest candidate wins, with the
            // main window first.
            int pire = 0, gravitePire = -1;
            for (int i = 0; i < candidats.Count; i++)
            {
                int g = Gravite(candidats[i], regles);
                if (g > gravitePire) { gravitePire = g; pire = i; }
            }
            Classement res = candidats[pire];
            // If the winning window has no note, the first note from any other window is carried
            // over, so a doubtful window is still reported when something else weighs more.
            if (res.Note == null)
                foreach (Classement c in candidats)
                    if (c.Note != null) { res.Note = c.Note; break; }
            return res;
        }

        /// Vrai au moment où la session devient active.
        public static bool MessageOuverture(bool etaitActif, bool estActif)
        {
            return !etaitActif && estActif;
        }

        /// Le dernier palier franchi pour le quota qui n'avait pas encore servi
        /// avec ce bonus ; 0 si aucun.
        public static int Avertissement(int restant, int[] seuils, HashSet<string> deja,
                                        string jour, int bonus)
        {
            int retenu = 0;
            if (restant <= 0 || seuils == null) return 0;
            for (int i = 0; i < seuils.Length; i++)
            {
                if (restant > seuils[i]) continue;
                // The bonus is part of the key, so a bonus change re-arms the thresholds. With
                // {10,5,1} and 3 remaining, 10 and 5 are marked and 5 is returned.
                string cle = jour + "|" + seuils[i] + "|" + bonus;
                if (deja.Contains(cle)) continue;
                deja.Add(cle);
                retenu = seuils[i];
            }
            return retenu;
        }

        /// Vrai une seule fois par jour et par élément, quand il lui reste 5 minutes
        /// ou moins.
        public static bool AvertissementElement(int resteElement, string cle,
                                                HashSet<string> deja, string jour)
        {
            // Fires only from 1 to 5 minutes remaining; zero or less never warns.
            if (resteElement <= 0 || resteElement > 5) return false;
            string marque = jour + "|el5|" + cle;
            if (deja.Contains(marque)) return false;
            deja.Add(marque);
            return true;
        }
    }

    /// Ce qu'il faut observer maintenant (arguments de Gardien.Evaluer).
    public class EntreeGarde
    {
        public Regles Regles;
        public HeureLocale Heure;
        public bool Bloque;
        public Classement Classement;
        public bool Ouverture;          // premier relevé de la session
        public Calcul Calcul;
        public long Maintenant;         // secondes
        public int ResteElement = int.MaxValue; // minutes restantes de l'élément à l'écran
        public int RelevesRates;        // consécutifs, tenus par l'appelant
    }

    /// Le verdict pour le moment : ce qu'il faut faire et le message affiché.
    public class Verdict
    {
        public ActionGarde Action;
        public bool Permis;             // la situation est permise
        public string Raison = "";
        public string Texte = "";
        public string NomElement = "";  // l'élément interdit ou fini, pour le message
    }

    /// <summary>
    /// La machine à états qui décide quand prévenir ou couper la session. Aucun
    /// effet direct : tout sort en Verdict. Un premier manquement aux limites est
    /// prévenu, puis coupé s'il dure au-delà de la tolérance ; les cas sans appel
    /// (ordinateur bloqué, hors des heures, relevés impossibles) coupent tout de
    /// suite.
    /// </summary>
    public class Gardien
    {
        /// <summary>
        /// A warning opens a 15-second tolerance, which matches the delay promised in FermeLe. A
        /// new tolerance is allowed at most once per 300 seconds, so a repeated breach is cut at
        /// once instead of warned again.
        /// </summary>
        public const int ToleranceSecondes = 15;
        public const int EspacementSecondes = 300;
        public const int InconnusMax = 3;
        public const int RatesMax = 12;
        private const string FermeLe =
            " Ferme-le, sinon la session se ferme dans 15 secondes.";

        private long debutTolerance = -1;
        /// <summary>
        /// This starts far in the past, so the first tolerance is always available. Reinitialiser
        /// and Permis leave it untouched, so the 300-second spacing carries across resets and
        /// session openings.
        /// </summary>
        private long derniereTolerance = -1000000000;
        /// Relevés inconnus consécutifs.
        private int inconnus;

        public bool EnTolerance(long maintenant)
        {
            return debutTolerance >= 0
                && maintenant - debutTolerance < ToleranceSecondes;
        }

        private bool ToleranceDispo(long maintenant)
        {
            return maintenant - derniereTolerance >= EspacementSecondes;
        }

        private void Commencer(long maintenant)
        {
            debutTolerance = maintenant;
            derniereTolerance = maintenant;
        }

        public void Reinitialiser()
        {
            debutTolerance = -1;
            inconnus = 0;
        }

        private static Verdict Couper(string raison, string texte, string nom)
        {
            return new Verdict { Action = ActionGarde.Couper, Raison = raison,
                                 Texte = texte, NomElement = nom ?? "" };
        }

        /// Rien à faire pour l'instant.
        private static Verdict Rien()
        {
            return new Verdict();
        }

        private Verdict Permis()
        {
            debutTolerance = -1;
            inconnus = 0;
            return new Verdict { Permis = true };
        }

        /// Un manquement à une limite : rien pendant une tolérance en cours,
        /// avertissement si une tolérance est disponible, sinon coupure.
        private Verdict Violation(string raison, string texteBase, string nom, long maintenant)
        {
            // Over time a breach gives a warning at t, silence until t+15, then a cut if it
            // persists. The next warning cannot come before t+300.
            if (EnTolerance(maintenant)) return Rien();
            if (ToleranceDispo(maintenant))
            {
                Commencer(maintenant);
                return new Verdict { Action = ActionGarde.Prevenir, Raison = raison,
                                     Texte = texteBase + FermeLe, NomElement = nom ?? "" };
            }
            return Couper(raison, texteBase, nom);
        }

        /// Le quota est fini : la session se ferme, sauf pendant une tolérance en
        /// cours.
        private Verdict QuotaFini(Regles r, Calcul calc, long maintenant)
        {
            if (EnTolerance(maintenant)) return Rien();
            return Couper("quota", Moteur.MessageQuotaFini(r, calc), null);
        }

        public Verdict Evaluer(EntreeGarde e)
        {
            Regles regles = e.Regles;
            long maintenant = e.Maintenant;

            if (e.Bloque)
            {
                Reinitialiser();
                return Couper("bloque", "Ordinateur bloqué par tes parents.", null);
            }
            if (Moteur.HorsPlage(regles, e.Heure))
            {
                Reinitialiser();
                return Couper("plage", "L'ordinateur n'est pas permis à cette heure-ci.", null);
            }

            // Premier relevé de la session : le quota peut être fini depuis le
            // dernier passage.
            if (e.Ouverture)
            {
                Reinitialiser();
                if (e.Calcul.R <= 0)
                {
                    // At opening with the quota spent, a tolerance opens if one is available. The
                    // cut then comes from QuotaFini once the tolerance has run out. With no
                    // tolerance left, only a visible window gets an immediate cut; an empty or
                    // null classification still gets OuvrirPage.
                    if (ToleranceDispo(maintenant)) Commencer(maintenant);
                    else if (e.Classement != null
                             && e.Classement.Type != TypeClassement.Vide)
                        // Pas de tolérance disponible et une fenêtre à l'écran :
                        // le refus est sec.
                        return Couper("quota", Moteur.MessageQuotaFini(regles, e.Calcul), null);
                    // Le refus n'est prononcé qu'une fois la tolérance échue.
                    return new Verdict { Action = ActionGarde.OuvrirPage, Raison = "quota",
                                         Texte = Moteur.MessageQuotaFini(regles, e.Calcul) };
                }
            }

            Classement c = e.Classement;
            // Les écrans vides comptent pour rien : jamais une preuve d'usage.
            if (c.Type == TypeClassement.Vide)
            {
                // Empty screens reset neither the tolerance nor the unknown streak. Permis here
                // only reflects whether quota remains.
                Verdict verdict = Rien(); verdict.Permis = e.Calcul.R > 0; return verdict;
            }
            if (c.Type == TypeClassement.Inconnu)
            {
                if (e.RelevesRates >= RatesMax)
                    return Couper("releves_rates", "Impossible de voir ce que tu fais : la session se ferme.", null);
                // Unknown readings count against the child only when the quota is spent or
                // off-list items are blocked. Readings during a tolerance are not counted, and
                // InconnusMax in a row cuts the session.
                if (e.Calcul.R <= 0 || regles.HorsListe == "bloque")
                {
                    if (EnTolerance(maintenant)) return Rien();
                    inconnus++;
                    if (inconnus >= InconnusMax)
                        return Couper("releves_rates", "Impossible de voir ce que tu fais : la session se ferme.", null);
                    return Rien();   // relevé inconnu cumulé au désavantage
                }
                // Du temps qui reste et le hors-liste est permis : le relevé inconnu
                // ne punit pas.
                inconnus = 0;
                // This returns a permitted verdict directly rather than through Permis(), so a
                // running tolerance is not ended here.
                return new Verdict { Permis = true };
            }
            inconnus = 0;
            if (c.Type == TypeClassement.Element)
            {
                ElementRegle el = c.Element;
                // The order decides which message wins: forbidden, then element time spent, then
                // free elements, then the daily quota.
                if (el.Minutes == 0)
                    return Violation("interdit", el.Nom + " n'est pas permis.", el.Nom, maintenant);
                if (el.Minutes > 0 && e.ResteElement <= 0)
                    return Violation("element_fini", el.Nom + " : temps fini pour aujourd'hui.", el.Nom, maintenant);
                // A free element keeps the session permitted even with R at or below zero, until
                // the free time is spent.
                if (!el.CompteDansTemps && !Moteur.DevoirsEpuises(e.Calcul))
                    return Permis();
                if (e.Calcul.R <= 0)
                    return QuotaFini(regles, e.Calcul, maintenant);
                return Permis();
            }
            // Hors de la liste
            if (e.Calcul.R <= 0)
                return QuotaFini(regles, e.Calcul, maintenant);
            if (regles.HorsListe == "bloque")
                return Violation("hors_liste", "Ce site ou ce jeu n'est pas dans la liste permise.", null, maintenant);
            return Permis();
        }
    }

    /// <summary>
    /// Ce qui a déjà été signalé aux parents : un message par motif et par
    /// épisode de refus, le quota fini une fois par jour, et une tentative de
    /// reconnexion toutes les 5 minutes au plus.
    /// </summary>
    public class Suivi
    {
        /// Vrai depuis le dernier refus, jusqu'à ce que la situation redevienne
        /// permise.
        public bool DejaRefuse;
        private HashSet<string> marques;
        /// La dernière tentative de reconnexion signalée : une toutes les 5 minutes.
        public DateTime DerniereReconnexion = DateTime.MinValue;
        /// Les motifs déjà signalés depuis la dernière situation permise.
        private HashSet<string> episode = new HashSet<string>();

        /// Les marques persistantes, gardées d'un passage à l'autre.
        public Suivi(HashSet<string> marquesPersistantes)
        {
            marques = marquesPersistantes;
        }

        /// Appelé quand la situation redevient permise : un nouvel épisode
        /// repartira de zéro.
        public void Autorise()
        {
            DejaRefuse = false;
            episode.Clear();
        }

        private static string TexteRefus(string raison, string nom)
        {
            switch (raison)
            {
                case "bloque": return "Bloqué par les parents : session fermée";
                case "quota": return "Temps fini : session fermée";
                case "plage": return "Hors des heures permises : session fermée";
                case "interdit": return nom + " interdit : session fermée";
                case "element_fini": return nom + " : temps fini, session fermée";
                case "hors_liste": return "Hors de la liste permise : session fermée";
                case "releves_rates": return "Relevés impossibles : session fermée";
                default: return "Session fermée";
            }
        }

        /// Le texte à signaler pour ce refus, ou null : un par motif et par
        /// épisode, le quota fini une fois par jour, puis une tentative de
        /// reconnexion toutes les 5 minutes au plus.
        public string EvenementRefus(string raison, string nom, string jourEnfant,
                                     DateTime maintenant)
        {
            string texte = null;
            // One message per reason per episode. The quota message is also limited to once per
            // child day through the persistent marks, across episodes.
            bool nouveau = !episode.Contains(raison);
            if (nouveau)
            {
                episode.Add(raison);
                if (raison == "quota")
                {
                    string noteQuota = jourEnfant + "|fini";
                    if (!marques.Contains(noteQuota))
                    {
                        marques.Add(noteQuota);
                        texte = TexteRefus(raison, nom);
                    }
                }
                else
                    texte = TexteRefus(raison, nom);
            }
            // The reconnection notice comes only when there is no new message and a refusal is
            // already under way.
            if (texte == null && DejaRefuse
                && (maintenant - DerniereReconnexion).TotalMinutes >= 5)
            {
                DerniereReconnexion = maintenant;
                texte = "Tentative de reconnexion";
            }
            // The first refusal of an episode starts the clock, so the first reconnection notice
            // comes 5 minutes later.
            if (!DejaRefuse)
                DerniereReconnexion = maintenant;
            DejaRefuse = true;
            return texte;
        }
    }

    /// <summary>
    /// Les secondes d'usage comptées, par jour.
    /// </summary>
    public class Compteur
    {
        public Dictionary<string, double> Secondes =
            new Dictionary<string, double>();

        public void Ajouter(string jour, double s)
        {
            double v;
            if (!Secondes.TryGetValue(jour, out v)) v = 0.0;
            Secondes[jour] = v + s;
        }

        public double Get(string jour)
        {
            double v;
            return Secondes.TryGetValue(jour, out v) ? v : 0.0;
        }

        public int Minutes(string jour)
        {
            // Example: 119.9 seconds gives 1 minute.
            return (int)Math.Floor(Get(jour) / 60.0);
        }

        /// Garde le plus grand des deux : les secondes locales ou les minutes
        /// connues ailleurs.
        public void FusionnerMinutes(string jour, int minutesDistantes)
        {
            // This never lowers the count. Example: 150 local seconds and 3 remote minutes give
            // 180 seconds.
            if (minutesDistantes * 60.0 > Get(jour))
                Secondes[jour] = minutesDistantes * 60.0;
        }

        /// Oublie les jours antérieurs à limiteJour.
        public void Purger(string limiteJour)
        {
            // Keys are collected first because removing while enumerating Keys throws.
            List<string> perdus = new List<string>();
            foreach (string j in Secondes.Keys)
                if (string.CompareOrdinal(j, limiteJour) < 0) perdus.Add(j);
            foreach (string j in perdus) Secondes.Remove(j);
        }
    }
}
