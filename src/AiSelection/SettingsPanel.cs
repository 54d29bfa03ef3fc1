/*
 * Builds a fixed list of setting rows (on/off switches, segmented choices, a 0–100 slider and a
 * link row), lays them out inside rounded section cards, draws them itself and turns mouse input
 * into setting changes. The constructor creates the rows, copies their values from AppSettings
 * through LoadSettings, then runs ComputeLayout, which computes every hit rectangle and sets the
 * control's size. Hit testing, hover tracking and painting all read the same rectangles stored on
 * each SettingRow. Changes leave the control through three events: Change for committed values,
 * Glisse for live slider moves during a drag, and Options for the link row. LoadSettings can be
 * called again to resync from settings without raising any event.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App.Drawing;
using Animation;
using ClaudeRunner;
using IdeaBoard2;
using App.Planning;
using Domain;
using Resources;

namespace AiSelection;

/// <summary>
/// Menu contextuel dessiné : cartes par section, interrupteurs coulissants, curseur de volume et
/// choix segmentés.
/// </summary>
internal sealed class SettingsPanel : Control
{
    /// <summary>
    /// Sections, dans l'ordre d'affichage, avec leur titre.
    /// </summary>
    private static readonly (string Cle, string Titre)[] Sections =
    [
        (StringResources.fJ(), StringResources.ByG()),
        (StringResources.Gp(), StringResources.Byg()),
        (StringResources.Ua(), StringResources.ByH())
    ];

    /// <summary>
    /// Dark palette for every drawn element; Carte is also the blend target used by Dim, so
    /// changing it also changes how inactive rows look.
    /// </summary>
    private static readonly Color Fond = Color.FromArgb(30, 30, 30);           // 0x1E1E1E, fond du menu
    private static readonly Color Carte = Color.FromArgb(36, 37, 42);          // 0x24252A, fond des cartes
    private static readonly Color BordCarte = Color.FromArgb(52, 53, 60);      // 0x34353C, contour discret
    private static readonly Color BordFond = Color.FromArgb(72, 72, 80);       // 0x484850, contour du panneau
    private static readonly Color Texte = Color.FromArgb(236, 236, 238);       // 0xECECEE
    private static readonly Color Aide = Color.FromArgb(176, 178, 186);        // 0xB0B2BA
    private static readonly Color TitreSection = Color.FromArgb(208, 210, 216); // 0xD0D2D8
    private static readonly Color Survol = Color.FromArgb(46, 47, 54);         // 0x2E2F36
    private static readonly Color Vert = Color.FromArgb(67, 160, 71);          // 0x43A047
    private static readonly Color VertClair = Color.FromArgb(95, 208, 104);    // 0x5FD068
    private static readonly Color VertFonce = Color.FromArgb(30, 52, 34);      // 0x1E3422
    private static readonly Color Eteint = Color.FromArgb(66, 67, 75);         // 0x42434B
    private static readonly Color Bouton = Color.FromArgb(196, 196, 202);      // 0xC4C4CA
    private static readonly Color CaseFond = Color.FromArgb(29, 30, 34);       // 0x1D1E22
    private static readonly Color CaseSurvol = Color.FromArgb(50, 51, 58);     // 0x32333A

    /// <summary>
    /// The kind of a row decides how it is hit-tested in HitTest, how much vertical space
    /// ComputeLayout gives it, and which drawing branch DrawRow takes.
    /// </summary>
    internal enum RowKind
    {
        /// <summary>
        /// Libellé à gauche, interrupteur coulissant à droite.
        /// </summary>
        Interrupteur,

        /// <summary>
        /// Libellé à gauche, cases mutuellement exclusives en dessous.
        /// </summary>
        Choix,

        /// <summary>
        /// Libellé, piste et valeur sur une même ligne.
        /// </summary>
        Curseur,

        /// <summary>
        /// Rangée cliquable qui ouvre les options.
        /// </summary>
        Lien
    }

    /// <summary>
    /// One setting row: its identity (key, section, kind, texts, choices) is fixed at construction,
    /// while its value, state flags and screen rectangles change at run time.
    /// </summary>
    internal sealed class SettingRow
    {
        public string Cle
        {
            get;
        }

        public string Section
        {
            get;
        }

        public RowKind Genre
        {
            get;
        }

        public string Titre
        {
            get;
        }

        public string? Aide
        {
            get;
        }

        public string[] Choix
        {
            get;
        }

        /// <summary>
        /// Meaning depends on Genre: 0 or 1 for a switch, a zero-based index into Choix for a
        /// choice row, 0 to 100 for the slider, and unused for the link row.
        /// </summary>
        public int Valeur
        {
            get;
            set;
        }

        /// <summary>
        /// Inactive rows are skipped by HitTest, refused by ActivateRow and SetRowValue, and
        /// painted dimmed; RefreshActiveRows switches this flag on the two rows that depend on the
        /// first switch.
        /// </summary>
        public bool Actif
        {
            get;
            set;
        }

        /// <summary>
        /// When true, DrawRow paints a translated badge just after the title text.
        /// </summary>
        public bool Nouveau
        {
            get;
            set;
        }

        /// <summary>
        /// Surface entière de la ligne, pour le survol.
        /// </summary>
        public Rectangle Zone;

        /// <summary>
        /// ZoneTitre, ZoneAide, Bascule, Piste and Cases are filled by ComputeLayout in control
        /// coordinates and read by HitTest and the drawing methods; each one only matters for the
        /// row kinds that use it.
        /// </summary>
        public Rectangle ZoneTitre;

        public Rectangle ZoneAide;

        public Rectangle Bascule;

        public Rectangle Piste;

        /// <summary>
        /// One rectangle per entry of Choix for choice rows; it stays empty for every other kind,
        /// so the loops over it in HitTest and DrawRow do nothing for those rows.
        /// </summary>
        public Rectangle[] Cases;

        public SettingRow(string cle, string section, RowKind genre, string titre, string? aide, string[] choix)
        {
            Cle = cle;
            Section = section;
            Genre = genre;
            Titre = titre;
            Aide = aide;
            Choix = choix;
            // Rows start enabled; LoadSettings then disables the dependent rows if the first
            // switch is off.
            Actif = true;
            Cases = [];
        }
    }

    /// <summary>
    /// Raised with a row key and its new value after a switch toggle, a choice click, the end of a
    /// slider drag, or a wheel step.
    /// </summary>
    public event Action<string, int>? Change;

    /// <summary>
    /// Raised with the slider value on press and on each value change while dragging; Change
    /// follows once, at mouse up.
    /// </summary>
    public event Action<int>? Glisse;

    /// <summary>
    /// Raised when the link row is activated, after the hosting drop-down, if there is one, has
    /// been closed.
    /// </summary>
    public event Action? Options;

    internal System.Collections.Generic.IReadOnlyList<SettingRow> Lignes => lignes;

    /// <summary>
    /// Rows in display order; this order is also the order used by hit testing and painting.
    /// </summary>
    private readonly System.Collections.Generic.List<SettingRow> lignes = new();
    /// <summary>
    /// Card rectangles and translated section titles, rebuilt by ComputeLayout and drawn behind the
    /// rows in OnPaint.
    /// </summary>
    private readonly System.Collections.Generic.List<(string Section, string Titre, Rectangle Zone)> cartes = new();
    /// <summary>
    /// Row and choice index under the mouse, reset to (null, -1) when the mouse leaves; for rows
    /// without cases the index is 0.
    /// </summary>
    private (SettingRow? Ligne, int Index) survol;
    /// <summary>
    /// Target captured at mouse down; a click only counts if mouse up hits the same row and the
    /// same index.
    /// </summary>
    private (SettingRow? Ligne, int Index) presse;
    /// <summary>
    /// True while the left button is held on the slider, between OnMouseDown and OnMouseUp.
    /// </summary>
    private bool glisse;

    internal bool Glisser => glisse;

    /// <summary>
    /// Scale factor taken from ZoomState: if ScaleValue(100) returns 150, every layout and drawing
    /// size is multiplied by 1.5.
    /// </summary>
    private static float Dpi => ZoomState.ScaleValue(100) / 100f;

    /// <summary>
    /// Layout sizes in unscaled pixels for a 380 px wide panel; ComputeLayout scales them with its
    /// local Px helper. Marge's value of 10 is also used as a plain number in LoadSettings and
    /// OnMouseWheel.
    /// </summary>
    private const int Largeur = 380;
    private const int Marge = 10;
    private const int Retrait = 14;
    private const int EnteteSection = 32;
    private const int EntreCartes = 6;
    private const int HauteurCase = 28;
    private const int HauteurLien = 38;
    private const int HautLigne = 7;
    private const int BasLigne = 8;

    /// <summary>
    /// Fonts and the tooltip belong to this control and are released in OnDisposed.
    /// </summary>
    private readonly Font police = new(StringResources.GetString162(), 10f);
    private readonly Font policeAide = new(StringResources.GetString162(), 9f);
    private readonly Font policeSection = new(StringResources.GetString164(), 9.5f);
    private readonly Font policeCase = new(StringResources.GetString162(), 9.5f);
    private readonly Font policeCaseChoisie = new(StringResources.GetString164(), 9.5f);
    private readonly Font policePastille = new(StringResources.GetString164(), 7f);
    private readonly ToolTip bulles = new() { ShowAlways = true };

    /// <summary>
    /// The rows must be grouped by section and added in the same order as Sections, because layout
    /// walks sections and then filters rows, while painting and hit testing walk the list directly.
    /// </summary>
    public SettingsPanel(AppSettings cfg, bool optionActive)
    {
        // Double-buffered user painting with a full redraw on resize, since every pixel is drawn
        // in OnPaint.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Fond;
        TabStop = false;
        lignes.Add(new SettingRow(StringResources.ge(), StringResources.fJ(), RowKind.Interrupteur, Translate(StringResources.BYn()), Translate(StringResources.BYO()), Array.Empty<string>()));
        // The five choices for this row match LoadSettings, which clamps the stored count to 1..5
        // and subtracts 1 to get the index.
        lignes.Add(new SettingRow(StringResources.gf(), StringResources.fJ(), RowKind.Choix, Translate(StringResources.BYo()), null, new[] { StringResources.WU(), StringResources.Ws(), StringResources.WT(), StringResources.arg(), StringResources.BYP() }));
        // Ten choices, matching the 1..10 clamp (Marge) minus 1 in LoadSettings.
        lignes.Add(new SettingRow(StringResources.gG(), StringResources.fJ(), RowKind.Choix, Translate(StringResources.BYp()), Translate(StringResources.BYQ()), new[] { StringResources.WU(), StringResources.Ws(), StringResources.WT(), StringResources.arg(), StringResources.BYP(), StringResources.ajE(), StringResources.BYq(), StringResources.aje(), StringResources.BYR(), StringResources.BYr() }));
        lignes.Add(new SettingRow(StringResources.gE(), StringResources.Gp(), RowKind.Interrupteur, Translate(StringResources.gR()), Translate(StringResources.BYS()), Array.Empty<string>()));
        lignes.Add(new SettingRow(StringResources.gd(), StringResources.Gp(), RowKind.Interrupteur, Translate(StringResources.GP()), Translate(StringResources.BYs()), Array.Empty<string>()));
        lignes.Add(new SettingRow(StringResources.gg(), StringResources.Gp(), RowKind.Choix, Translate(StringResources.aot()), Translate(StringResources.BYT()), new[] { SpeechTextRules.ResolveVoiceName(StringResources.gK()), SpeechTextRules.ResolveVoiceName(StringResources.gL()), SpeechTextRules.ResolveVoiceName(StringResources.gk()) }));
        lignes.Add(new SettingRow(StringResources.gH(), StringResources.Ua(), RowKind.Choix, Translate(StringResources.BYt()), null, new[] { Translate(StringResources.aox()), Translate(StringResources.BYU()), Translate(StringResources.sl()) }));
        lignes.Add(new SettingRow(StringResources.gF(), StringResources.Ua(), RowKind.Curseur, Translate(StringResources.BYu()), null, Array.Empty<string>()));
        // The link row's zones are placed after all section cards by the code at the end of
        // ComputeLayout.
        lignes.Add(new SettingRow(StringResources.BIm(), StringResources.GetString138(), RowKind.Lien, Translate(StringResources.BYV()), null, Array.Empty<string>()));
        // Values must be loaded before the layout is computed; ComputeLayout then sets Size, which
        // triggers OnSizeChanged and the rounded clipping region.
        LoadSettings(cfg, optionActive);
        ComputeLayout();
        Disposed += OnDisposed;
    }

    /// <summary>
    /// Ligne d'une clé, ou null si elle est absente.
    /// </summary>
    internal SettingRow? FindRow(string cle) => lignes.FirstOrDefault(ligne => ligne.Cle == cle);

    /// <summary>
    /// Maps the stored delay string to a choice index: a match with gK gives 0, a match with gk
    /// gives 2, and any other value, including null, gives 1. These indexes line up with the three
    /// choices built from gK, gL and gk in the constructor.
    /// </summary>
    internal static int GetDelayIndex(AppSettings cfg)
    {
        return (cfg.ConversationDelai == StringResources.gK()) ? 0 : (cfg.ConversationDelai == StringResources.gk() ? 2 : 1);
    }

    internal static int GetSpeedIndex(AppSettings cfg)
    {
        return SpeechPlayer.SpeedFromLabel(cfg.ConversationVitesse);
    }

    /// <summary>
    /// Builds the translated summary text for a key and a value; any key other than the three
    /// handled here gives GetString138.
    /// </summary>
    internal static string FormatValueText(string cle, int valeur)
    {
        if (cle == StringResources.gg())
        {
            return Translator.Translate(StringResources.BYv() + ((valeur == 0) ? StringResources.sl() : ((valeur == 2) ? StringResources.sM() : StringResources.sm())));
        }
        if (cle == StringResources.gH())
        {
            return Translator.Translate(StringResources.BYw() + ((valeur == 1) ? StringResources.BYW() : ((valeur == 2) ? StringResources.gK() : StringResources.gm())));
        }
        if (cle == StringResources.gF())
        {
            // The slider text shows the value capped at 100, so 130 displays as 100; zero and
            // negative values use a separate text.
            return (valeur > 0) ? Translator.Translate(StringResources.BYX() + Math.Min(valeur, 100) + StringResources.dj()) : Translator.Translate(StringResources.BYx());
        }
        return StringResources.GetString138();
    }

    /// <summary>
    /// Joins a translated heading with the delay, speed and volume texts built from the given
    /// settings, without reading any row of this control, so it can be called without an instance.
    /// </summary>
    internal static string BuildSummary(AppSettings cfg)
    {
        return string.Join(StringResources.GetString242(), Translator.Translate(StringResources.BYY()), FormatValueText(StringResources.gg(), GetDelayIndex(cfg)), FormatValueText(StringResources.gH(), GetSpeedIndex(cfg)), FormatValueText(StringResources.gF(), Math.Clamp(cfg.ConversationVolume, 0, 100)));
    }

    /// <summary>
    /// Tooltip text for a row; for choice rows the index is the hovered case, not the selected
    /// value, so each case describes itself.
    /// </summary>
    internal string DescribeRow(SettingRow ligne, int index)
    {
        switch (ligne.Genre)
        {
            case RowKind.Interrupteur:
                return (ligne.Valeur == 1) ? LocalizeText(ligne.Titre + StringResources.BYZ()) : LocalizeText(ligne.Titre + StringResources.BYy());
            case RowKind.Curseur:
                return FormatValueText(ligne.Cle, ligne.Valeur) + StringResources.GetString242() + LocalizeText(StringResources.BYz());
            case RowKind.Lien:
                return LocalizeText(StringResources.ByA());
            default:
                string cle = ligne.Cle;
                if (cle == StringResources.gg())
                {
                    return FormatValueText(StringResources.gg(), index) + StringResources.GetString242() + LocalizeText((index == 0) ? StringResources.Bya() : ((index == 2) ? StringResources.ByB() : StringResources.Byb()));
                }
                if (cle == StringResources.gH())
                {
                    return FormatValueText(StringResources.gH(), index);
                }
                if (cle == StringResources.gf())
                {
                    // Indexes are shown one-based: index 2 is written as 3, while index 0 gets its
                    // own text.
                    return (index != 0) ? LocalizeText(StringResources.ByC() + (index + 1) + StringResources.Byc()) : LocalizeText(StringResources.ByD());
                }
                if (cle == StringResources.gG())
                {
                    return LocalizeText(StringResources.Byd() + (index + 1) + StringResources.ByE());
                }
                return ligne.Titre;
        }
    }

    /// <summary>
    /// While dragging, the tooltip follows the slider row whatever lies under the mouse; otherwise
    /// it follows the hovered row and case.
    /// </summary>
    private void UpdateToolTip()
    {
        SettingRow? curseur = glisse ? FindRow(StringResources.gF()) : null;
        (SettingRow? Ligne, int Index) cible = (curseur != null) ? (curseur, 0) : survol;
        string texte = (cible.Ligne != null) ? DescribeRow(cible.Ligne, cible.Index) : StringResources.GetString138();
        // SetToolTip is only called when the text really differs, so mouse moves that keep the
        // same target do not reset the tooltip.
        if ((bulles.GetToolTip(this) ?? StringResources.GetString138()) != texte)
        {
            bulles.SetToolTip(this, texte);
        }
    }

    /// <summary>
    /// Resyncs the row values from settings without raising Change, repainting only if something
    /// actually differed. This keeps the panel consistent when the settings are modified elsewhere.
    /// </summary>
    internal void LoadSettings(AppSettings cfg, bool optionActive)
    {
        bool change = false;
        Aligner(StringResources.ge(), cfg.ConversationPistes ? 1 : 0);
        Aligner(StringResources.gf(), Math.Clamp(cfg.ConversationPistesMax, 1, 5) - 1);
        Aligner(StringResources.gG(), Math.Clamp(cfg.ConversationPistesImportance, 1, Marge) - 1);
        Aligner(StringResources.gE(), cfg.ConversationVeille ? 1 : 0);
        Aligner(StringResources.gd(), optionActive ? 1 : 0);
        Aligner(StringResources.gg(), GetDelayIndex(cfg));
        Aligner(StringResources.gH(), GetSpeedIndex(cfg));
        // The slider is left alone during a drag so a reload does not snap it away from the mouse.
        if (!glisse)
        {
            Aligner(StringResources.gF(), Math.Clamp(cfg.ConversationVolume, 0, 100));
        }
        // The badge is shown only when both ConversationVeille and ConversationVeilleVue are
        // false.
        bool nouveau = !cfg.ConversationVeille && !cfg.ConversationVeilleVue;
        var veille = FindRow(StringResources.gE());
        if (null != veille && veille.Nouveau != nouveau)
        {
            veille.Nouveau = nouveau;
            change = true;
        }
        // A non-short-circuit OR, so RefreshActiveRows runs even when a change has already been
        // recorded.
        change = change | RefreshActiveRows();
        if (!change)
        {
            return;
        }
        Invalidate();
        UpdateToolTip();

        // Aligne une valeur sans passer par l'événement, et note le changement.
        void Aligner(string cle, int valeur)
        {
            SettingRow? ligne = FindRow(cle);
            if (null != ligne && ligne.Valeur != valeur)
            {
                ligne.Valeur = valeur;
                change = true;
            }
        }
    }

    /// <summary>
    /// The two rows gf and gG are enabled only while the ge switch is 1; if the ge row is missing,
    /// the null-conditional comparison is false and both rows are disabled. Returns whether any
    /// flag changed.
    /// </summary>
    private bool RefreshActiveRows()
    {
        bool allume = FindRow(StringResources.ge())?.Valeur == 1;
        bool change = false;
        foreach (SettingRow item in lignes.Where(ligne => ligne.Cle == StringResources.gf() || ligne.Cle == StringResources.gG()))
        {
            if (item.Actif != allume)
            {
                item.Actif = allume;
                change = true;
            }
        }
        return change;
    }

    /// <summary>
    /// Handles a click on a switch or on the link row; missing or inactive rows and other kinds are
    /// ignored.
    /// </summary>
    internal void ActivateRow(string cle)
    {
        SettingRow? ligne = FindRow(cle);
        if (null == ligne || !ligne.Actif)
        {
            return;
        }
        if (ligne.Genre == RowKind.Lien)
        {
            (Parent as ToolStripDropDown)?.Close(ToolStripDropDownCloseReason.ItemClicked);
            Options?.Invoke();
            return;
        }
        if (ligne.Genre != RowKind.Interrupteur)
        {
            return;
        }
        if (ligne.Valeur == 1)
        {
            ligne.Valeur = 0;
        }
        else
        {
            ligne.Valeur = 1;
        }
        if (cle == StringResources.gE())
        {
            // Toggling the gE row also removes its badge for the rest of the session.
            ligne.Nouveau = false;
        }
        // Toggling ge may enable or disable the dependent rows, so their state is recomputed
        // before the repaint and the event.
        RefreshActiveRows();
        Invalidate();
        UpdateToolTip();
        Change?.Invoke(cle, ligne.Valeur);
    }

    /// <summary>
    /// Sets a choice or slider value, clamped to the valid range (for example 7 on a three-choice
    /// row becomes 2, and 130 on the slider becomes 100), then repaints and raises Change. Callers
    /// are responsible for skipping unchanged values.
    /// </summary>
    internal void SetRowValue(string cle, int valeur)
    {
        SettingRow? ligne = FindRow(cle);
        if (null == ligne || !ligne.Actif || (ligne.Genre != RowKind.Choix && ligne.Genre != RowKind.Curseur))
        {
            return;
        }
        valeur = ((ligne.Genre == RowKind.Choix) ? Math.Clamp(valeur, 0, ligne.Choix.Length - 1) : Math.Clamp(valeur, 0, 100));
        ligne.Valeur = valeur;
        Invalidate();
        UpdateToolTip();
        Change?.Invoke(cle, valeur);
    }

    /// <summary>
    /// Distribue les surfaces cliquables à la largeur voulue (maquette : 380 px).
    /// </summary>
    private void ComputeLayout()
    {
        float echelle = Dpi;
        int largeur = Px(Largeur);
        // Height of one line of body text, measured once and reused for every title row.
        int hauteurTexte = TextRenderer.MeasureText(StringResources.Bye(), police, Size.Empty, TextFormatFlags.NoPadding).Height;
        int haut = Px(Marge);
        cartes.Clear();
        int gauche = Px(Marge) + Px(14f);
        int droite = largeur - Px(Marge) - Px(14f);
        foreach (var (cle, titre) in Sections)
        {
            int debutCarte = haut;
            haut += Px(EnteteSection);
            foreach (SettingRow item in lignes.Where(ligne => ligne.Section == cle))
            {
                int debutLigne = haut;
                haut += Px(HautLigne);
                // Switch rows give up Px(56) of text width so the title does not run under the 40
                // px switch.
                int largeurTexte = droite - gauche - ((item.Genre == RowKind.Interrupteur) ? Px(Retrait << 2) : 0);
                item.ZoneTitre = new Rectangle(gauche, haut, largeurTexte, hauteurTexte);
                if (item.Genre == RowKind.Curseur)
                {
                    int largeurTitre = TextRenderer.MeasureText(item.Titre, police, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                    int debutPiste = gauche + largeurTitre + Px(18f);
                    // The track starts 18 px after the measured title, is 20 px high and centred
                    // on the text line, and ends 62 px before the right edge to leave room for the
                    // value text drawn by DrawSlider; it is never narrower than 60 px.
                    item.Piste = new Rectangle(debutPiste, haut + hauteurTexte / 2 - Px(10f), Math.Max(Px(60f), droite - Px(62f) - debutPiste), Px(20f));
                }
                haut += hauteurTexte;
                if (item.Genre == RowKind.Choix)
                {
                    haut += Px(6f);
                    int nombre = item.Choix.Length;
                    int ecart = Px(4f);
                    // Cases share the width equally with 4 px gaps. At a scale of 1 with five
                    // choices: (332 − 16) / 5 = 63.2, so the cases are 63 wide at x = 24, 91, 158,
                    // 226 and 293.
                    float largeurCase = (droite - gauche - ecart * (nombre - 1)) / (float)nombre;
                    item.Cases = Enumerable.Range(0, nombre)
                        .Select(rang => new Rectangle((int)Math.Round((double)(gauche + rang * (largeurCase + ecart))), haut, (int)Math.Round((double)largeurCase), Px(HauteurCase)))
                        .ToArray();
                    haut += Px(HauteurCase);
                }
                string? aide = item.Aide;
                if (aide != null)
                {
                    haut += Px(4f);
                    // Help text is measured with word wrapping inside the title width, so long
                    // help text makes the row taller.
                    int hauteurAide = TextRenderer.MeasureText(aide, policeAide, new Size(largeurTexte, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height;
                    item.ZoneAide = new Rectangle(gauche, haut, largeurTexte, hauteurAide);
                    haut += hauteurAide;
                }
                haut += Px(BasLigne);
                // The hover zone spans x = 15 to 365 at a scale of 1, inside the card drawn from x
                // = 10 to 370.
                item.Zone = new Rectangle(Px(Marge) + Px(5f), debutLigne, largeur - 2 * Px(Marge) - Px(Marge), haut - debutLigne);
                if (item.Genre == RowKind.Interrupteur)
                {
                    // A 40 × 22 switch aligned to the right content edge and centred over the
                    // whole row height, including help text.
                    item.Bascule = new Rectangle(droite - Px(40f), debutLigne + (haut - debutLigne - Px(22f)) / 2, Px(40f), Px(22f));
                }
            }
            haut += Px(5f);
            cartes.Add((cle, Translate(titre), new Rectangle(Px(Marge), debutCarte, largeur - 2 * Px(Marge), haut - debutCarte)));
            haut += Px(EntreCartes);
        }
        SettingRow? lien = FindRow(StringResources.BIm());
        if (null != lien)
        {
            // The link row sits below the last card, moved up by 2 px, and is 38 px high; its
            // title leaves 40 px on the left for the icon and 30 px on the right for the chevron.
            lien.Zone = new Rectangle(Px(Marge), haut - Px(2f), largeur - 2 * Px(Marge), Px(HauteurLien));
            lien.ZoneTitre = new Rectangle(lien.Zone.X + Px(40f), lien.Zone.Y, lien.Zone.Width - Px(70f), lien.Zone.Height);
            haut = lien.Zone.Bottom + Px(Marge) - Px(2f);
        }
        // The control's height follows the content, so adding rows or help text grows the panel.
        Size = new Size(largeur, haut);

        // Scales and rounds to whole pixels; it captures echelle, so all sizes in one pass use the
        // same scale.
        int Px(float valeur) => (int)Math.Round((double)(valeur * echelle));
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Clips the control to a rounded rectangle with a 12 px scaled radius; sizes under 4 px
        // are skipped.
        if (base.Width >= 4 && base.Height >= 4)
        {
            using GraphicsPath path = ProviderIcons2.CreateRoundedPath(new RectangleF(0f, 0f, base.Width, base.Height), ZoomState.ScaleValue(12));
            Region = new Region(path);
        }
    }

    /// <summary>
    /// The first active row containing the point wins. Choice rows answer only inside a case and
    /// return its index, the slider answers inside its track grown by 6 scaled px, and other rows
    /// use their whole zone. Nothing found gives (null, -1).
    /// </summary>
    private (SettingRow? Ligne, int Index) HitTest(Point point)
    {
        foreach (SettingRow item in lignes)
        {
            if (item.Actif)
            {
                switch (item.Genre)
                {
                    case RowKind.Choix:
                        for (int rang = 0; rang < item.Cases.Length; rang++)
                        {
                            if (item.Cases[rang].Contains(point))
                            {
                                return (item, rang);
                            }
                        }
                        break;
                    case RowKind.Curseur:
                        if (Rectangle.Inflate(item.Piste, ZoomState.ScaleValue(6), ZoomState.ScaleValue(6)).Contains(point))
                        {
                            return (item, 0);
                        }
                        break;
                    default:
                        if (item.Zone.Contains(point))
                        {
                            return (item, 0);
                        }
                        break;
                }
            }
        }
        return (null, -1);
    }

    /// <summary>
    /// Maps an x position to 0..100 across the track minus 7 px at each end, where the knob centre
    /// can travel. For a track from 100 to 300 at a scale of 1, the span is 107..293, and x = 200
    /// gives 93 / 186 = 0.5, which is 50. Math.Max keeps the divisor at least 1.
    /// </summary>
    private int ValueFromX(SettingRow ligne, int x)
    {
        int debut = ligne.Piste.Left + ZoomState.ScaleValue(7);
        int fin = ligne.Piste.Right - ZoomState.ScaleValue(7);
        return (int)Math.Round((double)(Math.Clamp((x - debut) / (float)Math.Max(1, fin - debut), 0f, 1f) * 100f));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // During a drag, only the slider is updated, and Glisse fires only when the rounded value
        // changes.
        if (glisse)
        {
            SettingRow? curseur = FindRow(StringResources.gF());
            if (curseur != null)
            {
                int valeur = ValueFromX(curseur, e.X);
                if (valeur == curseur.Valeur)
                {
                    return;
                }
                curseur.Valeur = valeur;
                Invalidate();
                UpdateToolTip();
                Glisse?.Invoke(valeur);
                return;
            }
        }
        (SettingRow? Ligne, int Index) cible = HitTest(e.Location);
        Cursor = ((cible.Ligne == null) ? Cursors.Default : Cursors.Hand);
        // Repaints only when the hovered row or case changes, not on every move.
        if (!ReferenceEquals(cible.Ligne, survol.Ligne) || cible.Index != survol.Index)
        {
            survol = cible;
            Invalidate();
            UpdateToolTip();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (null != survol.Ligne)
        {
            survol = (null, -1);
            Invalidate();
            UpdateToolTip();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        presse = HitTest(e.Location);
        // A press on the slider starts a drag, jumps the value to the click position and captures
        // the mouse so moves and the release still arrive outside the control.
        if (presse.Ligne is { Genre: RowKind.Curseur } item)
        {
            glisse = true;
            base.Capture = true;
            item.Valeur = ValueFromX(item, e.X);
            Invalidate();
            UpdateToolTip();
            Glisse?.Invoke(item.Valeur);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        // Ending a drag releases capture and commits the final slider value through Change.
        if (glisse)
        {
            glisse = false;
            base.Capture = false;
            UpdateToolTip();
            SettingRow? curseur = FindRow(StringResources.gF());
            if (curseur != null)
            {
                Change?.Invoke(StringResources.gF(), curseur.Valeur);
            }
            return;
        }
        (SettingRow? Ligne, int Index) cible = HitTest(e.Location);
        (SettingRow? Ligne, int Index) depart = presse;
        presse = (null, -1);
        SettingRow? ligne = cible.Ligne;
        // Press and release must land on the same row and index, so moving away before releasing
        // cancels the click.
        if (ligne == null || !ReferenceEquals(ligne, depart.Ligne) || cible.Index != depart.Index)
        {
            return;
        }
        if (ligne.Genre == RowKind.Choix)
        {
            // Clicking the case that is already selected raises nothing.
            if (cible.Index != ligne.Valeur)
            {
                SetRowValue(ligne.Cle, cible.Index);
            }
        }
        else
        {
            // For switches and the link row; slider rows reach this point only if no drag was
            // started, and ActivateRow ignores them.
            ActivateRow(ligne.Cle);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        SettingRow? curseur = FindRow(StringResources.gF());
        // The wheel works anywhere in the slider row's zone, grown by 4 scaled px vertically;
        // SetRowValue still refuses it if the row is inactive.
        if (curseur != null && Rectangle.Inflate(curseur.Zone, 0, ZoomState.ScaleValue(4)).Contains(e.Location))
        {
            // Rounds to the nearest multiple of 10 and then steps by 10 in the wheel's direction:
            // 47 becomes 50 and then 60 on an upward step, 43 becomes 40 and then 50, all clamped
            // to 0..100.
            int valeur = Math.Clamp((curseur.Valeur + 5) / Marge * Marge + Math.Sign(e.Delta) * Marge, 0, 100);
            if (valeur != curseur.Valeur)
            {
                SetRowValue(StringResources.gF(), valeur);
            }
        }
    }

    /// <summary>
    /// Couleur effective : les lignes inactives ressortent en demi-teinte.
    /// </summary>
    private static Color Dim(Color couleur, bool actif)
    {
        // Blends one part of the colour with two parts of the card colour, with integer division.
        // Texte (236, 236, 238) becomes (102, 103, 107).
        return (!actif) ? Color.FromArgb((couleur.R + Carte.R * 2) / 3, (couleur.G + Carte.G * 2) / 3, (couleur.B + Carte.B * 2) / 3) : couleur;
    }

    /// <summary>
    /// Painting order: background, panel border, cards with their icon, title and separator, then
    /// the rows on top.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        try
        {
            graphics.Clear(Fond);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float dpi = Dpi;
            using (Pen pen = new Pen(BordFond, 1f))
            {
                using GraphicsPath graphicsPath = ProviderIcons2.CreateRoundedPath(new RectangleF(0.5f, 0.5f, base.Width - 1.5f, base.Height - 1.5f), 12f * dpi);
                graphics.DrawPath(pen, graphicsPath);
            }
            foreach (var (section, titre, rectangle) in cartes)
            {
                RectangleF zone;
                using (GraphicsPath path = ProviderIcons2.CreateRoundedPath(rectangle, Marge * dpi))
                {
                    using SolidBrush brush = new SolidBrush(Carte);
                    graphics.FillPath(brush, path);
                    using Pen pen2 = new Pen(BordCarte, 1f);
                    graphics.DrawPath(pen2, path);
                }
                zone = new RectangleF(rectangle.X + 14f * dpi, rectangle.Y + 10f * dpi, 16f * dpi, 16f * dpi);
                DrawRowIcon(graphics, section, zone, VertClair, dpi);
                // The title sits 8 px after the 16 px icon, in a 24 px band that starts 6 px below
                // the card top, inside the 32 px header reserved by ComputeLayout.
                TextRenderer.DrawText(graphics, titre, policeSection, new Rectangle((int)(zone.Right + 8f * dpi), rectangle.Y + (int)(6f * dpi), rectangle.Width, (int)(24f * dpi)), TitreSection, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                using Pen pen3 = new Pen(BordCarte, 1f);
                // The separator at 30 px stays inside the 32 px header, above the first row's top
                // padding.
                graphics.DrawLine(pen3, rectangle.X + 14f * dpi, rectangle.Y + 30f * dpi, rectangle.Right - 14f * dpi, rectangle.Y + 30f * dpi);
            }
            foreach (SettingRow ligne in lignes)
            {
                DrawRow(graphics, ligne, dpi);
            }
        }
        catch (global::System.ArgumentException)
        {
        }
        catch (global::System.Runtime.InteropServices.ExternalException)
        {
        }
    }

    private void DrawRow(Graphics graphics, SettingRow ligne, float dpi)
    {
        bool survole = ReferenceEquals(survol.Ligne, ligne);
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        // Only switch and link rows get a hover background; choice rows show hover on the single
        // case under the mouse instead.
        if (survole && ligne.Genre is RowKind.Interrupteur or RowKind.Lien)
        {
            using GraphicsPath path = ProviderIcons2.CreateRoundedPath(ligne.Zone, 8f * dpi);
            using SolidBrush brush = new SolidBrush(Survol);
            graphics.FillPath(brush, path);
        }
        if (ligne.Genre == RowKind.Lien)
        {
            DrawRowIcon(graphics, StringResources.ByF(), new RectangleF(ligne.Zone.X + 14f * dpi, ligne.Zone.Y + (ligne.Zone.Height - 16f * dpi) / 2f, 16f * dpi, 16f * dpi), survole ? Texte : Aide, dpi);
            TextRenderer.DrawText(graphics, ligne.Titre, police, ligne.ZoneTitre, survole ? Texte : TitreSection, flags | TextFormatFlags.VerticalCenter);
            // The chevron tip sits 18 scaled px from the right edge and is drawn as an open
            // three-point polyline.
            PointF pointe = new PointF(ligne.Zone.Right - 14f * dpi - 4f * dpi, ligne.Zone.Y + ligne.Zone.Height / 2f);
            using Pen p = new Pen(survole ? Texte : Aide, 1.6f * dpi)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            graphics.DrawLines(p, new[]
            {
                new PointF(pointe.X - 3f * dpi, pointe.Y - 5f * dpi),
                new PointF(pointe.X + 2f * dpi, pointe.Y),
                new PointF(pointe.X - 3f * dpi, pointe.Y + 5f * dpi)
            });
        }
        else
        {
            TextRenderer.DrawText(graphics, ligne.Titre, police, ligne.ZoneTitre, Dim(Texte, ligne.Actif), flags);
            if (ligne.Nouveau)
            {
                // The badge starts 8 px after the measured title width, and its available width is
                // limited to what is left of the title zone.
                int width = TextRenderer.MeasureText(graphics, ligne.Titre, police, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
                float pill = (float)ligne.ZoneTitre.X + width + 8f * dpi;
                BadgeRenderer.DrawBadge(graphics, policePastille, Translator.Translate(StringResources.GY()), pill, ligne.ZoneTitre.Y + ligne.ZoneTitre.Height / 2f + 1f * dpi, BadgeRenderer.FondMaj, Color.White, ligne.ZoneTitre.Right - pill);
            }
            string? aide = ligne.Aide;
            if (aide != null)
            {
                TextRenderer.DrawText(graphics, aide, policeAide, ligne.ZoneAide, Dim(Aide, ligne.Actif), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            }
            switch (ligne.Genre)
            {
                case RowKind.Interrupteur:
                    DrawToggle(graphics, ligne.Bascule, ligne.Valeur == 1, survole, dpi);
                    break;
                case RowKind.Choix:
                    for (int rang = 0; rang < ligne.Cases.Length; rang++)
                    {
                        Rectangle zona = ligne.Cases[rang];
                        bool choisie = rang == ligne.Valeur;
                        // Case hover is shown only when the row is active, because HitTest never
                        // reports inactive rows.
                        bool caseSurvolee = survole && survol.Index == rang && ligne.Actif;
                        using (GraphicsPath path2 = ProviderIcons2.CreateRoundedPath(new RectangleF(zona.X + 0.5f, zona.Y + 0.5f, zona.Width - 1, zona.Height - 1), 8f * dpi))
                        {
                            using SolidBrush brush2 = new SolidBrush(choisie ? Dim(VertFonce, ligne.Actif) : (caseSurvolee ? CaseSurvol : CaseFond));
                            graphics.FillPath(brush2, path2);
                            using Pen pen3 = new Pen(choisie ? Dim(Vert, ligne.Actif) : (caseSurvolee ? Eteint : BordCarte), choisie ? (1.4f * dpi) : 1f);
                            graphics.DrawPath(pen3, path2);
                        }
                        TextRenderer.DrawText(graphics, ligne.Choix[rang], choisie ? policeCaseChoisie : policeCase, zona, choisie ? Dim(VertClair, ligne.Actif) : Dim(caseSurvolee ? Texte : Bouton, ligne.Actif), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    }
                    break;
                case RowKind.Curseur:
                    // The knob is drawn enlarged while hovered or while a drag is running, even if
                    // the mouse has left the row.
                    DrawSlider(graphics, ligne, survole || glisse, dpi);
                    break;
            }
        }
    }

    /// <summary>
    /// Draws a pill-shaped switch: the background is green when on and grey when off, lighter on
    /// hover. The knob is inset by 3 px, so a 22 px high switch has a 16 px knob that sits on the
    /// right when on.
    /// </summary>
    internal static void DrawToggle(Graphics graphics, RectangleF zone, bool allume, bool survole, float dpi)
    {
        RectangleF rect = new RectangleF(zone.X, zone.Y, zone.Width, zone.Height);
        using (GraphicsPath path = ProviderIcons2.CreateRoundedPath(rect, rect.Height / 2f))
        {
            using SolidBrush brush = new SolidBrush(allume ? (survole ? VertClair : Vert) : (survole ? Color.FromArgb(82, 83, 92) : Eteint));
            graphics.FillPath(brush, path);
        }
        float diametre = rect.Height - 6f * dpi;
        float x = allume ? (rect.Right - 3f * dpi - diametre) : (rect.X + 3f * dpi);
        using SolidBrush brush2 = new SolidBrush(allume ? Color.White : Bouton);
        graphics.FillEllipse(brush2, x, rect.Y + 3f * dpi, diametre, diametre);
    }

    /// <summary>
    /// Piste du curseur, bouton rond et valeur affichée à droite.
    /// </summary>
    private void DrawSlider(Graphics graphics, SettingRow ligne, bool actif, float dpi)
    {
        Rectangle piste = ligne.Piste;
        float cy = piste.Y + piste.Height / 2f;
        float debut = piste.Left + 7f * dpi;
        float fin = piste.Right - 7f * dpi;
        // The knob centre moves across the same inset span as ValueFromX, proportionally to Valeur
        // out of 100.
        float position = debut + (fin - debut) * ligne.Valeur / 100f;
        float s = 4f * dpi;
        using (GraphicsPath path = ProviderIcons2.CreateRoundedPath(new RectangleF(debut - s / 2f, cy - s / 2f, fin - debut + s, s), s / 2f))
        {
            using SolidBrush brush = new SolidBrush(Eteint);
            graphics.FillPath(brush, path);
        }
        // The filled part is skipped when it would be shorter than 1 px, which avoids a degenerate
        // rounded path at 0.
        if (position - debut >= 1f)
        {
            using GraphicsPath path2 = ProviderIcons2.CreateRoundedPath(new RectangleF(debut - s / 2f, cy - s / 2f, position - debut + s, s), s / 2f);
            using SolidBrush brush2 = new SolidBrush((ligne.Valeur == 0) ? Eteint : Vert);
            graphics.FillPath(brush2, path2);
        }
        // The knob radius is 8 px when highlighted and 7 px otherwise.
        float rayon = (actif ? 8 : 7) * dpi;
        using (SolidBrush brush3 = new SolidBrush(Color.White))
        {
            graphics.FillEllipse(brush3, position - rayon, cy - rayon, rayon * 2f, rayon * 2f);
        }
        // Zero shows a separate translated label in orange instead of a number.
        string text = ((ligne.Valeur == 0) ? Translator.Translate(StringResources.Byf()) : (ligne.Valeur + StringResources.dj()));
        TextRenderer.DrawText(graphics, text, policeCase, new Rectangle(piste.Right + (int)(8f * dpi), ligne.ZoneTitre.Y, (int)(56f * dpi), ligne.ZoneTitre.Height), (ligne.Valeur == 0) ? Palette2.Orange : Texte, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Icône dessinée au trait (1,6).
    /// </summary>
    internal static void DrawRowIcon(Graphics graphics, string icone, RectangleF zone, Color couleur, float dpi)
    {
        // The pen is created first and then handed to a using variable, so it is disposed with the
        // brush when the method returns.
        Pen pen = new Pen(couleur, 1.6f * dpi);
        pen.StartCap = LineCap.Round;
        pen.EndCap = LineCap.Round;
        pen.LineJoin = LineJoin.Round;
        using Pen trait = pen;
        using SolidBrush brush = new SolidBrush(couleur);
        float cx = zone.X + zone.Width / 2f;
        // The branch is chosen by comparing against the section and link keys; any other string
        // draws nothing.
        if (icone == StringResources.fJ())
        {
            using GraphicsPath pagePath = ProviderIcons2.CreateRoundedPath(new RectangleF(zone.X + 1f * dpi, zone.Y + 2f * dpi, zone.Width - 2f * dpi, zone.Height - 6f * dpi), 3.5f * dpi);
            graphics.DrawPath(trait, pagePath);
            graphics.DrawLines(trait, new[]
            {
                new PointF(zone.X + 4.5f * dpi, zone.Bottom - 4f * dpi),
                new PointF(zone.X + 3.5f * dpi, zone.Bottom - 0.5f * dpi),
                new PointF(zone.X + 8f * dpi, zone.Bottom - 4f * dpi)
            });
        }
        else if (icone == StringResources.Gp())
        {
            DrawBulbIcon(graphics, trait, new RectangleF(zone.X + 2f * dpi, zone.Y, zone.Width - 4f * dpi, zone.Height), dpi);
        }
        else if (icone == StringResources.Ua())
        {
            float milieu = zone.Y + zone.Height / 2f;
            graphics.FillPolygon(brush, new[]
            {
                new PointF(zone.X + 1f * dpi, milieu - 2.5f * dpi),
                new PointF(zone.X + 4f * dpi, milieu - 2.5f * dpi),
                new PointF(zone.X + 8f * dpi, milieu - 6f * dpi),
                new PointF(zone.X + 8f * dpi, milieu + 6f * dpi),
                new PointF(zone.X + 4f * dpi, milieu + 2.5f * dpi),
                new PointF(zone.X + 1f * dpi, milieu + 2.5f * dpi)
            });
            for (int onde = 0; onde < 2; onde++)
            {
                float rayon = (3.5f + onde * 3f) * dpi;
                graphics.DrawArc(trait, zone.X + 8f * dpi - rayon, milieu - rayon, rayon * 2f, rayon * 2f, -50f, 100f);
            }
        }
        else if (icone == StringResources.ByF())
        {
            float cy = zone.Y + zone.Height / 2f;
            float rayonExterieur = 7.4f * dpi;
            float rayonInterieur = 5.4f * dpi;
            // 32 points around the centre: points whose index mod 4 is 0 or 1 use the outer radius
            // and the others the inner one, giving 8 flat-topped teeth. The half-step angle offset
            // centres each tooth on its axis.
            PointF[] points = new PointF[32];
            for (int rang = 0; rang < points.Length; rang++)
            {
                double angle = (rang - 0.5) * Math.PI * 2.0 / points.Length;
                int reste = rang % 4;
                float rayon = ((reste == 0 || reste == 1) ? rayonExterieur : rayonInterieur);
                points[rang] = new PointF(cx + (float)Math.Cos(angle) * rayon, cy + (float)Math.Sin(angle) * rayon);
            }
            using GraphicsPath graphicsPath = new GraphicsPath();
            graphicsPath.AddPolygon(points);
            float trou = 2.4f * dpi;
            graphicsPath.AddEllipse(cx - trou, cy - trou, trou * 2f, trou * 2f);
            // Alternate filling turns the inner ellipse into a hole in the filled shape.
            graphicsPath.FillMode = FillMode.Alternate;
            graphics.FillPath(brush, graphicsPath);
        }
    }

    /// <summary>
    /// Draws a rounded head 48% of the width and 58% of the height, an arc of 160 degrees below it,
    /// and a vertical stem from the arc's bottom to the icon's bottom.
    /// </summary>
    internal static void DrawBulbIcon(Graphics graphics, Pen trait, RectangleF zone, float dpi)
    {
        float milieu = zone.X + zone.Width / 2f;
        RectangleF rect = new RectangleF(milieu - zone.Width * 0.24f, zone.Y + 0.5f * dpi, zone.Width * 0.48f, zone.Height * 0.58f);
        using (GraphicsPath path = ProviderIcons2.CreateRoundedPath(rect, rect.Width / 2f))
        {
            graphics.DrawPath(trait, path);
        }
        RectangleF rect2 = new RectangleF(milieu - zone.Width * 0.42f, rect.Y + rect.Height * 0.28f, zone.Width * 0.84f, rect.Height * 0.9f);
        graphics.DrawArc(trait, rect2, 10f, 160f);
        graphics.DrawLine(trait, milieu, rect2.Bottom, milieu, zone.Bottom - 0.5f * dpi);
    }

    /// <summary>
    /// Forwards to Translator.Translate; LocalizeText does the same.
    /// </summary>
    internal static string Translate(string? texte)
    {
        return Translator.Translate(texte);
    }

    /// <summary>
    /// Subscribed in the constructor so the fonts and the tooltip owned by the control are released
    /// with it.
    /// </summary>
    private void OnDisposed(object? sender, EventArgs e)
    {
        police.Dispose();
        policeAide.Dispose();
        policeSection.Dispose();
        policeCase.Dispose();
        policeCaseChoisie.Dispose();
        policePastille.Dispose();
        bulles.Dispose();
    }

    internal static string LocalizeText(string? texte)
    {
        return Translator.Translate(texte);
    }
}
