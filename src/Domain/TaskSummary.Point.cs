using System.Collections.Generic;

namespace Domain;

/// <summary>Le socle immuable de l'écran « Mes projets » : tout ce qui entoure une tâche — son état (en cours, qui attend, bloquée en clair, refusée), l'histoire de tous les passages d'un brief, les sujets des batches, ce que disent l'échanges et ce dont elle doit encore se souvenir. Pur calcul : aucune image.</summary>
internal static partial class TaskSummary
{
    /// <summary>La phrase d&apos;en-tête du résumé, avec ce qu&apos;il reste à faire.</summary>
    /// <param name="Phrase">Phrase de tête : ce que l&apos;utilisateur doit retenir, d&apos;un coup d&apos;œil.</param>
    /// <param name="ToutFini">Tout est allé au bout : ce qu&apos;il faut dire n&apos;est plus « à retenir », mais « fini ».</param>
    /// <param name="PourToi">Ce qu&apos;il reste à faire pour l&apos;utilisateur.</param>
    public sealed record Point(string Phrase, bool ToutFini, List<string> PourToi);
}
