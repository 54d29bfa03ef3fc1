/*
 * Shared colours for the dark interface, the window icon, the font family names and one factory
 * for bar buttons. GaugeColor maps a percentage to a colour: 95 and above gives Rouge, 80 up to 95
 * gives Orange, anything lower gives Vert, so 85 comes out orange. CreateBarButton returns a
 * RoundedButton, whose own painting uses the BackColor, ForeColor and border colour set here.
 * Every alias at the end calls one of those two methods with the same arguments.
 */
using Resources;

namespace App.Planning;

/// <summary>
/// Couleurs et dessin communs des boutons.
/// </summary>
static class Palette2
{
    public static readonly Color Fond = Color.FromArgb(30, 30, 30);
    public static readonly Color FondBloc = Color.FromArgb(44, 44, 44);
    public static readonly Color Piste = Color.FromArgb(64, 64, 64);
    public static readonly Color Texte = Color.FromArgb(235, 235, 235);
    public static readonly Color TexteDiscret = Color.FromArgb(160, 160, 160);
    public static readonly Color Vert = Color.FromArgb(67, 160, 71);
    public static readonly Color Orange = Color.FromArgb(245, 150, 30);
    public static readonly Color Rouge = Color.FromArgb(229, 72, 72);
    public static readonly Color Gris = Color.FromArgb(96, 96, 96);
    public static readonly Color Bleu = Color.FromArgb(66, 133, 244);
    public static readonly Color Barre = Color.FromArgb(22, 22, 22);
    public static readonly Color Selection = Color.FromArgb(62, 62, 66);

    /// <summary>
    /// The resource stream is asserted non-null, so a missing resource name fails while the class's
    /// static fields are first initialised, not at a later use of the icon.
    /// </summary>
    public static readonly Icon Icone = new(typeof(Palette2).Assembly.GetManifestResourceStream(StringResources.IconResourceName())!);

    /// <summary>Couleur d'une jauge selon où elle est tombée.</summary>
    public static Color GaugeColor(double aa) => aa >= 95 ? Rouge : aa >= 80 ? Orange : Vert;

    /// <summary>Bouton de barre, rectangle arrondi du même traitement partout.</summary>
    public static Button CreateBarButton(string aa, int ab, EventHandler ac)
    {
        // Only the width comes from the caller. The height of 34 and the 8-pixel right margin keep
        // buttons in a row the same size and evenly spaced.
        RoundedButton ad = new()
        {
            Text = aa,
            Size = new(ab, 34),
            Margin = new(0, 0, 8, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = FondBloc,
            ForeColor = Texte,
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderColor = Gris }
        };
        // The caller's handler is attached before the button is returned, so it can't miss an
        // early click.
        ad.Click += ac;
        return ad;
    }

    /// <summary>Famille des titres et famille du corps, pour les polices faites sur place.</summary>
    public static string Police => StringResources.GetString164();
    /// <summary>
    /// Police is the family for headings and PoliceCorps the one for body text.
    /// </summary>
    public static string PoliceCorps => StringResources.GetString162();

    // ---- the same helpers under the names their callers use ----

    public static Color ColorFor(double aa) => GaugeColor(aa);
    /// <summary>
    /// These aliases add no behaviour of their own.
    /// </summary>
    public static Button CreateButton(string aa, int ab, EventHandler ac) => CreateBarButton(aa, ab, ac);
    public static Button Bouton(string aa, int ab, EventHandler ac) => CreateBarButton(aa, ab, ac);
    public static Button CreerBouton(string aa, int ab, EventHandler ac) => CreateBarButton(aa, ab, ac);
    public static Button BoutonCompact(string aa, int ab, EventHandler ac) => CreateBarButton(aa, ab, ac);
    public static Button Action(string aa, int ab, EventHandler ac) => CreateBarButton(aa, ab, ac);
}
