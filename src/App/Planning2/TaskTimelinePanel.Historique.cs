/*
 * Lays out the detail view of one task in the timeline panel. DrawDetailPanel builds the task's
 * history and passes it to DrawHistory, which draws each passage with DrawHistoryLine;
 * DrawExchange and DrawMessage draw single exchanges inside a frame. Every draw method takes a y
 * coordinate and returns the y below what it drew, so calls chain from top to bottom. They also
 * record row positions for later scrolling. Fold states for lines, messages, teams and the
 * full-history switch all live as keys in the shared set deplies; each toggle changes a key, then
 * calls RecomputeLayout and then Redessiner.
 */
using AiSelection;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace App.Planning2;

/// <summary>Le panneau de droite en mode détail : document défilant et barre d'actions fixes.</summary>
internal sealed partial class TaskTimelinePanel : PanelBase
{
    /// <summary>Rend l'historique des passages d'une tâche ; au-delà de huit lignes, les plus anciennes se replient.</summary>
    private int DrawHistory(Config2 t, HistoryBuilder.Historique historiqueTache, HashSet<Config2> avant, int x, int y, int l)
    {
        // An empty history draws nothing and returns y unchanged, so hautEchanges keeps its
        // previous value.
        var lignes = historiqueTache.Lignes;
        if (lignes.Count == 0)
            return y;
        // hautEchanges marks where the history starts; DrawMessage offers its back icon only when
        // this is at least zero or the message has a history line.
        hautEchanges = y;
        // These keys use the same prefix plus line key that DrawHistoryLine checks, so the global
        // toggle and the per-line toggles share state.
        var cles = lignes.Select(k => StringResources.GetString9077() + k.Key).ToList();
        // This is true only when every line's key is already in deplies, which is the state
        // DrawHistoryLine draws as expanded.
        var toutReplie = cles.All(deplies.Contains);
        // The global toggle is offered only when there are at least two lines.
        if (lignes.Count > 1)
            TexteIcone(toutReplie ? StringResources.GetString9080() : StringResources.GetString9079(),
                x + l - 4, y - 1,
                () =>
                {
                    // For example, with three lines of which two are expanded, the flag is false
                    // and the click adds all three keys; a second click removes all three.
                    if (toutReplie)
                        deplies.ExceptWith(cles);
                    else
                        deplies.UnionWith(cles);
                    RecomputeLayout();
                    Redessiner();
                },
                Palette2.TexteDiscret);
        // The heading shows the line count and keeps 120 pixels clear at the right, where the
        // toggle icon was placed at x + l - 4.
        y += TexteLigne(Translator.Translate(StringResources.GetString9081()) + StringResources.GetString314() + lignes.Count,
            Fonts.Section, Palette2.TexteDiscret, x, y, l - 120, false) + 4;
        // Au-delà de huit lignes, les plus anciennes se replient tant que l'historique complet n'est pas demandé.
        var toutAffiche = deplies.Contains(StringResources.GetString9082());
        // The threshold is eight but six lines stay visible. With 10 lines, 4 are skipped and 6
        // drawn; with 9, 3 are skipped; with 8 or fewer, none are skipped.
        var cachees = lignes.Count > 8 && !toutAffiche ? lignes.Count - 6 : 0;
        if (lignes.Count > 8)
        {
            // While lines are hidden, the label shows their count and picks a singular or plural
            // word; when everything is shown, it offers to fold again.
            var etiquette = !toutAffiche
                ? StringResources.GetString8528() + cachees + StringResources.GetString197()
                  + Translator.Translate(cachees > 1 ? StringResources.GetString9084() : StringResources.GetString9083())
                : StringResources.GetString9085() + Translator.Translate(StringResources.GetString9086());
            var ht = TexteLigne(etiquette, Fonts.Petite, Palette2.TexteDiscret, x + 18, y + 4, l - 36, false);
            // The full width of the label row is clickable and flips the full-history key.
            ZoneClic(new Rectangle(x, y, l, ht + 8), () =>
            {
                // If Remove finds nothing to remove, the key is added; this toggle pattern is used
                // for every fold key in this file.
                if (!deplies.Remove(StringResources.GetString9082()))
                    deplies.Add(StringResources.GetString9082());
                RecomputeLayout();
                Redessiner();
            });
            y += ht + 8;
        }
        // Only the lines after the skipped ones are drawn, and each call returns the y of the next
        // row.
        foreach (var ligne in lignes.Skip(cachees))
            y = DrawHistoryLine(t, ligne, avant, x, y, l);
        // A closing separator is drawn under the last row, matching the separator each row draws
        // at its own top.
        Cadre(x + 8, y, l - 16, Color.FromArgb(46, 48, 54));
        return y + 12;
    }

