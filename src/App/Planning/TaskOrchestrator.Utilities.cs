using System.Globalization;
using System.Text.Json;
using AiSelection;
using Domain;
using Resources;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    /// <summary>Ligne d'en-tête entre crochets suivie d'un texte qui commence par une lettre.</summary>
    internal static bool IsLetterHeaderLine(string ligne) {
        // Header lines shorter than twelve characters never qualify, so the substring below cannot
        // fail.
        if (!ligne.StartsWith('[') || ligne.Length < 12) {
            return false;
        }
        // Characters before index 11 are skipped unexamined; the length check above guarantees at
        // least one character remains before trimming.
        var reste = ligne.Substring(11).TrimStart();
        return reste.Length > 0 && char.IsLetter(reste[0])
            && !reste.StartsWith(StringResources.HeaderExcludedPrefix(), StringComparison.Ordinal);
    }

    /// <summary>Tâche qui a des éléments concernés, n'est pas en cours et peut être envoyée.</summary>
    private bool IsReadyToSend(Config2 tache) =>
        tache.Concernes.Count > 0 && !enCours.ContainsKey(tache)
        && tache.Statut is JobState.EnAttente or JobState.AValider;

    /// <summary>
    /// Tasks under improvement stay excluded even when their status is waiting.
    /// </summary>
    private bool IsWaitingToStart(Config2 tache) =>
        !enCours.ContainsKey(tache) && !tache.EnAmelioration && tache.Statut == JobState.EnAttente;

    /// <summary>
    /// Projects with no next task sort after every dated one when ordered by this time.
    /// </summary>
    private DateTimeOffset CreationTimeOf(Project projet) =>
        GetNextTask(projet)?.CreeeLe ?? DateTimeOffset.MaxValue;

    /// <summary>Numéro d'une version écrite « v3 » ou « 3 » ; zéro si illisible.</summary>
    internal static int ParseVersion(string version) =>
        int.TryParse(version.TrimStart('v', 'V'), out var numero) ? numero : 0;

    /// <summary>Première propriété de l'objet qui porte l'un des noms donnés.</summary>
    internal static JsonElement? FindJsonProperty(JsonElement element, params string[] noms) =>
        element.EnumerateObject()
            .Where(propriete => noms.Any(nom => string.Equals(nom, propriete.Name, StringComparison.OrdinalIgnoreCase)))
            .Select(propriete => (JsonElement?)propriete.Value)
            .FirstOrDefault();

    /// <summary>Entier arrondi depuis un nombre JSON ou un texte numérique.</summary>
    internal static int? ToNullableInt(JsonElement? valeur) {
        if (valeur is { ValueKind: JsonValueKind.Number } nombre) {
            // Rounding uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4; values beyond the
            // int range are not guarded by the cast.
            return (int)Math.Round(nombre.GetDouble());
        }
        // Numeric text is read with the invariant culture, so "2.5" parses the same on any
        // machine, while "2,5" fails and yields null.
        if (valeur is { ValueKind: JsonValueKind.String } texte
            && double.TryParse(texte.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lu)) {
            return (int)Math.Round(lu);
        }
        return null;
    }

    /// <summary>
    /// Journaled tasks count only while they have no improvement attached.
    /// </summary>
    private bool IsJournaledNotImproved(Config2 tache) =>
        journaux.ContainsKey(tache) && tache.Amelioration == null;

    internal static string GetKeyBeforeColon(string texte) {
        var deuxPoints = texte.IndexOf(':');
        // A colon at position zero is treated as absent, so the whole text is normalised rather
        // than an empty key.
        return NormalizeText(deuxPoints > 0 ? texte.Substring(0, deuxPoints) : texte);
    }

    internal static bool HasSpecialPrefix(string texte) =>
        texte.StartsWith(StringResources.SpecialPrefixA(), StringComparison.Ordinal)
        || texte.StartsWith(StringResources.SpecialPrefixB(), StringComparison.Ordinal)
        || texte.StartsWith(StringResources.SpecialPrefixC(), StringComparison.Ordinal);

    internal static bool HasOtherPrefix(string texte) =>
        texte.StartsWith(StringResources.OtherPrefixA(), StringComparison.Ordinal)
        || texte.StartsWith(StringResources.OtherPrefixB(), StringComparison.Ordinal)
        || texte.StartsWith(StringResources.OtherPrefixC(), StringComparison.Ordinal);

    internal static string GetLabelBeforeColon(string texte) {
        // Same split rule as the key extraction: a leading colon keeps the full text.
        var deuxPoints = texte.IndexOf(':');
        return NormalizeText(deuxPoints > 0 ? texte.Substring(0, deuxPoints) : texte);
    }

    /// <summary>Extrait court du texte d'une partie, sans point final.</summary>
    internal static string FormatTextSnippet(TaskPart partie) =>
        StringResources.SnippetOpening() + TextFormatter.Truncate(partie.Texte.TrimEnd('.'), 60) + StringResources.SnippetClosing();

    /// <summary>Durée estimée d'une partie, cinq minutes si elle manque.</summary>
    internal static double GetMinutesOrDefault(TaskPart partie) =>
        partie.Minutes.GetValueOrDefault(5);

    /// <summary>Tâche non terminée, ni arrêtée ni à valider, active ou pas encore avancée.</summary>
    private bool NeedsProcessing(Config2 tache) =>
        !IsDone(tache)
        && tache.Statut is not (JobState.Arretee or JobState.AValider)
        && (IsRunning(tache) || tache.Statut is JobState.EnAttente or JobState.EnCours);

    /// <summary>Échec qui garde la liste des fichiers en cause.</summary>
    private sealed class DuplicateFileException : InvalidOperationException {
        /// <summary>
        /// The file list is kept beside the wrapped cause so callers can report which files
        /// clashed.
        /// </summary>
        public DuplicateFileException(string message, IReadOnlyList<string> fichiers, Exception inner) : base(message, inner) {
            Fichiers = fichiers;
        }

        public IReadOnlyList<string> Fichiers { get; }
    }

    /// <summary>Résultat d'une réunion de tâches : la racine gardée, le nombre réuni et les tâches écartées avec leur motif.</summary>
    public sealed record ResultatReunion(Config2 Racine, int Nombre, List<(Config2, string)> Ecartees);
}
