using Domain;

namespace App.Planning;

/// <summary>
/// Le court moment qui suit la fin d'un passage : la réponse est arrivée et la bande du transfert
/// finit de se remplir jusqu'à l'échéance (la fin plus <see cref="Duree"/>), puis la carte reprend
/// son aspect ordinaire.
/// </summary>
internal static class TaskDeadline
{
    /// <summary>Combien de temps une fin reste montrée comme « réponse reçue ».</summary>
    public static readonly TimeSpan Duree = TimeSpan.FromSeconds(20);

    private static readonly HashSet<DateTimeOffset> Attendues = new();
    private static readonly object Verrou = new();

    /// <summary>L'échéance de la tâche si sa réponse vient d'arriver, sinon <see langword="null"/>.</summary>
    public static DateTimeOffset? GetDeadline(Config2 tache)
    {
        if (tache.FinLe is not { } fin || fin + Duree <= DateTimeOffset.Now) return null;
        lock (Verrou) Attendues.Add(fin + Duree);
        return fin + Duree;
    }

    /// <summary>Une échéance montrée est passée depuis le dernier appel : l'affichage doit se rafraîchir.</summary>
    public static bool IsDue()
    {
        var maintenant = DateTimeOffset.Now;
        lock (Verrou) return Attendues.RemoveWhere(e => e <= maintenant) > 0;
    }

    /// <summary>Depuis quand la tâche attend que le modèle soit de nouveau disponible, si elle l'attend.</summary>
    public static DateTimeOffset? ModelWaitSince(Config2 tache) =>
        tache.RepriseApres is { } reprise && reprise > DateTimeOffset.Now && tache.RaisonPause is not null
            ? tache.FinLe ?? tache.DebutLe ?? tache.CreeeLe
            : null;
}