    /// <summary>Rend une ligne de l'historique, repliable quand son texte dépasse une ligne.</summary>
    private int DrawHistoryLine(Config2 t, HistoryBuilder.HistoryLine ligne, HashSet<Config2> avant, int x, int y, int l)
    {
        // haut keeps the row's top so the click rectangle can cover the whole row once its height
        // is known.
        var haut = y;
        // The row top is stored under the line key so it can be looked up by key after layout.
        positionsListe[ligne.Key] = y;
        Cadre(x + 8, y, l - 16, Color.FromArgb(46, 48, 54));
        y += 7;
        // Below 560 pixels the layout switches to narrow mode: the state moves under the text and
        // the right column width becomes zero.
        var etroit = l < 560;
        var hLieu = Hauteur(Fonts.Normale);
        // The number and date columns get fixed widths, measured from sample resource strings plus
        // padding.
        var largeurEquipe = Largeur(StringResources.GetString1899(), Fonts.PetiteGras) + 10;
        var largeurDuree = Largeur(StringResources.GetString9087(), Fonts.Petite) + 12;
        // Le point est plein tant que le passage est encore en cours.
        var enCours = ligne.IsSortPending || ligne.Echange is { EnvoyeLe: null };
        Teindre(new Rectangle(x + 6, y + hLieu / 2 - 3, 6, 6), ligne.Couleur, !enCours);
        TexteLigne(ligne.Numero.ToString(), Fonts.PetiteGras, Palette2.TexteDiscret, x + 18, y + 2, largeurEquipe, false);
        // Pending lines show a translated label in place of a date.
        TexteLigne(ligne.IsSortPending ? Translator.Translate(StringResources.GetString9088()) : HistoryBuilder.FormatLocalDate(ligne.Timestamp),
            Fonts.Petite, Palette2.TexteDiscret, x + 18 + largeurEquipe, y + 2, largeurDuree, false);
        // gauche is where the text column starts, after the dot, the number and the date.
        var gauche = x + 18 + largeurEquipe + largeurDuree;
        var cle = StringResources.GetString9077() + ligne.Key;
        var deplie = deplies.Contains(cle);
        // Room for the teams link is reserved only when the line has teams.
        var largeurEquipes = ligne.Equipes.Count > 0
            ? Largeur(Translator.Translate(StringResources.GetString9089()), Fonts.Lien) + 14
            : 0;
        // This is a two-pass fit. The first pass measures with room for a fold icon. If the text
        // fits on one line and is not expanded, no fold icon is needed, so the column narrows and
        // the text is wrapped again with the extra width.
        var largeurEtat = LargeurColonne(true);
        // repliable is the flag WrapText returns for the one-line limit; it decides whether a fold
        // icon is shown.
        var (repliee, repliable) = WrapText(ligne.Texte, Fonts.Normale, LargeurTexte(largeurEtat), 1);
        if (!repliable && !deplie)
            largeurEtat = LargeurColonne(false);
        var largeurTexte = LargeurTexte(largeurEtat);
        if (!repliable && !deplie)
            repliee = WrapText(ligne.Texte, Fonts.Normale, largeurTexte, 1).Item1;
        // An expanded line shows its full text; otherwise only the one-line version is shown.
        var affiche = deplie ? ligne.Texte : repliee;
        var hTexte = TexteLigne(affiche, Fonts.Normale,
            ligne.Echange is { Remplace: true } ? TexteDetail : Palette2.Texte, gauche, y, largeurTexte, false);
        // Attachment names appear only when the line is expanded, and their height is added to the
        // text height.
        if (deplie && ligne.Pieces.Count > 0)
            hTexte += 2 + TexteLigne(StringResources.GetString9090() + AttachmentHelper.JoinFileNames(ligne.Pieces),
                Fonts.Petite, Palette2.TexteDiscret, gauche, y + hTexte + 2, largeurTexte, false);
        // L'état : sous le texte en étroit, côté droit sinon.
        var yEtat = etroit ? y + hTexte + 2 : y + 2;
        var xEtat = etroit ? gauche : x + l - largeurEtat - 4;
        var hEtat = TexteLigne(ligne.Etat, Fonts.Petite, ligne.Couleur, xEtat, yEtat, etroit ? largeurTexte : largeurEtat, false);
        // In narrow mode the icons share the state's row; otherwise they sit just below the state
        // text.
        var yBas = etroit ? yEtat : yEtat + hEtat + 2;
        // Icons are placed from right to left: each icon's width plus a 12-pixel gap is subtracted
        // from xDroite.
        var xDroite = x + l - 4;
        var dessineIcone = false;
        if (ligne.Equipes.Count > 0)
        {
            // The number of messages is the sum of the group sizes and picks the singular or
            // plural label. Clicking expands the teams and scrolls to them.
            var messages = ligne.Equipes.Sum(e => e.Count);
            xDroite -= TexteIcone(messages > 1 ? StringResources.GetString9089() : StringResources.GetString9091(),
                    xDroite, yBas, () => RefreshTeamExpansion(ligne, avant), Palette2.Bleu)
                + 12;
            dessineIcone = true;
        }
        // The fold icon shows when the text overflows, and also when the line is already expanded
        // so that it can be folded back.
        if (repliable || deplie)
        {
            TexteIcone(deplie ? StringResources.GetString9092() : StringResources.GetString9070(), xDroite, yBas,
                () =>
                {
                    if (!deplies.Remove(cle))
                        deplies.Add(cle);
                    RecomputeLayout();
                    Redessiner();
                },
                Palette2.TexteDiscret);
            dessineIcone = true;
        }
        // The row ends 4 pixels below whichever is lowest: the text, the state, or the icon row if
        // any icon was drawn.
        y = Math.Max(y + hTexte, Math.Max(yEtat + hEtat, dessineIcone ? yBas + Hauteur(Fonts.Lien) : 0)) + 4;
        // The rectangle starts one pixel below the top so it does not cover the separator line.
        var rangee = new Rectangle(x, haut + 1, l, y - haut - 1);
        ZoneClic(rangee, () => ScrollToPassage(ligne.Key));
        var echange = ligne.Echange;
        // The context menu is offered only for manual exchanges that have not been replaced.
        if (echange is not null && !echange.Auto && !echange.Remplace)
            ZoneMenu(rangee, StringResources.GetString9001(), new ExchangeActions { owner = this, task = t, echange = echange }.RaiseModification);
        return y;

        // In narrow mode the column is zero. Otherwise it is at least 120, for example 110 for
        // teams plus 26 for folding gives 136.
        int LargeurColonne(bool avecPliage) =>
            etroit ? 0 : Math.Max(120, largeurEquipes + (avecPliage ? 26 : 0));

        // The text width has a floor of 60. For example, with x 0, l 600, gauche 150 and a 120
        // column, it is 600 - 120 - 12 - 150 = 318.
        int LargeurTexte(int colonne) =>
            Math.Max(60, etroit ? x + l - gauche - 8 : x + l - colonne - 12 - gauche);
    }

