/*
 * Nested helper types of MindMapView that carry state from layout into later drawing, and from
 * menus, timers and text boxes into event handlers. BranchContext.LayoutBranch walks an idea tree
 * depth first. For each row it measures the row, queues painter delegates into dessins and
 * registers click rectangles in Planning.cibles, using Left and Top as a moving cursor. The
 * painter classes keep what layout measured and draw it later on the branch's shared Graphics.
 * AnimationTicker eases hover sparkle values and picks the repaint mode and timer interval. Its
 * menu handlers read owner.menuDe, edit the idea tree, then call NotifyModified.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using App.Drawing;
using App.Planning;
using Domain;
using Animation;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace App.Canvas;

internal sealed partial class MindMapView : Control, IPaintable
{
    private sealed partial class BranchContext
    {
        /// <summary>
        /// Lays out one idea row at the current Left and Top, then recurses into the children when
        /// the idea is open. Each level is indented by 14 scaled units. Top grows by each row's
        /// height, so rows and their summaries stack downwards in tree order.
        /// </summary>
        internal void LayoutBranch(TaskNode idee, bool discrete)
        {
            var ligne = new IdeaNodePainter { branch = this, idee = idee, discrete = discrete };
            ligne.etatIdee = Planning.GetNodeState(ligne.idee);
            // Row height is the larger of 19 scaled units and the idea font height plus 3, so a
            // large font is not clipped by the minimum.
            ligne.h = Math.Max(Planning.ScaleValue(19f), policeIdee.Height + Planning.ScaleValue(3f));
            ligne.yl = Top;
            // Tasks are counted only for leaves; an idea with children gets 0, so its label never
            // carries a count. A leaf with 3 tasks gets its title followed by GetString8587() and
            // "3", while 0 or 1 task adds GetString138().
            int taches = ligne.idee.Enfants.Count == 0 ? TasksForIdea(Projet, ligne.idee).Count : 0;
            ligne.texte = ligne.idee.Titre + (taches <= 1 ? StringResources.GetString138() : $"{StringResources.GetString8587()}{taches}");
            // An idea is open only if it has children, is in ouvertes and is not in fermees. When
            // it is in both sets, fermees decides and the idea stays closed.
            bool ouverte = ligne.idee.Enfants.Count > 0 && Planning.ouvertes.Contains(ligne.idee) && !Planning.fermees.Contains(ligne.idee);
            // Room for the fold label is reserved only for ideas with children, plus a 4-unit gap.
            int largeurPli = ligne.idee.Enfants.Count > 0 ? Planning.MeasureIdeaLabel(ligne.idee, ouverte) + Planning.ScaleValue(4f) : 0;
            ligne.externe = Planning.GetExternalProject(Projet, ligne.idee);
            ligne.texteExterne = ligne.externe == null ? StringResources.GetString138() : StringResources.GetString8545() + TextFormatter.Truncate(ligne.externe.Nom, 16);
            int largeurExterne = ligne.externe == null ? 0 : TextRenderer.MeasureText(ligne.texteExterne, Fonts.Petite).Width + Planning.ScaleValue(14f);
            // The text width is capped by what is left between Left and droite, after a 22-unit
            // margin, the badge width, the fold label and, with a badge, a 6-unit gap. At scale 1
            // with Left 0, droite 300 and no badge or fold label, a title measuring 400 is cut to
            // 278, and EndEllipsis in DrawNode trims it.
            ligne.largeurTexte = Math.Min(TextRenderer.MeasureText(ligne.texte, policeIdee).Width + 4,
                droite - Left - Planning.ScaleValue(22f) - largeurExterne - largeurPli - (ligne.externe == null ? 0 : Planning.ScaleValue(6f)));
            // The click zone starts 6 units in from Left and is 26 units wider than the text, so
            // it covers the state marker drawn at Left+15 and the text drawn at Left+24.
            ligne.zone = new Rectangle(Left + Planning.ScaleValue(6f), ligne.yl, ligne.largeurTexte + Planning.ScaleValue(26f), ligne.h);
            int finPli = ligne.zone.Right + largeurPli;
            // The badge sits 4 units past the fold label and is centred vertically with integer
            // division. With h 19 and a font height of 12, the offset is (19-12-4)/2 = 1 and the
            // height is 16.
            ligne.zoneExterne = ligne.externe == null
                ? Rectangle.Empty
                : new Rectangle(finPli + Planning.ScaleValue(4f), ligne.yl + (ligne.h - Fonts.Petite.Height - 4) / 2, largeurExterne, Fonts.Petite.Height + 4);
            // Drawing is deferred: DrawNode runs later, when dessins is replayed, not now.
            dessins.Add(ligne.DrawNode);
            // The row itself is a target with a null action; the badge gets a separate target
            // whose action is RequestProject.
            Planning.cibles.Add((ligne.zone, Projet, ligne.idee, null));
            if (ligne.idee.Enfants.Count > 0)
                dessins.Add(Planning.BuildIdeaCard(Graphics, Projet, ligne.idee, ouverte, ligne.zone.Right + Planning.ScaleValue(2f), ligne.yl, ligne.h, false).Item2);
            if (ligne.externe != null)
                Planning.cibles.Add((ligne.zoneExterne, Projet, ligne.idee, ligne.RequestProject));
            // Top is advanced before DrawResume so the summary lands below the row, indented 24
            // units.
            Top += ligne.h;
            DrawResume(ligne.idee, Left + Planning.ScaleValue(24f));
            if (ouverte)
            {
                foreach (TaskNode enfant in ligne.idee.Enfants)
                {
                    int gauche = Left;
                    Left += Planning.ScaleValue(14f);
                    // The discrete flag is inherited: a discrete parent makes every child
                    // discrete, and otherwise a child is discrete when all its descendants are
                    // done.
                    LayoutBranch(enfant, ligne.discrete || Planning.AllDescendantsDone(enfant));
                    // Restoring Left after each child keeps siblings at the same indent; without
                    // it each sibling would drift another 14 units right.
                    Left = gauche;
                }
            }
        }

        /// <summary>
        /// True while at least one descendant is not done, per AllDescendantsDone.
        /// </summary>
        internal bool IsShown(TaskNode idee) => !Planning.AllDescendantsDone(idee);

        internal void ToggleFolded()
        {
            // Remove returns false when branche is absent, and it is then added, so each call
            // flips membership; Invalidate schedules the repaint.
            if (!Planning.faitesMontrees.Remove(branche))
                Planning.faitesMontrees.Add(branche);
            Planning.Invalidate();
        }

        internal bool IsExpandable(TaskNode idee) => !Planning.AllDescendantsDone(idee);
    }

    /// <summary>
    /// Draws a rounded track and, over it, a rounded fill for the share in part.
    /// </summary>
    private sealed class ProgressBarDrawer
    {
        public Rectangle piste;
        public float part;
        public BranchContext branch;

        internal void DrawBar()
        {
            DrawRoundedRect(branch.Graphics, piste, Color.FromArgb(48, 48, 56), null);
            if (part > 0f)
            {
                Rectangle rempli = piste;
                // The fill is never narrower than the track is high, so a tiny share still shows
                // as a round pill. With a 200×8 track and part 0.02, the width would be 4 and is
                // raised to 8.
                rempli.Width = Math.Max(piste.Height, (int)(piste.Width * part));
                // The fill alpha is 150 when the branch is finished and 210 otherwise, both in the
                // branch tint.
                DrawRoundedRect(branch.Graphics, rempli, Color.FromArgb(branch.fini ? 150 : 210, branch.teinte), null);
            }
        }
    }

    private sealed class ResumeLabelPainter
    {
        public TaskNode idee;
        public Rectangle zone;
        public BranchContext branch;

        /// <summary>
        /// Wraps the summary at word breaks within zone, and NoPrefix keeps '&amp;' literal.
        /// </summary>
        internal void DrawResume()
        {
            TextCapture.DrawText(branch.Graphics, idee.Resume, branch.policeResume, zone, Color.FromArgb(165, 165, 172),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Holds one row's layout results from LayoutBranch so DrawNode can paint it later.
    /// </summary>
    private sealed class IdeaNodePainter
    {
        public TaskNode idee;
        public Rectangle zone;
        public string etatIdee;
        public int yl;
        public int h;
        public bool discrete;
        public string texte;
        public int largeurTexte;
        public Project externe;
        public Rectangle zoneExterne;
        public string texteExterne;
        public BranchContext branch;

        internal void DrawNode()
        {
            MindMapView vue = branch.Planning;
            float eclat = vue.GetSparkle(idee);
            // The white highlight alpha is 30 times the sparkle, and it is skipped below 0.01 so
            // idle rows draw no overlay.
            if (eclat > 0.01f)
                DrawRoundedRect(branch.Graphics, zone, Color.FromArgb((int)(30f * eclat), Color.White), null);
            vue.DrawNodeLabel(branch.Graphics, idee, etatIdee, branch.Left + vue.ScaleValue(15f), yl + h / 2f, vue.ScaleValue(4f));
            // Text is dimmed when the row is discrete or its state equals GetString355();
            // otherwise it is light grey, blended towards white by up to 30% of the sparkle.
            Color couleur = discrete || etatIdee == StringResources.GetString355() ? Palette2.TexteDiscret : Color.FromArgb(215, 215, 215);
            TextCapture.DrawText(branch.Graphics, texte, branch.policeIdee, new Rectangle(branch.Left + vue.ScaleValue(24f), yl, largeurTexte, h),
                BlendColors(couleur, Color.White, eclat * 0.3f),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // The trailing node drawing starts 6 units past the badge when there is one, otherwise
            // past the click zone, and runs to branch.droite.
            vue.DrawIdeaNode(branch.Graphics, branch.Projet, idee, (externe == null ? zone.Right : zoneExterne.Right) + vue.ScaleValue(6f), branch.droite, yl, h);
            if (externe == null)
                return;
            // The badge is keyed by its rectangle, which compares by value, so its hover animates
            // apart from the row's. A rectangle rebuilt at the same place still matches the
            // hovered key.
            float survol = vue.GetSparkle(zoneExterne);
            DrawRoundedRect(branch.Graphics, zoneExterne,
                BlendColors(Color.FromArgb(40, 52, 72), Color.FromArgb(52, 74, 110), survol),
                Color.FromArgb(90 + (int)(100f * survol), Palette2.Bleu));
            TextCapture.DrawText(branch.Graphics, texteExterne, Fonts.Petite, zoneExterne,
                BlendColors(Color.FromArgb(150, 185, 240), Color.White, survol),
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }

        internal void RequestProject()
        {
            // Nothing happens when no handler is attached to ProjetDemande.
            branch.Planning.ProjetDemande?.Invoke(externe, BestMatchingTask(externe, idee));
        }
    }

    private sealed class CollapsedGroupButton
    {
        public Rectangle zone;
        public string texte;
        public BranchContext branch;

        /// <summary>
        /// Draws a green highlight scaled by hover, then the label inset 8 units from the left.
        /// </summary>
        internal void DrawTag()
        {
            float eclat = branch.Planning.GetSparkle(zone);
            if (eclat > 0.01f)
                DrawRoundedRect(branch.Graphics, zone, Color.FromArgb((int)(30f * eclat), Palette2.Vert), null);
            Rectangle zoneTexte = zone;
            zoneTexte.X = zone.X + branch.Planning.ScaleValue(8f);
            TextCapture.DrawText(branch.Graphics, texte, Fonts.Petite, zoneTexte,
                BlendColors(Color.FromArgb(150, Palette2.Vert), Color.White, eclat * 0.3f),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    private sealed class HintPainter
    {
        public string texte;
        public Rectangle zone;
        public BranchContext branch;

        internal void DrawHint()
        {
            TextCapture.DrawText(branch.Graphics, texte, Fonts.Petite, zone, Palette2.TexteDiscret,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    private sealed class AddButtonClosure
    {
        public MindMapView owner;
        public Project Projet;

        internal void RaiseNewTask()
        {
            // Raises NouvelleTacheDemandee for the captured project.
            owner.NouvelleTacheDemandee?.Invoke(Projet);
        }
    }

    private sealed class NodeDrawState
    {
        public MindMapView owner;
        public TaskNode idee;

        /// <summary>
        /// True when the child's state is GetString295() or GetString355().
        /// </summary>
        internal bool MatchesActive(TaskNode enfant)
        {
            string etat = owner.GetNodeState(enfant);
            return etat == StringResources.GetString295() || etat == StringResources.GetString355();
        }

        internal bool MatchesClosed(TaskNode enfant)
        {
            string etat = owner.GetNodeState(enfant);
            return etat == StringResources.GetString295() || etat == StringResources.GetString355();
        }
    }

    private sealed class ProjectBadgeState
    {
        public Project cibleProjet;
        public NodeDrawState state;

        internal void RaiseProjectRequest()
        {
            // Raises ProjetDemande with the badge's project and the task from BestMatchingTask for
            // the captured idea.
            state.owner.ProjetDemande?.Invoke(cibleProjet, BestMatchingTask(cibleProjet, state.idee));
        }
    }

    private sealed class SearchBoxBuilder
    {
        public MindMapView owner;
        public System.Windows.Forms.Timer attente;
        public TextBox champ;
        public System.Windows.Forms.Timer battement;

        internal void OnSearchTick(object sender, EventArgs e)
        {
            owner.RunSearch();
        }

        /// <summary>
        /// Typing is debounced: each change stops the timer and restarts it, so the search waits
        /// for a pause. When the trimmed text equals GetString138(), the search runs at once
        /// instead.
        /// </summary>
        internal void OnSearchTextChanged(object sender, EventArgs e)
        {
            attente.Stop();
            if (champ.Text.Trim() == StringResources.GetString138())
            {
                owner.RunSearch();
                return;
            }
            attente.Start();
        }

        internal void OnSearchClick(object sender, MouseEventArgs e)
        {
            owner.OpenResultList();
        }

        internal void OnSearchLeave(object sender, EventArgs e)
        {
            owner.AnimatePulse();
        }

        internal void DisposeSearchTimers(object sender, EventArgs e)
        {
            // Disposes both timers together.
            attente.Dispose();
            battement.Dispose();
        }
    }

    private sealed class BranchLookup
    {
        public Project Projet;

        /// <summary>
        /// Looks the id up within the captured project only.
        /// </summary>
        internal Config2 Find(string id) => FindTaskById(Projet, id);
    }

    private sealed class ArrangeMenuState
    {
        public IReadOnlyList<Project> liste;
        public MindMapView owner;
        public string noms;

        internal void OnRedoAllClicked(object sender, EventArgs e)
        {
            bool change = false;
            // The non-short-circuit |= makes every project be consolidated, even after one has
            // already reported a change.
            foreach (Project projet in liste)
                change |= IdeaTreeBuilder.ConsolidateTree(projet);
            // Any change is saved through NotifyModified; if nothing changed, only an information
            // message is shown.
            if (change)
            {
                owner.NotifyModified();
                return;
            }
            MessageDialog.Ask(owner.FindForm(), Translator.Translate(StringResources.GetString11500()), StringResources.GetString161(),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        internal void OnRedoConfirmed(object sender, EventArgs e)
        {
            // The joined project names are formatted into the question. Nothing is raised unless
            // the user answers OK.
            if (MessageDialog.Ask(owner.FindForm(), string.Format(Translator.Translate(StringResources.GetString11501()), noms), StringResources.GetString161(),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            foreach (Project projet in liste)
                owner.RefaireDemande?.Invoke(projet);
        }
    }

    private sealed class AnimationTicker
    {
        public MindMapView owner;
        public bool foret;
        public Func<IReadOnlyList<Project>> projets;
        public Func<Config2, bool> enCours;

        internal void OnAnimationTick(object sender, EventArgs e)
        {
            Stopwatch chrono = Stopwatch.StartNew();
            Animate();
            // TempsAnimation keeps the slowest tick seen, not the last one.
            owner.TempsAnimation = Math.Max(owner.TempsAnimation, chrono.Elapsed.TotalMilliseconds);
        }

        internal void Animate()
        {
            if (!owner.Visible || FreezeMonitor.EnPause)
                return;
            bool bouge = false;
            // Iterates over a snapshot of the keys so the loop can remove and rewrite entries of
            // eclats.
            foreach (object cle in owner.eclats.Keys.ToList())
            {
                // The target is 1 for the hovered key when animation is allowed, and 0 for every
                // other key.
                float cible = Equals(cle, owner.survolee) && EffectCatalog.IsAnimationAllowed(StringResources.GetString2561()) ? 1f : 0f;
                // Each tick closes 35% of the gap and snaps once within 0.02. Rising from 0 gives
                // 0.35, 0.578, 0.725 and so on, reaching 1 on the tenth tick, about a third of a
                // second at 33 ms.
                float valeur = owner.eclats[cle] + (cible - owner.eclats[cle]) * 0.35f;
                if (Math.Abs(valeur - cible) < 0.02f)
                    valeur = cible;
                // Keys settled at 0 are dropped, so eclats only holds keys that are moving or
                // hovered.
                if (valeur == 0f && cible == 0f)
                    owner.eclats.Remove(cle);
                else
                    owner.eclats[cle] = valeur;
                bouge |= valeur != cible;
            }
            bool anime = EffectCatalog.IsAnimationAllowed(StringResources.GetString2561());
            bool decouverte = !formeDecouverte && !foret;
            // A null project list is treated as empty.
            IReadOnlyList<Project> liste = projets() ?? Array.Empty<Project>();
            bool enMarche = liste.Any(HasRunningTask);
            bool consolidation = liste.Any(IdeaTreeBuilder.IsRunning);
            bool halosVivants = anime & enMarche && owner.halos.Count > 0;
            // A full Invalidate needs all three conditions. The last render must be over 0.3 s
            // old. Something must be running or consolidating, or signatureVivante must differ
            // from GetString138(). The joined project names must differ from signatureVivante.
            if ((DateTime.Now - owner.renduLe).TotalSeconds > 0.3
                && (enMarche | consolidation || owner.signatureVivante != StringResources.GetString138())
                && owner.JoinProjectNames() != owner.signatureVivante)
                owner.Invalidate();
            else if (anime & bouge | halosVivants | decouverte)
                owner.RepaintView();
            // Interval is 33 ms while hover values are moving, 50 ms for discovery or live halos,
            // and 250 ms when idle.
            owner.animation.Interval = anime & bouge ? 33 : decouverte | halosVivants ? 50 : 250;
        }

        internal bool HasRunningTask(Project projet) => projet.Taches.Any(enCours);

        internal void OnLayoutTick(object sender, EventArgs e)
        {
            Stopwatch chrono = Stopwatch.StartNew();
            owner.AnimateView();
            owner.TempsAvancer = Math.Max(owner.TempsAvancer, chrono.Elapsed.TotalMilliseconds);
        }

        internal void OnProjectTimerTick(object sender, EventArgs e)
        {
            // The timer is stopped first, so each start produces one save, even when there is no
            // single project.
            owner.garde.Stop();
            Project projet = owner.ProjetSeul;
            if (projet == null)
                return;
            // Stores the current shape, zoom, scale and view position in the single project's
            // ArbreVue before announcing the change.
            projet.ArbreVue = new NodeView { Forme = owner.forme, Zoom = owner.zoom, Echelle = owner.echelle, X = owner.ViewX, Y = owner.ViewY };
            owner.ModifieParToi?.Invoke();
        }

        internal void OnBranchClicked(object sender, EventArgs e)
        {
            var menu = owner.menuDe;
            // Acts only when the menu targets an idea, and raises nothing when FindLatestTask
            // returns null.
            if (menu?.Item2 is { } idee)
            {
                Config2 tache = FindLatestTask(menu.Value.Item1, idee);
                if (tache != null)
                    owner.BrancheDemandee?.Invoke(menu.Value.Item1, tache);
            }
        }

        internal void OnRedoClicked(object sender, EventArgs e)
        {
            var menu = owner.menuDe;
            // Needs only the project, so it also works when the menu has no idea.
            if (menu.HasValue)
                owner.RefaireDemande?.Invoke(menu.Value.Item1);
        }

        internal void OnRenameClicked(object sender, EventArgs e)
        {
            if (owner.menuDe?.Item2 is not { } idee)
                return;
            string nom = InputDialog.ShowInputDialog(owner.FindForm(), Translator.Translate(StringResources.GetString11502()),
                Translator.Translate(StringResources.GetString11503()), idee.Titre, false, false);
            // A null or empty answer leaves the idea unchanged. Court is cut to 28 characters,
            // while Titre keeps the full trimmed text.
            if (!string.IsNullOrEmpty(nom))
            {
                idee.Titre = nom.Trim();
                idee.Court = TextFormatter.Truncate(nom.Trim(), 28);
                owner.NotifyModified();
            }
        }

        internal void OnAddChildClicked(object sender, EventArgs e)
        {
            var menu = owner.menuDe;
            if (!menu.HasValue)
                return;
            string nom = InputDialog.ShowInputDialog(owner.FindForm(), Translator.Translate(StringResources.GetString11504()),
                Translator.Translate(StringResources.GetString11505()), StringResources.GetString138(), false, false);
            if (string.IsNullOrEmpty(nom))
                return;
            // The short name is cut to 28 characters and the title to 70.
            var nouvelle = new TaskNode
            {
                Court = TextFormatter.Truncate(nom.Trim(), 28),
                Titre = TextFormatter.Truncate(nom.Trim(), 70),
                Etat = StringResources.GetString300()
            };
            TaskNode parent = menu.Value.Item2;
            if (parent != null)
                parent.Enfants.Add(nouvelle);
            else
                menu.Value.Item1.Arbre.Add(nouvelle);
            // Adding the parent to ouvertes makes the new child visible after the repaint.
            if (parent != null)
                owner.ouvertes.Add(parent);
            owner.NotifyModified();
        }

        internal void OnDeleteClicked(object sender, EventArgs e)
        {
            var menu = owner.menuDe;
            if (menu?.Item2 is not { } idee)
                return;
            // freres is the list the idea is removed from; null means there is no such list and
            // nothing is deleted.
            List<TaskNode> freres = GetVisibleNodes(menu.Value.Item1, idee);
            if (freres == null)
                return;
            Form fenetre = owner.FindForm();
            // The question mentions the child count only when the idea has children. Removing the
            // idea drops its whole subtree along with it.
            string detail = idee.Enfants.Count <= 0
                ? StringResources.GetString138()
                : $"{StringResources.GetString11507()}{idee.Enfants.Count}{StringResources.GetString11508()}";
            string question = $"{StringResources.GetString11506()}{idee.Titre}{StringResources.GetString614()}{detail}{StringResources.GetString11509()}";
            if (MessageDialog.Ask(fenetre, Translator.Translate(question), StringResources.GetString161(),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            freres.Remove(idee);
            owner.NotifyModified();
        }

        internal void OnWithoutTaskClicked(object sender, EventArgs e)
        {
            var menu = owner.menuDe;
            if (menu?.Item2 is { } idee)
                owner.IdeeSansTache?.Invoke(menu.Value.Item1, idee);
        }
    }

    private sealed class ContextMenuItems
    {
        public ToolStripMenuItem branche;
        public ToolStripMenuItem refaire;
        public ToolStripMenuItem sousIdee;
        public ToolStripMenuItem renommer;
        public ToolStripMenuItem etat;
        public ToolStripMenuItem deplacer;
        public ToolStripMenuItem supprimer;
        public ToolStripMenuItem discussions;
        public ToolStripMenuItem enTache;
        public AnimationTicker ticker;
    }

    private sealed class StateMenuItemHandler
    {
        public string etat;
        public ContextMenuItems items;

        internal void ApplyState(object sender, EventArgs e)
        {
            // Does nothing unless the menu targets an idea; otherwise the item's state string is
            // written and saved.
            if (items.ticker.owner.menuDe?.Item2 is not { } idee)
                return;
            idee.Etat = etat;
            items.ticker.owner.NotifyModified();
        }
    }

    private sealed class DragContext
    {
        public Point point;
        public (Project, TaskNode) md2;
        public TaskNode parle;
        public (Project, TaskNode) mm;
        public TaskNode bouge;
        public ContextMenuItems items;

        /// <summary>
        /// True when the target's rectangle contains the stored point.
        /// </summary>
        internal bool HitTestTarget((Rectangle, Project, TaskNode, Action) cible) => cible.Item1.Contains(point);

        internal void OnDropClicked(object sender, EventArgs e)
        {
            // Moves the dragged node with null as the destination, unlike OnMoveToParent, which
            // passes a chosen node.
            items.ticker.owner.MoveNode(mm.Item1, bouge, null);
        }

        /// <summary>
        /// False for the dragged node itself and for any node that directly holds it among its
        /// Enfants.
        /// </summary>
        internal bool IsNotDescendantOfDragged(TaskNode idee) => !ReferenceEquals(idee, bouge) && !idee.Enfants.Contains(bouge);
    }

    private sealed class DropTargetHandler
    {
        public Config2 tache;
        public DragContext drag;

        internal void OnDropToBranch(object sender, EventArgs e)
        {
            // Reports the chosen task with the severity FindSeverity gives for it.
            drag.items.ticker.owner.NotifyTaskChosen(drag.md2.Item1, tache, FindSeverity(drag.parle, tache));
        }
    }

    private sealed class MoveHandler
    {
        public TaskNode vers;
        public DragContext drag;

        internal void OnMoveToParent(object sender, EventArgs e)
        {
            drag.items.ticker.owner.MoveNode(drag.mm.Item1, drag.bouge, vers);
        }
    }

    private struct CardPaintContext
    {
        public Font police;
        public MindMapView owner;
        public Graphics graphics;
    }

    private struct ProjectHolder
    {
        public Project Projet;
    }

    private struct SearchQuery
    {
        public string[] mots;
        public MindMapView owner;
    }

    private struct ActiveBranchState
    {
        public List<(TaskNode, List<TaskNode>, int)> trouvees;
        public int ordre;
    }

    /// <summary>Une suite d'un seul élément : le nœud lui-même, là où il n'a pas d'enfant.</summary>
    private sealed class DescendantSource<T>(T element) : IReadOnlyList<T>
    {
        /// <summary>
        /// Only index 0 is valid, matching Count 1; any other index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public T this[int index] => index == 0 ? element : throw new ArgumentOutOfRangeException(nameof(index));

        public int Count => 1;

        public IEnumerator<T> GetEnumerator()
        {
            // Yields the single element once.
            yield return element;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
