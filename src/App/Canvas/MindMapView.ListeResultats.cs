/*
 * Adds the search-result list and card-drawing helpers to the mind map view. SearchTree walks an
 * idea tree and appends every node whose text holds all query words to the shared `trouvees` list.
 * The nested ResultList control reads `trouvees`, `trouveeCourante` and `motsCherches` from its
 * owner to paint a scrollable list, and reports a clicked row back through SelectResult.
 * DelegateCache holds static delegate slots and a single instance whose methods are small
 * selectors and filters over tasks, ideas and zones. CardCapture, ActionMatcher and CardContext
 * carry the graphics, layout and idea state that card drawing and click zones need.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Animation;
using App.Planning;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace App.Canvas;

internal sealed partial class MindMapView : Control, IPaintable
{
    /// <summary>
    /// Colours come from the sparkle factor for `cle`, unless `actif` overrides them with a fixed
    /// green. The fill blends between two greys, and the border alpha is 70 + 60 × eclat, so an
    /// eclat of 0.5 gives an alpha of 100. The translated help text is stored under the same key,
    /// replacing whatever the previous paint left there.
    /// </summary>
    private void DrawCard(Rectangle zone, string texte, string cle, string aide, [Optional, DefaultParameterValue(false)] bool actif, ref CardPaintContext contexte)
    {
        float eclat = GetSparkle(cle);
        DrawRoundedRect(contexte.graphics, zone,
            actif ? Color.FromArgb(46, 96, 56) : BlendColors(Color.FromArgb(46, 46, 52), Color.FromArgb(70, 70, 80), eclat),
            actif ? Color.FromArgb(160, Palette2.Vert) : Color.FromArgb(70 + (int)(60f * eclat), 120, 120, 132));
        TextCapture.DrawText(contexte.graphics, texte, contexte.police, zone,
            actif ? Color.White : BlendColors(Palette2.Texte, Color.White, eclat),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        aides[cle] = Translator.Translate(aide);
    }

    /// <summary>
    /// True when the node's state equals either of two resource strings. The first of them is the
    /// same string that IsPending and IsQueued test on their own.
    /// </summary>
    private bool IsPendingOrDone(TaskNode noeud)
    {
        string etat = GetNodeState(noeud);
        return etat == StringResources.GetString295() || etat == StringResources.GetString355();
    }

    private bool IsActive(TaskNode noeud) => GetNodeState(noeud) == StringResources.GetString301();

    private bool IsPending(TaskNode noeud) => GetNodeState(noeud) == StringResources.GetString295();

    private bool IsRunning(TaskNode noeud) => GetNodeState(noeud) == StringResources.GetString301();

    private bool IsFinished(TaskNode noeud) => GetNodeState(noeud) == StringResources.GetString300();

    /// <summary>
    /// Only the node's status is returned; the paired integer is ignored.
    /// </summary>
    private int ComputeDepth((TaskNode, int) x) => GetNodeStatus(x.Item1);

    private bool IsQueued(TaskNode noeud) => GetNodeState(noeud) == StringResources.GetString295();

    private bool IsOngoing(TaskNode noeud) => GetNodeState(noeud) == StringResources.GetString301();

    private bool IsClosed(TaskNode noeud) => GetNodeState(noeud) == StringResources.GetString300();

    private int ComputeLevel((TaskNode, int) x) => GetNodeStatus(x.Item1);

    /// <summary>
    /// Negation of AllDescendantsDone for the same node.
    /// </summary>
    private bool IsNotBlocked(TaskNode noeud) => !AllDescendantsDone(noeud);

    /// <summary>
    /// Preorder search: a node is tested before its children, and every node is tested on its own
    /// text, whether or not its ancestors matched. `chemin` is the path from the root down to the
    /// parent, so a root call passes an empty array. Results are appended to `trouvees` with the
    /// project taken from `porteur`.
    /// </summary>
    private void SearchTree(TaskNode noeud, TaskNode[] chemin, ref SearchQuery requete, ref ProjectHolder porteur)
    {
        string separateur = StringResources.GetString197();
        // Title, short label and summary are joined with a separator before normalising, so one
        // query word cannot match across the boundary of two fields.
        string texte = NormalizeText2($"{noeud.Titre}{separateur}{noeud.Court}{separateur}{noeud.Resume}");
        // Every query word must occur as a substring; an empty word list makes All return true, so
        // every node is added.
        if (requete.mots.All(texte.Contains))
        {
            trouvees.Add((porteur.Projet, noeud, chemin));
        }
        // A fresh array per level keeps each sibling's path separate; the children receive a path
        // that ends with this node.
        TaskNode[] suite = [.. chemin, noeud];
        // The flag tells ChildNodes whether this call is at the top of the tree.
        foreach (TaskNode enfant in ChildNodes(noeud, chemin.Length == 0))
        {
            SearchTree(enfant, suite, ref requete, ref porteur);
        }
    }

    // Liste déroulante des idées trouvées par la recherche.
    private sealed class ResultList : Control
    {
        public const int LignesVisibles = 8;

        private readonly MindMapView owner;
        /// <summary>
        /// Scroll offset in pixels from the top of the first row, kept between 0 and DecalageMax.
        /// </summary>
        private int decalage;
        /// <summary>
        /// Pointer Y and scroll offset at the moment a scrollbar drag began; moves are measured
        /// from this anchor.
        /// </summary>
        private int appuiY;
        private int decalageAppui;
        private bool glisseBarre;
        /// <summary>
        /// Row under the pointer and row where the left button went down; -1 means none.
        /// </summary>
        private int survol = -1;
        private int appui = -1;

        public static int HauteurLigne => ZoomState.ScaleValue(26);

        public static int Bord => ZoomState.ScaleValue(5);

        /// <summary>
        /// At most eight rows are shown before scrolling starts. If ScaleValue returns its
        /// argument, 3 results give 3 × 26 + 2 × 5 = 88 pixels, and 20 results are capped at 8 × 26
        /// + 10 = 218.
        /// </summary>
        public static int ComputeListHeight(int nombre) => Math.Min(nombre, LignesVisibles) * HauteurLigne + 2 * Bord;

        public ResultList(MindMapView vue)
        {
            owner = vue;
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Cursor = Cursors.Hand;
            BackColor = vue.BackColor;
        }

        private int Total => owner.trouvees.Count * HauteurLigne;

        /// <summary>
        /// Inner height between the top and bottom margins, never below 1, so the divisions that
        /// use it cannot divide by zero.
        /// </summary>
        private int Place => Math.Max(1, Height - 2 * Bord);

        private int DecalageMax => Math.Max(0, Total - Place);

        /// <summary>
        /// The scrollbar exists only when the content is taller than the visible band. It is a
        /// strip 12 scaled pixels wide on the right edge, spanning the inner height.
        /// </summary>
        private Rectangle Barre => DecalageMax <= 0
            ? Rectangle.Empty
            : new Rectangle(Width - ZoomState.ScaleValue(12), Bord, ZoomState.ScaleValue(12), Place);

        public void ResetScroll()
        {
            decalage = 0;
            survol = -1;
            Invalidate();
        }

        /// <summary>
        /// Scrolls as little as needed to bring the current result fully into view. With rows of
        /// 26, Place 208 and an offset of 0, result 10 has its top at 260; since 286 exceeds 208,
        /// the offset becomes 78.
        /// </summary>
        public void EnsureSelectedVisible()
        {
            int haut = owner.trouveeCourante * HauteurLigne;
            if (haut < decalage)
            {
                decalage = haut;
            }
            else if (haut + HauteurLigne > decalage + Place)
            {
                decalage = haut + HauteurLigne - Place;
            }
            decalage = Math.Clamp(decalage, 0, DecalageMax);
            Invalidate();
        }

        public void ScrollBy(int delta, Point position)
        {
            // A standard wheel notch of 120 scrolls three rows; a negative delta moves the content
            // down.
            decalage = Math.Clamp(decalage - delta * 3 * HauteurLigne / 120, 0, DecalageMax);
            // The content moved under a still pointer, so the hovered row is recomputed.
            survol = RowAt(position);
            Invalidate();
        }

        /// <summary>
        /// Returns -1 in the top and bottom margins, outside the width, over the scrollbar, and
        /// below the last result. With Bord 5, an offset of 30 and rows of 26, Y = 40 maps to (40 −
        /// 5 + 30) / 26 = row 2.
        /// </summary>
        private int RowAt(Point point)
        {
            if (point.Y < Bord || point.Y >= Height - Bord || point.X < 0 || point.X >= Width || Barre.Contains(point))
            {
                return -1;
            }
            int ligne = (point.Y - Bord + decalage) / HauteurLigne;
            return ligne >= owner.trouvees.Count ? -1 : ligne;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (glisseBarre)
            {
                // Pointer travel is scaled by Total / Place so the thumb follows the pointer. With
                // Total 520 and Place 208, a 10-pixel drag scrolls 25 pixels. The product is
                // computed in long so it cannot overflow.
                decalage = Math.Clamp(decalageAppui + (int)((long)(e.Y - appuiY) * Total / Place), 0, DecalageMax);
                Invalidate();
                return;
            }
            Cursor = Barre.Contains(e.Location) ? Cursors.Default : Cursors.Hand;
            int ligne = RowAt(e.Location);
            // Repaints only when the hovered row actually changes.
            if (ligne == survol)
            {
                return;
            }
            survol = ligne;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (survol < 0)
            {
                return;
            }
            survol = -1;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            if (Barre.Contains(e.Location))
            {
                var (debutPouce, taillePouce) = GetScrollThumb();
                // A press on the track outside the thumb first jumps so the thumb is centred under
                // the pointer. A drag then starts from that point in either case.
                if (e.Y < debutPouce || e.Y > debutPouce + taillePouce)
                {
                    decalage = Math.Clamp((int)((long)(e.Y - Bord - taillePouce / 2) * DecalageMax / Math.Max(1, Place - taillePouce)), 0, DecalageMax);
                }
                glisseBarre = true;
                appuiY = e.Y;
                decalageAppui = decalage;
                Invalidate();
                return;
            }
            // Records the pressed row; OnMouseUp acts only if the release lands on the same row.
            appui = RowAt(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The release that ends a scrollbar drag is consumed and never selects a row.
            if (glisseBarre)
            {
                glisseBarre = false;
                return;
            }
            int ligne = RowAt(e.Location);
            int ligneAppui = appui;
            appui = -1;
            // Selection needs a left-button release on the same row that was pressed, so moving
            // off the row before releasing cancels it.
            if (e.Button == MouseButtons.Left && ligne >= 0 && ligne == ligneAppui)
            {
                owner.SelectResult(ligne);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ScrollBy(e.Delta, e.Location);
            // Marks the wheel event as handled so it is not passed on to the parent control.
            if (e is HandledMouseEventArgs geree)
            {
                geree.Handled = true;
            }
        }

        /// <summary>
        /// Returns the thumb's top and height. The height is proportional to Place² / Total, with a
        /// scaled minimum of 22, and its travel is proportional to the offset. With Place 208 and
        /// Total 520 the thumb is 83 tall; DecalageMax is then 312, so an offset of 156 puts its
        /// top at 5 + 125 × 156 / 312 = 67.
        /// </summary>
        private (int, int) GetScrollThumb()
        {
            int taille = Math.Max(ZoomState.ScaleValue(22), (int)((long)Place * Place / Math.Max(1, Total)));
            return (Bord + (DecalageMax == 0 ? 0 : (int)((long)(Place - taille) * decalage / DecalageMax)), taille);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                PaintRows(e.Graphics);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is ExternalException || ex is OverflowException)
            {
                ErrorReporter.Report(ex, false);
            }
        }

        private void PaintRows(Graphics g)
        {
            g.Clear(owner.BackColor);
            // Below four pixels the rounded outline cannot be built, so only the clear is done.
            if (Width < 4 || Height < 4)
            {
                return;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath contour = CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), ZoomState.ScaleValue(8)))
            {
                using (var fond = new SolidBrush(MindMapView.FondListe))
                {
                    g.FillPath(fond, contour);
                }
                using (var trait = new Pen(Color.FromArgb(74, 74, 82)))
                {
                    g.DrawPath(trait, contour);
                }
            }
            var liste = owner.trouvees;
            if (liste.Count == 0)
            {
                return;
            }
            GraphicsState etatGraphique = g.Save();
            // Rows are clipped to the inner band so partly scrolled rows do not draw over the
            // margins.
            g.SetClip(new Rectangle(1, Bord, Width - 2, Place));
            // True when the results come from more than one project; each legend then begins with
            // the project name.
            bool plusieursProjets = liste.Select(t => t.Item1).Distinct().Skip(1).Any();
            Font police = Fonts.Normale;
            Font petite = Fonts.Petite;
            Rectangle barre = Barre;
            int droite = Width - ZoomState.ScaleValue(6) - (barre.IsEmpty ? 0 : ZoomState.ScaleValue(8));
            // Only visible rows are painted. With an offset of 30, Place 208 and rows of 26, rows
            // 1 through 9 are drawn, limited by the result count.
            int derniere = Math.Min(liste.Count - 1, (decalage + Place) / HauteurLigne);
            for (int i = decalage / HauteurLigne; i <= derniere; i++)
            {
                var (projet, idee, chemin) = liste[i];
                int haut = Bord + i * HauteurLigne - decalage;
                var ligne = new Rectangle(ZoomState.ScaleValue(4), haut + 1, droite - ZoomState.ScaleValue(2), HauteurLigne - 2);
                // The current result takes precedence over hover highlighting.
                bool courante = i == owner.trouveeCourante;
                if (courante)
                {
                    MindMapView.DrawRoundedRect(g, ligne, Color.FromArgb(40, 78, 48), Color.FromArgb(120, Palette2.Vert));
                }
                else if (i == survol)
                {
                    MindMapView.DrawRoundedRect(g, ligne, Color.FromArgb(60, 60, 68), null);
                }

                string etatIdee = owner.GetNodeState(idee);
                Color couleur = MindMapView.GetStateColor(etatIdee);
                float rayon = ZoomState.ScaleValue(8) / 2f;
                int centreX = ligne.X + ZoomState.ScaleValue(10);
                float centreY = haut + HauteurLigne / 2f;
                // Nodes whose state matches this resource string get an outlined dot; all other
                // states get a filled one.
                if (etatIdee == StringResources.GetString355())
                {
                    using (var crayon = new Pen(couleur, 1.4f))
                    {
                        g.DrawEllipse(crayon, centreX - rayon, centreY - rayon, 2f * rayon, 2f * rayon);
                    }
                }
                else
                {
                    using (var pinceau = new SolidBrush(couleur))
                    {
                        g.FillEllipse(pinceau, centreX - rayon, centreY - rayon, 2f * rayon, 2f * rayon);
                    }
                }

                string origine;
                // An empty path means the result is a top-level idea, which gets a translated
                // fixed label instead of an ancestor name.
                if (chemin.Length == 0)
                {
                    origine = Translator.Translate(StringResources.GetString11497());
                }
                else
                {
                    string court = chemin[0].Court;
                    origine = !string.IsNullOrEmpty(court) ? court : chemin[0].Titre;
                }
                string legende = plusieursProjets ? projet.Nom + StringResources.GetString314() + origine : origine;
                int gauche = ligne.X + ZoomState.ScaleValue(22);
                // The legend is right-aligned and takes no more than two fifths of the text width;
                // the title gets the rest, with a minimum of 10 pixels.
                int largeurLegende = Math.Min(TextRenderer.MeasureText(legende, petite).Width + ZoomState.ScaleValue(4), (droite - gauche) * 2 / 5);
                var zoneLegende = new Rectangle(droite - ZoomState.ScaleValue(6) - largeurLegende, haut, largeurLegende, HauteurLigne);
                TextCapture.DrawText(g, legende, petite, zoneLegende, Color.FromArgb(125, 125, 135),
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

                string titre = !string.IsNullOrEmpty(idee.Titre) ? idee.Titre : idee.Court;
                var zoneTitre = new Rectangle(gauche, haut, Math.Max(10, zoneLegende.X - ZoomState.ScaleValue(8) - gauche), HauteurLigne);
                int hauteurTexte = police.Height;
                int yTexte = haut + (HauteurLigne - hauteurTexte) / 2;
                // The clip is narrowed to the title zone so match highlights cannot spill into the
                // legend, then restored before the title text is drawn over them.
                GraphicsState avantSurlignage = g.Save();
                g.IntersectClip(zoneTitre);
                using (var surlignage = new SolidBrush(Color.FromArgb(courante ? 110 : 80, MindMapView.Surligne)))
                {
                    var mesure = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
                    foreach (var (debut, longueur) in MindMapView.FindMatchRanges(titre, owner.motsCherches))
                    {
                        // Prefix and match widths are measured with NoPadding so they add up
                        // exactly, even though DrawText adds padding.
                        int avantMot = debut == 0 ? 0 : TextRenderer.MeasureText(g, titre.Substring(0, debut), police, new Size(int.MaxValue, hauteurTexte), mesure).Width;
                        int largeurMot = TextRenderer.MeasureText(g, titre.Substring(debut, longueur), police, new Size(int.MaxValue, hauteurTexte), mesure).Width;
                        // The padding that DrawText adds is the difference between a padded and an
                        // unpadded measurement of the same sample. Half of it sits on the left, so
                        // that half shifts each highlight.
                        int marge = TextRenderer.MeasureText(g, StringResources.GetString5428(), police).Width
                            - TextRenderer.MeasureText(g, StringResources.GetString5428(), police, new Size(int.MaxValue, hauteurTexte), mesure).Width;
                        int xMot = zoneTitre.X + marge / 2 + avantMot;
                        // Matches that start past the right edge of the visible title, for example
                        // after an ellipsis, are not highlighted.
                        if (xMot <= zoneTitre.Right)
                        {
                            g.FillRectangle(surlignage, xMot - 1, yTexte + 1, largeurMot + 2, hauteurTexte - 2);
                        }
                    }
                }
                g.Restore(avantSurlignage);
                TextCapture.DrawText(g, titre, police, zoneTitre, courante ? Color.White : Color.FromArgb(222, 222, 226),
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
            // Restores the state saved before the row clip, so the thumb can be drawn in the
            // margin area. The thumb is drawn brighter while it is being dragged.
            g.Restore(etatGraphique);
            if (!barre.IsEmpty)
            {
                var (debutPouce, taillePouce) = GetScrollThumb();
                var pouce = new Rectangle(barre.X + ZoomState.ScaleValue(4), debutPouce, ZoomState.ScaleValue(4), taillePouce);
                MindMapView.DrawRoundedRect(g, pouce, glisseBarre ? Color.FromArgb(170, 170, 180) : Color.FromArgb(105, 105, 115), null);
            }
        }
    }

    /// <summary>
    /// The static fields are delegate slots typed for the selectors below, and Instance is the
    /// single object whose methods serve as those selectors and filters.
    /// </summary>
    private sealed class DelegateCache
    {
        public static Func<TaskNode, IEnumerable<string>> TaskLabels;
        public static Func<Config2, DateTimeOffset> ClosingDate;
        public static Func<TaskNode, bool> IsActiveFilter;
        public static Func<TaskNode, bool> IsPendingOrDoneFilter;
        public static Func<List<TaskNode>, bool> HasItemsFilter;
        public static Func<Config2, string> IdSelector;
        public static Func<IGrouping<string, Config2>, string> GroupKeySelector;
        public static Func<IGrouping<string, Config2>, Config2> GroupFirstSelector;
        public static Func<Config2, string> ThreadIdSelector;
        public static Func<Config2, DateTimeOffset> CreatedDate;
        public static Func<Config2, DateTimeOffset> ClosedDateSelector;
        public static Func<string, string[]> ColonSplitter;
        public static Func<string[], int> SecondFieldParser;
        public static Func<(TaskNode, List<TaskNode>, int), int> ChildCountSelector;
        public static Func<(TaskNode, List<TaskNode>, int), int> ThirdItemSelector;
        public static Func<char, bool> NotCombiningFilter;
        public static Func<char, char> LetterOrSpaceMapper;
        public static Func<Project, string> NormalizedNameSelector;
        public static Func<string, bool> MinLengthFilter;
        public static Func<(Config2, int), int> ExchangeCountSelector;
        public static Func<(Config2, int), DateTimeOffset> ExchangeCloseDate;
        public static Func<(Config2, int), Config2> FirstExchangeSelector;
        public static Func<(Rectangle, Project, TaskNode, Action), bool> ActionOnlyFilter;
        public static Func<(Rectangle, Project, TaskNode, Action), TaskNode> ActionItemSelector;
        public static Func<Config2, string> TitleLabelSelector;
        public static Func<(int, string), bool> PositiveCountFilter;
        public static Func<(int, string), string> CountLabelSelector;
        public static Func<(int, string), bool> PositiveTallyFilter;
        public static Func<(int, string), string> TallyLabelSelector;
        public static Func<TaskNode, int, (TaskNode, int)> PairWithDepthSelector;
        public static Func<(TaskNode, int), int> PairDepthSelector;
        public static Func<string, string[]> ColonPartsSelector;
        public static Func<string[], bool> TwoPartsFilter;
        public static Func<TaskNode, IEnumerable<(TaskNode, TaskNode)>> ChildPairsSelector;
        public static Func<(string, string), bool> NotPrefixedFilter;
        public static Func<(TaskNode, TaskNode), string> PairTitleSelector;
        public static Func<(int, string), bool> HasCountFilter;
        public static Func<(int, string), string> CountTextSelector;
        public static Func<TaskNode, IEnumerable<TaskNode>> ChildrenSelector;
        public static Func<TaskNode, int, (TaskNode, int)> PairItemSelector;
        public static Func<(TaskNode, int), int> PairDepthValueSelector;
        public static Func<(TaskNode, int), TaskNode> PairItemOfSelector;
        public static Func<(Rectangle, bool), bool> FlagFilter;

        public static readonly DelegateCache Instance = new DelegateCache();

        internal IEnumerable<string> GetTaskLabels(TaskNode noeud) => noeud.Taches;

        /// <summary>
        /// Falls back to the creation date when no end date is set.
        /// </summary>
        internal DateTimeOffset GetCloseOrCreationDate(Config2 tache) => tache.FinLe ?? tache.CreeeLe;

        internal bool IsActiveItem(TaskNode noeud) => noeud.Etat == StringResources.GetString301();

        internal bool IsPendingOrDoneItem(TaskNode noeud)
        {
            string etat = noeud.Etat;
            return etat == StringResources.GetString295() || etat == StringResources.GetString355();
        }

        internal bool HasItems(List<TaskNode> liste) => liste != null;

        internal string GetId(Config2 tache) => tache.Id;

        internal string GetGroupKey(IGrouping<string, Config2> groupe) => groupe.Key;

        internal Config2 GetGroupFirst(IGrouping<string, Config2> groupe) => groupe.First();

        internal string BuildExchangeSummary(Config2 tache) => $"{tache.Id}{StringResources.GetString297()}{tache.Echanges.Count}";

        internal DateTimeOffset GetCloseDate(Config2 tache) => tache.FinLe ?? tache.CreeeLe;

        internal DateTimeOffset GetCloseDateOrDefault(Config2 tache) => tache.FinLe ?? tache.CreeeLe;

        internal string[] SplitColon(string texte) => texte.Split(':', StringSplitOptions.None);

        /// <summary>
        /// int.Parse throws on text that is not a number, and the index throws when the split
        /// produced a single part.
        /// </summary>
        internal int ParseSecondField(string[] parties) => int.Parse(parties[1]);

        internal int CountChildrenList((TaskNode, List<TaskNode>, int) x) => x.Item2.Count;

        internal int GetThirdItem((TaskNode, List<TaskNode>, int) x) => x.Item3;

        /// <summary>
        /// With ToLetterOrSpace, filters characters for normalisation: nonspacing marks such as the
        /// accent of a decomposed character are dropped, and every other non-alphanumeric character
        /// becomes a space.
        /// </summary>
        internal bool IsNotCombiningMark(char c) => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark;

        internal char ToLetterOrSpace(char c) => char.IsLetterOrDigit(c) ? c : ' ';

        internal string GetNormalizedName(Project projet) => NormalizeText(projet.Nom);

        internal bool IsAtLeastFourChars(string mot) => mot.Length >= 4;

        internal int GetExchangeCount((Config2, int) x) => x.Item2;

        internal DateTimeOffset GetExchangeCloseDate((Config2, int) x) => x.Item1.FinLe ?? x.Item1.CreeeLe;

        internal Config2 GetFirstExchange((Config2, int) x) => x.Item1;

        /// <summary>
        /// Keeps zones that carry an idea but no action.
        /// </summary>
        internal bool IsIdeaWithoutAction((Rectangle, Project, TaskNode, Action) zone) => zone.Item3 != null && zone.Item4 == null;

        internal TaskNode GetZoneIdea((Rectangle, Project, TaskNode, Action) zone) => zone.Item3;

        internal string BuildTitleLabel(Config2 tache) => StringResources.GetString6289() + tache.Titre;

        internal bool HasPositiveCount((int, string) compte) => compte.Item1 > 0;

        internal string FormatCountLabel((int, string) compte) => $"{compte.Item2}{StringResources.GetString197()}{compte.Item1}";

        internal bool HasPositiveEntry((int, string) compte) => compte.Item1 > 0;

        internal string FormatCountEntry((int, string) compte) => $"{compte.Item2}{StringResources.GetString197()}{compte.Item1}";

        internal (TaskNode, int) PairWithDepth(TaskNode noeud, int rang) => (noeud, rang);

        internal int GetPairDepth((TaskNode, int) x) => x.Item2;

        internal string[] SplitOnColon(string texte) => texte.Split(':', StringSplitOptions.None);

        internal bool HasTwoParts(string[] parties) => parties.Length == 2;

        /// <summary>
        /// A node with children is flattened from a DescendantSource built on it, and each
        /// resulting node is paired through the walker's BuildPair. Otherwise a DescendantSource is
        /// built from the pair of the node and null.
        /// </summary>
        internal IEnumerable<(TaskNode, TaskNode)> WalkChildPairs(TaskNode noeud)
        {
            var marcheur = new ChildPairWalker();
            marcheur.Branche = noeud;
            if (marcheur.Branche.Enfants.Count != 0)
            {
                return FlattenNodes(new DescendantSource<TaskNode>(marcheur.Branche)).Select(marcheur.BuildPair);
            }
            return new DescendantSource<(TaskNode, TaskNode)>((marcheur.Branche, null));
        }

        internal bool IsNotPrefixed((string, string) paire) => !paire.Item2.StartsWith(StringResources.GetString11498());

        /// <summary>
        /// Trailing ellipsis characters, dots and spaces are trimmed, so "Idée…" becomes "Idée".
        /// </summary>
        internal string GetPairTitle((TaskNode, TaskNode) paire) => paire.Item1.Court.TrimEnd('…', '.', ' ');

        internal bool HasPositiveTally((int, string) compte) => compte.Item1 > 0;

        internal string FormatTally((int, string) compte) => $"{compte.Item2}{StringResources.GetString197()}{compte.Item1}";

        /// <summary>
        /// Flattens the node's children when it has any; otherwise it builds a DescendantSource on
        /// the node itself.
        /// </summary>
        internal IEnumerable<TaskNode> GetChildrenOrSelf(TaskNode noeud)
        {
            if (noeud.Enfants.Count != 0)
            {
                return FlattenNodes(noeud.Enfants);
            }
            return new DescendantSource<TaskNode>(noeud);
        }

        internal (TaskNode, int) PairItemWithDepth(TaskNode noeud, int rang) => (noeud, rang);

        internal int GetPairDepthValue((TaskNode, int) x) => x.Item2;

        internal TaskNode GetPairItem((TaskNode, int) x) => x.Item1;

        internal bool IsFlagged((Rectangle, bool) x) => x.Item2;
    }

    /// <summary>
    /// Holds the values that the toggle and draw callbacks for one idea card need, filled in before
    /// those callbacks run.
    /// </summary>
    private sealed class CardCapture
    {
        public MindMapView owner;
        public TaskNode idee;
        public bool montrees;
        public Graphics graphics;
        public Rectangle zone;
        public string texte;

        internal void Toggle()
        {
            // Passes the stored `montrees` flag, so the open state it sets is the one chosen when
            // the capture was filled in.
            owner.SetIdeaOpen(idee, montrees);
        }

        internal void Draw()
        {
            DrawRoundedRect(graphics, zone, Color.FromArgb(46, 46, 54), Color.FromArgb(84, 84, 96));
            TextCapture.DrawText(graphics, texte, Fonts.Petite, zone, Palette2.TexteDiscret,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Matches a zone that belongs to this exact idea object, by reference, and has no action
    /// attached.
    /// </summary>
    private sealed class ActionMatcher
    {
        public TaskNode idee;

        internal bool MatchesItem((Rectangle, Project, TaskNode, Action) zone) => ReferenceEquals(zone.Item3, idee) && zone.Item4 == null;
    }

    private sealed partial class CardContext
    {
        public Graphics Graphics;
        public MindMapView Owner;
        public Font policeTexte;
        public int Left;
        public int Top;
        public int Width;
        public Font policeTitreSection;
        public TaskNode idee;
        public TaskNode parent;
        public Project Projet;
        public Config2 derniere;
        public Project autre;

        /// <summary>
        /// Returns the height the text takes: for a single line, the font height plus 2; otherwise,
        /// the height measured with word wrap at a width of at least 20 and a height limit of 2000.
        /// When Graphics is null the text is only measured, so the same code can compute layout
        /// heights without drawing.
        /// </summary>
        internal int DrawWrappedText(string texte, Font police, Color couleur, int gauche, int haut, int largeur, bool uneLigne = false)
        {
            int hauteur = uneLigne
                ? police.Height + 2
                : TextRenderer.MeasureText(texte, police, new Size(Math.Max(20, largeur), 2000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            if (Graphics != null)
            {
                TextCapture.DrawText(Graphics, texte, police, new Rectangle(gauche, haut, largeur, hauteur), couleur,
                    uneLigne
                        ? TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis
                        : TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            }
            return hauteur;
        }

        /// <summary>
        /// Registers a clickable rectangle and its action in the owner's `zonesFiche` list, which
        /// GetFieldLabelWidth also counts.
        /// </summary>
        internal void AddFieldZone(Rectangle zone, Action action)
        {
            Owner.zonesFiche.Add((zone, action));
        }

        /// <summary>
        /// Returns the sparkle value for a key made from a resource prefix and the current zone
        /// count. Called before AddFieldZone, the count equals the index of the zone about to be
        /// added.
        /// </summary>
        internal float GetFieldLabelWidth(Rectangle zone)
        {
            return Owner.GetSparkle(StringResources.GetString277() + Owner.zonesFiche.Count.ToString());
        }
    }
}
