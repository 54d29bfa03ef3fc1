/*
 * Builds the main window's guided-tour step lists, controls how the window starts, hides and shuts
 * down, and manages dashboard blocks. Each block is a CollapsiblePanel identified by a base key,
 * optionally followed by '~' and an instance number, and all of them are kept in blocsGlobaux.
 * CreateBloc builds the content for each kind of block and registers a cleanup action in
 * nettoyages, which RemoveBloc runs once when the block leaves the collection. ChooseBlocs matches
 * saved layout keys to existing panels, reusing or recreating them. For undo, RecordUndoState
 * snapshots the serialized layout before an action and posts PushUndoState, which stores the
 * snapshot only if the layout actually changed; Undo and Redo then replay these two stacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard;
using IdeaBoard2;
using Resources;
using TaskDashboard;

namespace Dashboard;

internal sealed partial class MainForm : Form
{

    /// <summary>
    /// The version string is appended to the first step's title. The first and last steps pass null
    /// where the other steps pass a screen-control getter and a scene kind. Every step uses
    /// ResetSimpleScreen.
    /// </summary>
    private List<TourOverlay.Etape> BuildMainSteps()
    {
        string version = UpdateService.Actuelle.ToString(3);
        return new List<TourOverlay.Etape>
        {
            new(StringResources.auv() + version, StringResources.aVe(), null, ResetSimpleScreen, null, null),
            new(StringResources.auw(), StringResources.aVF(), GetGtScreenControl, ResetSimpleScreen, ScenePanel.SceneKind.Connexions, StringResources.aDA()),
            new(StringResources.aVf(), StringResources.aVG(), GetAfaScreenControl, ResetSimpleScreen, ScenePanel.SceneKind.Relais, StringResources.aDA()),
            new(StringResources.aVg(), StringResources.aVH(), GetWdScreenControl, ResetSimpleScreen, ScenePanel.SceneKind.MultitacheIa, StringResources.aDA()),
            new(StringResources.aVa(), StringResources.aVh(), GetEwScreenControl, ResetSimpleScreen, ScenePanel.SceneKind.Conversation, StringResources.aDA()),
            new(StringResources.aVc(), StringResources.aVI(), GetBlScreenControl, ResetSimpleScreen, ScenePanel.SceneKind.Espaces, StringResources.aDA()),
            new(StringResources.aVi(), StringResources.aVJ(), null, ResetSimpleScreen, null, null),
        };
    }

    /// <summary>
    /// The first two steps and the last one pass ClearSimpleScreen as their action. The steps in
    /// between pass null there and only point at a control getter.
    /// </summary>
    private List<TourOverlay.Etape> BuildSetupSteps()
    {
        return new List<TourOverlay.Etape>
        {
            new(StringResources.aVj(), StringResources.aVK(), null, ClearSimpleScreen, null, null),
            new(StringResources.aVk(), StringResources.aVL(), GetAweScreenControl, ClearSimpleScreen, null, null),
            new(StringResources.aVl(), StringResources.aVM(), GetFsScreenControl, null, null, null),
            new(StringResources.arC(), StringResources.aVm(), GetHomeScreenAltControl, null, null, null),
            new(StringResources.VJ(), StringResources.aVN(), GetWmScreenControl, null, null, null),
            new(StringResources.aVn(), StringResources.aVO(), GetFfScreenControl, null, null, null),
            new(StringResources.aVo(), StringResources.aVP(), GetWfScreenControl, null, null, null),
            new(StringResources.auO(), StringResources.aVp(), GetAfaSecondControl, null, null, null),
            new(StringResources.aVQ(), StringResources.aVq(), GetYnScreenControl, null, null, null),
            new(StringResources.aVi(), StringResources.aVR(), null, ClearSimpleScreen, null, null),
        };
    }

    /// <summary>
    /// The handle is created even while the window stays hidden, so the IsHandleCreated checks in
    /// RemoveBloc and RecordUndoState still succeed and their BeginInvoke paths run. The flag is
    /// cleared at once, so only the first visibility request is turned into a hidden one.
    /// </summary>
    protected override void SetVisibleCore(bool visible)
    {
        // Au démarrage réduit, la fenêtre crée son handle puis reste masquée avant le premier affichage.
        if (demarrerReduit)
        {
            demarrerReduit = false;
            visible = false;
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
        }

        base.SetVisibleCore(visible);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A close by the user without the quitter flag only hides the window, and the application
        // keeps running. Closes for other reasons, or with quitter set, go on to the checks below.
        if (e.CloseReason == CloseReason.UserClosing && !quitter)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // Pendant l'installation d'une mise à jour, la fermeture passe sans confirmation.
        if (e.CloseReason == CloseReason.UserClosing && orchestrateur.NombreEnCours > 0 && !installationMiseAJour)
        {
            // The window is brought forward first so the confirmation is not asked from a hidden
            // form. Any answer other than Yes cancels the close and clears quitter, so the next
            // user close hides the window again.
            ShowAndActivate();
            string message = TextFormatter.FormatCount(orchestrateur.NombreEnCours, StringResources.aNv()) + StringResources.aVr();
            if (MessageDialog.Ask(this, message, StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                quitter = false;
                return;
            }
        }

        // This point is reached by every close that was not cancelled above: the orchestrator is
        // stopped and the memos are saved before the base handling runs.
        orchestrateur.Stop();
        SaveAllMemos();
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // After the form has closed, the icon is hidden, the music is stopped and pending project
        // writes are flushed before the base handler runs.
        icone.Visible = false;
        MusicPlayer.Stop(true);
        ProjectStore.FlushWrites();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timers, the icon, the shake helper and the beat detector are released only when
            // disposing is true, not during finalization.
            minuterie.Dispose();
            minuterieReset.Dispose();
            minuterieIdees.Dispose();
            icone.Dispose();
            iconeCourante?.Dispose();
            tremblement.Dispose();
            BeatDetector.Stop();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Cuts the key at the first '~'. For example, "notes~3" gives "notes", and a key without '~'
    /// is returned unchanged.
    /// </summary>
    private static string StripInstanceSuffix(string cle)
    {
        int separateur = cle.IndexOf('~');
        return separateur < 0 ? cle : cle.Substring(0, separateur);
    }

    /// <summary>
    /// "notes~3" gives 3. A key without '~', or with a non-numeric suffix, gives 1, so the
    /// unsuffixed block counts as instance one.
    /// </summary>
    private static int ParseInstanceIndex(string cle)
    {
        int separateur = cle.IndexOf('~');
        return separateur >= 0 && int.TryParse(cle.Substring(separateur + 1), out int indice) ? indice : 1;
    }

    private static bool HasInstanceSuffix(CollapsiblePanel bloc)
    {
        return bloc.Key.Contains('~');
    }

    /// <summary>
    /// Eight keys are compared exactly and case-sensitively. The last test accepts any key that
    /// starts with a resource prefix, ignoring case. Keys that pass only that prefix test end up in
    /// the module lookup in CreateBloc.
    /// </summary>
    private static bool IsSpecialKey(string cle)
    {
        return cle == StringResources.aFA() || cle == StringResources.aqi() || cle == StringResources.hL() || cle == StringResources.aqQ()
            || cle == StringResources.MK() || cle == StringResources.Jp() || cle == StringResources.aqp() || cle == StringResources.aqP()
            || cle.StartsWith(StringResources.aqq(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For instance keys, the index parsed from the key is placed between two resource strings
    /// after the translated name.
    /// </summary>
    private static string BuildBlocTitle(CollapsiblePanel bloc)
    {
        // Les exemplaires portent leur numéro dans le titre.
        return HasInstanceSuffix(bloc)
            ? $"{Translator.Translate(bloc.DisplayName)}{StringResources.GetString262()}{ParseInstanceIndex(bloc.Key)}{StringResources.di()}"
            : Translator.Translate(bloc.DisplayName);
    }

    /// <summary>Réserve le premier identifiant d'exemplaire encore libre.</summary>
    private string CreateUniqueKey(string cleBase)
    {
        // Numbering starts at 2 because the unsuffixed block counts as the first instance, and
        // existing keys are compared ignoring case. For example, if base+separator+2 is taken, the
        // loop stops at 3. The key is only computed here; nothing is added to blocsGlobaux.
        HashSet<string> identifiants = blocsGlobaux.Select(bloc => bloc.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int indice = 2;
        while (identifiants.Contains($"{cleBase}{StringResources.aVS()}{indice}"))
        {
            indice++;
        }

        return $"{cleBase}{StringResources.aVS()}{indice}";
    }

    /// <summary>
    /// Returns null when the base key is not special or when a block with exactly this key
    /// (case-sensitive) already exists. Each branch sets the block and may also set a cleanup
    /// action and an action to run after the block is added. A special key that matches no branch
    /// falls through to the module lookup.
    /// </summary>
    private CollapsiblePanel? CreateBloc(string cle)
    {
        string cleBase = StripInstanceSuffix(cle);
        if (!IsSpecialKey(cleBase) || blocsGlobaux.Any(bloc => bloc.Key == cle))
        {
            return null;
        }

        CollapsiblePanel? blocCree = null;
        Action? nettoyer = null;
        Action? exécuterAprèsAjout = null;

        if (cleBase == StringResources.aFA())
        {
            // Two usage cards are shown side by side, with a label beside the collapsed title.
            UsageCard v = new UsageCard(StringResources.arA(), UsageWindows.CinqHeures, 380);
            UsageCard v2 = new UsageCard(StringResources.aIm(), UsageWindows.SeptJours, 380);
            Label s = new Label { AutoSize = true, Font = new Font(StringResources.GetString162(), 8.5f), Margin = new Padding(12, 3, 0, 0), Anchor = AnchorStyles.Left };
            FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
            flowLayoutPanel.Controls.AddRange(new Control[2] { v, v2 });
            CollapsiblePanel? blocQuota = null;
            blocQuota = new CollapsiblePanel(cle, StringResources.aPQ(), flowLayoutPanel, remplit: false, 0.0, s, aCoteReplie: true)
            {
                TitreReplie = () => StringResources.aPx() + StringResources.aVt(),
                LargeurAuContenu = true,
            };
            // The tuple is registered so quota updates reach these cards. The cleanup removes the
            // same tuple, which matches by its three control references.
            quotas.Add((v, v2, s));
            nettoyer = delegate
            {
                quotas.Remove((v, v2, s));
            };
            // Running UpdateQuotaDisplay once the block is added fills the new cards immediately
            // instead of waiting for the next update.
            exécuterAprèsAjout = UpdateQuotaDisplay;
            blocCree = blocQuota;
        }
        else if (cleBase == StringResources.hL())
        {
            ProjectOverviewPanel vueProjets = CreateProjectsPanel();
            Label s2 = new Label { AutoSize = true, Font = new Font(StringResources.GetString164(), 9.5f), Margin = new Padding(14, 5, 0, 0), Anchor = AnchorStyles.Left };
            // The registration works like the quota block's: refresh code reaches this view
            // through projetsVues, and the cleanup unregisters the same pair.
            projetsVues.Add((vueProjets, s2));
            nettoyer = delegate
            {
                projetsVues.Remove((vueProjets, s2));
            };
            exécuterAprèsAjout = RefreshStatus;
            blocCree = new CollapsiblePanel(cle, StringResources.arC(), vueProjets, remplit: true, 1.0, s2, false);
        }
        else if (cleBase == StringResources.MK())
        {
            // The history panel's refresh is used both as the after-add action and as the cleanup
            // run on removal.
            var historique = CreateHistoryPanel();
            nettoyer = historique.RefreshContent;
            exécuterAprèsAjout = historique.RefreshContent;
            blocCree = new CollapsiblePanel(cle, StringResources.arc(), historique, remplit: true, 0.42, null, false);
        }
        else if (cleBase == StringResources.Jp())
        {
            ChatView vueChat = new ChatView();
            ApplyPreset(vueChat);
            blocCree = new CollapsiblePanel(cle, StringResources.aqJ(), vueChat, remplit: true, 1.0, null, false);
        }
        else if (cleBase == StringResources.aqp())
        {
            blocCree = new CollapsiblePanel(cle, StringResources.arE(), BuildSheetPanel(), remplit: true, 1.0, null, false);
        }
        else if (cleBase == StringResources.aqQ())
        {
            blocCree = new CollapsiblePanel(cle, StringResources.are(), new ActivityPanel(() => projets), remplit: true, 0.5, null, false);
        }
        else if (cleBase == StringResources.aqi())
        {
            // The copy shares the open documents and the main board's hidden categories, and it
            // forwards its requests to the same handlers as the main board.
            IdeaBoardPanel copieOuvertures = new IdeaBoardPanel(ouverts)
            {
                CategoriesCachees = bulles.CategoriesCachees
            };
            copieOuvertures.TriDemande += projet => _ = ActualiserBullesAsync(projet);
            copieOuvertures.PrecisionDemandee += (document, confiance) => _ = ProcessIdeaAsync(document, confiance);
            copieOuvertures.ConsigneChoisie += SendToProjectPage;
            copieOuvertures.EtudeDemandee += (document, sens) => _ = HandleSubjectAsync(document, sens);
            // The shown copy is the idea zone whose hovering sends the pending ideas.
            copieOuvertures.MouseMove += OnIdeasMouseMove;
            // The copy is appended to zoneIdees. The cleanup later filters it back out by
            // reference and disposes its timer.
            zoneIdees = [.. zoneIdees!, copieOuvertures];
            // Each copy reads every second on its own timer. The cleanup disposes the timer when
            // the panel is removed, otherwise it would keep ticking.
            // Each tick takes the main board's message and hidden categories (BubbleUpdater).
            System.Windows.Forms.Timer copieMinuterieOuvertures = new System.Windows.Forms.Timer { Interval = 1000 };
            copieMinuterieOuvertures.Tick += new BubbleUpdater { copie = copieOuvertures, Owner = new QuotaBlocContext { Owner = new BlocCreationContext { Owner = this } } }.OnTick;
            copieMinuterieOuvertures.Start();
            nettoyer = delegate { copieMinuterieOuvertures.Dispose(); zoneIdees = [.. zoneIdees!.Where(z => z != copieOuvertures)]; };
            exécuterAprèsAjout = copieOuvertures.RefreshContent;
            // The subject bar sits beside the board's title, as the quota and project blocks' labels do.
            UpdateSubjectPlaceholder();
            blocCree = new CollapsiblePanel(cle, StringResources.arD(), copieOuvertures, remplit: true, 0.58, barreSujet, false);
        }
        else if (cleBase == StringResources.aqP())
        {
            // An extra chat input box. Its attachment strip (Pieces) fills the row it is placed
            // in.
            SpellCheckTextBox saisie = new SpellCheckTextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                AcceptsReturn = true,
                Height = 52,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Palette2.FondBloc,
                ForeColor = Palette2.Texte,
                Margin = new Padding(0, 0, 8, 0),
                PlaceholderText = saisieChat.PlaceholderText,
            };
            saisie.Pieces.Dock = DockStyle.Fill;
            WriteGate.BindTextBox(saisie);
            // The box's Enter key and its send button hand the text to the main chat (ChatInputContext).
            ChatInputContext envoi = new ChatInputContext { saisie = saisie, Owner = new QuotaBlocContext { Owner = new BlocCreationContext { BlockKey = cle, Owner = this } } };
            KeyEventHandler AucygneFalconProbleme = envoi.OnKeyDownAsync;
            EventHandler GraylingSignature = envoi.OnClickAsync;
            // Only KeyDown is subscribed here. The click handler is handed to the send-button
            // factory, which wires it to the button.
            saisie.KeyDown += AucygneFalconProbleme;
            var envoyer = DictationToolbar.CreateSendButton(saisie, StringResources.Wu(), GraylingSignature);
            envoyer.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            envoyer.Margin = new Padding(8, 0, 0, 0);
            envoyer.Size = new Size(ZoomState.ScaleValue(44), ZoomState.ScaleValue(44));
            Button joindre = DictationToolbar.CreateAttachButton(saisie);
            joindre.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            joindre.Margin = new Padding(0, 0, 4, 0);
            // Three columns: the attach button sized to its content, the framed text box taking
            // all remaining width, and the send button sized to its content.
            TableLayoutPanel commandes = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty };
            commandes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            commandes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            commandes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            commandes.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            commandes.Controls.Add(joindre, 0, 0);
            commandes.Controls.Add(DictationToolbar.WrapInTextFrame(saisie), 1, 0);
            commandes.Controls.Add(envoyer, 2, 0);
            DictationToolbar epingles = new DictationToolbar(saisie, () => config, false)
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(40, 0, 0, 6),
            };
            epingles.ALire = StringResources.GetString2;
            // Three rows from top to bottom: the pinned toolbar, the attachment strip, and the
            // command row, which takes the remaining height.
            StackedLayoutPanel paneauChat = new StackedLayoutPanel(saisie.Pieces, epingles)
            {
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
            };
            paneauChat.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            paneauChat.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            paneauChat.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            paneauChat.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            paneauChat.Controls.Add(epingles, 0, 0);
            paneauChat.Controls.Add(saisie.Pieces, 0, 1);
            paneauChat.Controls.Add(commandes, 0, 2);
            blocCree = new CollapsiblePanel(cle, StringResources.ard(), paneauChat, remplit: false, 0.0, null, false)
            {
                HauteurReglable = true,
            };
        }
        else
        {
            // Reached only for special keys that match none of the branches above. If no manifest
            // is found, the block stays null.
            ModuleManifest? gabarit = ModuleStore.FindModule(cleBase);
            if (gabarit is not null)
            {
                blocCree = CreateBloc(gabarit, cle);
            }
        }

        // Nothing is added and no cleanup is registered when no block was built.
        if (blocCree is null)
        {
            return null;
        }

        // The block is added before its cleanup is registered and before the after-add action
        // runs, so that action sees the block already in the collection.
        AddBloc(blocCree);
        if (nettoyer is not null)
        {
            // The cleanup is keyed by the panel, and RemoveBloc looks it up by the same panel.
            nettoyages[blocCree] = nettoyer;
        }

        exécuterAprèsAjout?.Invoke();
        return blocCree;
    }

    /// <summary>Reprend le panneau du conteneur, sinon crée l'exemplaire nommé.</summary>
    private CollapsiblePanel? FindOrCreateBloc(WindowSlot conteneur, string cle)
    {
        // Only instance keys (containing '~') are created on a miss. A plain key that is not in
        // the slot gives null.
        CollapsiblePanel? bloc = FindBlock(conteneur, cle);
        return bloc is not null ? bloc : cle.Contains('~') ? CreateBloc(cle) : null;
    }

    /// <summary>Ouvre un panneau sur un bureau ; avec un espace libre, il est placé au centre.</summary>
    private void OpenBloc(string cleDeBase, WindowSlot conteneur, Workspace etat, string? espaceLibre = null)
    {
        // Un panneau libre est repris ; s'il est déjà placé, un nouvel exemplaire est créé.
        RecordUndoState(false);
        // The undo snapshot is taken before the lookup. The exact-key panel is reused only when it
        // is on no desktop and not in fenetres; otherwise a new instance is created under the next
        // free key.
        CollapsiblePanel? panneauExistant = blocsGlobaux.FirstOrDefault(bloc => bloc.Key == cleDeBase);
        CollapsiblePanel? panneau = panneauExistant is null || FindBureauFor(panneauExistant).HasValue || fenetres.ContainsKey(panneauExistant)
            ? CreateBloc(CreateUniqueKey(cleDeBase))
            : panneauExistant;
        if (panneau is not null)
        {
            // Passing a free space also anchors the block at the centre; without one, no anchor is
            // passed.
            PlaceBloc(panneau, conteneur, etat, espaceLibre, espaceLibre is null ? default(DockLayoutPanel.Anchor?) : DockLayoutPanel.Anchor.Centre, true);
        }
    }

    private bool CanRestoreBloc(CollapsiblePanel bloc)
    {
        // Requires a block with no project, a special base key, a module that is not hidden, and a
        // current place on a desktop or in a floating window.
        return bloc.Projet is null && IsSpecialKey(StripInstanceSuffix(bloc.Key)) && !IsModuleHidden(bloc.Key)
            && (FindBureauFor(bloc).HasValue || fenetres.ContainsKey(bloc));
    }

    private void ShowBloc2(CollapsiblePanel bloc)
    {
        RemoveBloc(bloc, true);
    }

    private void RemoveBloc(CollapsiblePanel bloc)
    {
        // Returning early when the block is not in the collection makes the cleanup run at most
        // once per block.
        if (!blocsGlobaux.Remove(bloc))
        {
            return;
        }

        if (nettoyages.Remove(bloc, out var nettoyer))
        {
            nettoyer();
        }

        // Un exemplaire retiré sort aussi de la liste des panneaux repliés.
        if (HasInstanceSuffix(bloc) && config.PanneauxReplies.Contains(bloc.Key))
        {
            AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.Ow()] = string.Join(StringResources.dB(), config.PanneauxReplies.Where(cle => cle != bloc.Key)) });
            config = AppSettings.LoadSettings();
        }

        if (IsHandleCreated)
        {
            // With a handle, disposal is posted so the current event finishes before the control
            // goes away. Without a handle, the block is disposed at once.
            BeginInvoke(bloc.Dispose);
        }
        else
        {
            bloc.Dispose();
        }
    }

    private void CloseAllBlocs()
    {
        // ToList takes a snapshot, because RemoveBloc changes blocsGlobaux while the loop runs.
        foreach (CollapsiblePanel bloc in blocsGlobaux.Where(CanOpenBlock).ToList())
        {
            RemoveBloc(bloc);
        }
    }

    /// <summary>
    /// Maps each layout key to at most one panel. Candidates share the key's base, ignoring case,
    /// and the exact key is sorted first; for "x~2", for example, "x~2" comes before "x". The
    /// result dictionary ignores case.
    /// </summary>
    private Dictionary<string, CollapsiblePanel> ChooseBlocs(WindowSlot surface, IReadOnlyList<string> cles, Func<CollapsiblePanel, bool> filtre)
    {
        Dictionary<string, CollapsiblePanel> choix = new Dictionary<string, CollapsiblePanel>(StringComparer.OrdinalIgnoreCase);
        HashSet<CollapsiblePanel> pris = new HashSet<CollapsiblePanel>();

        List<CollapsiblePanel> Candidats(string cle)
        {
            string cleBase = StripInstanceSuffix(cle);
            return blocsGlobaux
                .Where(bloc => string.Equals(StripInstanceSuffix(bloc.Key), cleBase, StringComparison.OrdinalIgnoreCase))
                .OrderBy(bloc => string.Equals(bloc.Key, cle, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();
        }

        // Premier passage : le filtre de l'appelant choisit parmi les candidats.
        foreach (string cle in cles)
        {
            // The check skips a key that is repeated in cles.
            if (!choix.ContainsKey(cle))
            {
                CollapsiblePanel? trouve = Candidats(cle).FirstOrDefault(filtre);
                if (trouve is not null)
                {
                    choix[cle] = trouve;
                    pris.Add(trouve);
                }
            }
        }

        // Second passage : un panneau spécial manquant est recréé, un panneau ordinaire placé ailleurs est signalé.
        foreach (string cle3 in cles.Where(cle => !choix.ContainsKey(cle)).ToList())
        {
            string text = StripInstanceSuffix(cle3);
            List<CollapsiblePanel> list = Candidats(cle3);
            // A special key takes any candidate not yet taken, or else a new instance, which can
            // still be null. A plain key takes an untaken candidate that is either unplaced or
            // placed on this surface.
            CollapsiblePanel? value = IsSpecialKey(text)
                ? list.FirstOrDefault(bloc => !pris.Contains(bloc)) ?? CreateBloc(CreateUniqueKey(text))
                : list.FirstOrDefault(bloc => !pris.Contains(bloc) && (FindBureauFor(bloc) is not { } place || place.Item1 == surface));
            if (value is null)
            {
                if (!IsSpecialKey(text))
                {
                    CollapsiblePanel? existant = list.FirstOrDefault();
                    // The log line is written only when the panel exists and sits on a desktop; it
                    // names that desktop's window title.
                    if (existant is not null && FindBureauFor(existant) is { } placement)
                    {
                        LogEvent($"{StringResources.uW()}{Translator.Translate(existant.DisplayName)}{StringResources.aVs()}{BureauWindowTitle(placement.Item1, placement.Item2)}{StringResources.aVT()}");
                    }
                }
            }
            else
            {
                choix[cle3] = value;
                pris.Add(value);
            }
        }

        return choix;
    }

    private LayoutState BuildState()
    {
        // Known keys are sorted ignoring case, and the usage times are copied into a dictionary
        // that ignores case.
        LayoutState s = new LayoutState
        {
            Connus = connus.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
            Utilises = new Dictionary<string, DateTimeOffset>(utilises, StringComparer.OrdinalIgnoreCase)
        };
        foreach (WindowSlot item in surfaces.Values)
        {
            // Each surface is saved with its active desktop and Version 2.
            s.Surfaces[item.Cle] = new SavedLayout
            {
                Actif = item.Actif,
                Version = 2,
                Bureaux = item.Bureaux.Select(ToSavedDesktop).ToList()
            };
        }

        s.Fenetres = CaptureWindowStates(null);
        return s;
    }

    private string SerializeState()
    {
        LayoutState s = BuildState();
        // Known keys and usage times are emptied, so the snapshot and the equality check in
        // PushUndoState cover only the layout.
        s.Connus = new List<string>();
        s.Utilises = new Dictionary<string, DateTimeOffset>();
        return JsonSerializer.Serialize(s);
    }

    /// <summary>Mémorise l'état avant une action pour pouvoir l'annuler ensuite.</summary>
    private void RecordUndoState(bool sansPousser = false)
    {
        // Pendant la restauration, les événements des bureaux recréés ne doivent pas polluer l'historique.
        if (!bureauxCharges || chargementBureaux)
        {
            return;
        }

        // ??= keeps the earliest snapshot when several calls come before the posted push, so one
        // undo step covers them all.
        avantAction ??= SerializeState();
        if (IsTextInputFocused())
        {
            ActiveControl = null;
        }

        // With sansPousser set, only the snapshot is taken, and it waits for a later call that
        // pushes it.
        if (!sansPousser && IsHandleCreated)
        {
            BeginInvoke(PushUndoState);
        }
    }

    private void PushUndoState()
    {
        // No snapshot means nothing is pending.
        string text = avantAction;
        if (text is null)
        {
            return;
        }

        avantAction = null;
        // An action that left the layout unchanged records nothing.
        if (text == SerializeState())
        {
            return;
        }

        annulations.Add(text);
        // Once there are more than MaxAnnulations entries, the oldest one is dropped.
        if (annulations.Count > MaxAnnulations)
        {
            annulations.RemoveAt(0);
        }

        // A newly recorded action clears the redo history.
        retablissements.Clear();
    }

    private void Undo()
    {
        RestoreDeskLayout(annulations, retablissements);
    }

    private void Redo()
    {
        // Redo passes the same two lists as Undo, in reverse order.
        RestoreDeskLayout(retablissements, annulations);
    }
}
