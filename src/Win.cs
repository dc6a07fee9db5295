using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ControleTemps
{
    /// <summary>
    /// One entry per session that has a user name. Filled by TrouverSession and ListerSessions.
    /// </summary>
    public class InfoSession
    {
        public int Id;
        public string Utilisateur;
        public bool Active;
        public bool Verrouillee;
        /// <summary>
        /// Holds -1 when the extended information could not be read, so Verrouillee stays false in
        /// that case.
        /// </summary>
        public int Drapeaux; // 0 = verrouillée (WTS_SESSIONSTATE_LOCK)
    }

    /// <summary>
    /// Accès direct aux fonctions Win32 : sessions utilisateur, création de
    /// processus dans une session (CreateProcessAsUser), messages, extinction.
    /// Tout se fait avec le jeton de la session ciblée.
    /// </summary>
    public static class Win
    {
        /// <summary>
        /// A zero handle means the local server for every WTS call below.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private const int WTSUserName = 5;
        private const int WTSSessionInfoEx = 25;
        private const int WTSActive = 0;

        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr p);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSSendMessageW", SetLastError = true)]
        private static extern bool WTSSendMessage(IntPtr hServer, int sessionId, [MarshalAs(UnmanagedType.LPWStr)] string title, int titleLength, [MarshalAs(UnmanagedType.LPWStr)] string message, int messageLength, int style, int timeout, out int response, bool wait);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool wait);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int classe, IntPtr buffer, int taille, out int taillePrise);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existing, int access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr token, string application, StringBuilder commandLine, IntPtr procAttr, IntPtr threadAttr, bool inherit, int flags, IntPtr environment, string currentDirectory, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int WaitForSingleObject(IntPtr handle, int ms);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr handle, int code);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environnement, IntPtr jeton, bool heriter);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environnement);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, int acces, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr token, int classe, ref int valeur, int taille);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool wait);

        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTS_SESSION_INFO
        {
            public int SessionId;
            [MarshalAs(UnmanagedType.LPWStr)] public string pWinStationName;
            public int State;
        }

        /// <summary>
        /// Returns an empty string on any failure, so callers only test for empty, never for null.
        /// The WTS buffer is always freed.
        /// </summary>
        private static string QueryString(int id, int cls)
        {
            IntPtr p; int n;
            if (!WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, id, cls, out p, out n) || p == IntPtr.Zero)
                return "";
            try { return Marshal.PtrToStringUni(p) ?? ""; }
            finally { WTSFreeMemory(p); }
        }

        /// <summary>
        /// État d'une session via WTS_SESSION_INFO_EX : retourne le champ
        /// SessionFlags, où 0 (= WTS_SESSIONSTATE_LOCK) signifie « session
        /// verrouillée ». -1 si l'information n'est pas disponible.
        /// </summary>
        private static int LireDrapeaux(int id)
        {
            IntPtr p; int taille;
            int retour = -1;
            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, id, WTSSessionInfoEx, out p, out taille)
                && p != IntPtr.Zero)
            {
                try
                {
                    // Reads only version 1 of the buffer, and only when at least 20 bytes came
                    // back, which makes the four bytes at offset 16 readable. Otherwise it returns
                    // -1.
                    if (taille >= 20)
                    {
                        int version = Marshal.ReadInt32(p, 0);
                        if (version == 1) retour = Marshal.ReadInt32(p, 16);
                    }
                }
                finally { WTSFreeMemory(p); }
            }
            return retour;
        }

        /// <summary>Cherche la session d'un utilisateur : active de préférence,
        /// déconnectée à défaut.</summary>
        public static InfoSession TrouverSession(string utilisateur)
        {
            IntPtr buffer; int count;
            // Only version 1 is accepted here. A failed enumeration gives null, the same result as
            // no session found for the user.
            if (!WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, out buffer, out count)) return null;
            InfoSession meilleure = null;
            try
            {
                // Entries are copied one by one. The offset is computed in 64 bits, so it works
                // with both pointer sizes.
                int taille = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    IntPtr ptr = new IntPtr(buffer.ToInt64() + (long)i * taille);
                    WTS_SESSION_INFO info = (WTS_SESSION_INFO)Marshal.PtrToStructure(ptr, typeof(WTS_SESSION_INFO));
                    string nom = QueryString(info.SessionId, WTSUserName);
                    // The name comparison is ordinal and ignores case. A session with no user name
                    // never matches.
                    if (!string.IsNullOrEmpty(nom) && string.Compare(nom, utilisateur, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        InfoSession c = new InfoSession
                        {
                            Id = info.SessionId,
                            Utilisateur = nom,
                            Active = (info.State == WTSActive),
                            Drapeaux = LireDrapeaux(info.SessionId)
                        };
                        c.Verrouillee = (c.Drapeaux == 0);
                        // The first match is kept. A later one replaces it only if it is active
                        // and the kept one is not, so among several active sessions the first
                        // listed wins.
                        if (meilleure == null || (c.Active && !meilleure.Active)) meilleure = c;
                    }
                }
            }
            finally { WTSFreeMemory(buffer); }
            return meilleure;
        }

        /// <summary>Toutes les sessions ayant un nom d'utilisateur.</summary>
        public static List<InfoSession> ListerSessions()
        {
            List<InfoSession> liste = new List<InfoSession>();
            IntPtr buffer; int count;
            // A failed enumeration returns an empty list rather than null.
            if (!WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, out buffer, out count)) return liste;
            try
            {
                int taille = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    IntPtr ptr = new IntPtr(buffer.ToInt64() + (long)i * taille);
                    WTS_SESSION_INFO info = (WTS_SESSION_INFO)Marshal.PtrToStructure(ptr, typeof(WTS_SESSION_INFO));
                    string nom = QueryString(info.SessionId, WTSUserName);
                    if (!string.IsNullOrEmpty(nom))
                    {
                        liste.Add(new InfoSession
                        {
                            Id = info.SessionId,
                            Utilisateur = nom,
                            Active = (info.State == WTSActive),
                            Drapeaux = LireDrapeaux(info.SessionId)
                        });
                    }
                }
            }
            finally { WTSFreeMemory(buffer); }
            // Verrouillée ? Seul le drapeau renseigné dans le tampon
            // WTSSessionInfoEx fait autorité.
            foreach (InfoSession s in liste)
                s.Verrouillee = (s.Drapeaux == 0);
            return liste;
        }

        /// <summary>Vrai si l'utilisateur de la session appartient au groupe
        /// Administrateurs.</summary>
        public static bool EstAdministrateur(int sessionId)
        {
            IntPtr jeton = IntPtr.Zero;
            try
            {
                // Returns false, not an exception, when the token cannot be obtained. For example,
                // no user is logged on in that session.
                if (!WTSQueryUserToken(sessionId, out jeton)) return false;
                return EstAdministrateurJeton(jeton);
            }
            catch { return false; }
            finally { if (jeton != IntPtr.Zero) CloseHandle(jeton); }
        }

        /// <summary>Vrai si le jeton appartient à un compte du groupe
        /// Administrateurs (S-1-5-32-544), lu dans TokenGroups.</summary>
        public static bool EstAdministrateurJeton(IntPtr jeton)
        {
            int taille = 0;
            // This first call passes no buffer. It only asks for the size needed, and its own
            // failure is expected.
            GetTokenInformation(jeton, 2 /* TokenGroups */, IntPtr.Zero, 0, out taille);
            // Caps the buffer at 1 MB, so a bad size reading cannot lead to a huge allocation.
            if (taille <= 0 || taille > 1024 * 1024) return false;
            IntPtr tampon = Marshal.AllocHGlobal(taille);
            try
            {
                int pris;
                if (!GetTokenInformation(jeton, 2, tampon, taille, out pris)) return false;
                int n = Marshal.ReadInt32(tampon, 0);
                // TokenGroups starts with a DWORD count padded to pointer alignment, followed by
                // pointer-plus-DWORD entries. On x64, 10 groups need 8 + 10 × 16 = 168 bytes.
                int tSid = IntPtr.Size, tAttr = IntPtr.Size * 2;
                // The count is capped at 1000. The whole array must also fit inside the returned
                // buffer before any entry is read.
                if (n < 0 || n > 1000 || tSid + (long)n * tAttr > taille) return false;
                for (int i = 0; i < n; i++)
                {
                    // Group attributes are not read, so an entry counts whatever its enabled or
                    // deny-only state.
                    IntPtr ptr = Marshal.ReadIntPtr(tampon, tSid + i * tAttr);
                    if (ptr == IntPtr.Zero) continue;
                    SecurityIdentifier sid = new SecurityIdentifier(ptr);
                    if (sid.Value == "S-1-5-32-544") return true;
                }
                return false;
            }
            catch { return false; }
            finally { Marshal.FreeHGlobal(tampon); }
        }

        /// <summary>Administrateur du processus courant (pour diagnostic).</summary>
        public static bool ProcessusEnCoursDansAdministrateurs()
        {
            IntPtr jeton = IntPtr.Zero;
            try
            {
                // Unlike ProcessusAdministrateur, this reads the raw group list of the token
                // rather than the effective role check.
                if (!OpenProcessToken(GetCurrentProcess(), 8 /* QUERY */, out jeton)) return false;
                return EstAdministrateurJeton(jeton);
            }
            catch { return false; }
            finally { if (jeton != IntPtr.Zero) CloseHandle(jeton); }
        }

        /// <summary>Élévation du processus courant.</summary>
        public static bool ProcessusAdministrateur()
        {
            try
            {
                WindowsPrincipal p = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>Comptes locaux probables : dossiers de profil hors
        /// comptes système et comptes livrés avec Windows, vingt au plus.</summary>
        public static List<string> ComptesProbables()
        {
            List<string> liste = new List<string>();
            try
            {
                // Falls back to C: when SystemDrive is not set.
                string racine = Path.Combine((Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + @"\", "Users");
                string[] dossiers = Directory.GetDirectories(racine);
                string[] exclus = new string[] { "public", "default", "default user", "all users", "defaultuser0", "defaultuser100000" };
                foreach (string d in dossiers)
                {
                    string nom = Path.GetFileName(d).ToLowerInvariant();
                    // Names are compared in lower case. Once 20 names are kept, the remaining
                    // folders are skipped.
                    if (Array.IndexOf(exclus, nom) < 0 && !nom.StartsWith(".") && liste.Count < 20)
                        liste.Add(nom);
                }
            }
            catch { }
            return liste;
        }

        /// <summary>Repère Chrome sur le disque.</summary>
        public static string TrouverChrome()
        {
            // The environment variables are tried first. The literal paths cover a missing
            // variable or one pointing at the other program folder. Empty entries are skipped.
            string[] racines = new string[]
            {
                Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                @"C:\Program Files",
                @"C:\Program Files (x86)"
            };
            foreach (string r in racines)
            {
                if (string.IsNullOrEmpty(r)) continue;
                string candidat = Path.Combine(r, @"Google\Chrome\Application\chrome.exe");
                if (File.Exists(candidat)) return candidat;
            }
            return null;
        }

        /// <summary>Ouvre une adresse dans le navigateur de l'utilisateur
        /// (Chrome de préférence, sinon navigateur par défaut).</summary>
        public static void OuvrirSite(int sessionId, string url)
        {
            // On n'ouvre que des adresses web sûres, jamais un programme ni un
            // fichier qui dormirait dans la liste des sites.
            if (!Moteur.PageSure(url)) throw new ArgumentException("adresse refusee");
            // Quotes are encoded, so the address cannot close the quoted argument it is placed in.
            if (url != null) url = url.Replace("\"", "%22");
            string chrome = TrouverChrome();
            if (chrome != null)
            {
                // Launched without waiting, so the delay argument plays no part here.
                LancerDansSessionInterne(sessionId, chrome, "--new-window \"" + url + "\"", 0, false, false);
                return;
            }
            string cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
            // The empty quoted string is the window title for start. Without it, start would take
            // the quoted address as the title.
            LancerDansSessionInterne(sessionId, cmd, "/c start \"\" \"" + url + "\"", 0, false, false);
        }

        /// <summary>Lance un programme dans la session voulue.
        /// Retourne false si le délai est dépassé (le processus est tué).</summary>
        public static bool LancerDansSession(int sessionId, string exe, string arguments, int delaiMs)
        {
            return LancerDansSessionInterne(sessionId, exe, arguments, delaiMs, true, false);
        }

        /// <summary>Variante commeSysteme : le processus tourne comme SYSTEM,
        /// avec le jeton du service rattaché à la session voulue
        /// (TokenSessionId).</summary>
        public static bool LancerDansSession(int sessionId, string exe, string arguments,
            int delaiMs, bool commeSysteme)
        {
            return LancerDansSessionInterne(sessionId, exe, arguments, delaiMs, true, commeSysteme);
        }

        /// <summary>Vrai si un relevé commeSysteme peut être tenté maintenant :
        /// le service tourne en SYSTEM et n'est pas suspendu (10 minutes après
        /// un échec).</summary>
        public static bool SystemePossible()
        {
            // Cached after the first call: -1 means not checked yet, then 0 or 1 for the life of
            // the process.
            if (systemeEstSysteme < 0) systemeEstSysteme = ProcessusSysteme() ? 1 : 0;
            if (systemeEstSysteme == 0) return false;
            // The deadline starts at 0, so nothing is suspended at startup.
            return horloge.ElapsedMilliseconds >= systemeSuspenduJusqua;
        }

        public static void SuspendreSysteme(string raison)
        {
            // Measured on the monotonic stopwatch, so clock changes do not shorten or lengthen the
            // 600000 ms (10 minutes).
            systemeSuspenduJusqua = horloge.ElapsedMilliseconds + 600000L;
            Journal.Ecrire("Releve comme SYSTEM impossible (" + raison + ") : repli avec le compte de l'enfant pendant 10 minutes");
        }

        /// <summary>Vrai si le service tourne en LocalSystem.</summary>
        public static bool ProcessusSysteme()
        {
            try { return WindowsIdentity.GetCurrent().IsSystem; }
            catch { return false; }
        }

        /// <summary>Vrai en mode sans échec (SM_CLEANBOOT).</summary>
        public static bool ModeSansEchec()
        {
            // Any non-zero value means a safe-mode boot, with or without networking.
            try { return GetSystemMetrics(67 /* SM_CLEANBOOT */) != 0; }
            catch { return false; }
        }

        private static int systemeEstSysteme = -1;
        private static long systemeSuspenduJusqua = 0;
        private static readonly Stopwatch horloge = Stopwatch.StartNew();

        /// <summary>Jeton primaire dupliqué depuis celui du service (SYSTEM)
        /// et rattaché à la session voulue via TokenSessionId.</summary>
        private static IntPtr JetonSystemeDansSession(int sessionId)
        {
            IntPtr source = IntPtr.Zero;
            IntPtr dedie = IntPtr.Zero;
            try
            {
                // TOKEN_ASSIGN_PRIMARY | DUPLICATE | QUERY | ADJUST_DEFAULT | ADJUST_SESSIONID
                if (!OpenProcessToken(GetCurrentProcess(), 0x018B, out source))
                    throw new Exception("OpenProcessToken " + Marshal.GetLastWin32Error());
                // A primary token is required because CreateProcessAsUser rejects impersonation
                // tokens.
                if (!DuplicateTokenEx(source, 0x02000000 /* MAXIMUM_ALLOWED */, IntPtr.Zero,
                        2 /* SecurityImpersonation */, 1 /* TokenPrimary */, out dedie))
                    throw new Exception("DuplicateTokenEx " + Marshal.GetLastWin32Error());
                int id = sessionId;
                // Changing the session ID needs the TCB privilege. This is why the caller first
                // checks that the service runs as SYSTEM.
                if (!SetTokenInformation(dedie, 12 /* TokenSessionId */, ref id, 4))
                    throw new Exception("SetTokenInformation(session) " + Marshal.GetLastWin32Error());
                IntPtr retour = dedie;
                // Ownership passes to the caller, which must close the handle. Zeroing dedie keeps
                // the finally block from closing it.
                dedie = IntPtr.Zero;
                return retour;
            }
            finally
            {
                if (source != IntPtr.Zero) CloseHandle(source);
                if (dedie != IntPtr.Zero) CloseHandle(dedie);
            }
        }

        /// <param name="attendre">false : lance et rend la main tout de suite</param>
        private static bool LancerDansSessionInterne(int sessionId, string exe,
            string arguments, int delaiMs, bool attendre, bool commeSysteme)
        {
            IntPtr envBlock = IntPtr.Zero;
            IntPtr userToken = IntPtr.Zero;
            IntPtr primary = IntPtr.Zero;
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
            try
            {
                if (commeSysteme)
                {
                    primary = JetonSystemeDansSession(sessionId);
                }
                else
                {
                    // Fails when no user is logged on in the session. The error code is put into
                    // the exception message.
                    if (!WTSQueryUserToken(sessionId, out userToken))
                        throw new Exception("WTSQueryUserToken " + Marshal.GetLastWin32Error());
                    if (!DuplicateTokenEx(userToken, 0x02000000 /* MAXIMUM_ALLOWED */, IntPtr.Zero,
                            2 /* SecurityImpersonation */, 1 /* TokenPrimary */, out primary))
                        throw new Exception("DuplicateTokenEx " + Marshal.GetLastWin32Error());
                }

                // Bureau Default de l'utilisateur : sans nom de station on
                // retomberait sur un bureau invisible pour l'enfant.
                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // Without an explicit desktop, the process would start on a desktop the user
                // cannot see.
                si.lpDesktop = "winsta0\\default";

                // The executable path is quoted, so paths containing spaces are not split. The
                // arguments are appended unchanged.
                StringBuilder cmd = new StringBuilder("\"" + exe + "\" " + arguments);
                int flags = 0x08000000;       // CREATE_NO_WINDOW
                // When waiting, the process runs with no window and no environment block, so it
                // inherits the service's environment. Fire-and-forget launches get the user's own
                // Unicode environment instead.
                if (!attendre)
                {
                    flags = 0x00000400;       // CREATE_UNICODE_ENVIRONMENT
                    if (!CreateEnvironmentBlock(out envBlock, primary, false))
                        envBlock = IntPtr.Zero;
                    // If the user environment cannot be built, the Unicode flag is dropped too,
                    // because it must not be set with a null block.
                    if (envBlock == IntPtr.Zero) flags = 0;
                }
                if (!CreateProcessAsUser(primary, null, cmd, IntPtr.Zero, IntPtr.Zero,
                        false, flags, envBlock, null, ref si, out pi))
                    throw new Exception("CreateProcessAsUser " + Marshal.GetLastWin32Error());

                if (!attendre) return true; // lance et oublie

                int res = WaitForSingleObject(pi.hProcess, delaiMs);
                // Only WAIT_OBJECT_0 (0) counts as finished. A timeout or a failed wait both kill
                // the process and return false.
                if (res != 0)
                {
                    TerminateProcess(pi.hProcess, 1);
                    return false;
                }
                return true;
            }
            finally
            {
                // Process and thread handles are closed before the environment block and the
                // tokens. The process itself keeps running when not waited on.
                if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
                if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                if (envBlock != IntPtr.Zero) DestroyEnvironmentBlock(envBlock);
                if (primary != IntPtr.Zero) CloseHandle(primary);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
        }

        /// <summary>Message interactif affiché dans la session (la boîte
        /// bloque l'appelant : toujours lancer sur un thread dédié).</summary>
        public static void Message(int sessionId, string titre, string texte, int timeoutSecondes)
        {
            int reponse;
            // Lengths are in bytes of UTF-16. For example, a 5-character title gives 10. A null
            // title or text throws before the call.
            WTSSendMessage(WTS_CURRENT_SERVER_HANDLE, sessionId, titre, titre.Length * 2,
                texte, texte.Length * 2, 0x40 /* MB_ICONINFORMATION */, timeoutSecondes, out reponse, false);
        }

        /// <summary>Déconnecte l'utilisateur : il reçoit l'écran de déverrouillage.</summary>
        public static void Deconnecter(int sessionId)
        {
            // Returns without waiting, and the result is not checked.
            WTSDisconnectSession(WTS_CURRENT_SERVER_HANDLE, sessionId, false);
        }

        /// <summary>Ferme la session (déconnexion complète).</summary>
        public static void FermerSession(int sessionId)
        {
            WTSLogoffSession(WTS_CURRENT_SERVER_HANDLE, sessionId, false);
        }
    }
}
