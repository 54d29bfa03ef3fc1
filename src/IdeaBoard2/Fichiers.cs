namespace IdeaBoard2;

/// <summary>Les fichiers d'analyse que l'équipe d'agents laisse dans le dossier d'un mod.</summary>
internal static class Fichiers
{
    /// <summary>Le résumé canonique du mod tenu par le studio.</summary>
    public const string AnalyseModCrew = "ANALYSE_MOD.md";

    /// <summary>L'ancien fichier de vision, lu quand le résumé manque.</summary>
    public const string VisionCrew = "VISION.md";
}
