/*
 * Keeps a lock-guarded table of timed holds, either pause or stop, keyed by entry Id, and turns
 * each live hold into an eased strength. The pause, stop and Combine entry points record holds,
 * and Release drops them; each of these raises Change after leaving the lock. TryGetState and
 * IsHeld read the table and treat holds older than their guard time as gone. The Combine overload
 * that takes impulses merges several entries' results into one.
 */
using System;
using System.Collections.Generic;
using Domain;

namespace AiSelection
{
    internal static class ActionThrottle
    {
        public static event System.Action? Change;

        private static readonly TimeSpan MonteePause = TimeSpan.FromSeconds(1.4);
        private static readonly TimeSpan MonteeArret = TimeSpan.FromSeconds(0.6);
        private static readonly TimeSpan GardePause = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan GardeArret = TimeSpan.FromSeconds(40);
        /// <summary>
        /// Maps entry Id to the hold kind and its start time. Every access goes through verrou.
        /// </summary>
        private static readonly Dictionary<string, (HoldKind Genre, DateTime Depuis)> retours = new();
        private static readonly object verrou = new();

        public static void PauseEntries(IEnumerable<Config2> entrees) => Hold(entrees, HoldKind.Pause);

        public static void StopEntries(IEnumerable<Config2> entrees) => Hold(entrees, HoldKind.Arret);

        /// <summary>
        /// Combines a pause hold into the entries' current holds: an entry already held keeps its
        /// hold and start time, so a pause never weakens a stop nor restarts the easing.
        /// </summary>
        public static void Combine(IEnumerable<Config2> entrees) => Hold(entrees, HoldKind.Pause);

        public static void Release(IEnumerable<Config2> entrees)
        {
            lock (verrou)
            {
                foreach (var entree in entrees)
                    retours.Remove(entree.Id);
            }
            // Raised even when none of the entries had a hold.
            Change?.Invoke();
        }

        private static void Hold(IEnumerable<Config2> entrees, HoldKind genre)
        {
            var maintenant = DateTime.Now;
            lock (verrou)
            {
                foreach (var entree in entrees)
                {
                    // A hold is written when the entry has none, when a stop meets a live pause,
                    // or when the old hold has expired. A live stop is therefore never replaced,
                    // and repeating the same kind keeps the first start time.
                    if (!retours.TryGetValue(entree.Id, out var retour) || (retour.Genre != genre && genre == HoldKind.Arret) || IsExpired(retour, maintenant))
                        retours[entree.Id] = (genre, maintenant);
                }
            }
            Change?.Invoke();
        }

        /// <summary>
        /// Pauses expire after 90 seconds and stops after 40. The comparison is strict, so a stop
        /// exactly 40 seconds old is still live.
        /// </summary>
        private static bool IsExpired((HoldKind Genre, DateTime) retour, DateTime maintenant)
            => (maintenant - retour.Item2) > (retour.Genre == HoldKind.Pause ? GardePause : GardeArret);

        public static Impulse? TryGetState(Config2 entree, bool parDefaut)
        {
            var maintenant = DateTime.Now;
            lock (verrou)
            {
                if (retours.TryGetValue(entree.Id, out var retour))
                {
                    if (!IsExpired(retour, maintenant))
                    {
                        var montee = retour.Genre == HoldKind.Pause ? MonteePause : MonteeArret;
                        // Fraction of the ramp elapsed, clamped to the range 0 to 1. For example,
                        // a pause 0.7 s old on its 1.4 s ramp gives 0.5.
                        var progression = (float)Math.Clamp((maintenant - retour.Depuis).Ticks / (double)montee.Ticks, 0, 1);
                        // Smoothstep easing: 0.5 maps to 0.5, and 0.25 maps to 0.0625 × 2.5 =
                        // 0.15625.
                        var force = progression * progression * (3 - 2 * progression);
                        // Anime stays true for 200 ms past the end of the ramp.
                        var anime = (maintenant - retour.Depuis) < (montee + TimeSpan.FromMilliseconds(200));
                        return new Impulse(retour.Genre, force, anime);
                    }
                    // Expired holds are only removed lazily, here.
                    retours.Remove(entree.Id);
                }
            }
            // With parDefaut, a missing or expired hold reads as a full-strength, non-animated
            // pause.
            return parDefaut ? new Impulse(HoldKind.Pause, 1, false) : null;
        }

        public static bool IsHeld(Config2 entree)
        {
            lock (verrou)
                return retours.TryGetValue(entree.Id, out var retour) && !IsExpired(retour, DateTime.Now);
        }

        /// <summary>
        /// Skips nulls, and returns null as soon as two kinds differ. Otherwise it keeps the
        /// weakest force, and Anime is true if any input is animated. Empty or all-null input gives
        /// null.
        /// </summary>
        public static Impulse? Combine(IEnumerable<Impulse?> impulsions)
        {
            Impulse? resultat = null;
            foreach (var impulsion in impulsions)
            {
                if (!impulsion.HasValue) continue;
                var courante = impulsion.Value;
                if (resultat.HasValue && resultat.Value.Genre != courante.Genre) return null;
                resultat = resultat.HasValue
                    ? new Impulse(resultat.Value.Genre, Math.Min(resultat.Value.Force, courante.Force), resultat.Value.Anime || courante.Anime)
                    : courante;
            }
            return resultat;
        }

        public readonly record struct Impulse(HoldKind Genre, float Force, bool Anime);

        public enum HoldKind
        {
            Pause,
            Arret,
        }
    }
}
