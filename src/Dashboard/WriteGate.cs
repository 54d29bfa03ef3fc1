using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace App.Drawing;

/// <summary>
/// La porte d'écriture : dit si l'on peut encore écrire à une IA (aucune IA joignable, compte
/// Claude déconnecté ou sans abonnement, fournisseurs absents) et prévient les zones de saisie et
/// les fenêtres quand cela change.
/// </summary>
internal static class WriteGate
{
    private static readonly Dictionary<AiProvider, bool> Absences = new();
    private static readonly object Verrou = new();

    /// <summary>Levé (sur le fil qui a fait le changement) quand l'état de la porte change.</summary>
    public static event Action? Change;

    /// <summary>Aucune IA n'est joignable : rien ne peut partir.</summary>
    public static bool AucuneIa { get; private set; }

    /// <summary>Le compte Claude lu en dernier n'est pas relié.</summary>
    public static bool Deconnecte { get; private set; }

    /// <summary>Le compte Claude est relié mais sans formule d'abonnement.</summary>
    public static bool SansAbonnement { get; private set; }

    /// <summary>Une déconnexion ne ferme pas l'écriture et n'est pas signalée.</summary>
    public static bool IgnorerDeconnexion { get; set; }

    /// <summary>Essai : l'absence de toute IA est simulée (aucune vérification réseau).</summary>
    public static bool SimuleAucuneIa { get; set; }

    /// <summary>Essai : la déconnexion du compte est simulée ; « se connecter » la lève.</summary>
    public static bool SimuleDeconnecte { get; set; }

    /// <summary>L'écriture est fermée : aucune IA, ou compte déconnecté (réel ou simulé) qu'on n'ignore pas.</summary>
    public static bool EcritureFermee => AucuneIa || SimuleDeconnecte || Deconnecte && !IgnorerDeconnexion;

    /// <summary>Ce qu'on montre à la place d'une réponse quand l'écriture est fermée.</summary>
    public static string TexteFerme => StringResources.DisconnectedWriteClosed();

    public static void RaiseChanged() => Change?.Invoke();

    /// <summary>Note qu'aucune IA n'est joignable (ou qu'une l'est de nouveau).</summary>
    public static void SetNoAi(bool aucune)
    {
        if (AucuneIa == aucune) return;
        AucuneIa = aucune;
        RaiseChanged();
    }

    /// <summary>Reprend l'état du compte Claude qui vient d'être lu.</summary>
    public static void UpdateFromAccount(EtatCompte compte)
    {
        bool deconnecte = !compte.Connecte;
        bool sansAbonnement = compte.Connecte && string.IsNullOrWhiteSpace(compte.Abonnement);
        if (deconnecte == Deconnecte && sansAbonnement == SansAbonnement) return;
        Deconnecte = deconnecte;
        SansAbonnement = sansAbonnement;
        RaiseChanged();
    }

    /// <summary>Note si un fournisseur est absent (non installé ou injoignable).</summary>
    public static void SetAbsent(AiProvider ia, bool absent) => SetAbsences([(ia, absent)]);

    /// <summary>Note l'absence ou la présence de plusieurs fournisseurs d'un coup.</summary>
    public static void SetAbsences(IEnumerable<(AiProvider Ia, bool Absent)> absences)
    {
        bool change = false;
        lock (Verrou)
        {
            foreach (var (ia, absent) in absences)
            {
                change |= !Absences.TryGetValue(ia, out bool avant) || avant != absent;
                Absences[ia] = absent;
            }
        }
        if (change) RaiseChanged();
    }

    public static bool IsAbsent(AiProvider ia)
    {
        lock (Verrou) return Absences.TryGetValue(ia, out bool absent) && absent;
    }

    /// <summary>Lève les simulations d'essai et rouvre la porte qu'elles fermaient.</summary>
    public static Task ClearSimulationAsync()
    {
        bool change = SimuleAucuneIa || SimuleDeconnecte;
        SimuleAucuneIa = SimuleDeconnecte = false;
        if (change)
        {
            AucuneIa = false;
            RaiseChanged();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// La zone de saisie montre, tant que l'écriture est fermée, pourquoi en indication ; son
    /// indication d'origine revient quand la porte se rouvre.
    /// </summary>
    public static void BindTextBox(TextBox zone)
    {
        string origine = zone is SpellCheckTextBox verifiee ? verifiee.Aide : zone.PlaceholderText;
        void Appliquer()
        {
            if (zone.IsDisposed) return;
            string indication = EcritureFermee ? TexteFerme : origine;
            if (zone is SpellCheckTextBox v) v.Aide = indication;
            else zone.PlaceholderText = indication;
        }
        void SurChange()
        {
            if (zone.IsDisposed) return;
            if (zone.InvokeRequired) zone.BeginInvoke(new Action(Appliquer));
            else Appliquer();
        }
        Change += SurChange;
        zone.Disposed += delegate { Change -= SurChange; };
        Appliquer();
    }
}
