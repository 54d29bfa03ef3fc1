using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>Bande de temps des projets et sa légende, aux couleurs canoniques de chaque projet.</summary>
internal static class ChartRenderer
{
    /// <summary>Couleur grise des sessions hors projet.</summary>
    public static readonly Color CouleurHors = Color.FromArgb(120, 120, 130);

    /// <summary>Couleur d'un projet pour les palettes : la grise des sessions hors projet, sinon
    /// sa couleur choisie, et sinon une teinte déterministe du nom.</summary>
    public static Color GetProjectColor(string dossier, IEnumerable<Project> projets)
    {
        // Sessions outside any project share one fixed grey, so they never take a colour from the
        // palette.
        if (dossier == StringResources.GetString138()) return CouleurHors;
        // The folder is matched without regard to case, so "Foo" and "foo" count as the same
        // project.
        var projet = projets.FirstOrDefault(p => string.Equals(p.Dossier, dossier, StringComparison.OrdinalIgnoreCase));
        if (projet != null && LanguageIcons.FindColor(projet) is { } couleur) return couleur;
        // Fallback colour: a hash of the lowercased name, so a project without a chosen colour
        // keeps the same hue on every run and in every casing.
        var hash = 0;
        foreach (var caractere in dossier.ToLowerInvariant())
            hash = hash * 31 + caractere;
        // Masking off the sign bit keeps the index non-negative after the hash wraps.
        return LanguageIcons.Palette[(hash & 0x7fffffff) % LanguageIcons.Palette.Length].Item3;
    }

    /// <summary>Libellé d'un projet pour les légendes : le libellé traduit des sessions hors
    /// projet, le nom sinon.</summary>
    public static string ResolveDossierLabel(string dossier, string nom)
        => dossier == StringResources.GetString138() ? Translator.Translate(StringResources.ahE()) : nom;

