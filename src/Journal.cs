using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ControleTemps
{
    /// <summary>Chemins de configuration et d'état. Par défaut dans
    /// ProgramData ; la valeur Surcharge permet de les placer ailleurs,
    /// par exemple à côté du binaire.</summary>
    public static class Chemins
    {
        /// <summary>
        /// When null or empty, files go under ProgramData\ControleTemps.
        /// </summary>
        public static string Surcharge;

        /// <summary>
        /// Recomputed on every access, so setting Surcharge moves the configuration, state and log
        /// files together.
        /// </summary>
        public static string Dossier
        {
            get
            {
                if (!string.IsNullOrEmpty(Surcharge)) return Surcharge;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ControleTemps");
            }
        }

        public static string Config { get { return Path.Combine(Dossier, "config.json"); } }
        public static string Etat { get { return Path.Combine(Dossier, "etat.json"); } }
        public static string Journal { get { return Path.Combine(Dossier, "journal.log"); } }
    }

    /// <summary>Journal avec rotation simple (fichier .old au-delà d'1 Mo).</summary>
    public static class Journal
    {
        private const long TailleMax = 1048576;
        private static readonly object verrou = new object();

        public static bool VersConsole = false;
        public static bool Muet = false;

        public static void Ecrire(string texte)
        {
            if (Muet) return;
            // Local time in invariant format, so the timestamp does not depend on the machine's
            // culture.
            string ligne =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + " " + texte;
            if (VersConsole)
            {
                try { Console.WriteLine(ligne); } catch { }
            }
            lock (verrou)
            {
                try
                {
                    Directory.CreateDirectory(Chemins.Dossier);
                    FileInfo fi = new FileInfo(Chemins.Journal);
                    // Checked before every write. Only one .old file is kept, and any earlier one
                    // is deleted. For example, a log at 1,048,577 bytes is renamed, and the new
                    // line starts a fresh file.
                    if (fi.Exists && fi.Length > TailleMax)
                    {
                        string ancien = Chemins.Journal + ".old";
                        if (File.Exists(ancien)) File.Delete(ancien);
                        File.Move(Chemins.Journal, ancien);
                    }
                    File.AppendAllText(Chemins.Journal, ligne + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}
