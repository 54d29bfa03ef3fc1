/*
 * Builds the whole dashboard JSON for the phone. RenderView runs BuildView through OnUi, and
 * WriteDashboard writes the computer name, usage, quotas, uploads, both chats, the multitask and
 * provider sections, the project list, active and recent task lists, groups, the open project and
 * the task detail. A task split into separated parts is shown through its root as a team. Its date
 * is the latest among root and parts, and its progress is the average over its members. ReadLog
 * serves task journals from memory, or from a cache keyed on file time and size.
 */
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using SuiviClaude;
using Txt = global::Resources.StringResources;

namespace RemotePhone;

internal sealed partial class PhoneBridge
{
    // -----------------------------------------------------------------------------------------
    // Page générée pour le téléphone
    // -----------------------------------------------------------------------------------------

    private byte[] BuildView(VueTelephone vue)
    {
        TaskOrchestrator orch = orchestrateur!;
        // Assumes StartBridge has run, since the server only calls in while the orchestrator is
        // set.
        return PairedPageServer.WriteJson(x => WriteDashboard(x, vue, orch));
    }

    private static void WriteDashboard(Utf8JsonWriter x, VueTelephone vue, TaskOrchestrator orch)
    {
        x.WriteString(Txt.Chy(), ComputerName());
        x.WriteNumber(Txt.bTn(), orch.NombreEnCours);
        WriteUsage(x);
        try
        {
            // A quota error is reported and the rest of the page is still written.
            QuotaService.WriteQuotasJson(x, AppSettings.LoadSettings(), ProjectFolderService.Projets?.Invoke() ?? Array.Empty<Project>());
        } catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            ErrorReporter.Report(ex, false);
        }
        WriteDepots(x);
        WriteChat(x);
        WriteFree(x);
        string? cleVue = vue.Projet;
        // The viewed project is looked up among open projects by its key. When only a task is
        // viewed, its project supplies the conversation version.
        Project? vu = cleVue != null ? OpenProjects(orch).FirstOrDefault(p => ProjectKey(p) == cleVue) : null;
        WriteMultitask(x, vu);
        WriteProviders(x);
        x.WriteBoolean(Txt.ChZ(), true);
        x.WriteBoolean(Txt.Chz(), true);
        Project? courant = vu ?? FindTask(orch, vue.Tache)?.Item1;
        if (courant is not null)
            x.WriteString(Txt.CIA(), ConversationVersion(courant));

        // The pattern binds before &&, so this counts tasks in one of the three waiting states
        // that are not running.
        bool EnAttenteLibre(Config2 t)
            => t.Statut is JobState.EnAttente or JobState.AttenteReset or JobState.AValider && !orch.IsRunning(t);

        // Projects are ordered by their latest task date, and a project with no tasks sorts last.
        List<Project> projets = OpenProjects(orch).OrderByDescending(LastActivity).ToList();
        x.WriteStartArray(Txt.hL());
        foreach (Project p in projets)
        {
            List<Config2> taches = p.Taches.Where(t => !t.Retiree).ToList();
            x.WriteStartObject();
            x.WriteString(Txt.aBK(), ProjectKey(p));
            x.WriteString(Txt.Lb(), p.Nom);
            if (LanguageIcons.FindColor(p) is Color couleur)
                x.WriteString(Txt.BVi(), HexColor(couleur));
            x.WriteString(Txt.fM(), p.NomGroupe);
            x.WriteNumber(Txt.bTn(), taches.Count(t => orch.IsRunning(t)));
            x.WriteNumber(Txt.CIa(), taches.Count(t => t.ARelire && !t.Finie));
            x.WriteNumber(Txt.CIB(), taches.Count(EnAttenteLibre));
            // The date is written only when the project has non-removed tasks.
            if (taches.Count > 0)
                x.WriteString(Txt.btO(), taches.Max(TaskDate).ToString(Txt.BVM(), CultureInfo.InvariantCulture));
            x.WriteEndObject();
        }
        x.WriteEndArray();

