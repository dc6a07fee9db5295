using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace ControleTemps
{
    /// <summary>
    /// Le démarrage : le service Windows ControleTemps, son mode console (--console),
    /// le relevé d'écran dans la session de l'enfant (--releve fichier [--photo]) et
    /// la boucle de l'agent avec ses mises à jour.
    /// </summary>
    public static class Program
    {
        public const string Version = "1.0.0";
        public const long Seq = 1;
        public const int TickMs = 5000;
        public const int MajHeures = 6;

        private static MiseAJourSignee maj;

        public static int Main(string[] args)
        {
            string dossier = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            if (File.Exists(Path.Combine(dossier, "config.json"))) Chemins.Surcharge = dossier;
            if (args.Length >= 2 && args[0] == "--releve")
            {
                bool photo = args.Length > 2 && args[2] == "--photo";
                File.WriteAllText(args[1], J.Ecrire(Capture.Releve(photo)), new UTF8Encoding(false));
                return 0;
            }
            AppDomain.CurrentDomain.UnhandledException += delegate(object o, UnhandledExceptionEventArgs e)
            {
                Journal.Ecrire("Exception non geree : " + e.ExceptionObject);
                MiseAJourSignee m = maj;
                if (m != null) m.AnnulerSiEnCours("exception non geree");
            };
            if (args.Length >= 1 && args[0] == "--console")
            {
                Journal.VersConsole = true;
                ManualResetEvent arret = new ManualResetEvent(false);
                Console.CancelKeyPress += delegate(object o, ConsoleCancelEventArgs e)
                {
                    e.Cancel = true;
                    arret.Set();
                };
                return Executer(Systeme.Windows(), arret);
            }
            ServiceBase.Run(new Service());
            return 0;
        }

        /// <summary>
        /// La boucle : un Tick toutes les 5 secondes jusqu'à l'arrêt. Rend 0 à l'arrêt, 1
        /// quand une mise à jour est installée ou annulée (le service doit redémarrer), 2
        /// sans config.json lisible.
        /// </summary>
        public static int Executer(Systeme sys, WaitHandle arret)
        {
            Config cfg;
            try { cfg = Config.Charger(Chemins.Config); }
            catch (Exception e)
            {
                Journal.Ecrire("Configuration illisible (" + Chemins.Config + ") : " + e.Message);
                return 2;
            }
            MiseAJourSignee m = null;
            if (!string.IsNullOrEmpty(cfg.Maj) && !string.IsNullOrEmpty(cfg.CleMaj))
            {
                try
                {
                    m = new MiseAJourSignee(Chemins.Dossier, typeof(Program).Assembly.Location,
                        Version, Seq, cfg.CleMaj, cfg.Maj);
                    m.Journaliser = Journal.Ecrire;
                }
                catch (Exception e) { Journal.Ecrire("Mises a jour desactivees : " + e.Message); }
                if (m != null && m.DemarrageEnCours()) return 1;
            }
            maj = m;
            Journal.Ecrire("ControleTemps " + Version + " demarre");
            Agent agent = new Agent(cfg, new Api(cfg.Api), sys, new Horloge());
            if (m != null) agent.SynchroReussie = m.SynchroReussie;
            Stopwatch depuis = Stopwatch.StartNew();
            bool stable = false;
            long prochaineMaj = 0;
            do
            {
                try { agent.Tick(); }
                catch (Exception e) { Journal.Ecrire("Tick : " + e.Message); }
                if (m == null) continue;
                long secondes = depuis.ElapsedMilliseconds / 1000;
                if (!stable && secondes >= MiseAJourSignee.StabiliteSecondes)
                {
                    m.MarquerStable();
                    stable = true;
                }
                if (m.ControlerDelai(secondes, agent.ServeurRepond)) return 1;
                if (depuis.ElapsedMilliseconds >= prochaineMaj)
                {
                    prochaineMaj = depuis.ElapsedMilliseconds + MajHeures * 3600000L;
                    if (m.VerifierEtInstaller().Installee) return 1;
                }
            }
            while (!arret.WaitOne(TickMs));
            if (m != null) m.ArretPropre();
            Journal.Ecrire("ControleTemps arrete");
            return 0;
        }
    }

    /// <summary>Le service Windows : la boucle sur son propre thread.</summary>
    public class Service : ServiceBase
    {
        private readonly ManualResetEvent arret = new ManualResetEvent(false);
        private Thread boucle;

        public Service()
        {
            ServiceName = "ControleTemps";
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            boucle = new Thread(delegate()
            {
                // A non-zero end (update installed or rolled back) must look like a failure, so
                // the service manager's recovery starts the exe again.
                int code = Program.Executer(Systeme.Windows(), arret);
                if (code != 0) Environment.Exit(code);
            });
            boucle.Start();
        }

        protected override void OnStop()
        {
            arret.Set();
            if (boucle != null) boucle.Join(30000);
        }

        protected override void OnShutdown()
        {
            OnStop();
        }
    }
}