    /// <summary>Déplie les équipes d'un passage puis cadre la première en haut de la zone.</summary>
    private void RefreshTeamExpansion(HistoryBuilder.HistoryLine ligne, HashSet<Config2> avant)
    {
        // Only groups whose first task is in avant are expanded, keyed by a resource prefix plus
        // that task's Id.
        foreach (var groupe in ligne.Equipes)
            if (avant.Contains(groupe[0]))
                deplies.Add(StringResources.GetString8961() + groupe[0].Id);
        // Layout and repaint run before the position lookup so that the lookup reads positions
        // from the updated layout.
        RecomputeLayout();
        Redessiner();
        // ligne.Equipes[0] is safe here because DrawHistoryLine wires this handler only when the
        // line has teams. If no position is found, nothing scrolls; otherwise an 8-pixel margin is
        // left above the team.
        if (positionsEquipes.TryGetValue(ligne.Equipes[0][0].Id, out var y))
            ScrollToPosition(y - 8);
    }

    /// <summary>Rend un échange avec la ligne d'historique qui lui correspond.</summary>
    private int DrawExchange(Config2 t, Exchange2 echange, int x, int y, int l)
    {
        // historique can be null before a detail panel has been built. In that case, or when no
        // line matches, DrawMessage receives a null line and uses its generic header.
        var ligne = historique?.Lignes.FirstOrDefault(k => k.Echange == echange);
        return DrawMessage(t, ligne, echange, echange.Message, echange.Timestamp, x, y, l);
    }

