using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ControleTemps
{
    /// <summary>
    /// Vérification Authenticode d'un fichier (WinVerifyTrust) et lecture
    /// du nom de l'éditeur signataire.
    /// </summary>
    public static class Signature
    {
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd,
            ref Guid action, ref WINTRUST_DATA data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// The key is the path, compared without regard to case. Failures are stored as an empty
        /// string, so a file keeps its result until the process restarts.
        /// </summary>
        private static readonly Dictionary<string, string> cache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Vérifie la signature et retourne le nom commun du signataire
        /// (CN du certificat). Pour un exécutable non signé, on retourne
        /// vide. Cache par chemin de fichier.
        /// </summary>
        public static bool Verifier(string chemin, out string editeur)
        {
            editeur = "";
            try
            {
                string cached;
                if (cache.TryGetValue(chemin, out cached))
                {
                    editeur = cached;
                    // An empty cached value means the file was unsigned, untrusted or had no name,
                    // so the method returns false.
                    return cached.Length > 0;
                }

                // This is WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode policy.
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
                fileInfo.cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                fileInfo.pcwszFilePath = chemin;
                IntPtr pFileInfo = Marshal.AllocHGlobal(fileInfo.cbStruct);
                try
                {
                    Marshal.StructureToPtr(fileInfo, pFileInfo, false);
                    WINTRUST_DATA data = new WINTRUST_DATA();
                    data.cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
                    data.dwUIChoice = 2;           // WTD_UI_NONE
                    data.fdwRevocationChecks = 0;  // pas de vérif. de révocation (plus court)
                    data.dwUnionChoice = 1;        // WTD_CHOICE_FILE
                    data.pFile = pFileInfo;
                    data.dwStateAction = 0;        // WTD_STATEACTION_IGNORE
                    data.dwProvFlags = 0x00001000; // WTD_CACHE_ONLY_URL_RETRIEVAL
                    // A handle of -1 means no interactive window. Any non-zero result is treated
                    // as not trusted.
                    if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) { cache[chemin] = ""; return false; }
                }
                finally
                {
                    // The file structure and its native copy of the path are only needed during
                    // the call, so both are freed right after.
                    Marshal.DestroyStructure(pFileInfo, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(pFileInfo);
                }

                // Nom commun du certificat (Subject CN).
                string cn = "";
                try
                {
                    X509Certificate signe = X509Certificate.CreateFromSignedFile(chemin);
                    X509Certificate2 cert = new X509Certificate2(signe);
                    // Gives the simple name of the subject. A subject whose CN is "Example Ltd"
                    // yields "Example Ltd".
                    cn = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
                }
                catch
                {
                    cn = "";
                }

                // A trusted file whose signer name cannot be read is reported as not signed.
                if (cn.Length == 0) { cache[chemin] = ""; return false; }
                cache[chemin] = cn;
                editeur = cn;
                return true;
            }
            catch
            {
                editeur = "";
                return false;
            }
        }
    }
}
