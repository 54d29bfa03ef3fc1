/*
 * Renders the content of a task card in the timeline panel, along with helpers for result
 * summaries, collapsible messages, run journals, scrolling and fitting text to a width. Each Draw
 * helper takes a y coordinate, draws downward from it and returns the next free y, and
 * DrawTaskCard chains them in a fixed order. Clicks are registered during drawing as zones bound
 * to small action objects that carry the panel and the task. Scroll targets are read from position
 * dictionaries and hautEchanges, which ResetPositions clears. DrawCollapsibleMessage records into
 * debutsReponses while drawing, so scroll lookups depend on an earlier drawing pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Idea = Domain.Idea;
using Resources;

namespace App.Planning2;

internal sealed partial class TaskTimelinePanel : PanelBase
{
    #region Disposition

    /// <summary>
    /// Returns the bottom y of the card. When separeeMontree is true, the scene and its resize grip
    /// are left out and everything else is drawn the same way.
    /// </summary>
    private int DrawTaskCard(Config2 t, Color partie, string statut, int x, int y, int w, bool separeeMontree = false)
    {
        // The start values and PositionFond are captured before drawing. The closing RoundRect
        // uses them to size the background and to place it where the card began.
        int yDepart = y, brancheY = PositionFond, xDepart = x, wDepart = w;
        // Content is inset 14 on each side and 12 from the top. A 400-wide card therefore lays out
        // content 372 wide, starting at x + 14.
        x += 14;
        w -= 28;
        y += 12;

        ProgressEstimator2? contexte = orchestrateur.GetProgress(t);
        DateTimeOffset? dModele = TaskDeadline.ModelWaitSince(t);
        bool aligner = PanelBase.ShowsAlignment(projet, t);
        // The alignment counter is drawn flush right only when no model wait is pending. Its width
        // plus a 16 gap is reserved so the progress text to its left does not overlap it.
        int largeurAlign = aligner && dModele == null ? DrawAlignmentCounter(orchestrateur, projet, t, x + w, y + 1) : 0;
        int espaceAlign = largeurAlign > 0 ? largeurAlign + 16 : 0;

        // This branch is taken if any of three conditions holds: a progress estimate exists, the
        // task is running, or a model wait timestamp is set.
        if (contexte != null || orchestrateur.IsRunning(t) || dModele != null)
        {
            // With no estimator, the percentage falls back to 0 and a fixed suffix replaces the
            // elapsed/remaining part. During a model wait, the whole text is a single resource.
            string statutAffiche = dModele == null
                ? ((contexte?.Valeur ?? 0) * 100).ToString(StringResources.GetString236()) + StringResources.GetString383()
                  + (contexte != null ? StringResources.GetString314() + contexte.PasseEtReste : StringResources.GetString138())
                : StringResources.GetString9050();
            int largeurTemps = TextRenderer.MeasureText(statutAffiche, Fonts.PetiteGras).Width;
            // The right edge of the text sits at x + w - espaceAlign, so it ends just before the
            // alignment counter.
            DessinerTexte(statutAffiche, Fonts.PetiteGras, Palette2.Bleu, x + w - espaceAlign - largeurTemps, y + 1, largeurTemps + 2, true);
            string statutCaption = dModele == null
                ? contexte?.Libelle ?? StringResources.GetString988()
                : StringResources.GetString9051();
            string libelleStatut = Translator.Translate(statutCaption);
            // The status label gets whatever width is left, but never less than 40. It is
            // truncated 14 short of that width to leave a margin.
            int largeurBilan = Math.Max(40, w - espaceAlign - largeurTemps);
            y += DessinerTexte(TruncateToWidth(libelleStatut, Fonts.Gras, largeurBilan - 14), Fonts.Gras, Palette2.Bleu, x, y, largeurBilan - 6, false) + 6;

            if (!separeeMontree)
            {
                // Brick loading uses the short overload only while the task runs with no model
                // wait. Otherwise the model wait is passed through. In both cases a missing
                // estimate draws at 0.02 progress.
                if (SceneRenderer2.ChargementEnBriques && dModele == null && orchestrateur.IsRunning(t))
                    DrawScene(new(x, y, w, HauteurScene), t.Id, contexte?.Valeur ?? 0.02, t.DebutLe, true);
                else
                    DrawScene(new(x, y, w, HauteurScene), t.Id, contexte?.Valeur ?? 0.02, Palette2.Bleu, t.DebutLe, null, dModele);

                if (SceneRenderer2.WasDepartureFinished(t.Id))
                    DrawSceneMark(new(x, y, w, HauteurScene), StringResources.GetString9052() + t.Id, 0);

                y += HauteurScene + 2;
                // The grab zone is 80 wide and centred. The 28-wide bar inside it starts 26 in,
                // which leaves 26 on each side.
                Rectangle grab = new(x + w / 2 - 40, y, 80, 12);
                RoundRect(new(grab.X + 26, grab.Y + 4, 28, 4), Color.FromArgb(105, 105, 115), 2, null);
                // The handle wires a drag to resize the scene, a reset of its height, and a
                // force-and-refresh action for this task.
                Glissoire(grab, RedimensionnerScene, ReinitialiserHauteur, new ForceAction { owner = this, task = t }.ForceAndRefresh, StringResources.GetString9053());
                y += 18;
            }

            // Étapes : case cochée pour celles faites, en bleu pour l'étape en cours.
            IReadOnlyList<SuiviClaude.EtapeTodo>? todos = contexte?.Todos;
            // The checklist appears only when there are at least two steps. A single step is never
            // drawn.
            if (todos != null && todos.Count >= 2)
                foreach (SuiviClaude.EtapeTodo etape in todos)
                {
                    // Two status strings are compared. One marks a step as done (checked box,
                    // muted text), the other marks the current step (blue box, bold text). Any
                    // other status is drawn plain.
                    bool faite = etape.Statut == StringResources.GetString3090();
                    DessinerCase(new(x, y + ZoomState.ScaleValue(2), ZoomState.ScaleValue(11), ZoomState.ScaleValue(11)), faite,
                        etape.Statut == StringResources.GetString3091() ? Palette2.Bleu : Palette2.TexteDiscret, null);
                    y += DessinerTexte(etape.Texte, etape.Statut == StringResources.GetString3091() ? Fonts.PetiteGras : Fonts.Petite,
                        faite ? Palette2.TexteDiscret : etape.Statut == StringResources.GetString3091() ? Palette2.Texte : PanelBase.TexteDetail,
                        x + ZoomState.ScaleValue(18), y, w - ZoomState.ScaleValue(18), true) + 2;
                }
        }
        else
        {
            // Only the two waiting states show a blocking reason and the resume shortcuts.
            bool siAttente = t.Statut == JobState.AttenteReset || t.Statut == JobState.EnAttente;
            string? bilanRestant = siAttente ? orchestrateur.GetBlockingReason(projet, t) : null;
            // When a blocking reason is shown below, the status is cut at its first separator and
            // only the prefix is kept, so the reason is not repeated.
            string libelleStatut = siAttente && bilanRestant != null && statut.Contains(StringResources.GetString314())
                ? statut[..statut.IndexOf(StringResources.GetString314(), StringComparison.Ordinal)]
                : statut;
            DessinerBulle(new(x, y + ZoomState.ScaleValue(5), 10, 10), partie, false);
            // The first character is upper-cased unless the label equals the resource it is
            // compared against.
            y += DessinerTexte(libelleStatut == StringResources.GetString138() ? StringResources.GetString138() : char.ToUpper(libelleStatut[0]) + libelleStatut[1..], Fonts.Gras, partie,
                x + 18, y, Math.Max(40, w - 18 - espaceAlign), true) + 2;
            if (siAttente)
            {
                // Priority tasks take precedence over any reason. Orange is used only when a
                // reason exists and the task is not priority.
                y += 4 + DessinerTexte(t.Prioritaire ? StringResources.GetString9055()
                    : bilanRestant == null ? StringResources.GetString9002()
                    : StringResources.GetString9054() + bilanRestant, Fonts.Petite,
                    bilanRestant == null || t.Prioritaire ? Palette2.TexteDiscret : Palette2.Orange, x + 18, y + 4, w - 18, true);

                // Les raccourcis de reprise proposés sur une tâche en attente.
                int xAction = x + 18, yAction = y + 10;
                bool siAction = false;
                // The force chip appears only for a non-priority task with a known blocking reason
                // that the orchestrator reports it can start. xAction then moves right by the chip
                // width plus 8, so the queue chip sits beside it.
                if (bilanRestant != null && !t.Prioritaire && orchestrateur.CanStart(projet, t))
                {
                    string texte = StringResources.GetString9056();
                    int largeur = DessinerPuce(texte, Palette2.Vert, xAction, yAction, false, null);
                    Cliquable(new(xAction, yAction, largeur, PanelBase.HauteurPuce), new ForceAction { owner = this, task = t }.RaiseForcage, StringResources.GetString9057(), null);
                    xAction += largeur + 8;
                    siAction = true;
                }

                // The queue chip is offered whenever the project queue is inactive, whether or not
                // the force chip is shown.
                if (!projet.FileActive)
                {
                    string texte = StringResources.GetString6945();
                    int largeur = DessinerPuce(texte, Palette2.Bleu, xAction, yAction, false, null);
                    Cliquable(new(xAction, yAction, largeur, PanelBase.HauteurPuce), new ForceAction { owner = this, task = t }.RaiseFileDemandee, StringResources.GetString9058(), null);
                    siAction = true;
                }

                // y jumps past the chip row only if a chip was drawn. Otherwise it stays below the
                // reason text.
                if (siAction)
                    y = yAction + PanelBase.HauteurPuce + 4;
            }
        }

        if (t.Erreur != null)
        {
            // The error rectangle starts 6 below the previous content and spans the error text.
            // Each card with an error overwrites tacheErreur and zoneErreur, so the last card
            // drawn is the one kept.
            int depart = y + 6;
            y += 6 + DessinerTexte(StringResources.GetString4824() + TextNormalizer.Normalize(t.Erreur), Fonts.Normale, Palette2.Rouge, x, y + 6, w, true);
            (tacheErreur, zoneErreur) = (t, new Rectangle(x, depart, w, y - depart));
            // The release chip is offered only for failed tasks.
            if (t.Statut == JobState.Echec)
            {
                int largeurRetour = DessinerPuce(StringResources.GetString9059(), Palette2.Vert, x, y + 6, false, null);
                Cliquable(new(x, y + 6, largeurRetour, PanelBase.HauteurPuce), new ForceAction { owner = this, task = t }.ReleaseTask, StringResources.GetString9060(), null);
                y += PanelBase.HauteurPuce + 10;
            }
        }

        if (t.Amelioration is { } amelioration)
            y = DessinerVersions(t, amelioration, x, y, w);

        // A task counts as a portion of a project when it has separated parts and an earlier run
        // exists among the latest runs. In that case the summary, the items for the user, the
        // folder block and the delivered path are all suppressed.
        bool siPortionProjet = t.Separees.Count > 0
            && RunSelector.FindEarlierRun(RunSelector.SelectLatestRuns(orchestrateur, projet, t), t) != null;

        // The summary is hidden whenever an error is set, so the two never appear together.
        if (t.Bilan != null && t.Erreur == null && !siPortionProjet)
        {
            y += 12;
            y += DessinerTexte(StringResources.GetString9061(), Fonts.Section, Palette2.TexteDiscret, x, y, w, true) + 4;
            y += DessinerTexte(t.Bilan, Fonts.Normale, Palette2.Texte, x, y, w, true);
        }

        if (t.PourToi.Count > 0 && !siPortionProjet)
        {
            y += 12;
            y += DessinerTexte(StringResources.GetString9062(), Fonts.Section, Palette2.TexteDiscret, x, y, w, true) + 6;
            foreach (Idea point in t.PourToi)
            {
                // Each checkbox toggles its own idea through a PointToggle that holds both the
                // idea and a task-bound ForceAction.
                DessinerCase(new(x, y + ZoomState.ScaleValue(3), ZoomState.ScaleValue(13), ZoomState.ScaleValue(13)), point.Fait, Palette2.Vert,
                    new PointToggle { point = point, owner = new ForceAction { owner = this, task = t } }.TogglePoint);
                y += DessinerTexte(point.Texte, Fonts.Normale, point.Fait ? Palette2.TexteDiscret : Palette2.Texte,
                    x + ZoomState.ScaleValue(22), y, w - ZoomState.ScaleValue(22), true) + 5;
            }
        }

        // The && binds inside the last or-pattern alternative, so the error check applies to
        // AucunChangement only, while the other conditions apply to all three states.
        if (t.Statut is JobState.EnCours or JobState.Appliquee or JobState.AucunChangement && t.Erreur == null
            && !orchestrateur.IsRunning(t) && !siPortionProjet)
            y = DessinerDossier(t, x, y, w);
        // The session block is drawn for every task, regardless of status.
        y = DrawSessionSafely(t, x, y, w);

        var infos = new List<string>();
        // The delivered path is shown only for mod projects. It combines the project delivery
        // folder with the delivered version.
        if (projet.EstMod && t.VersionLivree != null && !siPortionProjet)
            infos.Add(StringResources.GetString8651() + Path.Combine(projet.DossierLivraison, t.VersionLivree));
        // The branch is listed for every status except EnCours.
        if (t.Branche != null && t.Statut != JobState.EnCours)
            infos.Add(StringResources.GetString9063() + t.Branche);
        if (infos.Count > 0)
            y += 10 + DessinerTexte(string.Join(StringResources.GetString242(), infos), Fonts.Petite, Palette2.TexteDiscret, x, y + 10, w, true);

        // The background can only be painted now, because its height is known only once all
        // content has advanced y.
        y += 14;
        RoundRect(new(xDepart, yDepart, wDepart, y - yDepart), Palette2.Fond, 8, brancheY);
        // The certificate marker uses the full outer card rectangle, not the inset content area.
        if (aligner)
            PointerCertificat(new(xDepart, yDepart, wDepart, y - yDepart), t, PanelBase.AlignmentState(orchestrateur, t));
        return y;
    }
    #endregion

    #region Outils
    /// <summary>
    /// Returns the first line that is longer than 12 characters after regex cleanup and trimming
    /// and does not start with the excluded prefix. A 10-character line, for example, is skipped.
    /// If no line qualifies, the fallback resource is returned.
    /// </summary>
    private static string FirstMeaningfulLine(string sortie)
    {
        foreach (string l in sortie.Split('\n'))
        {
            string nette = Regex.Replace(l, StringResources.GetString9064(), StringResources.GetString138()).Trim();
            if (nette.Length > 12 && !nette.StartsWith(StringResources.GetString6530(), StringComparison.Ordinal))
                return nette;
        }
        return StringResources.GetString138();
    }

    /// <summary>
    /// Gathers one line per kept exchange, then adds a line for sans when it is non-zero. A rule is
    /// drawn below, and the return value leaves 16 of space after it.
    /// </summary>
    private int DrawResultSummary(Config2 t, int sans, int x, int y, int w)
    {
        // Replaced exchanges are dropped and the rest are ordered by time. The final result is
        // appended only when there is no error. Nulls, blanks and lines with no meaningful content
        // are filtered out.
        var portions = t.Echanges
            .Where(e => !e.Remplace).OrderBy(e => e.Timestamp).Select(e => e.CompteRenduAvant)
            .Append(t.Erreur == null ? t.Resultat : null)
            .Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => FirstMeaningfulLine(v!)).Where(v => v.Length > 0).ToList();
        // With nothing to list and sans at 0, nothing is drawn and y is returned unchanged.
        if (portions.Count == 0 && sans == 0)
            return y;

        y += DessinerTexte($"{Translator.Translate(StringResources.GetString9065())}{StringResources.GetString314()}{portions.Count}{StringResources.GetString197()}{Translator.Translate(portions.Count > 1 ? StringResources.GetString9067() : StringResources.GetString9066())}", Fonts.Section, Palette2.TexteDiscret, x, y, w, false) + 6;
        for (int i = 0; i < portions.Count; i++)
        {
            // Only the last portion, the most recent one, gets a green bullet and full-strength
            // text.
            DessinerBulle(new(x + 6, y + PanelBase.LineHeight(Fonts.Petite) / 2 - 2, 5, 5), i == portions.Count - 1 ? Palette2.Vert : Palette2.TexteDiscret, false);
            // Each portion is wrapped to at most 2 lines.
            y += DessinerTexte(WrapText(portions[i], Fonts.Petite, w - 30, 2).Texte, Fonts.Petite,
                i == portions.Count - 1 ? Palette2.Texte : PanelBase.TexteDetail, x + 18, y, w - 30, false) + 3;
        }
        if (sans > 0)
            y += DessinerTexte($"{StringResources.GetString5056()}{sans}{StringResources.GetString197()}{Translator.Translate(sans > 1 ? StringResources.GetString9069() : StringResources.GetString9068())}", Fonts.Petite, Palette2.Bleu, x + 18, y, w - 30, false) + 3;

        TracerLigne(x + 8, y + 6, w - 16, Color.FromArgb(46, 48, 54));
        return y + 16;
    }

    /// <summary>
    /// Takes the first block of consecutive non-empty lines, after any leading blanks. The block
    /// stops at a blank line, a '#' heading or the excluded prefix.
    /// </summary>
    private static string ExtractSummary(string valeur)
    {
        var restants = valeur.Replace(StringResources.GetString324(), StringResources.GetString138()).Split('\n').Select(l => l.Trim()).ToList();
        var choix = new List<string>();
        foreach (string l in restants.SkipWhile(l => l.Length == 0))
        {
            if (l.Length == 0 || l.StartsWith('#')) break;
            if (l.StartsWith(StringResources.GetString6530(), StringComparison.Ordinal)) break;
            choix.Add(CleanLabel(l));
        }
        // If that block is empty, for example because the first non-blank line is a heading, the
        // fallback joins every cleaned, non-empty, non-heading line with a different separator.
        if (choix.Count > 0) return string.Join(StringResources.GetString197(), choix);
        var toutes = restants.Where(l => !l.StartsWith('#')).Select(l => CleanLabel(l)).Where(l => l.Length > 0).ToList();
        return string.Join(StringResources.GetString314(), toutes);
    }

    /// <summary>
    /// The meaning of deplies depends on siRestant. With siRestant false, a message is collapsed
    /// until its key is added. With siRestant true, the key being present means collapsed, so the
    /// message starts expanded.
    /// </summary>
    private int DrawCollapsibleMessage(string corps, string cle, int x, int y, int w, Exchange2? echange = null, string? titre = null, bool siRestant = false)
    {
        bool replie = deplies.Contains(cle) == siRestant;
        // The start y of each exchange is stored with its key so that a reply can later be located
        // for scrolling.
        if (echange != null)
            debutsReponses[echange] = (y, cle);
        const int Bord = 10;
        int brancheY = PositionFond;
        int yDepart = y;
        y += 9;
        // The toggle link is right-aligned at x + w - 14. The width it returns narrows the title
        // so the two do not overlap.
        int lienDroit = Lien(replie ? StringResources.GetString9070() : StringResources.GetString9071(), x + w - 14, y, () => ToggleExpanded(cle), Palette2.Bleu);
        y += DessinerTexte(titre ?? Translator.Translate(StringResources.GetString9072()), Fonts.PetiteGras, Palette2.Vert, x + 14, y, w - 28 - lienDroit - 10, false) + 4;
        if (replie)
        {
            string cleanSortie = ExtractSummary(corps);
            // The extracted summary is preferred, and the raw body is used when the summary is
            // empty. Either is capped at 10 wrapped lines.
            string affichWn = WrapText(cleanSortie != null && cleanSortie.Length > 0 ? cleanSortie : corps, Fonts.Normale, w - 28, 10).Texte;
            y += DessinerTexte(affichWn, Fonts.Normale, Color.FromArgb(206, 212, 216), x + 14, y, w - 28, false) + 4;
        }
        Rectangle rec = new(x, yDepart, w, y - yDepart + 6);
        RoundRect(rec, Color.FromArgb(36, 38, 43), Bord, brancheY);
        // A 3-wide green accent bar runs down the left edge, inset 8 from the top and bottom of
        // the box.
        FillRect(new(x, yDepart + 8, 3, rec.Height - 16), Color.FromArgb(150, Palette2.Vert));
        // Replié, le bloc est cliquable en entier ; déplié, seule sa ligne de titre l'est, hors du lien.
        if (replie)
        {
            ZoneCliquable(rec, () => ToggleExpanded(cle));
            return rec.Bottom + 4;
        }

        // When expanded, the clickable zone stops short of the link width plus margins so the link
        // keeps its own click. The full body is then drawn below the box.
        ZoneCliquable(new(x, yDepart, w - lienDroit - 14 - 6, y - yDepart), () => ToggleExpanded(cle));
        return DrawTextLine(corps, x, rec.Bottom + 6, w) + 4;
    }
    /// <summary>
    /// When collapsed, the last max entries are bottom-aligned inside a fixed block of max rows.
    /// With max 6 and 2 entries, drawing starts at y + 4 * pas. The return value is always y + 6 *
    /// pas, so the section height stays the same as entries arrive.
    /// </summary>
    private int DrawJournalEntries(Config2 t, List<SuiviClaude.EntreeJournal> entrees, int x, int yDepart, int y, int w, int max = 6, string? cle = null)
    {
        if (cle == null) cle = StringResources.GetString9073() + t.Id;
        bool deplie = deplies.Contains(cle);
        // The toggle link is anchored on yDepart, the header line, and shows the total count while
        // collapsed. It appears when expanded or when there are more entries than max.
        if (deplie || entrees.Count > max)
            Lien(deplie ? StringResources.GetString9074() : $"{Translator.Translate(StringResources.GetString7161())}{StringResources.GetString262()}{entrees.Count}{StringResources.GetString6873()}", x + w, yDepart, () => ToggleExpanded(cle), Palette2.Bleu);

        if (deplie)
        {
            // When expanded, every entry is drawn at full size with DrawJournalEntry, 4 apart, and
            // the height grows with the count.
            foreach (var e in entrees)
                y = DrawJournalEntry(e, x, y, w) + 4;
            return y;
        }
        int pas = Math.Max(PanelBase.LineHeight(Fonts.Normale), PanelBase.LineHeight(Fonts.Petite)) + 4;
        var rangees = entrees.TakeLast(max).ToList();
        int cible = y + (max - rangees.Count) * pas;
        foreach (var e in rangees)
        {
            DrawJournalLine(e, x, cible, w, pas);
            cible += pas;
        }
        return y + max * pas;
    }
    /// <summary>
    /// Keeps only the entries after the last one of the marker type, or all entries if there is
    /// none. Entries with empty text are dropped.
    /// </summary>
    internal static List<SuiviClaude.EntreeJournal> ExtractLatestEntries(IEnumerable<string> sortie)
    {
        var entrees = JournalParser.ParseJournal(sortie, false);
        // On coupe avant la dernière réponse si elle existe.
        int derniere = entrees.FindLastIndex(e => e.Type == StringResources.gs());
        int debut = derniere >= 0 ? derniere + 1 : 0;
        return entrees.Skip(debut).Where(e => e.Texte.Length > 0).ToList();
    }
    private int DrawTaskJournal(Config2 t, int x, int y, int w)
    {
        // Nothing is drawn unless the task is running and a journal is available.
        if (!orchestrateur.IsRunning(t) || orchestrateur.GetJournal(t) is not { } sl)
            return y;
        var entrees = ExtractLatestEntries(sl);
        y += 16;
        int departSection = y;
        y += DessinerTexte(StringResources.GetString9075(), Fonts.Section, Palette2.TexteDiscret, x, y, w, true) + 6;
        // A placeholder entry stamped with the current time is added so a running task never shows
        // an empty block.
        if (entrees.Count == 0)
            entrees.Add(new(DateTime.Now.ToString(StringResources.GetString570()), StringResources.GetString7446(), Translator.Translate(StringResources.GetString9076())));
        // departSection is passed so that the expand link lines up with the section header.
        return DrawJournalEntries(t, entrees, x, departSection, y, w, 6, null);
    }
    private List<Config2> FilterVisibleTasks(IEnumerable<Config2> taches)
    {
        return taches.Where(IsReadyWithTools).ToList();
    }
    private int DrawTaskList(List<Config2> taches, int x, int y, int w)
    {
        var terminees = FilterVisibleTasks(taches);
        if (terminees.Count == 0)
            return y;
        y += 16;
        y += DessinerTexte(StringResources.GetString9075(), Fonts.Section, Palette2.TexteDiscret, x, y, w, true) + 6;
        foreach (var tache in terminees)
        {
            // Titles are shortened to 70 characters.
            y += DessinerTexte(StringResources.GetString5056() + TextFormatter.Shorten(tache.Titre, 70), Fonts.Petite, Palette2.Bleu, x, y, w, false) + 2;
            var entrees = ExtractLatestEntries(orchestrateur.GetJournal(tache)!);
            if (entrees.Count > 0)
                y = DrawJournalEntries(tache, entrees, x, y - 2 - PanelBase.LineHeight(Fonts.Petite), y, w, terminees.Count > 1 ? 3 : 6) + 6;
        }
        return y;
    }

    /// <summary>Une entrée du journal sur une ligne : heure dans une colonne fixe, libellé en clair.</summary>
    private void DrawJournalLine(SuiviClaude.EntreeJournal e, int x, int y, int w, int ligne)
    {
        // The time column is a fixed 46, scaled by zoom, so labels line up across rows.
        int colonne = ZoomState.ScaleValue(46);
        string texte = Regex.Replace(e.Texte, StringResources.GetString795(), StringResources.GetString197()).Trim();
        string type = e.Type;
        // This type draws a centred divider. Both rules stop 8 short of the label. With w 300 and
        // a label 100 wide, the left rule covers 0 to 92, the text starts at 100 and the right
        // rule runs from 208 to 300.
        if (type == StringResources.GetString7442())
        {
            string libelle = TruncateToWidth(texte, Fonts.Petite, w - 40);
            int largeur = PanelBase.TextWidth(libelle, Fonts.Petite);

            // Un trait de chaque côté encadre le libellé, centré sur la ligne.
            TracerLigne(x, y + ligne / 2 - 2, (w - largeur) / 2 - 8, Palette2.Piste);
            DessinerTexte(libelle, Fonts.Petite, Palette2.TexteDiscret, x + (w - largeur) / 2, y, largeur + 8, false);
            TracerLigne(x + (w + largeur) / 2 + 8, y + ligne / 2 - 2, (w - largeur) / 2 - 8, Palette2.Piste);
            return;
        }
        // This type uses the normal font at full contrast, one pixel lower for the time so
        // baselines match.
        if (type == StringResources.GetString1040())
        {
            DessinerTexte(e.Heure ?? StringResources.GetString138(), Fonts.Petite, Palette2.TexteDiscret, x, y + 1, colonne, true);
            DessinerTexte(TruncateToWidth(texte, Fonts.Normale, w - colonne), Fonts.Normale, Palette2.Texte, x + colonne, y, w - colonne + 8, false);
            return;
        }
        // This type is drawn in orange with a prefix.
        if (type == StringResources.GetString7444())
        {
            DessinerTexte(e.Heure ?? StringResources.GetString138(), Fonts.Petite, Palette2.TexteDiscret, x, y, colonne, true);
            DessinerTexte(TruncateToWidth(StringResources.GetString4626() + texte, Fonts.Petite, w - colonne), Fonts.Petite, Palette2.Orange, x + colonne, y, w - colonne + 8, false);
            return;
        }
        // Any other type is drawn muted, with a small grey bullet between the time and the text.
        DessinerTexte(e.Heure ?? StringResources.GetString138(), Fonts.Petite, Palette2.TexteDiscret, x, y, colonne, true);
        DessinerBulle(new(x + colonne + 1, y + ZoomState.ScaleValue(5), 5, 5), Palette2.Gris, false);
        DessinerTexte(TruncateToWidth(texte, Fonts.Petite, w - colonne - 12), Fonts.Petite, Palette2.TexteDiscret, x + colonne + 12, y, w - colonne - 4, false);
    }
    /// <summary>
    /// Uses a binary search for the longest prefix that still fits with the suffix appended.
    /// Because milieu rounds up, the loop always advances: with bas 3 and haut 4, milieu is 4. If
    /// no prefix fits, bas ends at 0 and only the suffix is returned.
    /// </summary>
    private static string TruncateToWidth(string texte, Font police, int largeur)
    {
        if (PanelBase.TextWidth(texte, police) <= largeur) return texte;
        int bas = 0, haut = texte.Length;
        while (bas < haut)
        {
            int milieu = (bas + haut + 1) / 2;
            if (PanelBase.TextWidth(texte[..milieu].TrimEnd() + StringResources.GetString627(), police) <= largeur) bas = milieu;
            else haut = milieu - 1;
        }
        return texte[..bas].TrimEnd() + StringResources.GetString627();
    }
    private void ResetPositions()
    {
        positionsListe.Clear();
        positionsPassages.Clear();
        positionsEquipes.Clear();
        equipesPlacees.Clear();
        debutsReponses.Clear();
        historique = null;
        // -1 marks the exchange top as not recorded. ScrollToListItem checks for this before using
        // it.
        hautEchanges = -1;
    }

    private void ScrollToPosition(int y)
    {
        y = Math.Max(0, y);
        // Focus is taken before scrolling, when possible, so keyboard scrolling continues from the
        // new position.
        if (!Focused && CanFocus)
            Focus();
        base.DefilerVers(y);
    }

    private void ScrollToPassage(string cle)
    {
        // A recorded passage is scrolled to with an 8 margin. An unrecorded one has its expansion
        // key toggled instead, and no scroll happens in that call.
        if (positionsPassages.TryGetValue(cle, out int y))
            ScrollToPosition(y - 8);
        else
            ToggleExpanded(StringResources.GetString9077() + cle);
    }

    private void ScrollToListItem(string tacheId)
    {
        // Falls back in order: the list item with a 40 margin, then the exchange top with an 8
        // margin, then the very top.
        if (positionsListe.TryGetValue(tacheId, out int y))
            ScrollToPosition(y - 40);
        else if (hautEchanges >= 0)
            ScrollToPosition(hautEchanges - 8);
        else
            ScrollToPosition(0);
    }

    public void RefreshTask(Config2 t, string cle)
    {
        // BeginInvoke needs a window handle, so calls made before the handle exists are dropped.
        // The scroll is queued onto the UI thread.
        if (!IsHandleCreated) return;
        BeginInvoke(new Action(new RefreshContext { owner = this, task = t, key = cle }.ScrollToTask));
    }
    #endregion
    #region Texte
    /// <summary>
    /// max is expected to be at least 1, because the last kept line is read at index max - 1. When
    /// the text fits within max lines, the cleaned text is returned whole and marked as not
    /// truncated.
    /// </summary>
    private static (string Texte, bool Tronque) WrapText(string texte, Font police, int largeur, int max)
    {
        string propre = Regex.Replace(texte, StringResources.GetString795(), StringResources.GetString197()).Trim();
        var lignes = PanelBase.WrapLines(propre, police, Math.Max(10, largeur));
        if (lignes.Count <= max)
            return (propre, false);

        string coupe = lignes[max - 1].Item1.TrimEnd();
        // Characters are removed from the last kept line one at a time until the line plus the
        // ellipsis fits the width.
        while (coupe.Length > 0 && PanelBase.TextWidth(coupe + StringResources.GetString9078(), police) > largeur)
            coupe = coupe[..^1];

        return (string.Concat(lignes.Take(max - 1).Select(l => l.Item1)) + coupe.TrimEnd() + StringResources.GetString9078(), true);
    }

    #endregion
}