    /// <summary>Rend un message d'échange dans son cadre : chapeau, retour à la liste,
    /// modification, réponse repliable et pièces jointes.</summary>
    private int DrawMessage(Config2 t, HistoryBuilder.HistoryLine? ligne, Exchange2? echange,
                            string texte, DateTimeOffset? horodatage, int x, int y, int l,
                            string? chapeau = null)
    {
        // The 14-pixel gap is added first, so the stored positions point at the frame's top.
        y += 14;
        if (echange is not null)
        {
            // An exchange that is not found in the task's list has index -1, and its position is
            // not recorded.
            var indice = t.Echanges.IndexOf(echange);
            if (indice >= 0)
                positionsMessages[indice] = y;
        }
        if (ligne is not null)
            positionsPassages[ligne.Key] = y;
        Cadre(x, y, l, Color.FromArgb(52, 54, 60));
        y += 9;
        var auto = echange is { Auto: true };
        if (chapeau is null)
        {
            // The header is chosen in this order of precedence: an orchestrator auto message, then
            // the Auto flag, then a message without a history line, then the line's number.
            chapeau = echange is not null && TaskOrchestrator.IsAutoMessage(echange)
                ? StringResources.GetString9096() + Translator.Translate(StringResources.GetString9097())
                : auto
                ? Translator.Translate(StringResources.GetString9095())
                : ligne is null
                ? Translator.Translate(StringResources.GetString9093())
                : Translator.Translate(StringResources.GetString9094()) + StringResources.GetString197() + ligne.Numero;
        }
        if (horodatage is { } le)
            chapeau += StringResources.GetString314() + HistoryBuilder.FormatLocalDate(le);
        // Only one status suffix is appended, with replaced taking priority over corrected, and
        // corrected over during-work.
        if (echange is { Remplace: true })
            chapeau += StringResources.GetString314() + Translator.Translate(StringResources.GetString9098());
        else if (echange?.Corrige is not null)
            chapeau += StringResources.GetString314() + Translator.Translate(StringResources.GetString9099());
        else if (echange is { PendantTravail: true })
            chapeau += StringResources.GetString314() + Translator.Translate(StringResources.GetString9100());
        // Les icônes se placent de droite à gauche.
        var jointe = 0;
        // jointe accumulates the width of each icon plus a 12-pixel gap, so it ends as the total
        // width the icons reserve on the right.
        if (ligne is not null || hautEchanges >= 0)
        {
            // The key is captured before the closure; it is null when the message has no history
            // line.
            var cleRetour = ligne?.Key;
            jointe = TexteIcone(StringResources.GetString3627(), x + l - 4, y - 1,
                () => ScrollToListItem(cleRetour), Palette2.TexteDiscret) + 12;
        }
        // The edit icon goes to the left of the back icon and only appears on manual exchanges
        // that have not been replaced.
        if (echange is { Auto: false, Remplace: false })
        {
            var modifiable = echange;
            jointe += TexteIcone(StringResources.GetString8998(), x + l - 4 - jointe, y - 1,
                new ModificationRequest { owner = this, task = t, modifiable = modifiable }.RequestModifiable, Palette2.Bleu) + 12;
        }
        var largeurChapeau = Largeur(chapeau, Fonts.PetiteGras) + 4;
        TexteLigne(chapeau, Fonts.PetiteGras, auto ? Palette2.Vert : Color.FromArgb(140, 175, 235),
            x, y, largeurChapeau + 2, false);
        // The fold key is built from the line key when there is one. Otherwise it uses the header
        // text for messages without an exchange, or a resource prefix plus the exchange's index.
        var cle = StringResources.GetString9101()
            + (ligne?.Key ?? (echange is null ? chapeau : StringResources.GetString5731() + t.Echanges.IndexOf(echange)));
        // The key's meaning is inverted by kind: auto messages start folded and expand when their
        // key is present, while other messages start expanded and fold when it is present. The
        // same toggle handler serves both.
        var deplie = auto ? deplies.Contains(cle) : !deplies.Contains(cle);
        var titre = auto ? Translator.Translate(StringResources.GetString9102()) : HistoryBuilder.FirstLine(texte);
        var largeurTitre = l - largeurChapeau - jointe - 14;
        // A one-line preview of the title is shown only while folded, and only if more than 60
        // pixels remain beside the header and icons.
        if (!deplie && largeurTitre > 60 && titre.Length > 0)
            TexteLigne(StringResources.GetString9103() + WrapText(titre, Fonts.Petite, largeurTitre - 20, 1).Item1,
                Fonts.Petite, Palette2.TexteDiscret, x + largeurChapeau + 6, y + 1, largeurTitre, false);
        // The clickable area starts 6 pixels above the header line.
        var bas = y - 6;
        y += Hauteur(Fonts.PetiteGras) + 2;
        if (deplie)
        {
            y += 4 + TexteLigne(texte, Fonts.Normale, TexteDetail, x + 12, y + 4, l - 24);
            if (echange?.Pieces is { Count: > 0 })
                y = DrawPieceList(echange.Pieces, x, y, l);
            y += 4;
        }
        // The click area's width leaves out jointe, so clicks on the icons are not taken by the
        // fold toggle.
        ZoneClic(new Rectangle(x - 4, bas, l + 8 - jointe, y - bas + 2), () =>
        {
            if (!deplies.Remove(cle))
                deplies.Add(cle);
            RecomputeLayout();
            Redessiner();
        });
        if (echange is { Auto: false, Remplace: false })
            ZoneMenu(new Rectangle(x, bas, l, y - bas), StringResources.GetString9001(), new ExchangeActions { owner = this, task = t, echange = echange }.RaiseModification);
        return y + 4;
    }