        // Tasks that are running or awaiting review are mapped to their root and de-duplicated by
        // root id. Working teams come first, then newer ones, and at most 12 are kept.
        IEnumerable<(Project, Config2)> actives = projets
            .SelectMany(p => p.Taches
                              .Where(t => !t.Retiree && (orch.IsRunning(t) || t.ARelire && !t.Finie))
                              .Select(t => (p, FindRootTask(p, t))))
            .DistinctBy(e => e.Item2.Id)
            .OrderByDescending(e => IsTeamWorking(orch, e.Item1, e.Item2))
            .ThenByDescending(e => TeamDate(e.Item1, e.Item2))
            .Take(12);
        x.WriteStartArray(Txt.GetText11651());
        foreach ((Project p, Config2 t) in actives)
            WriteTask(x, orch, p, t);
        x.WriteEndArray();

        x.WriteStartArray(Txt.GetText11652());
        // Only groups that match the group name of an open project are sent.
        foreach (ModEntry groupe in ModListStore.LoadOrCreateMods(orch.ListeProjets)
                                                .Where(g => projets.Any(p => ModListStore.NamesEqual(p.NomGroupe, g.Nom))))
        {
            x.WriteStartObject();
            x.WriteString(Txt.Lb(), groupe.Nom);
            if (LanguageIcons.FindColor(groupe.Couleur) is Color couleur)
                x.WriteString(Txt.BVi(), HexColor(couleur));
            x.WriteEndObject();
        }
        x.WriteEndArray();

        // All non-removed tasks, mapped to roots. Working teams sort as MaxValue so they lead, and
        // at most 8 are kept.
        IEnumerable<(Project, Config2)> recentes = projets
            .SelectMany(p => p.Taches
                              .Where(t => !t.Retiree)
                              .Select(t => (p, FindRootTask(p, t))))
            .DistinctBy(e => e.Item2.Id)
            .OrderByDescending(e => IsTeamWorking(orch, e.Item1, e.Item2) ? DateTimeOffset.MaxValue : TeamDate(e.Item1, e.Item2))
            .Take(8);
        x.WriteStartArray(Txt.GetText11653());
        foreach ((Project p, Config2 t) in recentes)
            WriteTask(x, orch, p, t);
        x.WriteEndArray();

        string? cle = vue.Projet;
        if (cle is not null && projets.FirstOrDefault(p => ProjectKey(p) == cle) is { } ouvert)
        {
            x.WriteStartObject(Txt.GetString276());
            x.WriteString(Txt.aBK(), cle);
            x.WriteString(Txt.Lb(), ouvert.Nom);
            x.WriteString(Txt.fi(), Path.GetFileName(ouvert.Dossier.TrimEnd('\\', '/')));
            x.WriteBoolean(Txt.GetText11654(), ouvert.FileActive);
            x.WriteBoolean(Txt.awd(), MultitaskToggle.IsMultitask(ouvert));
            x.WriteStartObject(Txt.GetText11655());
            x.WriteString(Txt.GetText11656(), Autonomy.AutonomyLabel(ouvert));
            // -1 stands for automatic autonomy, otherwise the level's index in Crans, for example
            // 2 for Crans[2].
            x.WriteNumber(Txt.GetText11657(), Autonomy.IsAutoAutonomy(ouvert) ? -1 : Array.IndexOf(Autonomy.Crans, Autonomy.AutonomyLevelOf(ouvert)));
            x.WriteStartArray(Txt.GetText11658());
            IEnumerable<(int, Cran)> crans = Autonomy.Crans.Select((c, i) => (i, c));
            // The automatic level is offered first, with rank -1, only when its module is allowed.
            if (ModuleRegistry.IsModuleAllowed(Txt.EV()))
                crans = crans.Prepend((-1, Autonomy.CranAuto));
            foreach ((int rang, Cran cran) in crans)
            {
                x.WriteStartObject();
                x.WriteNumber(Txt.GetText11657(), rang);
                x.WriteString(Txt.Lb(), cran.Icone + Txt.GetString197() + Translator.Translate(cran.Nom));
                x.WriteString(Txt.GetString327(), Translator.Translate(cran.Resume));
                x.WriteString(Txt.BVi(), HexColor(cran.Couleur));
                x.WriteEndObject();
            }
            x.WriteEndArray();
            x.WriteEndObject();
            WriteAiSelection(x, ouvert);
            WriteEffort(x, ouvert);
            x.WriteNumber(Txt.GetText11659(), ouvert.Taches.Count(t => t.Retiree));
            x.WriteStartArray(Txt.GetString329());
            // Separated parts are left out because they are shown inside their root's team. At
            // most 40 tasks are sent.
            HashSet<string> petites = SmallTaskIds(ouvert);
            foreach (Config2 t in ouvert.Taches
                                        .Where(t => !t.Retiree && !petites.Contains(t.Id))
                                        .OrderByDescending(t => IsTeamWorking(orch, ouvert, t))
                                        .ThenByDescending(t => TeamDate(ouvert, t))
                                        .Take(40))
            {
                WriteTask(x, orch, ouvert, t);
            }
            x.WriteEndArray();
            x.WriteEndObject();
        }

