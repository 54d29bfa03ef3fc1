/*
 * Builds a per-project digest of tasks and paints it as one scrolling panel: counter badges, a
 * card per running task, result cards for recent or pending work, a line naming quiet projects and
 * a footer about the AI provider. Layout and painting happen in one pass, ComputeContentHeight,
 * which draws each block at a running y cursor and returns the total height. BuildSummaryText
 * produces a fingerprint string that changes whenever any task field shown here changes. Clicks
 * never open anything directly. They raise OuvertureDemandee, CommunauteDemandee or
 * ProjetsModifies, after changing Idea.Fait, RappelEfface or the expand flag where needed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using App.Planning2;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;
using Idea = Domain.Idea;

namespace TaskDashboard;

/// <summary>
/// Synthèse des choses qui demandent vraiment quelque chose : qui bloque, sur quel projet, où cliquer.
/// Le reste est accessible par clic.
/// </summary>
internal sealed class ProjectOverviewPanel : PanelBase
{
    private const int ResultatsMax = 6;

    /// <summary>
    /// Nombre de points affichés par tâche.
    /// </summary>
    private const int PointsMax = 3;

    /// <summary>
    /// Caller's list, read at every layout and fingerprint, so projects added to it show up on the
    /// next pass.
    /// </summary>
    private readonly IReadOnlyList<Project> projets;
    private readonly TaskOrchestrator orchestrateur;

    /// <summary>
    /// Récupérée à chaque peinture pour que le pied dise toujours le modèle et la provenance en cours.
    /// </summary>
    private readonly Func<AppSettings> config;
    /// <summary>
    /// When true, every result card is drawn. Otherwise only the first six are drawn. The toggle
    /// link in ComputeContentHeight flips it.
    /// </summary>
    private bool filDeplie;

    /// <summary>
    /// Stores the shared project list, orchestrator and settings accessor, then sets the panel's
    /// background and a 12-pixel right margin.
    /// </summary>
    public ProjectOverviewPanel(IReadOnlyList<Project> projets, TaskOrchestrator orchestrateur, Func<AppSettings> config)
    {
        this.projets = projets;
        this.orchestrateur = orchestrateur;
        this.config = config;
        BackColor = Palette2.Fond;
        Margin = new Padding(0, 0, 12, 0);
    }
    /// <summary>
    /// A null task means the whole project should open, as for the waiting-queue item, rather than
    /// a specific task.
    /// </summary>
    public event Action<Project, Config2?>? OuvertureDemandee;
    public event Action<Project>? CommunauteDemandee;
    /// <summary>
    /// Raised after any change made from this panel: ticked points, dismissed reminders or a
    /// submitted instruction.
    /// </summary>
    public event Action? ProjetsModifies;
    /// <summary>
    /// The fingerprint is the summary text, so it changes whenever any field concatenated in
    /// BuildSummaryText changes.
    /// </summary>
    protected override string LireEmpreinte() => BuildSummaryText();

    /// <summary>
    /// Concatenates the current time, then each project's name, queue flag, fold flag and
    /// community-comment count, then each task's id, status, review flag, summary length, open
    /// point count, delivered version, removal flag and progress. Projects are separated by '|' and
    /// tasks by ';'.
    /// </summary>
    private string BuildSummaryText()
    {
        var b = new StringBuilder(DateTime.Now.ToString(StringResources.FZ()));
        foreach (var p in projets)
        {
            b.Append('|').Append(p.Nom).Append(p.FileActive).Append(p.ReplieWorkspace).Append(Feedback.CountCommunityComments(p));
            foreach (var t in p.Taches)
            {
                // A null Bilan appends nothing, so a task without a summary and one with an empty
                // summary still give different fingerprints.
                b.Append(';').Append(t.Id).Append(t.Statut).Append(t.ARelire).Append((t.Bilan?.Length)).Append(t.PourToi.Count(x => !x.Fait))
                 .Append(t.VersionLivree).Append(t.Retiree);
                // Only tasks with a progress estimate add its value and label. The value is
                // formatted with a fixed resource format so that small changes show up.
                if (orchestrateur.GetProgress(t) is { } c)
                    b.Append(c.Valeur.ToString(StringResources.lf())).Append(c.Libelle);
            }
        }
        return b.ToString();
    }

    /// <summary>
    /// Gathers everything the panel needs about one project. It collects the running tasks, the
    /// finished visible tasks newest first, the waiting count, the community-comment count and a
    /// list of action items.
    /// </summary>
    private Fiche BuildFiche(Project projet)
    {
        // Running tasks come from all tasks, hidden ones included, while finished ones below come
        // only from visible tasks.
        List<Config2> enCours = projet.Taches.Where(orchestrateur.IsRunning).ToList();
        // Finished means completed, failed, no change or applied. The sort key falls back to the
        // creation time for tasks that have no end time.
        List<Config2> faites = projet.TachesVisibles
            .Where(t => t.Statut is JobState.Terminee or JobState.Echec or JobState.AucunChangement or JobState.Appliquee)
            .OrderByDescending(t => t.FinLe ?? t.CreeeLe).ToList();
        int attente = projet.Taches.Count(t => t.Statut is JobState.EnAttente or JobState.AttenteReset);
        // When the module is not allowed, the count is forced to zero, which hides both the badge
        // and the community item.
        int actions = ModuleRegistry.IsModuleAllowed(StringResources.Bhi()) ? Feedback.CountCommunityComments(projet) : 0;
        List<ElementAFaire> points = new List<ElementAFaire>();
        // Action items are appended in a fixed order: awaiting validation, then to review, open
        // points, failures, stopped tasks, the idle queue and community comments.
        foreach (Config2 tache in projet.Taches.Where(t => t.Statut == JobState.AValider))
        {
            // For these items, the link click and the text click both open the same task.
            points.Add(new ElementAFaire(StringResources.CAK() + tache.Origine + StringResources.acc() + tache.Titre + StringResources.fV(),
                Palette2.Orange, StringResources.ayY(), () => OuvertureDemandee?.Invoke(projet, tache), () => OuvertureDemandee?.Invoke(projet, tache)));
        }
        foreach (Config2 tache in faites.Where(t => t.ARelire))
        {
            points.Add(new ElementAFaire(StringResources.CAk() + tache.Titre + StringResources.KR() + TextFormatter.FormatCount(tache.FichiersModifies, StringResources.fI())
                + ((tache.VersionLivree == null) ? StringResources.GetString138() : (StringResources.dB() + tache.VersionLivree)) + StringResources.di(),
                Palette2.Orange, StringResources.ayY(), () => OuvertureDemandee?.Invoke(projet, tache), () => OuvertureDemandee?.Invoke(projet, tache)));
        }
        foreach (Config2 tache in faites)
        {
            // Each open point becomes a checkbox. Ticking it marks the point done and raises
            // ProjetsModifies, while clicking its text opens the task.
            foreach (Idea point in tache.PourToi.Where(p => !p.Fait))
            {
                points.Add(new ElementAFaire(point.Texte + ((tache.VersionLivree == null) ? StringResources.GetString138() : (StringResources.aCZ() + tache.VersionLivree + StringResources.di())),
                    Palette2.Vert, null, delegate
                    {
                        point.Fait = true;
                        ProjetsModifies?.Invoke();
                    }, () => OuvertureDemandee?.Invoke(projet, tache), ACocher: true));
            }
        }
        foreach (Config2 tache in faites.Where(t => t.Statut == JobState.Echec))
        {
            points.Add(new ElementAFaire(StringResources.CAL() + tache.Titre + StringResources.fV(),
                Palette2.Rouge, StringResources.ayY(), () => OuvertureDemandee?.Invoke(projet, tache), () => OuvertureDemandee?.Invoke(projet, tache)));
        }
        foreach (Config2 tache in projet.TachesVisibles.Where(t => t.Statut == JobState.Arretee))
        {
            points.Add(new ElementAFaire(StringResources.CAl() + tache.Titre + StringResources.CAM(),
                Palette2.Orange, StringResources.ayY(), () => OuvertureDemandee?.Invoke(projet, tache), () => OuvertureDemandee?.Invoke(projet, tache)));
        }
        // Waiting tasks are only flagged when the project's queue is not active, since an active
        // queue will pick them up.
        if (!projet.FileActive && attente > 0)
        {
            points.Add(new ElementAFaire(StringResources.CAm() + TextFormatter.FormatCount(attente, StringResources.aNv()) + StringResources.BPV(),
                Palette2.Orange, StringResources.ayY(), () => OuvertureDemandee?.Invoke(projet, null), () => OuvertureDemandee?.Invoke(projet, null)));
        }
        if (actions > 0)
        {
            points.Add(new ElementAFaire(StringResources.CAN() + TextFormatter.FormatCount(actions, StringResources.Gq()) + StringResources.CAn(),
                Palette2.Bleu, StringResources.CAO(), () => CommunauteDemandee?.Invoke(projet), () => CommunauteDemandee?.Invoke(projet)));
        }
        // DefaultIfEmpty keeps Max from throwing on a project with no tasks; such a project
        // reports DateTimeOffset.MinValue.
        DateTimeOffset latest = projet.Taches.Select(t => t.FinLe ?? t.DebutLe ?? t.CreeeLe).DefaultIfEmpty(DateTimeOffset.MinValue).Max();
        // ARelire and AFaire count only finished visible tasks, so running or hidden tasks never
        // add to the badges.
        return new Fiche(projet, enCours, faites, points, faites.Count(t => t.ARelire), faites.Sum(t => t.PourToi.Count(p => !p.Fait)), actions, attente, latest);
    }

    protected override int PoserContenu(int largeur) => ComputeContentHeight(largeur);

    /// <summary>
    /// Draws top to bottom, adding to y the height each draw call returns. The final y is the
    /// content height reported to the base class.
    /// </summary>
    private int ComputeContentHeight(int largeur)
    {
        int y = 4;
        int l = largeur - 4;
        List<Fiche> fiches = projets.Select(BuildFiche).ToList();
        // With no projects, only a header message is drawn and the rest of the layout is skipped.
        if (projets.Count == 0)
        {
            return y + DrawText(StringResources.CAo(), Fonts.Entete, Palette2.Texte, 2, y, l, true) + 8;
        }
        // x is shared with DrawCountLabel, which moves it right after each badge it draws.
        int x = 2;
        DrawCountLabel(fiches.Sum(f => f.EnCours.Count), StringResources.dc(), Palette2.Bleu);
        DrawCountLabel(fiches.Sum(f => f.ARelire), StringResources.CAP(), Palette2.Orange, () => DismissReminders(projets), StringResources.CAp());
        DrawCountLabel(fiches.Sum(f => f.AFaire), StringResources.CAQ(), Palette2.Vert, () => MarkAllPointsDone(projets), StringResources.CAq());
        DrawCountLabel(fiches.Sum(f => f.Retours), StringResources.CAR(), Palette2.Bleu);
        // x still at its start means every count was zero and no badge was drawn, so a neutral
        // message takes the badge row.
        if (x == 2)
        {
            DrawText(StringResources.CAr(), Fonts.Normale, Palette2.TexteDiscret, 2, y, l, true);
        }
        // The badge row always reserves one badge height plus 12, whether badges or the message
        // were drawn.
        y += PanelBase.HauteurPuce + 12;
        // One card per running task across all projects, in project order then task order.
        foreach (var (projet, tache) in fiches.SelectMany(f => f.EnCours.Select(t => (f.Projet, t))))
        {
            y = DrawRunningTask(projet, tache, 2, y, l) + 8;
        }
        // Candidates are finished tasks plus visible stopped or awaiting-validation tasks. These
        // statuses are not in the finished set, so no task appears twice. A task is kept if it
        // ended, or was created, within the last seven days, or if it is still flagged for review
        // or has an open point.
        List<(Project, Config2)> resultats = fiches
            .SelectMany(f => f.Faites.Concat(f.Projet.TachesVisibles.Where(t => t.Statut is JobState.Arretee or JobState.AValider)).Select(t => (f.Projet, t)))
            .Where(r => (r.Item2.FinLe ?? r.Item2.CreeeLe) > DateTimeOffset.Now.AddDays(-7.0) || r.Item2.ARelire || r.Item2.PourToi.Any(p => !p.Fait))
            .OrderByDescending(r => r.Item2.FinLe ?? r.Item2.CreeeLe)
            .ToList();
        // The empty-state message appears only when there are neither result cards nor running
        // tasks.
        if (resultats.Count == 0 && fiches.All(f => f.EnCours.Count == 0))
        {
            y += DrawText(StringResources.CAS(), Fonts.Normale, Palette2.TexteDiscret, 2, y, l, true) + 10;
        }
        bool deplie = filDeplie;
        // The flag is read once, so a click during this pass does not change which cards this pass
        // draws.
        foreach (var (projet, tache) in (deplie ? resultats : resultats.Take(6)))
        {
            y = DrawResultCard(projet, tache, 2, y, l) + 8;
        }
        // With 9 results and the list collapsed, six cards are drawn and the link reports the
        // remaining 3. Once expanded, the link text switches to its collapse label.
        if (resultats.Count > 6)
        {
            string text = (deplie ? StringResources.bJN() : (StringResources.CAs() + (resultats.Count - 6) + StringResources.CAT()));
            DrawLinkButton(text, 2 + PanelBase.MeasureWidth(Translator.Translate(text), Fonts.Lien) + 2, y, delegate
            {
                // After the flag flips, the layout is recomputed and then the content is
                // refreshed, so the new card count gets its height before it is painted.
                filDeplie = !filDeplie;
                RecomputeLayout();
                RefreshContent();
            });
            y += Fonts.Lien.Height + 10;
        }
        // Quiet projects have nothing running and no result card. With 11 of them, eight names are
        // listed and the remaining 3 are given as a count.
        List<Fiche> list = fiches.Where(f => f.EnCours.Count == 0 && !resultats.Any(r => ReferenceEquals(r.Item1, f.Projet))).ToList();
        if (list.Count > 0)
        {
            string t = StringResources.CAt() + string.Join(StringResources.dB(), list.Take(8).Select(f => f.Projet.Nom))
                + ((list.Count <= 8) ? StringResources.GetString138() : (StringResources.zZ() + (list.Count - 8) + StringResources.Bfv()))
                + StringResources.GetString232();
            y += DrawText(t, Fonts.Petite, Palette2.TexteDiscret, 2, y, l, true) + 4;
        }
        // The footer names the provider. One text appears when the module is not allowed. Another,
        // with the model name, appears when OpenRouter is enabled. A third text covers the default
        // case.
        AppSettings m = config();
        y += DrawText((!ModuleRegistry.IsModuleAllowed(StringResources.BJi())) ? StringResources.CAv() : (m.OpenRouter ? (StringResources.CAu() + m.OpenRouterModele + StringResources.CAV()) : StringResources.CAU()), Fonts.Petite, Palette2.TexteDiscret, 2, y, l, true) + 8;
        return y;

        // Reads and advances the enclosing x and y. Counts of zero or below draw nothing and leave
        // x unchanged.
        void DrawCountLabel(int nombre, string mot, Color couleur, Action? clic = null, string? infobulle = null)
        {
            if (nombre <= 0)
            {
                return;
            }
            int largeurLabel = DrawBadge(nombre + StringResources.GetString197() + mot, couleur, x, y, false);
            if (clic != null)
            {
                // Only badges given an action get a click zone, with a tooltip describing the bulk
                // action.
                ZoneClic(new Rectangle(x, y, largeurLabel, PanelBase.HauteurPuce), clic, infobulle);
            }
            x += largeurLabel + 6;
        }
    }

    /// <summary>
    /// Returns the text on one line if it fits. Otherwise it binary-searches the longest prefix
    /// that still fits with the suffix appended.
    /// </summary>
    private static string Truncate(string texte, Font police, int largeur)
    {
        texte = texte.ReplaceLineEndings(StringResources.GetString197()).Trim();
        if (TextRenderer.MeasureText(texte, police).Width <= largeur)
        {
            return texte;
        }
        int bas = 0;
        int haut = texte.Length;
        // Invariant: a prefix of length bas always fits. Rounding milieu up guarantees progress.
        // For length 10: milieu 5 fits so bas is 5, milieu 8 fails so haut is 7, and the search
        // narrows until bas equals haut.
        while (bas < haut)
        {
            int milieu = (bas + haut + 1) / 2;
            if (TextRenderer.MeasureText(texte[..milieu] + StringResources.Gb(), police).Width <= largeur)
            {
                bas = milieu;
            }
            else
            {
                haut = milieu - 1;
            }
        }
        // If not even the suffix alone fits, bas stays 0 and only the suffix is returned.
        return texte[..bas].TrimEnd() + StringResources.Gb();
    }

    /// <summary>
    /// Draws a running-task card at y and returns its bottom edge. The content sits indented 20
    /// scaled pixels from the left, with a 14-pixel right inset.
    /// </summary>
    private int DrawRunningTask(Project projet, Config2 tache, int gauche, int y, int largeur)
    {
        int haut = y;
        int x = gauche + ZoomState.ScaleValue(20);
        int l = largeur - ZoomState.ScaleValue(20) - ZoomState.ScaleValue(14);
        y += ZoomState.ScaleValue(10);
        ProgressEstimator2? avancement = orchestrateur.GetProgress(tache);
        // A task with no start time shows a zero duration instead of failing.
        string duree = TextFormatter.FormatDuration(DateTimeOffset.Now - (tache.DebutLe ?? DateTimeOffset.Now));
        // The right-hand label combines the matched provider name with the elapsed time. Its
        // measured width is reserved before the title is truncated.
        string text = string.Format(Translator.Translate(StringResources.bvn()), ModelRouter.MatchNoteProvider(AppSettings.LoadSettings(), projet, tache)) + StringResources.GetString314() + duree;
        int largeurTemps = TextRenderer.MeasureText(text, Fonts.Petite).Width + 4;
        DrawText(text, Fonts.Petite, Palette2.Bleu, x + l - largeurTemps, y + 3, largeurTemps, false);
        y += DrawText(Truncate(projet.Nom + StringResources.sk() + tache.Titre, Fonts.Gras, l - largeurTemps - 10), Fonts.Gras, Palette2.Texte, x, y, l - largeurTemps - 10, false) + ZoomState.ScaleValue(4);
        y += DrawText(Truncate((avancement?.Libelle ?? Translator.Translate(StringResources.CAW())) + ((avancement == null) ? StringResources.GetString138() : (StringResources.GetString314() + avancement.PasseEtReste)), Fonts.Petite, l), Fonts.Petite, PanelBase.TexteDetail, x, y, l, false) + ZoomState.ScaleValue(6);
        // Without an estimate the bar is drawn at 0.02, so a small sliver shows that the task is
        // alive.
        DrawProgress(new Rectangle(x, y, l, 6), StringResources.CAw() + tache.Id, avancement?.Valeur ?? 0.02, Palette2.Bleu);
        y += ZoomState.ScaleValue(16);
        // The background and the left accent stripe use the card height, which is only known once
        // all lines have been measured.
        Remplir(new Rectangle(gauche, haut, largeur, y - haut), Palette2.FondBloc, 8);
        FillRect(new Rectangle(gauche + 6, haut + 10, 4, y - haut - 20), Palette2.Bleu);
        // The whole card is one click zone that opens the task.
        ZoneClic(new Rectangle(gauche, haut, largeur, y - haut), delegate
        {
            OuvertureDemandee?.Invoke(projet, tache);
        });
        return y;
    }

    /// <summary>
    /// Draws a result card and returns its bottom edge. It shows a status label, the project name
    /// and title, a detail line, action buttons, an open link and up to three open points.
    /// </summary>
    private int DrawResultCard(Project projet, Config2 tache, int gauche, int y, int largeur)
    {
        int haut = y;
        int x = gauche + ZoomState.ScaleValue(20);
        int l = largeur - ZoomState.ScaleValue(20) - ZoomState.ScaleValue(14);
        y += ZoomState.ScaleValue(10);
        // The status picks both the accent colour and the label. Failures are red, stopped,
        // awaiting and completed tasks are orange, applied tasks are green and the rest are muted.
        var (color, text) = tache.Statut switch
        {
            JobState.Echec => (Palette2.Rouge, StringResources.BPO()),
            JobState.Arretee => (Palette2.Orange, StringResources.CAX()),
            JobState.AValider => (Palette2.Orange, StringResources.dG()),
            JobState.Terminee => (Palette2.Orange, StringResources.CAx()),
            JobState.Appliquee => (Palette2.Vert, StringResources.CAY()),
            _ => (Palette2.TexteDiscret, StringResources.CAy()),
        };
        string lieu = Translator.Translate(text) + ((tache.FinLe is { } fin) ? (StringResources.iy() + TextFormatter.FormatTimestamp(fin)) : StringResources.GetString138());
        int largeurStatut = TextRenderer.MeasureText(lieu, Fonts.Petite).Width + 4;
        DrawText(lieu, Fonts.Petite, color, x + l - largeurStatut, y + 3, largeurStatut, false);
        // The project name gets its own width plus 6, capped at half the space left beside the
        // status label, and the title takes what remains.
        int largeurNom = Math.Min(TextRenderer.MeasureText(projet.Nom, Fonts.Gras).Width + 6, (l - largeurStatut) / 2);
        DrawText(Truncate(projet.Nom, Fonts.Gras, largeurNom), Fonts.Gras, Palette2.Texte, x, y, largeurNom, false);
        y += DrawText(Truncate(tache.Titre, Fonts.Normale, l - largeurStatut - largeurNom - 16), Fonts.Normale, Palette2.TexteDiscret, x + largeurNom + 8, y, l - largeurStatut - largeurNom - 16, false) + ZoomState.ScaleValue(6);
        // The detail line is the error for a failure, an origin message for awaiting validation or
        // a fixed text for stopped tasks. Otherwise it is the summary, then a condensed result,
        // then nothing.
        string? text2 = ((tache.Statut == JobState.Echec) ? tache.Erreur : ((tache.Statut == JobState.AValider) ? StringResources.CAz() + tache.Origine + StringResources.CaA() : ((tache.Statut == JobState.Arretee) ? StringResources.CAZ() : tache.Bilan ?? ((tache.Resultat != null) ? SummarizeResult(tache.Resultat) : null))));
        if (text2 != null && text2.Length > 0)
        {
            y += DrawText(TextFormatter.Truncate(text2.ReplaceLineEndings(StringResources.GetString197()), 300), Fonts.Normale, PanelBase.TexteDetail, x, y, l, tache.Bilan == null && tache.Resultat == null) + ZoomState.ScaleValue(8);
        }
        // Buttons that fail to parse or are not usable are dropped, and at most four are kept.
        List<BoutonClaude> list = tache.Boutons.Select(BoutonClaude.Lire).OfType<BoutonClaude>()
            .Where(t => t.Utilisable)
            .Take(4).ToList();
        // The recommended instruction is the first proposition starting with ★, stripped of the
        // star and spaces.
        string? conseillee = tache.Propositions.FirstOrDefault(t => t.StartsWith('★'))?.TrimStart('★', ' ');
        // If an instruction button carries the same text (trimmed, case-insensitive), that button
        // is relabelled with the recommendation prefix instead of adding a separate one.
        if (conseillee != null && list.Any(candidat => candidat.Type == StringResources.fJ() && candidat.Valeur.Trim().Equals(conseillee.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            list = list.Select(t => (!(t.Type == StringResources.fJ()) || !t.Valeur.Trim().Equals(conseillee.Trim(), StringComparison.OrdinalIgnoreCase)) ? t : (t with { Libelle = StringResources.aEq() + (t.Libelle ?? t.Valeur) })).ToList();
        }
        // Once any button label begins with ★, the extra recommended button is not drawn, so the
        // recommendation appears only once.
        if (conseillee != null && list.Any(t => t.Libelle?.StartsWith('★') ?? false))
        {
            conseillee = null;
        }
        string text3 = Translator.Translate(StringResources.Caa());
        int largeurLien = PanelBase.MeasureWidth(text3, Fonts.Lien) + 4;
        int cursorX = x;
        int hauteurBouton = PanelBase.LineHeight(Fonts.Petite) + ZoomState.ScaleValue(12);
        // Starred or type-fF buttons are green, fe and fH buttons are blue, and all others are
        // grey.
        foreach (BoutonClaude bouton in list)
        {
            (Color Fond, Color Cadre) parms = ((bouton.Libelle?.StartsWith('★') ?? false) || bouton.Type == StringResources.fF())
                ? (Color.FromArgb(32, 56, 38), Palette2.Vert)
                : (bouton.Type == StringResources.fe() || bouton.Type == StringResources.fH())
                    ? (Color.FromArgb(30, 50, 86), Palette2.Bleu)
                    : (Color.FromArgb(44, 44, 50), Color.FromArgb(90, 90, 98));
            DrawActionButton(bouton.Texte, parms.Fond, parms.Cadre, delegate
            {
                RunButton(projet, tache, bouton);
            });
        }
        if (conseillee != null)
        {
            DrawActionButton(StringResources.aEq() + conseillee, Color.FromArgb(32, 56, 38), Palette2.Vert, delegate
            {
                ConfirmInstruction(projet, tache, conseillee);
            });
        }
        // The open link is placed at the right edge and nudged down to line up with a button row
        // when one exists.
        DrawLinkButton(text3, x + l, y + ((list.Count + ((conseillee != null) ? 1 : 0) > 0) ? ZoomState.ScaleValue(5) : 0), delegate
        {
            OuvertureDemandee?.Invoke(projet, tache);
        });
        // y moves past one button row, or past one link line when there are no buttons. Earlier
        // wrapped rows have already added to y inside DrawActionButton.
        y += ((list.Count + ((conseillee != null) ? 1 : 0) > 0) ? (hauteurBouton + ZoomState.ScaleValue(6)) : (Fonts.Lien.Height + 4));
        // With five open points, three checkboxes are drawn, followed by a line counting the
        // remaining 2.
        List<Idea> list2 = tache.PourToi.Where(t => !t.Fait).ToList();
        foreach (Idea item in list2.Take(3))
        {
            y = DrawItem(new ElementAFaire(item.Texte, Palette2.Vert, null, delegate
            {
                item.Fait = true;
                ProjetsModifies?.Invoke();
            }, null, ACocher: true), x, y + 4, l) + 2;
        }
        if (list2.Count > 3)
        {
            y += 4 + DrawText(StringResources.IM() + (list2.Count - 3) + StringResources.CaB(), Fonts.Petite, Palette2.TexteDiscret, x + ZoomState.ScaleValue(22), y + 4, l, true);
        }
        y += ZoomState.ScaleValue(12);
        // As with running cards, the background and stripe are sized from the finished card height
        // and use the status colour.
        Remplir(new Rectangle(gauche, haut, largeur, y - haut), Palette2.FondBloc, 8);
        FillRect(new Rectangle(gauche + 6, haut + 10, 4, y - haut - 20), color);
        return y;

        // Lays buttons out in a row that wraps. A button starts a new row only when it is not
        // first on its row and would overrun the space left of the open link.
        void DrawActionButton(string libelle, Color fond, Color cadre, Action clic)
        {
            libelle = TextFormatter.Truncate(libelle, 42);
            // Labels are cut at 42 characters. The width is also capped so one button never
            // overlaps the link area.
            int largeurBouton = Math.Min(l - largeurLien - 12, PanelBase.MeasureWidth(libelle, Fonts.Petite) + ZoomState.ScaleValue(24));
            if (cursorX > x && cursorX + largeurBouton > x + l - largeurLien - 12)
            {
                cursorX = x;
                y += hauteurBouton + 6;
            }
            Rectangle zone = new Rectangle(cursorX, y, largeurBouton, hauteurBouton);
            Remplir(zone, fond, 9);
            DrawRoundedBorder(zone, cadre, 1f, 9);
            DrawText(libelle, Fonts.Petite, Palette2.Texte, cursorX + ZoomState.ScaleValue(12), y + ZoomState.ScaleValue(6), largeurBouton - ZoomState.ScaleValue(16), false);
            ZoneClic(zone, clic);
            cursorX += largeurBouton + 6;
        }
    }

    /// <summary>
    /// Condenses raw result text into at most three lines. It strips a marker string, removes
    /// leading heading, list and quote characters and a token, then drops empty lines and lines
    /// with an excluded prefix.
    /// </summary>
    private static string SummarizeResult(string texte)
    {
        return string.Join(StringResources.GetString197(), texte.Replace(StringResources.GetString324(), StringResources.GetString138()).Split('\n')
            .Select(l => l.Trim().TrimStart('#', '-', '*', '>', ' ').Replace(StringResources.kQ(), StringResources.GetString138()))
            .Where(l => l.Length > 0 && !l.StartsWith(StringResources.ml(), StringComparison.OrdinalIgnoreCase))
            .Take(3));
    }

    /// <summary>
    /// Dispatches on the button type. An instruction goes through confirmation, a folder value goes
    /// to the folder service and a copy value goes to the clipboard. Any other type is opened as a
    /// path.
    /// </summary>
    private void RunButton(Project projet, Config2 tache, BoutonClaude bouton)
    {
        string type = bouton.Type;
        if (type == StringResources.fJ())
        {
            ConfirmInstruction(projet, tache, bouton.Valeur);
        }
        else if (type == StringResources.fG())
        {
            ProjectFolderService.ApplyFolderInput(projet, bouton.Valeur);
        }
        else if (type == StringResources.ff())
        {
            try
            {
                // A clipboard failure (ExternalException) is reported rather than thrown, so a
                // busy clipboard does not break the click.
                Clipboard.SetText(bouton.Valeur);
            }
            catch (ExternalException ex)
            {
                ErrorReporter.Report(ex, false);
            }
        }
        else
        {
            TaskTimelinePanel.OuvrirChemin(bouton.Valeur);
        }
    }

    /// <summary>
    /// Asks for OK or Cancel with the task title and instruction. Only OK submits the instruction
    /// for that task and then raises ProjetsModifies.
    /// </summary>
    private void ConfirmInstruction(Project projet, Config2 tache, string instruction)
    {
        Form? form = FindForm();
        DialogResult dialogResult = MessageDialog.Ask(form, Translator.Translate(StringResources.Cab() + tache.Titre + StringResources.CaC() + instruction + StringResources.fV()), StringResources.GetString161(), MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        if (dialogResult != DialogResult.OK)
        {
            return;
        }
        orchestrateur.Submit(projet, tache, instruction, Array.Empty<string>(), false, null, false);
        ProjetsModifies?.Invoke();
    }

    /// <summary>
    /// Stamps the current time as RappelEfface on every task flagged for review, hidden ones
    /// included, across all given projects.
    /// </summary>
    private void DismissReminders(IEnumerable<Project> liste)
    {
        foreach (Config2 item in liste.SelectMany(p => p.Taches).Where(t => t.ARelire))
        {
            item.RappelEfface = DateTimeOffset.Now;
        }
        ProjetsModifies?.Invoke();
    }

    /// <summary>
    /// Marks every point of every task in the given projects as done, then raises ProjetsModifies
    /// once.
    /// </summary>
    private void MarkAllPointsDone(IEnumerable<Project> liste)
    {
        foreach (Idea item in liste.SelectMany(p => p.Taches).SelectMany(t => t.PourToi))
        {
            item.Fait = true;
        }
        ProjetsModifies?.Invoke();
    }

    /// <summary>
    /// Draws one action item and returns its bottom edge. An optional link is drawn at the right,
    /// and its width plus 12 is kept free of text.
    /// </summary>
    private int DrawItem(ElementAFaire element, int x, int y, int largeur)
    {
        int num = ((element.Lien != null) ? (DrawLinkButton(element.Lien, x + largeur, y, element.Clic) + 12) : 0);
        if (element.ACocher)
        {
            // Checkable items get a box whose click runs Clic. Other items get a coloured bullet
            // instead.
            DessinerCase(new Rectangle(x, y + ZoomState.ScaleValue(3), ZoomState.ScaleValue(13), ZoomState.ScaleValue(13)), false, element.Couleur, element.Clic);
        }
        else
        {
            DessinerBulle(new Rectangle(x + 2, y + ZoomState.ScaleValue(5), 9, 9), element.Couleur, false);
        }
        // The text wraps within the remaining width but never narrower than 120 pixels, and its
        // height sets the item's height.
        int num2 = DrawText(element.Texte, Fonts.Normale, Palette2.Texte, x + ZoomState.ScaleValue(22), y, Math.Max(120, largeur - ZoomState.ScaleValue(22) - num), true);
        if (element.Ouvrir != null)
        {
            // The open zone covers the text area, extended 3 pixels above and below, and excludes
            // the checkbox and the link.
            ZoneClic(new Rectangle(x + 18, y - 3, largeur - 18 - num, num2 + 6), element.Ouvrir);
        }
        return y + num2;
    }

    /// <summary>
    /// Texte and Couleur describe the line. Lien is the optional link label run by Clic, Ouvrir
    /// opens the item on a text click, and ACocher selects a checkbox over a bullet.
    /// </summary>
    private sealed record ElementAFaire(string Texte, Color Couleur, string? Lien, Action Clic, Action? Ouvrir, bool ACocher = false);

    /// <summary>
    /// Per-project digest built by BuildFiche: running and finished tasks, action items, badge
    /// counts, waiting count and latest activity time.
    /// </summary>
    private sealed record Fiche(Project Projet, List<Config2> EnCours, List<Config2> Faites, List<ElementAFaire> Points, int ARelire, int AFaire, int Retours, int Attente, DateTimeOffset Activite);
}