    /// <summary>Rend les équipes placées d'une tâche, jusqu'à la date donnée.</summary>
    private int DrawPlacedTeams(Config2 t, List<Config2> equipes, DateTimeOffset? jusqua, int x, int y, int l)
    {
        // Groups already placed, identified by their first task's Id, are skipped, and so are
        // groups starting after jusqua; a null jusqua keeps every group.
        var qualifiees = TaskSummary.GroupByTimeWindow(equipes)
            .Where(g => !equipesPlacees.Contains(g[0].Id) && (jusqua is null || g[0].DebutLe <= jusqua))
            .ToList();
        if (qualifiees.Count == 0)
            return y;
        // The groups are marked before they are drawn, so later calls that use the same
        // equipesPlacees set skip them.
        foreach (var groupe in qualifiees)
            equipesPlacees.Add(groupe[0].Id);
        y += TexteLigne(StringResources.GetString9104(), Fonts.Section, Palette2.TexteDiscret, x, y + 14, l, true) + 14;
        // The qualifying groups are flattened back into one list for LayoutGroup.
        return LayoutGroup(t, qualifiees.SelectMany(g => g).ToList(), x, y, l);
    }

    /// <summary>Intention affichée dans la zone de réponse.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TaskOrchestrator.ApplyMode IntentionSaisie
    {
        get => intentionSaisie;
        set
        {
            // Setting the same value does not trigger a repaint.
            if (value == intentionSaisie)
                return;
            intentionSaisie = value;
            Redessiner();
        }
    }