        // The task detail is written whenever the viewed task id is found in any project.
        if (FindTask(orch, vue.Tache) is ({ } projetVu, { } tacheVue))
            WriteTaskDetail(x, orch, projetVu, tacheVue, vue);
    }

    private static DateTimeOffset LastActivity(Project p)
    {
        if (p.Taches.Count != 0)
            return p.Taches.Max(TaskDate);
        return DateTimeOffset.MinValue;
    }

    private static DateTimeOffset TaskDate(Config2 t)
    {
        // Finish time, else start time, else creation time.
        return t.FinLe ?? t.DebutLe ?? t.CreeeLe;
    }

    private static string ProviderNameFor(Project projet)
    {
        return ModelRouter.ProviderDisplayName(ModelRouter.ActiveProviderFor(AppSettings.LoadSettings(), projet));
    }

    /// <summary>Le texte et la couleur de l'état d'une tâche.</summary>
    private static (string, string) DescribeStatus(TaskOrchestrator orch, Project projet, Config2 tache)
    {
        // A running task is shown as working whatever its stored status.
        string ia = ProviderNameFor(projet);
        if (orch.IsRunning(tache))
            return (ia + Txt.btf(), Txt.btG());
        switch (tache.Statut)
        {
            case JobState.EnAttente:
                // A waiting task gets a different text when one of its exchanges is still unsent.
                return (tache.Echanges.Any(e => !e.EnvoyeLe.HasValue) ? Txt.btH() : Txt.btg(), Txt.ayp());
            case JobState.AValider:
                return (Txt.bth(), Txt.ayp());
            case JobState.EnCours:
                return (ia + Txt.btf(), Txt.btG());
            case JobState.Terminee:
                return tache.Finie ? (Txt.btI(), Txt.bti()) : (Txt.Wt(), Txt.BSK());
            case JobState.AucunChangement:
                return (Txt.btJ(), Txt.bti());
            case JobState.Appliquee:
                return (Txt.btj(), Txt.bti());
            case JobState.Echec:
                return (Txt.btK(), Txt.BSk());
            case JobState.AttenteReset:
                // The pause reason picks the text. Without a known reason, the resume time is
                // shown when there is one.
                string texte = tache.RaisonPause == Txt.ado() ? Txt.bii() + ia + Txt.btk()
                             : tache.RaisonPause == Txt.adY() ? Txt.bii() + ia + Txt.btL()
                             : tache.RepriseApres is { } reprise ? Txt.btM() + reprise.ToLocalTime().ToString(Txt.FZ())
                             : Txt.btl();
                return (texte, Txt.Rv());
            case JobState.Arretee:
                return (Txt.btm(), Txt.Rv());
            default:
                // Unlisted statuses fall back to the enum name.
                return (tache.Statut.ToString(), Txt.ayp());
        }
    }

    /// <summary>Une tâche (ou la racine d'une équipe) avec son état et sa progression.</summary>
    private static void WriteTask(Utf8JsonWriter x, TaskOrchestrator orch, Project projet, Config2 tache)
    {
        (string statut, string couleur) = DescribeStatus(orch, projet, tache);
        // When the root is idle but a team member works, the status is replaced with the working
        // text and color.
        List<(Config2 Tache, TaskSummary.TaskState Etat)> equipe = TeamOf(orch, projet, tache);
        bool enCours = orch.IsRunning(tache);
        bool equipeTravaille = !enCours && equipe.Any(e => e.Etat.Travaille);
        if (equipeTravaille)
        {
            statut = ProviderNameFor(projet) + Txt.btf();
            couleur = Txt.btG();
        }
        x.WriteStartObject();
        x.WriteString(Txt.jw(), tache.Id);
        x.WriteString(Txt.GetString276(), ProjectKey(projet));
        x.WriteString(Txt.btN(), projet.Nom);
        x.WriteString(Txt.GetString326(), tache.Titre);
        x.WriteString(Txt.btn(), statut);
        x.WriteString(Txt.sZ(), couleur);
        x.WriteBoolean(Txt.bTn(), enCours || equipeTravaille);
        x.WriteString(Txt.btO(), TeamDate(projet, tache).ToString(Txt.BVM(), CultureInfo.InvariantCulture));
        ProgressEstimator2? progres = orch.GetProgress(tache);
        // Progress comes from the root's own estimator while it runs, otherwise from the team
        // average.
        if (progres != null && enCours)
        {
            x.WriteNumber(Txt.bto(), Math.Round(progres.Valeur, 3));
            if (tache.DebutLe is { } debut)
                x.WriteString(Txt.btP(), debut.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
            x.WriteString(Txt.btp(), progres.Libelle);
            x.WriteString(Txt.btQ(), progres.Reste);
        }
        else if (equipeTravaille)
        {
            x.WriteNumber(Txt.bto(), Math.Round(TeamProgress(orch, equipe), 3));
            // Min over nullable dates skips nulls and gives null when no working member has
            // started, so the start field is omitted.
            if (equipe.Where(e => e.Etat.Travaille).Min(e => e.Tache.DebutLe) is { } debut)
                x.WriteString(Txt.btP(), debut.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
            x.WriteString(Txt.btp(), Translator.Translate(Txt.Ig()));
        }
        if (equipe.Count > 0)
            WriteTeam(x, orch, projet, tache, equipe, false);
        x.WriteEndObject();
    }

    /// <summary>Les identifiants des parties séparées, qui ne s'affichent pas seules.</summary>
    private static HashSet<string> SmallTaskIds(Project projet)
    {
        // Ids of every task listed as a separated part of another task.
        return projet.Taches.Where(t => t.Separees.Count > 0).SelectMany(t => t.Separees).ToHashSet();
    }

    private static Config2 FindRootTask(Project projet, Config2 tache)
    {
        return TaskOrchestrator.FindRoot(projet, tache);
    }

    private static bool IsTeamWorking(TaskOrchestrator orch, Project projet, Config2 tache)
    {
        // && binds tighter than ||: running itself, or having parts of which one is running.
        return orch.IsRunning(tache) || tache.Separees.Count > 0 && TaskOrchestrator.GetSeparatedTasks(projet, tache).Any(t => orch.IsRunning(t));
    }

    private static DateTimeOffset TeamDate(Project projet, Config2 tache)
    {
        // The latest date among the root and all its parts.
        if (tache.Separees.Count != 0)
            return TaskOrchestrator.GetSeparatedTasks(projet, tache).Select(TaskDate).Append(TaskDate(tache)).Max();
        return TaskDate(tache);
    }

    private static List<(Config2 Tache, TaskSummary.TaskState Etat)> TeamOf(TaskOrchestrator orch, Project projet, Config2 racine)
    {
        // A task without parts has an empty team. Removed parts are dropped, and only the first
        // list from SplitByDependencies is kept.
        if (racine.Separees.Count == 0)
            return new();
        List<Config2> parties = TaskOrchestrator.GetSeparatedTasks(projet, racine).Where(t => !t.Retiree).ToList();
        return TaskSummary.SplitByDependencies(orch, projet, racine, parties).Item1
                          .Select(t => (t, TaskSummary.BuildTaskState(orch, projet, t)))
                          .ToList();
    }

    private static double TeamProgress(TaskOrchestrator orch, List<(Config2 Tache, TaskSummary.TaskState Etat)> equipe)
    {
        if (equipe.Count == 0)
            return 0;
        // Finished, failed and paused members count as 1, working ones as their estimate, and
        // others as 0. With four members (one done, one working at 0.5, two waiting) the result is
        // 1.5 / 4 = 0.375.
        return equipe.Sum(e => e.Etat.Fini || e.Etat.Echec || e.Etat.Pause
                                   ? 1d
                                   : e.Etat.Travaille ? orch.GetProgress(e.Tache)?.Valeur ?? 0d : 0d) / equipe.Count;
    }

    /// <summary>
    /// Failure takes precedence over finished, then working, then paused.
    /// </summary>
    private static string StateColor(TaskSummary.TaskState etat)
    {
        if (etat.Echec)
            return Txt.BSk();
        if (etat.Fini)
            return Txt.bti();
        if (etat.Travaille)
            return Txt.btG();
        if (etat.Pause)
            return Txt.Rv();
        return Txt.ayp();
    }

    /// <summary>L'équipe d'une tâche séparée : progression, consignes, bilan et membres.</summary>
    private static void WriteTeam(Utf8JsonWriter x,
                                  TaskOrchestrator orch,
                                  Project projet,
                                  Config2 racine,
                                  List<(Config2 Tache, TaskSummary.TaskState Etat)> equipe,
                                  bool detail)
    {
        x.WriteStartObject(Txt.btq());
        x.WriteString(Txt.GetString327(), TaskSummary.BuildCountPhrase(equipe.Select(e => e.Etat).ToList()));
        x.WriteNumber(Txt.II(), equipe.Count(e => e.Etat.Fini));
        x.WriteNumber(Txt.btR(), equipe.Count);
        // While a summary is still needed, progress is capped at 0.99, so a fully finished team
        // shows 0.99 until the summary exists.
        x.WriteNumber(Txt.bto(), Math.Round(SessionDigest.NeedsSummary(orch, projet, racine)
                                                ? Math.Min(0.99, TeamProgress(orch, equipe))
                                                : TeamProgress(orch, equipe), 3));
        // These flags are only sent for the detail view.
        if (detail)
        {
            bool enCours = orch.IsRunning(racine);
            bool enAttente = equipe.Any(e => TaskControl.IsPending(e.Tache));
            x.WriteBoolean(Txt.btr(), enCours || equipe.Any(e => !e.Tache.Finie && (orch.IsRunning(e.Tache) || e.Tache.Statut is JobState.EnAttente or JobState.AttenteReset)));
            x.WriteBoolean(Txt.btS(), TaskControl.EnPause(racine) || equipe.Any(e => !e.Tache.Finie && e.Tache.Statut == JobState.Arretee && !orch.IsRunning(e.Tache)));
            x.WriteBoolean(Txt.bts(), enCours || TaskControl.EnPause(racine) || enAttente);
        }
        if (orch.DescribeTaskTime(racine) is { } duree)
        {
            (string libelle, int minutes) = SplitDuration(duree);
            x.WriteString(Txt.btT(), libelle);
            x.WriteNumber(Txt.btt(), minutes);
        }
        List<Config2> membres = equipe.Select(e => e.Tache).ToList();
        var groupes = TaskSummary.GroupByMarker(membres);
        Dictionary<Config2, int> rangs = new();
        x.WriteStartArray(Txt.btU());
        // Each marker group becomes one instruction entry whose index is that group's rank. Its
        // text comes from the group's first task, and a flag tells whether it matches the root's
        // instruction after normalization.
        for (int i = 0; i < groupes.Count; i++)
        {
            Config2 premiere = groupes[i].Item2[0];
            string consigne = TaskSummary.ExtractInstruction(premiere);
            foreach (Config2 t in groupes[i].Item2)
                rangs[t] = i;
            x.WriteStartObject();
            x.WriteString(Txt.KA(), TextFormatter.Truncate(consigne, 600));
            x.WriteString(Txt.GetString336(), premiere.CreeeLe.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
            x.WriteBoolean(Txt.BiA(), NormalizeInstruction(racine.Consigne) == NormalizeInstruction(consigne));
            x.WriteEndObject();
        }
        x.WriteEndArray();
        if (detail)
        {
            Dictionary<Config2, TaskSummary.TaskState> etats = equipe.ToDictionary(e => e.Tache, e => e.Etat);
            TaskSummary.Point point = TaskSummary.BuildSummary(membres, etats);
            x.WriteString(Txt.btu(), point.Phrase);
            x.WriteBoolean(Txt.btV(), point.ToutFini);
            // Once every member is finished, the summaries per time window are joined, blank ones
            // removed, and the result cut to 20,000 characters.
            if (point.ToutFini)
            {
                IEnumerable<string> resumes = TaskSummary.GroupByTimeWindow(membres)
                                                         .Select(g => SessionReport.BuildResumeText(racine, g, etats))
                                                         .Where(s => s.Trim() != Txt.GetString138());
                x.WriteString(Txt.btv(), TextFormatter.Truncate(string.Join(Txt.GetString274(), resumes).Trim(), 20000));
            }
            x.WriteStartArray(Txt.btW());
            foreach (string pourToi in point.PourToi)
                x.WriteStringValue(pourToi);
            x.WriteEndArray();
        }
        x.WriteStartArray(Txt.btw());
        foreach ((Config2 membre, TaskSummary.TaskState etat) in equipe)
        {
            x.WriteStartObject();
            x.WriteString(Txt.jw(), membre.Id);
            x.WriteString(Txt.GetString326(), membre.Titre);
            x.WriteString(Txt.sZ(), StateColor(etat));
            x.WriteString(Txt.LW(), etat.Texte);
            if (etat.Travaille && orch.GetProgress(membre) is { } progres)
                x.WriteNumber(Txt.bto(), Math.Round(progres.Valeur, 3));
            // A member missing from every group gets rank 0.
            x.WriteNumber(Txt.btX(), rangs.GetValueOrDefault(membre));
            if (membre.DebutLe is { } debut)
                x.WriteString(Txt.btP(), debut.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
            x.WriteNumber(Txt.btx(), SceneRenderer2.CountEchanges(membre));
            x.WriteBoolean(Txt.Bci(), !string.IsNullOrEmpty(membre.Apres));
            // The resumable flag is only sent in the detail view, for a paused member that is
            // neither finished nor running.
            if (detail && etat.Pause && !membre.Finie && !orch.IsRunning(membre))
                x.WriteBoolean(Txt.btY(), true);
            x.WriteEndObject();
        }
        x.WriteEndArray();
        x.WriteEndObject();
    }

    /// <summary>Sépare le libellé d'une durée et son nombre de minutes.</summary>
    private static (string, int) SplitDuration(string texte)
    {
        // Without a match the whole text is the label, with 0 minutes. With a match, the label is
        // the text before it with trailing spaces and ellipses trimmed, and the first group gives
        // the minutes.
        Match m = Regex.Match(texte, Txt.bty());
        if (!m.Success)
            return (texte, 0);
        return (texte.Substring(0, m.Index).TrimEnd(' ', '…'), int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
    }

    private static string NormalizeInstruction(string consigne)
    {
        // Appends the split note, keeps the part before the separator, collapses matches of the
        // pattern into a single replacement and trims, so the same instruction compares equal when
        // only its note or spacing differs.
        return Regex.Replace(TaskSummary.AppendSplitNote(consigne).Split(Txt.BDF(), StringSplitOptions.None)[0], Txt.hh(), Txt.GetString197()).Trim();
    }

    /// <summary>Les lignes du journal d'une tâche, relues seulement si le fichier a changé.</summary>
    private static IReadOnlyList<string> ReadLog(TaskOrchestrator orch, Config2 tache)
    {
        // The orchestrator's in-memory journal comes first. Otherwise the file is reread only when
        // its write time or length differs from the cached entry.
        IReadOnlyList<string>? lignes = orch.GetJournal(tache);
        if (lignes is not null)
            return lignes;
        FileInfo info = new(tache.Journal);
        if (!info.Exists)
            return Array.Empty<string>();
        if (journauxLus.TryGetValue(tache.Id, out var lu) && lu.Item1 == info.LastWriteTimeUtc && lu.Item2 == info.Length)
            return lu.Item3;
        IReadOnlyList<string> lus = TaskOrchestrator.ReadJournalFile(tache);
        // Past 50 entries the whole cache is dropped, not just the oldest entry.
        if (journauxLus.Count > 50)
            journauxLus.Clear();
        journauxLus[tache.Id] = (info.LastWriteTimeUtc, info.Length, lus);
        return lus;
    }

    private static string HexColor(Color c)
    {
        // Prefix followed by red, green and blue, each formatted with the same format string.
        // Alpha is not written.
        return Txt.GetString313() + c.R.ToString(Txt.BVJ()) + c.G.ToString(Txt.BVJ()) + c.B.ToString(Txt.BVJ());
    }
}
