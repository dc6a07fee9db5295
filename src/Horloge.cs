using System;
using System.Diagnostics;
using System.Globalization;

namespace ControleTemps
{
    /// <summary>
    /// L'heure de l'agent : l'UTC prise au premier appel, avancée par une horloge
    /// monotone et recalée sur celle du serveur, si bien que changer l'heure du PC
    /// ne fait rien gagner.
    /// </summary>
    public class Horloge
    {
        /// <summary>Millisecondes, ne recule jamais.</summary>
        public Func<long> Monotone;
        /// <summary>Secondes UTC de l'horloge du système.</summary>
        public Func<long> UtcSysteme;

        private bool prise;
        private long baseUtc;
        private long baseMonotone;

        public Horloge()
        {
            Stopwatch chrono = Stopwatch.StartNew();
            Monotone = delegate { return chrono.ElapsedMilliseconds; };
            UtcSysteme = delegate { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); };
        }

        /// <summary>Secondes UTC.</summary>
        public long Maintenant()
        {
            if (!prise) Recaler(UtcSysteme());
            return baseUtc + (Monotone() - baseMonotone) / 1000;
        }

        /// <summary>Prend l'heure du serveur comme nouvelle base.</summary>
        public void Recaler(long utc)
        {
            baseUtc = utc;
            baseMonotone = Monotone();
            prise = true;
        }

        /// <summary>L'heure locale du poste (son fuseau) à cet instant UTC.</summary>
        public HeureLocale Locale(long utc)
        {
            DateTime t = DateTimeOffset.FromUnixTimeSeconds(utc).UtcDateTime.ToLocalTime();
            return new HeureLocale {
                JourSemaine = ((int)t.DayOfWeek + 6) % 7 + 1,
                Minute = t.Hour * 60 + t.Minute,
                Jour = t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
        }
    }
}