    /// <summary>Demande de changement d'intention (clic sur le sélecteur).</summary>
    public event Action<TaskOrchestrator.ApplyMode>? IntentionDemandee;

    /// <summary>Rend le sélecteur d'intention d'une tâche racine en mode multitâche.</summary>
    private int DrawIntentionChoice(Config2 t, int x, int y, int l)
    {
        // The selector appears only in multitask projects, for tasks not being improved, and only
        // on the root task, checked by reference equality.
        if (!MultitaskToggle.IsMultitask(projet) || t.EnAmelioration || !ReferenceEquals(TaskOrchestrator.FindRoot(projet, t), t))
            return y;
        var statut = t.Statut;
        // A waiting or to-validate task that has not started and has no exchanges gets no
        // selector.
        if ((statut == JobState.EnAttente || statut == JobState.AValider) && !t.DebutLe.HasValue && t.Echanges.Count == 0)
            return y;
        y += 14;
        var aPart = intentionSaisie == TaskOrchestrator.ApplyMode.APart;
        var largeur = TexteIcone(aPart ? StringResources.GetString9106() : StringResources.GetString9105(), x + l - 4, y,
            () => IntentionDemandee?.Invoke(aPart ? default : TaskOrchestrator.ApplyMode.APart), Palette2.Bleu);
        // The text is chosen by mode: APart, then Suite, then any other value.
        var texte = aPart
            ? StringResources.GetString9109()
            : intentionSaisie == TaskOrchestrator.ApplyMode.Suite
            ? StringResources.GetString9108()
            : StringResources.GetString9107();
        y += TexteLigne(texte, Fonts.Petite, aPart ? Palette2.Bleu : Palette2.TexteDiscret, x, y, l - largeur - 16, true);
        return y + 4;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        var menu = ContextMenuStrip;
        // The Tag marker makes the insertion run only once per menu, even if the handle is created
        // again.
        if (menu is null || menu.Tag as string == StringResources.GetString715())
            return;
        menu.Tag = StringResources.GetString715();
        var gestes = new ErrorMenuHandlers { owner = this };
        var valider = new ToolStripMenuItem(Translator.Translate(StringResources.GetString9110()), null, gestes.OnValidateClick)
        {
            ForeColor = Palette2.Vert,
            ToolTipText = Translator.Translate(StringResources.GetString9111()),
        };
        var refaire = new ToolStripMenuItem(Translator.Translate(StringResources.GetString6903()), null, gestes.OnRedoClick)
        {
            ForeColor = Palette2.Orange,
            ToolTipText = Translator.Translate(StringResources.GetString9112()),
        };
        var trait = new ToolStripSeparator();
        // Inserting each item at index 0 in reverse order leaves validate first, then redo, then
        // the separator above the existing items.
        menu.Items.Insert(0, trait);
        menu.Items.Insert(0, refaire);
        menu.Items.Insert(0, valider);
        // The handler object keeps the items so that OnMenuOpening can reach them.
        gestes.valider = valider;
        gestes.refaire = refaire;
        gestes.trait = trait;
        menu.Opening += gestes.OnMenuOpening;
    }

