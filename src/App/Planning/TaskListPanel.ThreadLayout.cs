using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AiSelection;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskListPanel : Panel
{
    // -------------------------------------------------- Le contenu d'un bloc

    /// <summary>
    /// La pastille du bloc : le nombre de tâches séparées qui ont été revues, et ce
    /// qu'elles ont donné ; ou null quand il n'y a rien à montrer.
    /// </summary>
    private (Color Couleur, string Texte)? GetStatusBadge(Config2 t)
    {
        // Thread heads and running tasks never carry a badge.
        if (chefsFil.ContainsKey(t) || orchestrateur.IsRunning(t)) return null;

        var recettages = TaskOrchestrator.GetSeparatedTasks(Projet, t)
            .Where(r => r != t && !r.Finie).ToList();
        if (recettages.Count == 0) return null;

        var vus = recettages.Select(r => TaskSummary.BuildTaskState(orchestrateur, Projet, r)).ToList();
        int limites = vus.Count(r => r.Travaille);
        // With no split task at its limit, the badge only shows once the task is done, and never
        // for a failed task that is not yet finished.
        if (limites == 0 && (!TaskOrchestrator.IsDone(t) || t.Statut == JobState.Echec && !t.Finie))
            return null;

        int reussis = vus.Count(r => r.Fini);
        int echoues = vus.Count(r => r.Echec);
        int renforces = vus.Count(r => r.Pause);
        // Whatever is neither passed, at its limit, failed nor reinforced counts as simple. For
        // example, 5 reviews with 2 passed, 1 at its limit, 1 failed and 0 reinforced leave 1
        // simple.
        int simples = vus.Count - reussis - limites - echoues - renforces;

        string Partie(int nombre, string libelle)
            => StringResources.GetString314() + nombre + StringResources.GetString197() + Translator.Translate(libelle);

        string texte = StringResources.awG() + vus.Count + StringResources.GetString197()
            + Translator.Translate(vus.Count > 1 ? StringResources.BDk() : StringResources.BDK());
        // A review counts as resolved only when every review passed or was reinforced; one failure
        // rules this out.
        bool resume = reussis + renforces == vus.Count && echoues == 0;
        string detail;
        if (!resume)
        {
            detail = string.Concat(
                texte,
                Partie(reussis, reussis > 1 ? StringResources.II() : StringResources.Ih()),
                limites > 0 ? Partie(limites, StringResources.dc()) : StringResources.GetString138(),
                simples > 0 ? Partie(simples, StringResources.dC()) : StringResources.GetString138(),
                renforces > 0 ? Partie(renforces, StringResources.dR()) : StringResources.GetString138(),
                echoues > 0 ? Partie(echoues, echoues > 1 ? StringResources.IJ() : StringResources.Ia()) : StringResources.GetString138());
        }
        else if (renforces != 0)
        {
            detail = texte
                + Partie(reussis, reussis > 1 ? StringResources.II() : StringResources.Ih())
                + Partie(renforces, StringResources.dR());
        }
        else
        {
            detail = texte + (vus.Count > 1
                ? StringResources.dB() + Translator.Translate(StringResources.BPR())
                : StringResources.dB() + Translator.Translate(StringResources.Ih()));
        }

        // Colour precedence is failure, then limit, then resolved, so a single failed review turns
        // the badge red whatever the others did.
        return (echoues > 0 ? Palette2.Rouge
              : limites > 0 ? Palette2.Bleu
              : resume ? Palette2.Vert
              : Palette2.TexteDiscret, detail);
    }

    /// <summary>La position dans le fil de la ligne donnée, ou null hors de la liste.</summary>
    private ThreadGroupKey? GetTimePosition(int index)
    {
        if (index < 0 || index >= filCourant.Count) return null;
        return GetGroupAt(filCourant, index);
    }

    // ============================================================= Les blocs

    /// <summary>Les tâches représentées, dans l'ordre du fil.</summary>
    private IReadOnlyList<Config2> TachesDuFil => filCourant;

    /// <summary>Vrai quand la ligne est la première d'une tâche représentée (elle porte l'en-tête).</summary>
    private bool IsChainStart(IReadOnlyList<Config2> visibles, int index) => debutsFil.Contains(index);

    /// <summary>La hauteur de l'en-tête d'un fil.</summary>
    private int HauteurEnTete => ZoomState.ScaleValue(26);

    /// <summary>
    /// La hauteur réelle d'une ligne : le bloc, + l'en-tête d'un fil, + l'historique de la tâche.
    /// </summary>
    private int GetRowHeight(int i)
    {
        var liste = TachesDuFil;
        // An index outside the list falls back to a fixed height rather than throwing.
        if (i < 0 || i >= liste.Count) return ZoomState.ScaleValue(60);
        // A row collapsed behind other rows is 20 units taller than a normal row, before the
        // header and history are added.
        return (IsFullCard(liste[i]) ? ZoomState.ScaleValue(62) : ZoomState.ScaleValue(42))
            + (IsChainStart(liste, i) ? HauteurEnTete : 0)
            + GetHistoryHeight(liste[i]);
    }

    // ============================================================= Le filament et ses branches

    /// <summary>
    /// Calcule, pour chaque tâche du fil, la colonne qu'elle occupe, la tâche dont elle vient
    /// et les débuts de chaque tâche représentée.
    /// </summary>
    private void BuildLayout(List<Config2> tâches)
    {
        placesFil = [];
        courbesFil = [];
        origineFil = [];
        debutsFil = [];
        nombresFil = [];
        var vu = new HashSet<ThreadGroupKey>();
        for (int i = 0; i < tâches.Count; i++)
        {
            var cle = GetGroupAt(tâches, i);
            // HashSet.Add returns true only the first time a group is seen, so debutsFil holds the
            // first row of each group in list order.
            if (vu.Add(cle)) debutsFil.Add(i); // le premier bloc de chaque tâche représentée
            // Thread heads count only when they are collapsed behind, so an expanded head does not
            // add to its group's count.
            if (!chefsFil.ContainsKey(tâches[i]) || IsFullCard(tâches[i]))
                nombresFil[cle] = nombresFil.GetValueOrDefault(cle) + 1;
        }

        var rangs = new Dictionary<string, int>();
        for (int i = 0; i < tâches.Count; i++) rangs[tâches[i].Id] = i;
        var emprunt = new Dictionary<string, Config2>(); // tâche séparée → la tâche qui l'a séparée
        foreach (var propre in tâches)
            foreach (var id in propre.Separees) emprunt.TryAdd(id, propre);

        for (int i = 0; i < tâches.Count; i++)
        {
            var ligne = tâches[i];
            // Every row sits on column 0, and colonnesFil is fixed at 1, so no branch columns are
            // used by this layout.
            placesFil[ligne] = (0, null);

            if (chefsFil.ContainsKey(ligne)) continue;
            // A split task points back to the task that split it, unless that task sits on the
            // same row. The split link takes priority over the parent link.
            if (emprunt.TryGetValue(ligne.Id, out var auteur) && rangs.TryGetValue(auteur.Id, out var rang))
                if (rang != i) { origineFil[ligne] = auteur; continue; }

            var parent = ligne.Parent;
            // A parent link is only shown when the parent is more than one row away, since a
            // neighbouring row is already visibly joined by the rail.
            if (parent != null && rangs.TryGetValue(parent, out int origine) && Math.Abs(origine - i) > 1)
                origineFil[ligne] = tâches[origine];
        }

        // Le tuyau : un seul segment qui traverse toutes les lignes.
        traitsFil = tâches.Count == 0 ? []
            : [(0, 0.5, tâches.Count)];

        colonnesFil = 1;
    }

    /// <summary>
    /// Le libellé d'origine d'une tâche : le nom de la tâche dont elle vient, ou null.
    /// </summary>
    private string GetOriginLabel(Config2 t)
    {
        if (!origineFil.TryGetValue(t, out var origine)) return null;
        var venue = origine.Separees.Contains(t.Id)
            ? Translator.Translate(StringResources.BPS())
            : Translator.Translate(StringResources.BPr());
        return venue + TextFormatter.Truncate(origine.Titre, 28) + StringResources.fV();
    }

    /// <summary>
    /// L'abscisse d'une colonne du filament, au plus la quatrième.
    /// </summary>
    private int GetColumnX(Rectangle zone, int colonne)
    {
        int premier = zone.X + ZoomState.ScaleValue(14);
        // The column is clamped to 3, so columns past the fourth share its x position instead of
        // spreading further right.
        return premier + Math.Min(colonne, 3) * ZoomState.ScaleValue(14);
    }

    /// <summary>L'abscisse de la dernière colonne du filament.</summary>
    private int GetLastColumnX(Rectangle zone) => GetColumnX(zone, colonnesFil - 1);

    /// <summary>La colonne du filament sur laquelle la tâche est posée.</summary>
    private int GetPlacementColumn(Config2 t)
    {
        if (!placesFil.TryGetValue(t, out var place)) return 0;
        return place.Item1;
    }

    /// <summary>
    /// Trace, pour une ligne, le libellé du fil quand la ligne en est le début, les segments
    /// du tuyau qui la traversent et les courbes des branches qui partent d'elle.
    /// </summary>
    private void DrawChainLines(Graphics graphics, Rectangle zone, IReadOnlyList<Config2> visibles, int index, float yNoeud)
    {
        float ScaleToY(double part) => zone.Y + (float)(part * zone.Height);

        if (IsChainStart(visibles, index))
        {
            string libelle = GetTimeLabel(visibles, GetGroupAt(visibles, index));
            TextRenderer.DrawText(graphics, libelle, Fonts.Get(StringResources.GetString164(), 8.5f, FontStyle.Regular),
                new Point(GetLastColumnX(zone) + ZoomState.ScaleValue(14), zone.Y + ZoomState.ScaleValue(6)), Palette2.TexteDiscret,
                TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsTranslateTransform);
        }

        using Pen pen = new(Color.FromArgb(78, 78, 84), 2);
        // Each entry of traitsFil is (column, start, end) in row units; the part overlapping
        // [index, index+1) is clipped to this row. For example, the single segment (0, 0.5, n)
        // draws from mid-row on row 0 and across the full height on every later row.
        foreach (var (s, debut, fin) in traitsFil)
        {
            // The start and end may be fractional, so the clipped span is mapped to a 0..1
            // fraction of the row height by ScaleToY.
            double haut = Math.Max(debut, index);
            double bas = Math.Min(fin, index + 1);
            // Rows outside the segment, or touching it only at an edge, get no stroke.
            if (bas <= haut) continue;
            // Column 0 keeps the neutral grey of the pen; branch columns take their own colour.
            pen.Color = s == 0 ? Color.FromArgb(78, 78, 84) : GetChainColor(s);
            graphics.DrawLine(pen, GetColumnX(zone, s), ScaleToY(haut - index),
                                   GetColumnX(zone, s), ScaleToY(bas - index));
        }

        // Une courbe par branchement, sur la ligne d'où elle part.
        foreach (var (_, de, vers) in courbesFil.Where(c => c.Item1 == index))
        {
            using Pen brancheStylo = new(GetChainColor(vers), 2);
            float xDepart = GetColumnX(zone, de);
            float xFin = GetColumnX(zone, vers);
            // The curve bends at the midpoint between the node and the bottom of the row, which
            // gives a vertical S-shape from the source column down into the target column.
            float moitie = yNoeud + (zone.Bottom - yNoeud) / 2;
            graphics.DrawBezier(brancheStylo, xDepart, yNoeud, xDepart, moitie, xFin, moitie, xFin, zone.Bottom);
        }
    }

    /// <summary>Le libellé d'en-tête d'un fil, selon sa position dans le temps.</summary>
    private string GetTimeLabel(IReadOnlyList<Config2> visibles, ThreadGroupKey cle)
    {
        int nombre = nombresFil.GetValueOrDefault(cle);
        switch (cle)
        {
            case ThreadGroupKey.Avant:
                return Translator.Translate(StringResources.BPs()) + StringResources.GetString314() + nombre;
            case ThreadGroupKey.Maintenant:
                // The blocked wording applies only when some visible task is blocked; otherwise a
                // plain label is used without the count.
                if (visibles.Any(IsBlocked))
                    return nombre <= 1
                        ? Translator.Translate(StringResources.VT())
                        : Translator.Translate(StringResources.BPT() + nombre + StringResources.BPt());
                return Translator.Translate(StringResources.BPU());
            default:
                return Translator.Translate(StringResources.BPu() + nombre + StringResources.BPV());
        }
    }

    /// <summary>La couleur d'une colonne de branche.</summary>
    private static Color GetChainColor(int colonne)
    {
        switch (colonne)
        {
            case 1: return Color.FromArgb(110, 150, 220);
            case 2: return Color.FromArgb(170, 130, 210);
            default: return Color.FromArgb(200, 160, 90);
        }
    }

    /// <summary>
    /// Dessine une ligne de la liste : le filament, le fond du bloc, le point de la tâche,
    /// la flèche de fin de ligne, le titre, le temps écoulé et la ligne de détail.
    /// </summary>
    private void DrawItem(Graphics graphics, DrawItemEventArgs e, Config2 t, IReadOnlyList<Config2> visibles)
    {
        bool selectionne = (e.State & DrawItemState.Selected) != 0;

        var pastille = GetStatusBadge(t);
        var (couleur, notation) = pastille ?? GetTaskStatusStyle(t);

        // L'espace réel du bloc, en-tête déduit.
        int haut = e.Bounds.Y + (IsChainStart(visibles, e.Index) ? HauteurEnTete : 0);
        var bloc = new Rectangle(e.Bounds.X, haut, e.Bounds.Width, e.Bounds.Bottom - haut);
        float yNoeud = bloc.Y + bloc.Height / 2f;

        // Les traits du filament, dessinés en premier : le fond du bloc passe par-dessus.
        DrawChainLines(graphics, e.Bounds, visibles, e.Index, yNoeud);

        int gauche = GetLastColumnX(e.Bounds) + GetIndentation(t);
        float zoneNoeud = DrawConnector(graphics, e.Bounds, visibles, e.Index, yNoeud, GetColumnX(e.Bounds, GetPlacementColumn(t)));
        double durée = liste.GetHighlight(e.Index);
        var case_ = new RectangleF(gauche + ZoomState.ScaleValue(14), bloc.Y + 2, bloc.Right - gauche - ZoomState.ScaleValue(20), bloc.Height - 4);

        using (var chemin = CreateRoundedPath(case_, ZoomState.ScaleValue(8)))
        {
            using var fond = new SolidBrush(selectionne ? Color.FromArgb(40, 54, 78)
                : BlendColors(Palette2.FondBloc, Color.White, 0.025 + 0.05 * durée));
            graphics.FillPath(fond, chemin);

            if (selectionne)
            {
                using var traitBleu = new Pen(Color.FromArgb(160, Palette2.Bleu), 1.2f);
                graphics.DrawPath(traitBleu, chemin);
            }
            else if (durée > 0.01)
            {
                using var traitCr = new Pen(Color.FromArgb((int)(50 * durée), Color.White), 1);
                graphics.DrawPath(traitCr, chemin);
            }
        }

        // Effacer le filament sous le point, puis dessiner le point.
        int taille = ZoomState.ScaleValue(16);
        // The disc is 2 pixels larger on each side than the marker, and it blanks the rail stroke
        // behind the node.
        using (var efface = new SolidBrush(Palette2.FondBloc))
            graphics.FillEllipse(efface, zoneNoeud - taille / 2f - 2, yNoeud - taille / 2f - 2, taille + 4, taille + 4);
        DrawStatusIcon(graphics, new RectangleF(zoneNoeud - taille / 2f, yNoeud - taille / 2f, taille, taille), t, couleur, liste.Phase);

        // -------------------------------------------------- la flèche de fin de ligne

        int textX = (int)case_.X + ZoomState.ScaleValue(10);
        int flecheFin = (int)case_.Right - ZoomState.ScaleValue(8);
        // The contrast state matches the title's brighter colour: the row is selected or
        // highlighted above 0.3.
        bool contraste = selectionne || durée > 0.3;

        if (CanCollapse(t))
        {
            DrawChevron(graphics, t, flecheFin - LargeurFleche / 2f, yNoeud, contraste);
        }
        else
        {
            float cote = ZoomState.ScaleValue(4) * 0.9f, cx = flecheFin - LargeurFleche / 2f;
            using var crayon = new Pen(contraste ? Palette2.Texte : Color.FromArgb(110, 110, 116), Math.Max(1.6f, ZoomState.ScaleValue(2) * 0.8f))
            { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            graphics.DrawLines(crayon, [new PointF(cx - cote / 2, yNoeud - cote), new PointF(cx + cote / 2, yNoeud), new PointF(cx - cote / 2, yNoeud + cote)]);
        }

        // The arrow's width is reserved before the finish button, which returns the new right edge
        // for the text.
        flecheFin -= LargeurFleche;
        flecheFin = DrawFinishButton(graphics, e, t, flecheFin);

        // -------------------------------------------------- Le contenu d'un bloc

        var gras = Fonts.Get(StringResources.GetString162(), 9.5f, FontStyle.Regular);
        var fin = Fonts.Get(StringResources.GetString162(), 8f, FontStyle.Regular);
        string quand = GetAgeLabel(t);
        // An empty relative time takes no width, so the title can use the whole line.
        int largeurQuand = quand == StringResources.GetString138() ? 0
            : TextRenderer.MeasureText(graphics, quand, fin, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + ZoomState.ScaleValue(6);
        // Automatic messages are not counted as exchanges.
        int echanges = t.Echanges.Count(x => !TaskOrchestrator.IsAutoMessage(x));
        string detail = Translator.Translate(notation) + BuildSummary(t)
            + (echanges > 0 ? StringResources.GetString314() + TextFormatter.FormatCount(echanges, StringResources.BPv()) : StringResources.GetString138());

        int yTitre = (int)(bloc.Y + (bloc.Height - gras.Height - fin.Height) / 2f);
        // The title width is floored at 0 so a narrow row never yields a negative rectangle.
        TextRenderer.DrawText(graphics, t.Titre, gras, new Rectangle(textX, yTitre, Math.Max(0, flecheFin - textX - largeurQuand), gras.Height),
            selectionne || durée > 0.3 ? Palette2.Texte : Color.FromArgb(222, 222, 224),
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.PreserveGraphicsTranslateTransform);
        if (quand != StringResources.GetString138())
        {
            TextRenderer.DrawText(graphics, quand, fin, new Rectangle(flecheFin - largeurQuand, yTitre + 2, largeurQuand, fin.Height), Palette2.TexteDiscret,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.Right
                | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsTranslateTransform);
        }
        DrawTaskText(graphics, t, detail, fin, new Rectangle(textX, yTitre + gras.Height, flecheFin - textX, fin.Height), Color.FromArgb(215, couleur));
    }

    /// <summary>
    /// Écrit la ligne de détail d'une tâche, suivie, quand elle en a une, de la tâche dont elle vient.
    /// </summary>
    private void DrawTaskText(Graphics graphics, Config2 t, string texte, Font police, Rectangle zone, Color couleur)
    {
        string origine = GetOriginLabel(t);
        if (origine != null)
        {
            string debut = texte + StringResources.GetString314();
            // The leading text is capped at the zone width; the origin label gets only what
            // remains.
            int largeur = Math.Min(zone.Width, TextRenderer.MeasureText(graphics, debut, police, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
            var zoneDebut = zone;
            zoneDebut.Width = largeur;
            TextRenderer.DrawText(graphics, debut, police, zoneDebut, couleur,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsTranslateTransform);
            zone = new Rectangle(zone.X + largeur, zone.Y, Math.Max(0, zone.Width - largeur), zone.Height);
            // The origin is dropped rather than squeezed when fewer than 30 scaled pixels remain.
            if (zone.Width > ZoomState.ScaleValue(30))
            {
                TextRenderer.DrawText(graphics, origine, police, zone, Color.FromArgb(140, 175, 235),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsTranslateTransform);
            }
            return;
        }
        TextRenderer.DrawText(graphics, texte, police, zone, couleur,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.PreserveGraphicsTranslateTransform);
    }

    /// <summary>Dessine une ligne de la liste dans un tampon, pour éviter le scintillement.</summary>
    private void HandleDrawItem(object sender, DrawItemEventArgs e)
    {
        // The list can raise DrawItem with index -1 or a stale index while its items change.
        if (e.Index < 0 || e.Index >= liste.Items.Count) return;
        using BufferedGraphics tampon = BufferedGraphicsManager.Current.Allocate(e.Graphics, e.Bounds);
        DrawRow(tampon.Graphics, e);
        // The row is composed off-screen and copied in one step.
        tampon.Render(e.Graphics);
    }
}
