using Domain;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>
    /// Les petits filtres et sélecteurs des scènes, écrits une fois et partagés : états des
    /// membres d'une équipe, postes, balises, clés des suivis.
    /// </summary>
    private sealed class SelectorCache
    {
        public static readonly SelectorCache Instance = new();

        /// <summary>Le sélecteur de clé des suivis d'abyme, créé au premier besoin.</summary>
        public static Func<KeyValuePair<string, TeamTracker>, string>? CiuKeySelector;

        // ---- clés des suivis ----

        public string CiuKey(KeyValuePair<string, TeamTracker> suivi) => suivi.Key;
        public string CiuKey(KeyValuePair<string, Transition> suivi) => suivi.Key;
        public string CiuKey(KeyValuePair<string, VisitTracker> suivi) => suivi.Key;

        // ---- membres d'une équipe ----

        /// <summary>Un membre rangé dans une équipe nommée.</summary>
        public bool IsOtherTeam(TaskState membre) => membre.Equipe is not null;

        /// <summary>Un membre qui attend une autre tâche sans travailler encore.</summary>
        public bool IsIdleAfter(TaskState membre) => membre.Apres && !membre.Travaille;

        public bool Negate(bool valeur) => !valeur;

        public bool HasStartTime(TaskState membre) => membre.Debut.HasValue;
        public DateTimeOffset StartTime(TaskState membre) => membre.Debut ?? default;

        public bool IsRunningNoFailure(TaskState membre) => membre.Travaille && !membre.Echec;
        public bool HasNoRemainder(TaskState membre) => membre.Reste is null;
        public bool NotAfter(TaskState membre) => !membre.Apres;
        public bool IsAfter(TaskState membre) => membre.Apres;
        public double RemainderValue(TaskState membre) => membre.Reste ?? 0;
        public double RemainderOf(TaskState membre) => membre.Reste ?? 0;

        public bool IsWorkingAlso(TaskState membre) => membre.Travaille;

        // The four counts of a summary (finished, working, failed, paused) must not overlap, the
        // rest being the waiting members.
        public bool IsFinishedAlso(TaskState membre) => membre.Fini && !membre.Echec;
        public bool IsWorkingThird(TaskState membre) => membre.Travaille && !membre.Pause && !membre.IsEnded;
        public bool HasFailed(TaskState membre) => membre.Echec;
        public bool IsPaused(TaskState membre) => membre.Pause && !membre.IsEnded;

        public bool HasResumedAlso(TaskState membre) => membre.Resume;
        public bool HasResumed(TaskState membre) => membre.Resume;
        public bool IsFinishedFourth(TaskState membre) => membre.Fini;
        public bool IsFinished(TaskState membre) => membre.Fini;
        public bool IsComplete(TaskState membre) => membre.Fini;
        public bool HasEnded(TaskState membre) => membre.IsEnded;
        public bool IsFinalized(TaskState membre) => membre.IsEnded;
        public bool IsWorkingNow(TaskState membre) => membre.IsBusy;
        public bool HasSort(TaskState membre) => membre.Tri;

        /// <summary>L'avance d'un membre ramenée entre 0 et 1 (0 quand elle n'est pas connue).</summary>
        public double SafeAdvance(TaskState membre) => double.IsNaN(membre.Avance) ? 0 : Math.Max(0, Math.Min(1, membre.Avance));

        public bool IsAfterWorking(TaskState membre) => membre.Apres && membre.Travaille;
        public bool IsAfterWorkingAlso(TaskState membre) => membre.Apres && membre.Travaille;
        public bool IsAfterAndWorking(TaskState membre) => membre.Apres && membre.Travaille;
        public bool NotAfterAlso(TaskState membre) => !membre.Apres;
        public bool NotAfterThird(TaskState membre) => !membre.Apres;
        public bool IsFinishedOrFailed(TaskState membre) => membre.Fini || membre.Echec;
        public bool IsEndedOrFailed(TaskState membre) => membre.IsEnded;
        public double AdvanceAlso(TaskState membre) => SafeAdvance(membre);
        public double Advance(TaskState membre) => SafeAdvance(membre);

        // ---- postes, cellules, balises ----

        public float ZoneX(Layout poste) => poste.Zone.X;
        public float ZoneXAlso(Layout poste) => poste.Zone.X;
        public float YOf(Layout poste) => poste.Top;

        public bool HasPositiveWeight((RectangleF Zone, int Rang, float Poids) cellule) => cellule.Poids > 0;
        public float LeftOf((RectangleF Zone, int Rang, float Poids) cellule) => cellule.Zone.X;

        public Snapshot CloneBeacon(Snapshot balise) => balise.Clone();
        public Snapshot NewBeacon(int rang) => new();

        public bool IsNotNaN(double valeur) => !double.IsNaN(valeur);

        // ---- échanges ----

        public bool IsNotAuto(Exchange2 echange) => !echange.Auto;
    }
}