    /// <summary>Les livrables récents d'un dossier : la valeur connue est rendue tout de suite,
    /// la recherche sur disque se fait en tâche de fond.</summary>
    private (List<string> Lancables, List<string> Connus) LoadProductNames(string cle, string racine, DateTimeOffset debut, HashSet<string> noms)
    {
        (List<string> Lancables, List<string> Connus) connus = produits.TryGetValue(cle, out var produit)
            ? produit.Item2
            : (new List<string>(), new List<string>());
        // If a scan is already running for this key, the cached or empty value is returned at
        // once. A cached value alone does not prevent a new scan.
        if (!recherchesEnCours.Add(cle))
            return connus;
        Task.Run(() => ComputeProductNames(racine, debut, noms))
            .ContinueWith(recherche =>
            {
                // If the scan failed or was cancelled, or the control is gone or has no handle,
                // the result is dropped.
                if (recherche.IsFaulted || recherche.IsCanceled || IsDisposed || !IsHandleCreated)
                    return;
                // BeginInvoke moves the cache updates onto the UI thread, where the draw code
                // reads them.
                BeginInvoke(new Action(() =>
                {
                    recherchesEnCours.Remove(cle);
                    produits[cle] = (DateTime.Now, recherche.Result);
                    // The panel repaints only if the new names differ from the ones this call
                    // returned.
                    if (!SameProductNames(connus, recherche.Result))
                        Redessiner();
                }));
            }, TaskScheduler.Default);
        return connus;
    }

    /// <summary>
    /// The comparison is order-sensitive, so the same names in a different order count as a change.
    /// </summary>
    private static bool SameProductNames((List<string>, List<string>) a, (List<string>, List<string>) b) =>
        a.Item1.SequenceEqual(b.Item1) && a.Item2.SequenceEqual(b.Item2);

    /// <summary>Cherche les fichiers écrits depuis le début d'une tâche : trois lançables au plus,
    /// et jusqu'à douze autres fichiers.</summary>
    private static (List<string> Lancables, List<string> Connus) ComputeProductNames(string racine, DateTimeOffset debut, HashSet<string> noms)
    {
        // A one-minute margin before the task start keeps files written right around the start.
        // The list is sorted newest first.
        var fichiers = FindRecentFiles(racine, debut.LocalDateTime.AddMinutes(-1))
            .OrderByDescending(f => f.Modifie)
            .ToList();
        // Bundle files are placed first and, because the sort is stable, keep their recency order
        // among themselves. Only file names are kept for launchables.
        var lancables = fichiers
            .Where(f => DelegateCache.Instance.IsSearchableFile(f))
            .OrderByDescending(f => DelegateCache.Instance.IsBundleFile(f))
            .Take(3)
            .Select(f => Path.GetFileName(f.Chemin))
            .ToList();
        // Other files are excluded by name, matching both the launchables and noms, and are kept
        // as full paths.
        var connus = fichiers
            .Where(f => !lancables.Contains(Path.GetFileName(f.Chemin)) && !noms.Contains(Path.GetFileName(f.Chemin)))
            .Take(12)
            .Select(f => f.Chemin)
            .ToList();
        return (lancables, connus);
    }