    /// <summary>Bande de temps des projets : ses tranches gauche→droite avec leur part, la part
    /// libre de la session et le curseur éventuel. Retourne ces tranches.</summary>
    public static List<(string Section, string Libelle, double Part, Color Couleur)> DrawBarChart(Graphics e, RectangleF rectangle, string? projetMarque, IEnumerable<Project> projets, double? curseur, Font policeParts, Font policeLibre)
    {
        var liste = projets.ToList();
        // Each slice's colour is resolved once here, so the legend built from the returned list
        // uses the same colours as the bar.
        List<(string Section, string Libelle, double Part, Color Couleur)> plages = UsageTracker.GetBreakdown().Select(r => (r.Item1, r.Item2, r.Item3, GetProjectColor(r.Item1, liste))).ToList();

        using (var fond = new SolidBrush(Palette2.Piste))
            EffortDialog.FillRounded(e, fond, rectangle, 6f);

        // The graphics state is saved before clipping so the restore below removes the rounded
        // clip. The cursor is drawn after the restore because it reaches outside the bar.
        var etat = e.Save();
        using (var trace = EffortDialog.RoundedPath(rectangle, 6f))
            e.SetClip(trace);

        var x = rectangle.Left;
        foreach (var plage in plages)
        {
            // Each part is clamped to 0–100 before it becomes a width. With a bar 400 wide, a part
            // of 25 gives 100.
            var largeur = (float)(rectangle.Width * Math.Clamp(plage.Part, 0, 100) / 100);
            // Slivers of 0.3 px or less are skipped, so they draw no fill, no separator and no
            // label, and they do not advance x.
            if (largeur <= 0.3f) continue;

            // Only the marked project is painted opaque. The others get alpha 205 so the marked
            // one stands out.
            using (var remplissage = new SolidBrush(projetMarque != null
                && string.Equals(plage.Section, projetMarque, StringComparison.OrdinalIgnoreCase)
                    ? plage.Couleur : Color.FromArgb(205, plage.Couleur)))
                e.FillRectangle(remplissage, x, rectangle.Top, largeur, rectangle.Height);
            // A line in the background colour at each slice's right edge separates neighbouring
            // slices.
            using var separateur = new Pen(Palette2.Fond, 1.5f);
            e.DrawLine(separateur, x + largeur, rectangle.Top, x + largeur, rectangle.Bottom);

            var pourcentage = plage.Part.ToString(StringResources.GetString236()) + StringResources.dj();
            var mesure = e.MeasureString(pourcentage, policeParts);
            // The percentage is drawn only if it fits inside the slice with 6 px to spare.
            // Otherwise the slice stays unlabelled.
            if (mesure.Width + 6 < largeur)
                e.DrawString(pourcentage, policeParts, Brushes.White,
                    x + (largeur - mesure.Width) / 2,
                    rectangle.Top + (rectangle.Height - mesure.Height) / 2);
            x += largeur;
        }

        // This is the width left after the slices, where the free share of the session is shown.
        var droite = rectangle.Right - x;
        if (plages.Count > 0)
        {
            if (UsageTracker.Session is { } session)
            {
                // The free share is 100 minus the session's used part, floored at 0, so an overrun
                // never shows a negative value.
                var texte = Translator.Translate(StringResources.ahe() + Math.Max(0, 100 - session.Item1).ToString(StringResources.GetString236()) + StringResources.dj());
                var taille = e.MeasureString(texte, policeLibre);
                // The free-share text is drawn only if it fits in the remaining space with a 10 px
                // margin.
                if (taille.Width + 10 < droite)
                {
                    using var pinceau = new SolidBrush(Palette2.TexteDiscret);
                    e.DrawString(texte, policeLibre, pinceau,
                        x + (droite - taille.Width) / 2,
                        rectangle.Top + (rectangle.Height - taille.Height) / 2);
                }
            }
        }
        e.Restore(etat);

        if (curseur is { } pourcent)
        {
            // The cursor position is clamped to the bar, so values outside 0–100 sit at an edge.
            var center = rectangle.Left + rectangle.Width * (float)(Math.Clamp(pourcent, 0, 100) / 100);
            using var pen = new Pen(Color.White, 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            e.DrawLine(pen, center, rectangle.Top - 3, center, rectangle.Bottom + 3);
            // A small triangle just below the bar points up at the cursor line.
            e.FillPolygon(Brushes.White, [new PointF(center - 5, rectangle.Bottom + 9), new PointF(center + 5, rectangle.Bottom + 9), new PointF(center, rectangle.Bottom + 3)]);
        }
        return plages;
    }

    /// <summary>Légende de la bande de temps, calcul et dessin en une passe : une pastille et
    /// un libellé pour chaque tranche, passage à la ligne dès qu'elle déborde de la largeur
    /// donnée. Retourne le curseur vertical où ce qui suit commence.</summary>
    public static float DrawLegend(Graphics e, List<(string Section, string Libelle, double Part, Color Couleur)> plages, float left, float top, float maxWidth, Font policeNormale, Font policeMarque, string? projetMarque)
    {
        // With no slices nothing is drawn, and the next content starts at the same top.
        if (plages.Count == 0) return top;
        var start = left;
        // "Ay" has both an ascender and a descender, so this gives a full line height for the
        // font.
        var hauteur = e.MeasureString("Ay", policeNormale).Height;
        foreach (var (section, libelle, part, couleur) in plages)
        {
            var marque = projetMarque != null && string.Equals(section, projetMarque, StringComparison.OrdinalIgnoreCase);
            // Ce qu'elle dit : le nom lisible et la part — jamais l'identifiant du dossier.
            var texte = ResolveDossierLabel(section, libelle) + StringResources.iy() + part.ToString(StringResources.dl()) + StringResources.dj();
            var police = marque ? policeMarque : policeNormale;
            // The extra 26 px leave room for the 10 px dot, the 4 px gap before the text and
            // spacing before the next entry.
            var largeur = e.MeasureString(texte, police).Width + 26;
            // An entry wraps only if it is not already first on its line. An entry wider than
            // maxWidth is still placed instead of wrapping forever.
            if (start + largeur > left + maxWidth && start > left)
            {
                start = left;
                top += hauteur + 4;
            }

            using (var pinceau = new SolidBrush(couleur))
                e.FillEllipse(pinceau, start, top + hauteur / 2 - 5, 10, 10);
            using (var pinceau = new SolidBrush(marque ? Palette2.Texte : Palette2.TexteDiscret))
                e.DrawString(texte, police, pinceau, start + 14, top);
            start += largeur;
        }
        // The returned top is below the last legend line, with 2 px of spacing.
        return top + hauteur + 2;
    }
}
