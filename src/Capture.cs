using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;

namespace ControleTemps
{
    /// <summary>
    /// Le relevé de l'écran de l'enfant : la fenêtre de premier plan et les autres
    /// fenêtres visibles, lues dans sa session par un ControleTemps.exe --releve
    /// lancé là (Windows seulement), et ce qui fait d'une fenêtre un navigateur ou
    /// une vidéo.
    /// </summary>
    public static class Capture
    {
        public const int DelaiMs = 20000;

        private static readonly string[] Navigateurs =
        {
            "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "iexplore", "chromium"
        };

        private static readonly string[] Lecteurs =
        {
            "vlc", "wmplayer", "mpc-hc", "mpc-hc64", "mpc-be", "mpc-be64", "potplayermini",
            "potplayermini64", "video.ui", "netflix", "mpv", "kodi"
        };

        private static readonly string[] SitesVideo =
        {
            "youtube.com", "youtu.be", "netflix.com", "twitch.tv", "dailymotion.com", "vimeo.com",
            "primevideo.com", "disneyplus.com", "tiktok.com"
        };

        public static bool EstNavigateur(string appli)
        {
            return Array.IndexOf(Navigateurs, Moteur.NormaliserAppli(appli)) >= 0;
        }

        /// <summary>Un lecteur vidéo, ou une page d'un site de vidéos.</summary>
        public static bool EstVideo(ResultatCapture w)
        {
            if (Array.IndexOf(Lecteurs, Moteur.NormaliserAppli(w.Appli)) >= 0) return true;
            foreach (string site in SitesVideo)
                if (Moteur.CorrespondSite(w.Url, "", new ElementRegle { Valeur = site })) return true;
            return false;
        }

        /// <summary>
        /// Lance ControleTemps.exe --releve dans la session de l'enfant et lit le relevé
        /// qu'il écrit ; null en cas d'échec.
        /// </summary>
        public static ResultatCapture DansSession(int session, bool photo)
        {
            string fichier = Path.Combine(Path.GetTempPath(),
                "controletemps-" + session + "-" + Guid.NewGuid().ToString("N") + ".json");
            string exe = Assembly.GetExecutingAssembly().Location;
            string arguments = "--releve \"" + fichier + "\"" + (photo ? " --photo" : "");
            try
            {
                bool ok = false;
                if (Win.SystemePossible())
                {
                    try
                    {
                        ok = Win.LancerDansSession(session, exe, arguments, DelaiMs, true)
                             && File.Exists(fichier);
                        if (!ok) Win.SuspendreSysteme("aucun releve ecrit");
                    }
                    catch (Exception e) { Win.SuspendreSysteme(e.Message); }
                }
                if (!ok) ok = Win.LancerDansSession(session, exe, arguments, DelaiMs);
                if (!ok || !File.Exists(fichier)) return null;
                return J.Lire<ResultatCapture>(File.ReadAllText(fichier, Encoding.UTF8));
            }
            catch (Exception) { return null; }
            finally
            {
                try { File.Delete(fichier); } catch (Exception) { }
            }
        }

        /// <summary>Lit l'écran de la session où tourne ce processus.</summary>
        public static ResultatCapture Releve(bool photo)
        {
            ResultatCapture r = new ResultatCapture();
            IntPtr premier = GetForegroundWindow();
            if (premier != IntPtr.Zero)
            {
                Remplir(r, premier);
                if (r.Navigateur) LireAdresse(r, premier);
                if (photo) Photographier(r, premier);
            }
            LASTINPUTINFO li = new LASTINPUTINFO();
            li.cbSize = Marshal.SizeOf(typeof(LASTINPUTINFO));
            if (GetLastInputInfo(ref li))
                r.Inactif = (int)(((uint)Environment.TickCount - li.dwTime) / 1000);
            LireManettes(r);
            EnumWindows(delegate(IntPtr h, IntPtr p)
            {
                if (h != premier && IsWindowVisible(h) && !IsIconic(h) && !Masquee(h)
                        && r.Autres.Count < 40)
                {
                    ResultatCapture w = new ResultatCapture();
                    Remplir(w, h);
                    if (w.Titre.Length > 0) r.Autres.Add(w);
                }
                return true;
            }, IntPtr.Zero);
            return r;
        }

