using System.Text.Json.Serialization;
using IdeaBoard2;
using Etat = AiSelection.FileStatus;

namespace SuiviClaude;

/// <summary>
/// L'usage d'un outil IA.
/// </summary>
internal sealed record QuotaIa(
    AiProvider Assistant,
    List<FenetreQuota> Fenetres,
    string? Credits = null,
    DateTimeOffset? LastUpdate = null,
    string? Plan = null,
    string? Message = null,
    bool Atteint = false,
    DateTimeOffset? AtteintJusqua = null,
    string Source = "")
{
    /// <summary>
    /// Fresh when the last update is no older than QuotaService.Fraicheur, stale when older,
    /// unknown when no update time exists. The age is taken against DateTimeOffset.Now on every
    /// read, so the same record drifts from fresh to stale without changing.
    /// </summary>
    [JsonIgnore]
    public Etat Etat => LastUpdate is { } instant
        ? DateTimeOffset.Now - instant <= AiSelection.QuotaService.Fraicheur
            ? Etat.AJour
            : Etat.Ancien
        : Etat.Inconnu;

    /// <summary>
    /// Le quota vient-il sous forme de pourcentages ?
    /// </summary>
    [JsonIgnore]
    public bool AvecPourcentages => Fenetres.Any(e => e.Montre is not null);

    /// <summary>
    /// Est-on réellement coincé ? Le drapeau seul ne suffit pas.
    ///
    /// La borne retombe sur la fenêtre de cinq heures quand la remise
    /// à zéro manque encore.
    /// </summary>
    [JsonIgnore]
    public bool EstAtteint =>
        Atteint && (AtteintJusqua ?? (LastUpdate is { } instant ? instant + TimeSpan.FromHours(5) : default)) > DateTimeOffset.Now;

    /// <summary>
    /// Le pourcentage de la fenêtre la plus tendue.
    /// </summary>
    [JsonIgnore]
    public double PlusHaut => Fenetres.Select(e => e.Montre.GetValueOrDefault()).DefaultIfEmpty(0).Max();
}
