using System;
using System.Collections.Generic;
using Resources;

namespace Dashboard;

/// <summary>
/// What to offer at start-up after an install or an update: the release news, the beginners'
/// tour, the news button, or nothing; and the settings that record what was seen or offered.
/// The settings involved are the seen tour (normal and simple screen), the version whose news
/// were seen, and the version whose news were last offered.
/// </summary>
internal static class UpdateNotifier
{
    public enum NoticeLevel { Aucune, Nouveautes, DeBase, Notification }

    private static string? Texte(Version? version) => version?.ToString(3);

    /// <summary>A fresh install: no project, no tour seen on either screen, no news ever seen.</summary>
    public static bool IsEmptyState(int projets, bool visiteVue, bool visiteSimpleVue, string? nouveautesVues) =>
        projets == 0 && !visiteVue && !visiteSimpleVue && string.IsNullOrEmpty(nouveautesVues);

    /// <summary>
    /// The debug flag, or a beginner (tour of the shown screen never seen, no project), gets the
    /// tour. Otherwise, when the news seen are of another version, they are opened once; once
    /// offered for this version, only the news button remains.
    /// </summary>
    public static NoticeLevel ComputeNoticeLevel(bool debug, bool ecranSimple, int projets, bool visiteVue, bool visiteSimpleVue,
        string? nouveautesVues, string? nouveautesProposees, Version? version)
    {
        bool dejaVue = ecranSimple ? visiteSimpleVue : visiteVue;
        if (debug || !dejaVue && projets == 0) return NoticeLevel.DeBase;
        string? actuelle = Texte(version);
        if (string.IsNullOrEmpty(nouveautesVues) || nouveautesVues == actuelle) return NoticeLevel.Aucune;
        return nouveautesProposees == actuelle ? NoticeLevel.Notification : NoticeLevel.Nouveautes;
    }

    /// <summary>
    /// The settings to save after the choice: a fresh install has nothing new to read, so the
    /// current news count as seen; opened news are recorded as offered for this version.
    /// </summary>
    public static Dictionary<string, string> BuildReportData(NoticeLevel niveau, bool vide, bool ecranSimple, int projets, bool visiteVue, Version? version)
    {
        var reglages = new Dictionary<string, string>();
        if (Texte(version) is not { } actuelle) return reglages;
        if (vide) reglages[StringResources.GetString1508()] = actuelle;
        if (niveau == NoticeLevel.Nouveautes) reglages[StringResources.GetString1419()] = actuelle;
        return reglages;
    }

    /// <summary>The news of this version count as seen.</summary>
    public static Dictionary<string, string> BuildVersionData(Version? version) =>
        Texte(version) is { } actuelle
            ? new Dictionary<string, string> { [StringResources.GetString1508()] = actuelle }
            : new Dictionary<string, string>();

    /// <summary>Same as <see cref="BuildVersionData"/>: dismissing the news button marks them seen.</summary>
    public static Dictionary<string, string> BuildVersionOnlyData(Version? version) => BuildVersionData(version);

    /// <summary>A finished tour is recorded as seen, with this version's news; an abandoned one records nothing.</summary>
    public static Dictionary<string, string>? BuildOptionalVersionData(bool fait, Version? version)
    {
        if (!fait) return null;
        Dictionary<string, string> reglages = BuildVersionData(version);
        reglages[StringResources.GetString1441()] = StringResources.GetString217();
        return reglages;
    }
}