        private static void Remplir(ResultatCapture w, IntPtr h)
        {
            w.FenetreVue = true;
            StringBuilder sb = new StringBuilder(512);
            GetWindowText(h, sb, sb.Capacity);
            w.Titre = sb.ToString();
            sb = new StringBuilder(256);
            GetClassName(h, sb, sb.Capacity);
            w.Classe = sb.ToString();
            int pid;
            GetWindowThreadProcessId(h, out pid);
            w.Chemin = CheminProcessus(pid);
            w.Appli = w.Chemin.Length > 0 ? Path.GetFileNameWithoutExtension(w.Chemin) : "";
            if (w.Chemin.Length > 0)
            {
                string editeur;
                w.Signe = Signature.Verifier(w.Chemin, out editeur);
                w.Editeur = editeur;
            }
            w.Navigateur = EstNavigateur(w.Appli);
            RECT rc;
            if (GetWindowRect(h, out rc))
            {
                w.Largeur = rc.Right - rc.Left;
                w.Hauteur = rc.Bottom - rc.Top;
                MONITORINFO mi = new MONITORINFO();
                mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                if (GetMonitorInfo(MonitorFromWindow(h, 2 /* MONITOR_DEFAULTTONEAREST */), ref mi))
                    w.PleinEcran = rc.Left <= mi.rcMonitor.Left && rc.Top <= mi.rcMonitor.Top
                        && rc.Right >= mi.rcMonitor.Right && rc.Bottom >= mi.rcMonitor.Bottom;
            }
        }

        private static string CheminProcessus(int pid)
        {
            IntPtr p = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, pid);
            if (p == IntPtr.Zero) return "";
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                int taille = sb.Capacity;
                return QueryFullProcessImageName(p, 0, sb, ref taille) ? sb.ToString() : "";
            }
            finally { CloseHandle(p); }
        }

        /// <summary>
        /// La barre d'adresse par UI Automation. Ce que l'enfant y tape n'est pas encore la
        /// page affichée : tant qu'elle a le focus, l'adresse n'est pas fiable. The UI
        /// Automation types stay inside this method: Mono has no UIAutomationClient.
        /// </summary>
        private static void LireAdresse(ResultatCapture r, IntPtr h)
        {
            try
            {
                AutomationElement fenetre = AutomationElement.FromHandle(h);
                AutomationElement barre = fenetre.FindFirst(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
                if (barre == null) return;
                object motif;
                if (barre.TryGetCurrentPattern(ValuePattern.Pattern, out motif))
                    r.Url = ((ValuePattern)motif).Current.Value ?? "";
                if (barre.Current.HasKeyboardFocus) r.UrlFiable = false;
            }
            catch (Exception) { }
        }

        private static void Photographier(ResultatCapture r, IntPtr h)
        {
            RECT rc;
            if (!GetWindowRect(h, out rc) || r.Largeur <= 0 || r.Hauteur <= 0) return;
            using (Bitmap image = new Bitmap(r.Largeur, r.Hauteur))
            using (Graphics g = Graphics.FromImage(image))
            using (MemoryStream ms = new MemoryStream())
            {
                g.CopyFromScreen(rc.Left, rc.Top, 0, 0, new Size(r.Largeur, r.Hauteur));
                image.Save(ms, ImageFormat.Jpeg);
                r.Image = Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>Les manettes XInput branchées et la somme de leurs numéros de paquet.</summary>
        private static void LireManettes(ResultatCapture r)
        {
            long paquets = 0;
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    XINPUT_STATE etat;
                    if (XInputGetState(i, out etat) != 0) continue;
                    r.Manettes++;
                    paquets += etat.dwPacketNumber;
                }
            }
            catch (Exception) { }
            if (r.Manettes > 0) r.ManettePaquets = paquets;
        }

        /// <summary>Les fenêtres « visibles » que DWM cache (applis suspendues, autres bureaux).</summary>
        private static bool Masquee(IntPtr h)
        {
            int cachee;
            return DwmGetWindowAttribute(h, 14 /* DWMWA_CLOAKED */, out cachee, 4) == 0 && cachee != 0;
        }

        private delegate bool EnumWindowsProc(IntPtr h, IntPtr p);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public int cbSize; public uint dwTime; }

        [StructLayout(LayoutKind.Sequential)]
        private struct XINPUT_STATE
        {
            public uint dwPacketNumber;
            public ushort wButtons;
            public byte bLeftTrigger, bRightTrigger;
            public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
        }

        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr p);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT rc);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr h, int flags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr m, ref MONITORINFO mi);
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO li);
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(int acces, bool heriter, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr p, int flags, StringBuilder s, ref int taille);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attribut, out int valeur, int taille);
        [DllImport("xinput1_4.dll")] private static extern int XInputGetState(int index, out XINPUT_STATE etat);
    }
}