    /// <summary>Les fichiers modifiés depuis une date, sur six niveaux de dossiers au plus,
    /// hors dossiers cachés, système et ignorés.</summary>
    internal static List<(string Chemin, DateTime Modifie)> FindRecentFiles(string racine, DateTime depuis)
    {
        var fichiers = new List<(string Chemin, DateTime Modifie)>();
        // The folders are walked with an explicit stack rather than recursion. The root is at
        // depth 0, and subfolders are pushed only from depths below 6.
        var pile = new Stack<(DirectoryInfo Dossier, int Profondeur)>();
        pile.Push((new DirectoryInfo(racine), 0));
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        };
        while (pile.Count > 0)
        {
            var (dossier, profondeur) = pile.Pop();
            try
            {
                foreach (var entree in dossier.EnumerateFileSystemInfos(StringResources.GetString2389(), options))
                {
                    if (entree is FileInfo fichier)
                    {
                        if (fichier.LastWriteTime >= depuis)
                            fichiers.Add((fichier.FullName, fichier.LastWriteTime));
                    }
                    else if (entree is DirectoryInfo sousDossier && profondeur < 6 && !NomsIgnores.Contains(sousDossier.Name))
                    {
                        pile.Push((sousDossier, profondeur + 1));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
            }
        }
        return fichiers;
    }

    /// <summary>Rend la fiche détaillée d'une tâche : équipes, consigne et pièces, choix multitâche,
    /// historique, séances résumées, carte et sélecteur d'intention.</summary>
    private int DrawDetailPanel(Config2 t, List<Config2> membres, List<Config2> precedents, Color couleur, string titre, int x, int y, int l)
    {
        // Distinct is required because ToDictionary below would throw on a task that appears in
        // both lists. Earlier tasks come first.
        var taches = precedents.Concat(membres).Distinct().ToList();
        var groupes = TaskSummary.GroupByTimeWindow(taches);
        var etats = taches.ToDictionary(k => k, k => ResolveEtat(k));
        foreach (var groupe in groupes)
            y = DrawTaskBlock(t, groupe, etats, x, y, l, null, true) + 6;
        y += 10;
        y += TexteLigne(StringResources.GetString8936(), Fonts.Section, Palette2.TexteDiscret, x, y, l, true) + 6;
        var haut = y;
        y += 8;
        // The instruction is trimmed and has a split note appended before its line endings are
        // replaced.
        y += TexteLigne(TaskSummary.AppendSplitNote(t.Consigne.Trim()).ReplaceLineEndings(StringResources.GetString242()),
            Fonts.Normale, Palette2.Texte, x + 12, y, l - 24, true);
        y = DrawPieceList(t.Pieces, x, y, l);
        y += 10;
        // The background is drawn after the content because its height, y - haut, is known only
        // once the instruction and attachments are laid out.
        RoundRect(new Rectangle(x, haut, l, y - haut), Color.FromArgb(34, Palette2.Bleu), 6, null);
        var choix = TaskOrchestrator.BuildChoiceLabel(t);
        if (choix is not null)
            y += 6 + TexteLigne(choix, Fonts.Petite, t.ChoixMultitache ? Palette2.Bleu : TexteDetail, x + 12, y + 6, l - 24, false);
        y += 16;
        // The history is stored in the field before being drawn; DrawExchange later reads it to
        // match exchanges to lines.
        historique = HistoryBuilder.BuildHistory(orchestrateur, projet, t);
        y = DrawHistory(t, historique, taches.ToHashSet(), x, y, l);
        var tours = SessionDigest.BuildTurns(t, groupes, etats);
        var nouveaux = SessionDigest.FilterNewTurns(t, groupes, tours);
        var resume = SessionDigest.FindExistingSummary(t, nouveaux);
        // The current session flag is set only when there is no summary and the last turn's id
        // matches the one built from the task's Id.
        var seanceCourante = resume is null && tours.Count > 0
            && tours[^1].Item3 == StringResources.GetString8123() + t.Id + StringResources.GetString8124();
        // seanceEnBas keeps the last turn's id when that turn is flagged and no summary exists;
        // otherwise it is cleared to null.
        seanceEnBas = resume is null && tours.Count > 0 && tours[^1].Item4 ? tours[^1].Item3 : null;
        y = DrawSessionBody(t, taches, etats, seanceCourante, x, y, l);
        if (tours.Count > 0)
        {
            y += 14;
            y += TexteLigne(StringResources.GetString8952(), Fonts.Section, Palette2.TexteDiscret, x, y, l, true) + 6;
            if (resume is null && SessionDigest.ShouldSummarize(t, taches, nouveaux))
                y += TexteLigne(StringResources.GetString9113(), Fonts.Petite, Palette2.Bleu, x, y, l, true) + 8;
            // The existing summary is shown if there is one; otherwise the last turn's text is
            // shown.
            y = DrawTextLine(resume ?? tours[^1].Item2, x, y, l) + 10;
        }
        y = DrawTaskCard(t, couleur, titre, x, y + 16, l, false);
        y = DrawIntentionChoice(t, x, y, l);
        return y + 12;
    }
}
