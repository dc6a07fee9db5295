// The stand-ins' entry point: "serveur" (the parents' server), "poste" (the Windows station,
// running the agent's own loop) and "publier" (a signed update for the server to serve).
using System;
using System.Threading;

namespace ControleTemps.Stubs
{
    public static class Principal
    {
        public static int Main(string[] args)
        {
            ManualResetEvent arret = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object o, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                arret.Set();
            };
            if (args.Length >= 3 && args[0] == "serveur")
            {
                ServeurParents s = new ServeurParents(int.Parse(args[1]), args[2],
                    args.Length > 3 ? args[3] : null);
                s.Demarrer();
                Console.WriteLine("Serveur des parents sur http://127.0.0.1:" + args[1] + "/ (Ctrl+C pour finir)");
                arret.WaitOne();
                s.Arreter();
                return 0;
            }
            if (args.Length >= 2 && args[0] == "poste")
                return PosteSimule.Executer(args[1], arret);
            if (args.Length >= 7 && args[0] == "publier")
            {
                Console.WriteLine("cle_maj : " + Publication.Publier(args[1], args[2], args[3], args[4], long.Parse(args[5]), args[6]));
                return 0;
            }
            Console.Error.WriteLine("Stubs.exe serveur <port> <famille.json> [dossier des mises a jour]");
            Console.Error.WriteLine("Stubs.exe poste <dossier avec config.json et poste.json>");
            Console.Error.WriteLine("Stubs.exe publier <fichier de la cle privee> <dossier des mises a jour> <exe> <version> <seq> <url de base>");
            return 2;
        }
    }
}
