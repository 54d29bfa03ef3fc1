/*
 * Draws a chat transcript by hand: it keeps a list of messages, cuts each into positioned bubbles
 * and wrapped text rows, and paints them with its own scroll thumb, selection highlight, three-dot
 * "thinking" box and a read-aloud button. The public mutators edit `lignes` and then call
 * RecomputeLayout, which rebuilds places, rangs and premierRang from scratch; most of them then
 * call ScrollToBottom. Mouse handlers turn screen points into (message, position) pairs through
 * HitTest and the scroll offset decalage, and store them in ancre and curseur. OnPaint and
 * GetSelectedText read that same pair. largeurMise records the width the layout was built for, and
 * OnSizeChanged, OnPaint and OnVisibleChanged redo the layout when it differs. Wrapping results
 * are cached in `mises` by text, font and width.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using App.Planning;
using Domain;
using Resources;

namespace IdeaBoard2;

/// <summary>Tchat en dessin direct. Chaque message est un texte brut, nettoyé en amont.</summary>
internal sealed partial class TranscriptView : Control
{
    /// <summary>
    /// Shared by every single-line measure and draw, so measured widths match drawn text; NoPadding
    /// drops the side margins TextRenderer would otherwise add.
    /// </summary>
    const TextFormatFlags Drapeaux = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
    /// <summary>
    /// Speaker value of the draft line; when a draft exists it is the last entry of lignes, and
    /// Provisoire reads it from there.
    /// </summary>
    const string Brouillon = "brouillon";

    /// <summary>
    /// The messages in display order; an index into this list is the Message part of every
    /// selection position and the index used in places and premierRang.
    /// </summary>
    readonly List<Ligne> lignes = new();
    /// <summary>
    /// One rectangle per laid-out message (bubble or note block), in content coordinates, so
    /// callers add decalage to a screen Y before testing.
    /// </summary>
    readonly List<Rectangle> places = new();
    /// <summary>
    /// The text rows of all messages, in message order and with increasing Top, which lets HitTest
    /// and IsOverText stop scanning early.
    /// </summary>
    readonly List<TextRun> rangs = new();
    /// <summary>
    /// Message m owns rangs[premierRang[m]] up to, not including, rangs[premierRang[m + 1]]; a
    /// final entry equal to rangs.Count is appended after the loop so m + 1 is valid for the last
    /// message.
    /// </summary>
    readonly List<int> premierRang = new();

    readonly Font police = new("Segoe UI", 11.5f);
    readonly Font policeNom = new("Segoe UI", 9.5f);
    readonly Font policeNote = new("Segoe UI", 9.5f, FontStyle.Italic);
    /// <summary>
    /// Total content height from RecomputeLayout; Max and ThumbBounds derive the scroll range from
    /// it.
    /// </summary>
    int hauteur;
    /// <summary>
    /// Vertical scroll offset: content y = screen y + decalage, kept between 0 and Max.
    /// </summary>
    int decalage;
    /// <summary>
    /// Width the current layout was built for; -1 means no layout yet, which SetLines sets while
    /// hidden and OnVisibleChanged checks.
    /// </summary>
    int largeurMise = -1;
    /// <summary>
    /// Sticks the view to the bottom; ScrollToBottom sets it, ScrollTo recomputes it, and layout
    /// and resize use it to keep the newest content in view.
    /// </summary>
    bool enBas = true;
    bool reflechit;
    /// <summary>
    /// Mouse Y where a thumb drag started; non-null exactly while the thumb is being dragged.
    /// </summary>
    int? saisiePouce;
    /// <summary>
    /// Offset at the start of a thumb drag, so the drag moves relative to it and not to the current
    /// offset.
    /// </summary>
    int decalageDepart;

    static int MargeX => Scale(18);
    static int MargeY => Scale(12);
    static int Ecart => Scale(14);
    /// <summary>
    /// Row metrics, filled on the first layout (hauteurLigne == 0 is the trigger) and reused
    /// afterwards: row heights, text inset inside a row, and TextRenderer's trailing margin in full
    /// (marges) and bounded (marge).
    /// </summary>
    int hauteurLigne;
    int hauteurNote;
    int marge;
    int margeNote;
    int marges;
    int margesNote;
    int retrait;
    int retraitNote;

    (int Message, int Position)? ancre;
    (int Message, int Position)? curseur;
    /// <summary>
    /// True during a mouse-drag selection; StopDragging clears it.
    /// </summary>
    bool glisse;
    /// <summary>
    /// Last pointer position of a drag, reused by the wheel and the auto-scroll timer when the
    /// mouse does not move.
    /// </summary>
    Point dernierPoint;
    System.Windows.Forms.Timer? defilement;
    /// <summary>
    /// Wrap cache keyed by text, font and full width; GetWrapped empties it entirely once it holds
    /// more than 3000 entries.
    /// </summary>
    readonly Dictionary<(string Texte, Font Police, int Largeur), (List<(int Debut, int Fin, string Ligne, int Largeur)> Lignes, int Utilisee)> mises = new();

    static readonly Color Surligne = Color.FromArgb(60, 95, 160);
    static readonly Color TexteFort = Color.FromArgb(244, 244, 247);
    static readonly Color TexteToi = Color.FromArgb(228, 238, 229);
    static readonly Color FondIa = Color.FromArgb(52, 54, 62);
    static readonly Color BordIa = Color.FromArgb(76, 78, 90);
    static readonly Color FondToi = Color.FromArgb(30, 58, 35);
    static readonly Color BordToi = Color.FromArgb(56, 120, 60);
    static readonly Color FondBrouillon = Color.FromArgb(34, 44, 37);
    static readonly Color BordBrouillon = Color.FromArgb(70, 100, 74);
    static readonly Color TexteBrouillon = Color.FromArgb(170, 186, 172);

    /// <summary>
    /// Average letter width per font, shared by all instances because it is static.
    /// </summary>
    static readonly Dictionary<Font, float> moyennes = new();

    /// <summary>
    /// Raised with the message index and its text when the read-aloud button of a message is
    /// clicked.
    /// </summary>
    public event Action<int, string>? Relire;

    /// <summary>Le message en cours de lecture à voix haute, -1 s'il n'y en a pas.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public int Relu
    {
        get => relu;
        set
        {
            // Setting the same value returns early and avoids a repaint.
            if (relu == value)
            {
                return;
            }
            relu = value;
            Invalidate();
        }
    }

    /// <summary>Le texte sélectionné, rien si la sélection est vide ou blanche.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public string? TexteSelectionne
    {
        get
        {
            if (GetSelection() is null)
            {
                return null;
            }
            var texte = GetSelectedText();
            // A selection made only of whitespace yields null, so callers treat it as nothing
            // selected.
            return texte.Length > 0 && texte.Trim() != "" ? texte : null;
        }
    }

    /// <summary>Le dernier message de l'assistant qui ne soit pas vide.</summary>
    public (int Index, string Texte)? FindLastMessage()
    {
        // Walks from the end so the most recent non-blank "ia" message wins; drafts and notes are
        // never returned.
        for (var m = lignes.Count - 1; m >= 0; m--)
        {
            if (lignes[m].Speaker == "ia" && lignes[m].Texte.Trim() != "")
            {
                return (m, lignes[m].Texte);
            }
        }
        return null;
    }

    /// <summary>Le message dont la bulle contient le point, hors brouillon et messages vides.</summary>
    public (int Index, string Texte)? FindMessageAt(Point point)
    {
        // places are in content coordinates, so only Y is shifted by the offset; X is unchanged.
        int y = point.Y + decalage;
        // Bounded by both counts because places can be empty while lignes is not, after SetLines
        // on a hidden control or on a very narrow one.
        for (var m = 0; m < places.Count && m < lignes.Count; m++)
        {
            if (lignes[m].Speaker != Brouillon && places[m].Contains(point.X, y) && lignes[m].Texte.Trim() != "")
            {
                return (m, lignes[m].Texte);
            }
        }
        return null;
    }

    /// <summary>Affiche les trois points de réflexion sous le dernier message.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Reflechit
    {
        get => reflechit;
        set
        {
            // The layout reruns only on a real change, since the indicator adds 48 scaled pixels
            // of height at the bottom.
            if (reflechit != value)
            {
                reflechit = value;
                RecomputeLayout();
                // Turning the indicator on always jumps to the bottom; turning it off only follows
                // when the view was already pinned there.
                if (value || enBas)
                {
                    ScrollToBottom();
                }
            }
            // Each assignment of true repaints, even without a change, which redraws the three
            // dots at the phase of the current tick count.
            if (value)
            {
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Pixel constants go through Scale; MargeX, MargeY and Ecart are properties, so they are
    /// re-read at each use, unlike the row metrics measured once.
    /// </summary>
    static int Scale(int valeur) => ZoomState.ScaleValue(valeur);

    /// <summary>Invite affichée quand le tchat est vide.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Accueil { get; set; } = "";

    /// <summary>
    /// Index in lignes of the reply being built, -1 when none; SetCurrentLine replaces that entry
    /// in place and RemoveCurrent drops it.
    /// </summary>
    int enCours = -1;

    public TranscriptView()
    {
        // Double buffering with all painting in WM_PAINT avoids flicker; ResizeRedraw repaints on
        // every resize.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        // Selectable lets the view take focus on click so Ctrl+C and Ctrl+A reach ProcessCmdKey;
        // TabStop false keeps it out of the Tab order.
        SetStyle(ControlStyles.Selectable, true);
        TabStop = false;
        // The fonts, the tooltip and the lazily created timer belong to this control and are
        // released with it.
        Disposed += (_, _) =>
        {
            defilement?.Dispose();
            aide.Dispose();
            police.Dispose();
            policeNom.Dispose();
            policeNote.Dispose();
        };
    }

    /// <summary>Repart d'un tchat vide.</summary>
    public void ClearLines()
    {
        lignes.Clear();
        enCours = -1;
        // Selection positions index into lignes, so they are dropped together with the messages.
        ancre = curseur = null;
        glisse = false;
        RecomputeLayout();
        ScrollToBottom();
    }

    /// <summary>Remplace tout le contenu, sans repartir de zéro.</summary>
    public void SetLines(IEnumerable<Ligne> nouvelles)
    {
        lignes.Clear();
        lignes.AddRange(nouvelles);
        // The new list has no reply in progress, so SetCurrentLine will insert a fresh one.
        enCours = -1;
        ancre = curseur = null;
        glisse = false;

        // Caché, le contrôle peut avoir une largeur nulle : la mise en page attend son retour à l'écran.
        if (!Visible)
        {
            // The layout is cleared and marked pending with -1, so painting draws nothing stale
            // and OnVisibleChanged lays out once the control is shown.
            places.Clear();
            rangs.Clear();
            premierRang.Clear();
            hauteur = 0;
            largeurMise = -1;
            // Pinned so that the deferred layout ends at the bottom.
            enBas = true;
            return;
        }

        RecomputeLayout();
        ScrollToBottom();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Only a pending layout (-1) is rebuilt here; width changes are handled by OnSizeChanged
        // and OnPaint.
        if (!Visible || largeurMise != -1)
        {
            return;
        }

        RecomputeLayout();
        ScrollToBottom();
    }

    /// <summary>Ajoute un message, avant l'éventuel brouillon.</summary>
    public void AppendLine(Ligne ligne)
    {
        // An incoming "ia" message first drops the reply in progress, if that entry is still an
        // "ia" line, so the final text takes its place instead of sitting next to it.
        if (ligne.Speaker == "ia")
        {
            RemoveCurrent();
        }

        // With a draft present the draft stays last: a "toi" message takes the draft's place,
        // anything else is inserted just before it. Example: [ia, brouillon] plus a toi line gives
        // [ia, toi]; plus a note gives [ia, note, brouillon].
        if (Provisoire is not null)
        {
            if (ligne.Speaker == "toi")
            {
                lignes[^1] = ligne;
            }
            else
            {
                lignes.Insert(lignes.Count - 1, ligne);
            }
        }
        else
        {
            lignes.Add(ligne);
        }

        RecomputeLayout();
        ScrollToBottom();
    }

    /// <summary>La réponse en cours, rien pour l'effacer.</summary>
    public void SetCurrentLine(Ligne? ligne)
    {
        if (ligne is null)
        {
            if (enCours < 0)
            {
                return;
            }

            RemoveCurrent();
            RecomputeLayout();
            if (enBas) ScrollToBottom(); else Invalidate();
            return;
        }

        // The bounds check guards against an enCours that no longer fits lignes; failing it makes
        // a new entry.
        if (enCours >= 0 && enCours < lignes.Count)
        {
            // Record equality compares all four fields, so resending identical content skips the
            // relayout and the scroll.
            if (lignes[enCours] == ligne)
            {
                return;
            }

            lignes[enCours] = ligne;

            // L'ancienne réponse, avec son propre texte, n'a plus le même contenu. Sa sélection ne lui
            // appartient plus.
            if (ancre?.Message == enCours || curseur?.Message == enCours)
            {
                ancre = curseur = null;
            }
        }
        else
        {
            // A new reply goes at the end, or just before the draft, and enCours keeps that index.
            enCours = Provisoire is null ? lignes.Count : lignes.Count - 1;
            lignes.Insert(enCours, ligne);
        }

        RecomputeLayout();
        ScrollToBottom();
    }

    void RemoveCurrent()
    {
        // The entry is removed only if it is still an "ia" line, but enCours is reset in every
        // case.
        if (enCours >= 0 && enCours < lignes.Count && lignes[enCours].Speaker == "ia")
        {
            lignes.RemoveAt(enCours);

            // Removing the entry shifts every later message down by one, so a selection end at or
            // after it would point at other text; both ends are cleared. A null end compares as
            // false here.
            if (ancre?.Message >= enCours || curseur?.Message >= enCours)
            {
                ancre = curseur = null;
            }
        }
        enCours = -1;
    }

    /// <summary>Le brouillon en cours de saisie, toujours en dernier ; rien pour l'effacer.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public string? Provisoire
    {
        // The draft is derived from the last line rather than stored apart, so it vanishes as soon
        // as something else becomes last.
        get => lignes.Count > 0 && lignes[^1].Speaker == Brouillon ? lignes[^1].Texte : null;
        set
        {
            var actuel = Provisoire;
            // With no draft, null and "" both mean no change and return early; with a draft, any
            // different value replaces or removes it.
            if (actuel == value || (actuel is null && string.IsNullOrEmpty(value)))
            {
                return;
            }

            // The old draft is removed before the new one is added, so at most one draft line
            // exists.
            if (actuel is not null)
            {
                lignes.RemoveAt(lignes.Count - 1);
            }
            if (!string.IsNullOrEmpty(value))
            {
                lignes.Add(new Ligne(Brouillon, value, null, Palette2.Vert));
            }

            // La ligne provisoire part, elle peut emporter la sélection.
            if (ancre?.Message >= lignes.Count || curseur?.Message >= lignes.Count)
            {
                ancre = curseur = null;
            }

            RecomputeLayout();
            // Follows the draft only when the view was pinned to the bottom; otherwise it keeps
            // the reader's place.
            if (enBas) ScrollToBottom(); else Invalidate();
        }
    }

    public void ScrollToBottom()
    {
        // Also repaints when Max is unchanged, so callers can rely on it after a content change.
        decalage = Max;
        enBas = true;
        Invalidate();
    }

    /// <summary>
    /// Example: content 1200 high in a 500-high control gives 700; content shorter than the control
    /// gives 0.
    /// </summary>
    int Max => Math.Max(0, hauteur - Height);

    /// <summary>
    /// Mesure tout, derrière un seul contexte GDI,
    /// et découpe chaque message en lignes qui tiennent dans sa bulle.
    /// </summary>
    void RecomputeLayout()
    {
        places.Clear();
        rangs.Clear();
        premierRang.Clear();
        // The width is recorded before the narrow-width return, so a too-narrow control is not
        // laid out again on every paint.
        largeurMise = Width;

        // Below 60 scaled pixels nothing is laid out: hauteur is 0 and places, rangs and
        // premierRang stay empty, so painting and hit tests find nothing.
        if (Width < Scale(60))
        {
            hauteur = 0;
            return;
        }

        // One screen DC serves every measurement of this pass and is released when the method
        // returns.
        using var g = Graphics.FromHwnd(IntPtr.Zero);

        if (hauteurLigne == 0)
        {
            var hauteurTexte = TextRenderer.MeasureText(g, "Hg", police, Size.Empty, Drapeaux).Height;
            var hauteurTexteNote = TextRenderer.MeasureText(g, "Hg", policeNote, Size.Empty, Drapeaux).Height;
            // Rows are a little taller than the text. Example: text height 20 gives 20 +
            // round(4.4) = 24, and retrait (24 - 20) / 2 = 2.
            hauteurLigne = hauteurTexte + (int)Math.Round(hauteurTexte * 0.22);
            hauteurNote = hauteurTexteNote + (int)Math.Round(hauteurTexteNote * 0.12);

            // La ligne fait un peu plus haut que le texte, et il reste centré, comme en HTML.
            retrait = (hauteurLigne - hauteurTexte) / 2;
            retraitNote = (hauteurNote - hauteurTexteNote) / 2;

            // La marge que TextRenderer ajoute sans NoPadding, bornée à un sixième de la hauteur du texte.
            marges = MeasureTrailingMargin(g, police);
            margesNote = MeasureTrailingMargin(g, policeNote);
            // Example: text height 20 gives a bound of ceiling(3.33) = 4; with a measured margin
            // of 6, marge is 4 while marges stays 6.
            marge = Math.Min(marges, (int)Math.Ceiling(hauteurTexte / 6.0));
            margeNote = Math.Min(margesNote, (int)Math.Ceiling(hauteurTexteNote / 6.0));
        }

        // Content starts 8 scaled pixels below the top.
        var y = Scale(8);
        // Bubble width cap: the smaller of 760 scaled pixels and 88 % of the width; a 600-wide
        // control gives 528.
        var max = Math.Min(Scale(760), (int)(Width * 0.88));

        for (var m = 0; m < lignes.Count; m++)
        {
            var mm = lignes[m];
            premierRang.Add(rangs.Count);

            // La légende s'aligne au centre.
            if (mm.Speaker == "note")
            {
                // Notes span the whole width less 40 scaled pixels, at least 20.
                var largeur = Math.Max(20, Width - Scale(40));
                var (lignesBrutes, utilisee) = GetWrapped(g, mm.Texte, policeNote, largeur, margesNote);
                // WrapLines returns at least one row, even for empty text, so Max has something to
                // read; the block takes the wider of DrawText's wrapped width and the widest row
                // plus the trailing margin.
                var largeurBloc = Math.Max(utilisee, lignesBrutes.Max(l => l.Largeur) + margesNote);
                var xBloc = (Width - largeurBloc) / 2;

                for (var k = 0; k < lignesBrutes.Count; k++)
                {
                    var ligne = lignesBrutes[k];
                    // Each row is centred in the block. Example: block 200, margesNote 6, row 100
                    // gives xBloc + margeNote + 47.
                    var texte = xBloc + margeNote + (largeurBloc - margesNote - ligne.Largeur) / 2;
                    rangs.Add(new TextRun(m, ligne.Debut, ligne.Fin, ligne.Ligne, texte, y + k * hauteurNote, ligne.Largeur, hauteurNote, policeNote, retraitNote));
                }
                places.Add(new Rectangle(xBloc, y, largeurBloc, lignesBrutes.Count * hauteurNote));
                y += lignesBrutes.Count * hauteurNote + Ecart;
                continue;
            }

            // Text area is the bubble cap less the side padding on both sides, at least 20.
            var largeurTexte = Math.Max(20, max - 2 * MargeX);

            // La bulle prend la largeur du texte ou de l'en-tête, la plus grande des deux.
            var (bruts, utilise) = GetWrapped(g, mm.Texte, police, largeurTexte, marges);
            var lignesBrutes2 = bruts;
            var largeurTexteReelle = Math.Max(utilise, lignesBrutes2.Max(l => l.Largeur) + marges);

            // A header exists only for a named message: name font height plus 6 scaled pixels.
            var hauteurEntete = mm.Name is null ? 0 : policeNom.Height + Scale(6);
            // For "ia" messages the header width includes the read-aloud button, so the name and
            // the button do not overlap in a narrow bubble.
            var largeurEntete = mm.Name is null
                ? 0
                : TextRenderer.MeasureText(mm.Name, policeNom).Width + Scale(16) + (mm.Speaker == "ia" ? TailleRelire + Scale(8) : 0);

            var largeurBulle = Math.Max(largeurTexteReelle, largeurEntete) + 2 * MargeX;
            // The top inset of the first row and the bottom inset of the last are taken off, so
            // MargeY alone sets the visual padding. Example: 3 rows of 24, no header, MargeY 12,
            // retrait 2 gives 72 + 24 - 4 = 92.
            var hauteurBulle = lignesBrutes2.Count * hauteurLigne + hauteurEntete + 2 * MargeY - 2 * retrait;

            var quiFixe = mm.Speaker is "toi" or Brouillon; // aligné à droite
            // "toi" and draft bubbles sit against the right edge with 10 scaled pixels left over;
            // others start at 2.
            var x = quiFixe ? Width - Scale(10) - largeurBulle : Scale(2);

            // First row top: bubble top + padding + header, shifted up by retrait to match the
            // height reduction above.
            var y0 = y + MargeY + hauteurEntete - retrait;
            for (var k = 0; k < lignesBrutes2.Count; k++)
            {
                var ligne = lignesBrutes2[k];
                // Row text starts inside the side padding plus the bounded margin.
                rangs.Add(new TextRun(m, ligne.Debut, ligne.Fin, ligne.Ligne, x + MargeX + marge, y0 + k * hauteurLigne, ligne.Largeur, hauteurLigne, police, retrait));
            }
            places.Add(new Rectangle(x, y, largeurBulle, hauteurBulle));
            y += hauteurBulle + Ecart;
        }

        // Closing sentinel so premierRang[m + 1] works for the last message.
        premierRang.Add(rangs.Count);

        // La case « réfléchit » prend ses aises en bas, et le contenu doit pouvoir atteindre son bord.
        if (reflechit)
        {
            y += Scale(48);
        }
        hauteur = y + Scale(4);
        // hauteur changed, so the offset is clamped again; a pinned view moves to the new bottom.
        decalage = enBas ? Max : Math.Min(decalage, Max);
    }

    /// <summary>Ce qu'ajoute la marge de TextRenderer quand NoPadding n'est pas demandé.</summary>
    static int MeasureTrailingMargin(Graphics g, Font policeTexte)
    {
        // Difference between a measure without NoPadding and one with it, clamped at 0, on a fixed
        // sample string.
        return Math.Max(0,
            TextRenderer.MeasureText(g, "W@@@@@@@", policeTexte, Size.Empty, TextFormatFlags.NoPrefix).Width
            - TextRenderer.MeasureText(g, "W@@@@@@@", policeTexte, Size.Empty, Drapeaux).Width);
    }

    (List<(int Debut, int Fin, string Ligne, int Largeur)> Lignes, int Utilisee) GetWrapped(Graphics g, string texte, Font policeTexte, int largeur, int margeDroite)
    {
        // A hit returns the same cached lists; callers only read them.
        if (mises.TryGetValue((texte, policeTexte, largeur), out var memo))
        {
            return memo;
        }
        if (mises.Count > 3000)
        {
            mises.Clear();
        }
        // Rows are wrapped at the width less the right margin, while the used width is DrawText's
        // own word-wrapped measure at the full width. The margin is not in the key;
        // RecomputeLayout pairs each font with one fixed margin, so the key still determines the
        // result.
        var r = (WrapLines(g, texte, policeTexte, largeur - margeDroite), MeasureWrapped(g, texte, policeTexte, largeur).Width);
        mises[(texte, policeTexte, largeur)] = r;
        return r;
    }

    static Size MeasureWrapped(Graphics g, string texte, Font policeTexte, int largeur)
    {
        return TextRenderer.MeasureText(g, texte, policeTexte, new Size(Math.Max(20, largeur), int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
    }

    /// <summary>Largeur d'un texte sur une seule ligne, sans marge.</summary>
    static int MeasureWidth(Graphics g, string texte, Font policeTexte)
    {
        // Empty text returns 0 without measuring.
        return texte.Length == 0 ? 0 : TextRenderer.MeasureText(g, texte, policeTexte, Size.Empty, Drapeaux).Width;
    }

    /// <summary>
    /// Returns one entry per visual row: start index, end index past the break spaces (where the
    /// next row starts), the row text without those spaces, and its measured width.
    /// </summary>
    static List<(int Debut, int Fin, string Ligne, int Largeur)> WrapLines(Graphics g, string texte, Font policeTexte, int largeurMax)
    {
        // At least 1, so a zero or negative width still gives a usable bound.
        var largeur = Math.Max(1, largeurMax);
        var resultat = new List<(int Debut, int Fin, string Ligne, int Largeur)>();

        var debutParagraphe = 0;
        while (true)
        {
            // Paragraphs split on '\n'; a '\r' just before it is left out of the row.
            var suivant = texte.IndexOf('\n', debutParagraphe);
            var nl = suivant < 0 ? texte.Length : suivant;
            if (nl > debutParagraphe && texte[nl - 1] == '\r') nl--;

            // An empty paragraph still yields one empty row with start equal to end, so blank
            // lines keep their height and can be selected.
            if (nl == debutParagraphe)
            {
                resultat.Add((debutParagraphe, debutParagraphe, "", 0));
            }

            var ligne = debutParagraphe;
            while (ligne < nl)
            {
                // Les coupures possibles : la fin de chaque mot, et la fin des espaces qui le suivent.
                var fins = new List<(int Debut, int Fin)>();
                var position = ligne;
                while (position < nl)
                {
                    // A candidate break: fin passes leading spaces then one word, suiv passes the
                    // spaces after it. Example: in "ab  cd" from 0, fin = 2, suiv = 4, then fin =
                    // 6, suiv = 6.
                    var fin = position;
                    while (fin < nl && texte[fin] == ' ') fin++;
                    while (fin < nl && texte[fin] != ' ') fin++;
                    var suiv = fin;
                    while (suiv < nl && texte[suiv] == ' ') suiv++;
                    fins.Add((fin, suiv));

                    position = suiv;
                    // Collection stops once a candidate spans more characters than the width has
                    // pixels; that candidate is still kept, so the search below has one that
                    // overflows.
                    if (fin - ligne > largeur) break;
                }

                var moyenne = AverageCharWidth(g, policeTexte);
                bool FitsWidth(int index) => MeasureWidth(g, texte.Substring(ligne, fins[index].Debut - ligne), policeTexte) <= largeur;
                bool FitsAverage((int Debut, int Fin) f) => (f.Debut - ligne) * moyenne <= largeur;

                // First guess: the last break whose character count times the average width fits,
                // or 0 when none does.
                var miseCourante = Math.Max(0, fins.FindLastIndex(FitsAverage));
                // The guess is then corrected by exact measurement, forward while the next break
                // fits, or backward until one fits.
                if (FitsWidth(miseCourante))
                {
                    while (miseCourante + 1 < fins.Count && FitsWidth(miseCourante + 1)) miseCourante++;
                }
                else
                {
                    // The guess already failed, so the loop steps back before measuring; it can
                    // end at -1.
                    do miseCourante--;
                    while (miseCourante >= 0 && !FitsWidth(miseCourante));
                }

                int plaqueFin, plaqueDebut;
                // When no break fits, the first word alone is too wide and is cut at the longest
                // prefix that fits; start and end are equal, so no spaces are consumed.
                if (miseCourante < 0)
                {
                    plaqueFin = plaqueDebut = ligne + LongestFittingPrefix(g, texte, ligne, fins[0].Debut, policeTexte, largeur);
                }
                else
                {
                    // The row text stops before the spaces, but the next row starts after them, so
                    // break spaces belong to no row's text yet sit inside its Debut..End range.
                    plaqueDebut = fins[miseCourante].Debut;
                    plaqueFin = fins[miseCourante].Fin;
                }

                var morceau = texte.Substring(ligne, plaqueDebut - ligne);
                resultat.Add((ligne, plaqueFin, morceau, MeasureWidth(g, morceau, policeTexte)));

                // Each pass advances at least one character: a prefix is at least one character,
                // and a break end always lies past the row start.
                ligne = plaqueFin;
            }

            if (suivant < 0) break;
            debutParagraphe = suivant + 1;
        }

        return resultat;
    }

    /// <summary>La largeur d'une lettre, estimée sur une suite de lettres.</summary>
    static float AverageCharWidth(Graphics g, Font policeTexte)
    {
        if (moyennes.TryGetValue(policeTexte, out var moyenne))
        {
            return moyenne;
        }
        // The average comes from a run of one repeated letter, divided by its length and kept at
        // least 1.
        return moyennes[policeTexte] = Math.Max(1, (float)MeasureWidth(g, Ellipses, policeTexte) / Ellipses.Length);
    }

    const string Ellipses = "mmmmmmmmmmmmmmmmmmmmmmmmmmm";

    /// <summary>Le plus long préfixe qui tient dans la largeur, par dichotomie.</summary>
    static int LongestFittingPrefix(Graphics g, string texte, int debut, int fin, Font policeTexte, int largeur)
    {
        // fit starts at 1, so one character is taken even when it alone overflows, which keeps
        // wrapping moving.
        int fit = 1;
        int hi = fin - debut;

        while (fit < hi)
        {
            // Upper midpoint, so fit = t always progresses. Example: fit 1, hi 2 gives t = 2.
            int t = (fit + hi + 1) >> 1;
            if (MeasureWidth(g, texte.Substring(debut, t), policeTexte) <= largeur)
                fit = t;
            else
                hi = t - 1;
        }

        // A cut between the halves of a surrogate pair moves back one, or forward one when that
        // would leave nothing.
        if (fit < fin - debut && char.IsHighSurrogate(texte[debut + fit - 1]))
            fit = fit > 1 ? fit - 1 : fit + 1;

        return fit;
    }

    /// <summary>L'abscisse de chaque caractère de la ligne, mesurée une fois puis gardée.</summary>
    static int[] GetEdges(TextRun run)
    {
        if (run.Bords is { } bords)
        {
            return bords;
        }

        // Entry k is the x offset of character k from the row's left; entry 0 stays 0 and the last
        // entry is the row's stored width.
        var resultat = new int[run.Texte.Length + 1];
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        // Each prefix is measured with an "i" appended and the width of "i" alone subtracted.
        var debut = TextRenderer.MeasureText(g, "i", run.Police, Size.Empty, Drapeaux).Width;

        for (var lettre = 1; lettre < run.Texte.Length; lettre++)
        {
            resultat[lettre] = TextRenderer.MeasureText(g, string.Concat(run.Texte.Substring(0, lettre), "i"), run.Police, Size.Empty, Drapeaux).Width - debut;
        }
        resultat[^1] = run.Largeur;

        // Kept on the run, so each row is measured once per layout; a new layout builds new runs.
        return run.Bords = resultat;
    }

    static int OffsetOf(TextRun run, int position)
    {
        // Positions before the row map to its left edge and positions at or past its text, such as
        // break spaces, to its full width.
        var index = position - run.Debut;
        if (index <= 0)
        {
            return 0;
        }
        if (index >= run.Texte.Length)
        {
            return run.Largeur;
        }
        return GetEdges(run)[index];
    }

    /// <summary>Le caractère sous l'abscisse ; pour un mot, jamais au-delà de la dernière lettre.</summary>
    static int HitIndex(TextRun run, int x, bool mot)
    {
        var texte = run.Texte;
        if (texte.Length == 0 || x <= 0)
        {
            return run.Debut;
        }
        if (x >= run.Largeur)
        {
            // Past the right edge a drag gives the row End, after its break spaces; word mode
            // gives the last letter so WordAt selects the last word.
            return mot ? run.Debut + texte.Length - 1 : run.End;
        }

        var bords = GetEdges(run);
        var bas = 0;
        var haut = texte.Length;

        // Binary search for the largest index whose edge is at or left of x.
        while (bas < haut)
        {
            int milieu = (bas + haut + 1) / 2;
            if (bords[milieu] <= x) bas = milieu; else haut = milieu - 1;
        }

        if (mot)
        {
            // Pour un mot, c'est la lettre sous la souris, jamais la position qui suit la dernière.
            bas = Math.Min(bas, texte.Length - 1);
        }
        else if (bas < texte.Length && x - bords[bas] > bords[bas + 1] - x)
        {
            bas++;
        }

        // A position never lands between the halves of a surrogate pair.
        if (bas > 0 && bas < texte.Length && char.IsLowSurrogate(texte[bas])) bas--;
        return run.Debut + bas;
    }

    /// <summary>La position la plus proche du point, même à côté du texte.</summary>
    (int Message, int Position)? HitTest(Point point, bool mot = false)
    {
        if (rangs.Count == 0)
        {
            return null;
        }

        int y = point.Y + decalage;
        TextRun proche = rangs[0];
        int distanceMin = int.MaxValue;

        // Picks the row nearest vertically; a row containing y has distance 0. Rows are sorted by
        // Top, so the scan stops at the first row below y that is not closer.
        foreach (var r in rangs)
        {
            // The bottom edge is exclusive, so a point just under a row is at distance 1, not 0.
            int distance = y < r.Top ? r.Top - y : y >= r.Top + r.Hauteur ? y - (r.Top + r.Hauteur) + 1 : 0;
            if (distance < distanceMin)
            {
                distanceMin = distance;
                proche = r;
            }
            else if (r.Top > y)
            {
                break;
            }
        }

        // X is taken relative to the chosen row; points far left or right fall to the row ends in
        // HitIndex.
        return (proche.Message, HitIndex(proche, point.X - proche.Left, mot));
    }

    bool IsOverText(Point point)
    {
        int y = point.Y + decalage;
        foreach (var r in rangs)
        {
            if (r.Top > y)
            {
                break;
            }
            // Rows count as at least 6 scaled pixels wide, so empty rows still show the I-beam.
            if (y >= r.Top + r.Hauteur || y < r.Top || point.X < r.Left || point.X >= r.Left + Math.Max(r.Largeur, Scale(6)))
            {
                continue;
            }
            return true;
        }
        return false;
    }

    ((int Message, int Position) Debut, (int Message, int Position) Fin)? GetSelection()
    {
        // Equal ends mean a collapsed caret, reported as no selection.
        if (ancre is not { } depart || curseur is not { } arrivee || depart == arrivee)
        {
            return null;
        }
        // Tuples compare by message, then position, so the pair is ordered whatever the drag
        // direction.
        return depart.CompareTo(arrivee) < 0 ? (depart, arrivee) : (arrivee, depart);
    }

    string GetSelectedText()
    {
        if (GetSelection() is not { } selection)
        {
            return "";
        }
        var (debut, fin) = selection;

        // Une sélection qui s'arrête au début d'un message s'arrête en fait à la fin du précédent.
        if (fin.Position == 0 && fin.Message > debut.Message)
        {
            // Example: from (1, 5) to (3, 0) becomes from (1, 5) to the end of message 2, so the
            // copy has no trailing newline.
            fin = (fin.Message - 1, lignes[fin.Message - 1].Texte.Length);
        }

        var resultat = new StringBuilder();
        // m < lignes.Count guards against a selection reaching past the list.
        for (var m = debut.Message; m <= fin.Message && m < lignes.Count; m++)
        {
            var texte = lignes[m].Texte;
            // Positions are clamped to the text length.
            var depart = m == debut.Message ? Math.Min(debut.Position, texte.Length) : 0;
            var arrivee = m == fin.Message ? Math.Min(fin.Position, texte.Length) : texte.Length;

            if (m > debut.Message)
            {
                // Messages are joined with one '\n' each.
                resultat.Append('\n');
            }
            if (arrivee > depart)
            {
                resultat.Append(texte, depart, arrivee - depart);
            }
        }

        // Les messages se recollent avec \n : au collage, on passe aux fins de ligne du système.
        return resultat.ToString().ReplaceLineEndings();
    }

    void SelectAll()
    {
        if (lignes.Count == 0)
        {
            return;
        }
        SetSelection((0, 0), (lignes.Count - 1, lignes[^1].Texte.Length));
    }

    static void CopyToClipboard(string texte)
    {
        if (texte.Length == 0)
        {
            return;
        }
        try
        {
            Clipboard.SetText(texte);
        }
        catch (ExternalException)
        {
            // Another access to the clipboard is already open.
        }
    }

    ((int Message, int Position) Debut, (int Message, int Position) Fin) WordAt((int Message, int Position) p)
    {
        var texte = lignes[p.Message].Texte;
        if (texte.Length == 0)
        {
            return (p, p);
        }

        // A position at the text end is moved onto the last character.
        int index = Math.Clamp(p.Position, 0, texte.Length - 1);
        int kind = GetCharClass(texte[index]);

        // Ponctuation et retours : un seul caractère.
        if (kind >= 2)
        {
            return ((p.Message, index), (p.Message, index + 1));
        }

        // Grows both ways over characters of the same class. Example: "ab cd" at 1 gives (0, 2).
        var debut = index;
        var fin = index + 1;
        while (debut > 0 && GetCharClass(texte[debut - 1]) == kind) debut--;
        while (fin < texte.Length && GetCharClass(texte[fin]) == kind) fin++;
        return ((p.Message, debut), (p.Message, fin));
    }

    /// <summary>Le message dont l'en-tête, au-dessus de sa première ligne, contient le point ; -1 sinon.</summary>
    int MessageHeaderAt(Point point)
    {
        int y = point.Y + decalage;
        for (int m = 0; m < places.Count; m++)
        {
            if (lignes[m].Speaker != "note" && places[m].Contains(point.X, y))
            {
                // premierRang[m + 1] exists thanks to the sentinel; a point at or below the first
                // row's top, or in a message without rows, returns -1, so only the header band
                // counts.
                return premierRang[m] >= premierRang[m + 1] || y >= rangs[premierRang[m]].Top ? -1 : m;
            }
        }
        return -1;
    }

    Rectangle RelireBounds(int message)
    {
        // Only named "ia" messages have a button; anything else gives an empty rectangle.
        if (message < 0 || message >= places.Count || message >= lignes.Count || lignes[message].Speaker != "ia" || lignes[message].Name is null)
        {
            return Rectangle.Empty;
        }
        var r = places[message];
        int taille = TailleRelire;
        // Unlike places, this rectangle is in screen coordinates: near the bubble's right side,
        // centred on the name line.
        return new Rectangle(r.Right - Scale(6) - taille, r.Y + MargeY + policeNom.Height / 2 - taille / 2 - decalage, taille, taille);
    }

    static int TailleRelire => Scale(24);

    /// <summary>Index du message dont le bouton relire contient le point, -1 s'il n'y en a pas.</summary>
    int RelireButtonAt(Point point)
    {
        for (var m = 0; m < places.Count; m++)
        {
            if (RelireBounds(m) is { IsEmpty: false } r && r.Contains(point))
            {
                return m;
            }
        }
        return -1;
    }
    /// <summary>
    /// Message currently read aloud, drawn as a filled dot; -1 for none.
    /// </summary>
    int relu = -1;
    /// <summary>
    /// Message whose button is under the pointer, for the hover fill and the tooltip.
    /// </summary>
    int survolRelire = -1;
    readonly ToolTip aide = new();

    void DrawRelireButton(Graphics g, int i)
    {
        // Buttons entirely above or below the visible area are not drawn.
        if (RelireBounds(i) is not { IsEmpty: false } r || r.Bottom < 0 || r.Top > Height)
        {
            return;
        }

        bool encours = i == relu, survol = i == survolRelire;
        if (encours || survol)
        {
            using var brosse = new SolidBrush(survol ? Color.FromArgb(74, 77, 88) : Color.FromArgb(44, 70, 48));
            using var trace = RoundedRectangle(r, Scale(6), -1, 0);
            g.FillPath(brosse, trace);
        }

        var centreX = r.X + r.Width / 2f;
        var centreY = r.Y + r.Height / 2f;
        // The icon is drawn on a 14-unit grid scaled to the current zoom.
        var taille = Scale(14) / 14f;

        if (encours)
        {
            // Une puce pleine : le message est en train d'être lu.
            var diametre = (int)Math.Round(9 * taille);
            using var brosse = new SolidBrush(Palette2.Vert);
            using var trace = RoundedRectangle(new Rectangle((int)Math.Round(centreX - diametre / 2f), (int)Math.Round(centreY - diametre / 2f), diametre, diametre), Scale(2), -1, 0);
            g.FillPath(brosse, trace);
            return;
        }

        var couleur = survol ? TexteFort : Color.FromArgb(150, 152, 164);
        // The icon: a polygon narrow on the left and wider on the right, then two arcs of 3.2 and
        // 6.2 units opening to the right.
        var axe = centreX - 6.5f * taille;
        using (var brosse = new SolidBrush(couleur))
        {
            g.FillPolygon(brosse, new PointF[]
            {
                new PointF(axe, centreY - 2.5f * taille), new PointF(axe + 3 * taille, centreY - 2.5f * taille), new PointF(axe + 7 * taille, centreY - 5.5f * taille),
                new PointF(axe + 7 * taille, centreY + 5.5f * taille), new PointF(axe + 3 * taille, centreY + 2.5f * taille), new PointF(axe, centreY + 2.5f * taille)
            });
        }

        using var trait = new Pen(couleur, Math.Max(1.2f, 1.4f * taille)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        foreach (var rayon in new[] { 3.2f * taille, 6.2f * taille })
        {
            g.DrawArc(trait, axe + 7 * taille - rayon, centreY - rayon, 2 * rayon, 2 * rayon, -48, 96);
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Nothing to clear when no button was hovered.
        if (survolRelire < 0)
        {
            return;
        }
        survolRelire = -1;
        aide.SetToolTip(this, null);
        Invalidate();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Only a width change needs a new layout; a height change only moves the offset bounds.
        if (Width != largeurMise)
        {
            RecomputeLayout();
        }
        decalage = enBas ? Max : Math.Min(decalage, Max);
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One 120 wheel notch scrolls 48 scaled pixels; a positive delta moves up.
        ScrollTo(decalage - e.Delta * Scale(48) / 120);
        // During a drag the selection end follows the content now under the pointer.
        if (glisse) ExtendSelection();
    }

    void ScrollTo(int position)
    {
        decalage = Math.Clamp(position, 0, Max);
        // Within 2 pixels of the end counts as pinned.
        enBas = decalage >= Max - 2;
        Invalidate();
    }

    /// <summary>Le pouce, affiché seulement quand le contenu déborde.</summary>
    Rectangle ThumbBounds()
    {
        // No thumb when the content fits.
        if (hauteur <= Height || Height <= 0)
        {
            return Rectangle.Empty;
        }

        // Thumb height is the visible fraction of the content, at least 28 scaled. Example:
        // control 500, content 2000 gives 125.
        int pouce = Math.Max(Scale(28), Height * Height / hauteur);
        // Thumb top is proportional to offset / Max over the free track.
        int y = (int)((Height - pouce) * ((double)decalage / Math.Max(1, Max)));
        return new Rectangle(Width - Scale(5), y, Scale(4), pouce);
    }

    /// <summary>Le contrôle qui avait le focus dans la fenêtre, au plus profond, s'il n'est pas ce tchat.</summary>
    Control? FindFocusedControl()
    {
        // Walks into nested containers to reach the innermost active control.
        Control? actif = FindForm()?.ActiveControl;
        while (actif is ContainerControl conteneur && conteneur.ActiveControl is { } interieur)
        {
            actif = interieur;
        }
        return actif != this ? actif : null;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);

        // A click on a read-aloud button raises Relire and does nothing else: no focus, no
        // selection.
        if (e.Button == MouseButtons.Left)
        {
            var r = RelireButtonAt(e.Location);
            if (r >= 0)
            {
                Relire?.Invoke(r, lignes[r].Texte);
                return;
            }
        }

        if (e.Button == MouseButtons.Left)
        {
            var pouce = ThumbBounds();
            // A press in the rightmost 12 scaled pixels grabs the scrollbar; outside the thumb it
            // first jumps so the thumb centres on the pointer.
            if (!pouce.IsEmpty && e.X >= Width - Scale(12))
            {
                saisiePouce = e.Y;
                if (!pouce.Contains(pouce.X, e.Y))
                {
                    ScrollTo((int)((e.Y - pouce.Height / 2.0) / Math.Max(1, Height - pouce.Height) * Max));
                }
                // Recorded after the jump, so the drag continues from the new position.
                decalageDepart = decalage;
                // Captured, so moves outside the control still drive the thumb.
                Capture = true;
                return;
            }
        }

        if (e.Button == MouseButtons.Left)
        {
            // The previously focused control is kept so OnKeyPress can send typed characters back
            // to it.
            if (!Focused && CanFocus) { precedent = FindFocusedControl(); Focus(); }

            if (HitTest(e.Location) is not { } point)
            {
                return;
            }

            // Un simple clic qui suit de près un double clic compte comme un triple clic.
            var maintenant = Environment.TickCount64;
            // A single click within the double-click time and area of the last double click counts
            // as a triple click.
            bool rapide = e.Clicks == 1 && maintenant - dernierDouble <= SystemInformation.DoubleClickTime
                && Math.Abs(e.X - pointDouble.X) <= SystemInformation.DoubleClickSize.Width
                && Math.Abs(e.Y - pointDouble.Y) <= SystemInformation.DoubleClickSize.Height;
            // Reset to 0 after a single click, so a fourth click does not chain into another
            // triple.
            dernierDouble = e.Clicks >= 2 ? maintenant : 0;
            pointDouble = e.Location;

            if (e.Clicks >= 2 || rapide)
            {
                // Triple clic, ou double clic sur l'en-tête : tout le message.
                var entete = MessageHeaderAt(e.Location);
                // Triple click, or double click in a header, selects the whole message.
                if (rapide || entete >= 0)
                {
                    var message = entete >= 0 ? entete : point.Message;
                    SetSelection((message, 0), (message, lignes[message].Texte.Length));
                    return;
                }
                // Word mode, so a click past a row's end selects its last word.
                if (HitTest(e.Location, true) is { } lettre)
                {
                    var (debut, fin) = WordAt(lettre);
                    SetSelection(debut, fin);
                }
                return;
            }

            // A plain click starts a drag with a collapsed selection at the hit point.
            glisse = true;
            dernierPoint = e.Location;
            Capture = true;
            SetSelection(point, point);
        }
        else if (e.Button == MouseButtons.Right && lignes.Count > 0)
        {
            var menu = new ContextMenuStrip();
            // Read when the menu opens, so "Copy" copies the selection as it was then.
            var choisi = GetSelectedText();
            if (choisi!.Length > 0)
            {
                menu.Items.Add(Translator.Translate("Copier"), null, (_, _) => CopyToClipboard(choisi));
            }
            // The bubble under the pointer, converted to screen coordinates, gets its own copy
            // entry.
            for (int m = 0; m < places.Count; m++)
            {
                var r = places[m];
                r.Offset(0, -decalage);
                if (r.Contains(e.Location))
                {
                    var texte = lignes[m].Texte;
                    menu.Items.Add(Translator.Translate(StringResources.BAL()), null, (_, _) => CopyToClipboard(texte));
                    break;
                }
            }
            menu.Items.Add(Translator.Translate(StringResources.BAl()), null, (_, _) => SelectAll());
            // Disposal runs through BeginInvoke, after the Closed handler has returned.
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            menu.Show(this, e.Location);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        if (saisiePouce is { } tenu)
        {
            var pouce = ThumbBounds();
            if (!pouce.IsEmpty)
            {
                // Pointer travel is scaled by Max over the free track. Example: Max 1500, control
                // 500, thumb 125 gives 4 content pixels per pointer pixel.
                ScrollTo(decalageDepart + (int)((e.Y - tenu) * ((double)Max / Math.Max(1, Height - pouce.Height))));
            }
            return;
        }

        if (glisse)
        {
            dernierPoint = e.Location;
            ExtendSelection();
            UpdateAutoScroll();
            return;
        }

        var index = RelireButtonAt(e.Location);
        if (index != survolRelire)
        {
            survolRelire = index;
            aide.SetToolTip(this, index < 0 ? null : Translator.Translate("RelireCeMessage"));
            Invalidate();
        }

        // Hand over a button, I-beam over text except in the scrollbar strip, arrow elsewhere.
        var curseur = index >= 0
            ? Cursors.Hand
            : IsOverText(e.Location) && !(!ThumbBounds().IsEmpty && e.X >= Width - Scale(12))
                ? Cursors.IBeam
                : Cursors.Default;
        // Assigned only on change.
        if (Cursor != curseur)
        {
            Cursor = curseur;
        }
    }

    /// <summary>Pose la sélection de l'ancre au curseur et redessine.</summary>
    void SetSelection((int Message, int Position) debut, (int Message, int Position) fin)
    {
        ancre = debut;
        curseur = fin;
        Invalidate();
    }

    void ExtendSelection()
    {
        var item = HitTest(dernierPoint);
        if (item is not { } point || point == curseur)
        {
            return;
        }
        curseur = point;
        Invalidate();
    }

    void UpdateAutoScroll()
    {
        // Back inside the control's height, auto-scroll stops.
        if (dernierPoint.Y >= 0 && dernierPoint.Y < Height)
        {
            defilement?.Stop();
            return;
        }

        if (defilement is null)
        {
            // Created once, on first need, and reused; the Disposed handler releases it.
            defilement = new System.Windows.Forms.Timer { Interval = 30 };
            defilement.Tick += OnAutoScrollTick;
        }
        if (!defilement.Enabled)
        {
            defilement.Start();
        }
    }

    void OnAutoScrollTick(object? sender, EventArgs e)
    {
        // Overshoot: negative above the top, positive below the bottom. Example: Y = Height + 20
        // gives 21.
        int depassement = dernierPoint.Y < 0 ? dernierPoint.Y : dernierPoint.Y - Height + 1;
        if (!glisse || depassement == 0)
        {
            defilement!.Stop();
            return;
        }

        // Plus profond, plus vite.
        var cible = Math.Clamp(decalage + Math.Sign(depassement) * Math.Min(Scale(60), Scale(4) + Math.Abs(depassement) / 2), 0, Max);
        // The step grows with overshoot. At scale 1, 21 pixels below gives 4 + 10 = 14 pixels per
        // 30 ms tick, capped at 60.
        if (cible != decalage)
        {
            ScrollTo(cible);
        }
        // The selection is extended on every tick, even at the scroll limit.
        ExtendSelection();
    }

    /// <summary>
    /// Tick count of the last double click, 0 after a single click.
    /// </summary>
    long dernierDouble;
    Point pointDouble;
    /// <summary>
    /// Control that had focus before this view took it on click.
    /// </summary>
    Control? precedent;

    /// <summary>Arrête le glissement et le défilement, sans toucher à la saisie de l'ascenseur.</summary>
    void StopDragging()
    {
        glisse = false;
        defilement?.Stop();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Mouse up ends both the selection drag and the thumb drag and releases capture.
        StopDragging();
        saisiePouce = null;
        Capture = false;
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture elsewhere ends the selection drag; the thumb state waits for mouse up.
        if (!Capture)
        {
            StopDragging();
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Copy keys are consumed only with a selection; otherwise the base class handles them.
        if (keyData is (Keys.Control | Keys.Insert) or (Keys.Control | Keys.C) && GetSelection() is not null)
        {
            CopyToClipboard(GetSelectedText());
            return true;
        }
        if (keyData == (Keys.Control | Keys.A) && lignes.Count > 0)
        {
            SelectAll();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Une lettre tapée ici repart vers la zone de saisie qui avait le focus.</summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);

        if (e.Handled || char.IsControl(e.KeyChar))
        {
            return;
        }

        // Characters go back only to an enabled, visible, undisposed and writable text box.
        if (precedent is not ({ IsDisposed: false, Enabled: true, Visible: true } and TextBoxBase zone) || zone.ReadOnly)
        {
            return;
        }

        zone.Focus();
        // The character replaces that box's selection at its caret and is marked handled here.
        zone.SelectedText = e.KeyChar.ToString();
        e.Handled = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        try
        {
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // A width not yet laid out is handled here, before any drawing.
            if (Width != largeurMise)
            {
                RecomputeLayout();
            }

            // The welcome prompt shows only when there are no messages and no thinking indicator.
            if (lignes.Count == 0 && !reflechit)
            {
                var rectangle = new Rectangle(Scale(24), 0, Width - Scale(48), Height);
                TextRenderer.DrawText(g, Accueil, police, rectangle, Color.FromArgb(190, 190, 196), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                return;
            }

            // Computed once per paint and passed to each message.
            var selection = GetSelection();
            using var surligne = new SolidBrush(Surligne);

            for (int m = 0; m < lignes.Count && m < places.Count; m++)
            {
                var brosse = places[m];
                // Bubble moved to screen coordinates; bubbles entirely off screen are skipped.
                brosse.Offset(0, -decalage);
                if (brosse.Bottom < 0 || brosse.Top > Height)
                {
                    continue;
                }

                var mm = lignes[m];

                // Notes have no bubble; their text takes the message tint.
                if (mm.Speaker == "note")
                {
                    DrawMessageText(g, m, mm.Teinte, selection, surligne);
                    continue;
                }

                if (mm.Speaker == Brouillon)
                {
                    // The draft gets a dashed border and a small bottom-right corner.
                    using (var trace = RoundedRectangle(brosse, Scale(14), 3, Scale(4))) { using var fond = new SolidBrush(FondBrouillon); g.FillPath(fond, trace); using var bord = new Pen(BordBrouillon) { DashStyle = DashStyle.Dash }; g.DrawPath(bord, trace); }
                    DrawMessageText(g, m, TexteBrouillon, selection, surligne);
                    continue;
                }

                var moi = mm.Speaker == "toi";
                // "toi" bubbles get a small bottom-right corner, others a small top-left one.
                using (var trace = RoundedRectangle(brosse, Scale(14), moi ? 3 : 0, Scale(4)))
                {
                    using var fond = new SolidBrush(moi ? FondToi : FondIa);
                    g.FillPath(fond, trace);
                    if (!moi)
                    {
                        // La teinte de l'orateur, en liseré sur le bord gauche.
                        var menage = g.Clip;
                        // Clipping to the bubble path makes the stripe follow the rounded left
                        // corners; the previous clip is restored afterwards.
                        g.SetClip(trace, CombineMode.Intersect);
                        using (var couleur = new SolidBrush(mm.Teinte))
                        {
                            g.FillRectangle(couleur, brosse.X, brosse.Y, Scale(4), brosse.Height);
                        }
                        g.Clip = menage;
                    }
                    using var bord = new Pen(moi ? BordToi : BordIa);
                    g.DrawPath(bord, trace);
                }

                if (mm.Name is { } nom)
                {
                    int y = brosse.Y + MargeY;
                    int puce = Scale(8);
                    // Header: a dot in the tint, then the name in a lighter shade of it.
                    using (var ou = new SolidBrush(mm.Teinte)) g.FillEllipse(ou, brosse.X + MargeX, y + policeNom.Height / 2 - puce / 2, puce, puce);
                    TextRenderer.DrawText(g, nom, policeNom, new Point(brosse.X + MargeX + puce + Scale(6), y), Lighten(mm.Teinte), Drapeaux);
                }

                if (!moi)
                {
                    DrawRelireButton(g, m);
                }
                DrawMessageText(g, m, moi ? TexteToi : TexteFort, selection, surligne);
            }

            if (reflechit)
            {
                // Placed in the 48 scaled pixels that RecomputeLayout reserves at the bottom.
                var entree = new Rectangle(Scale(2), hauteur - Scale(50) - decalage, Scale(76), Scale(38));
                using (var trace = RoundedRectangle(entree, Scale(14), 0, Scale(4)))
                {
                    using var fond = new SolidBrush(FondIa);
                    g.FillPath(fond, trace);
                    using var bord = new Pen(BordIa);
                    g.DrawPath(bord, trace);
                }

                // Trois points, grossis l'un après l'autre, une phase chacun.
                int actif = (int)(Environment.TickCount64 / 260 % 3);
                // The active dot changes every 260 ms; each repaint shows the current phase.
                for (int u = 0; u < 3; u++)
                {
                    using var ou = new SolidBrush(u == actif ? TexteFort : Color.FromArgb(120, 120, 130));
                    int diametre = u == actif ? Scale(9) : Scale(7);
                    g.FillEllipse(ou, entree.X + Scale(20) + u * Scale(17) - diametre / 2 + Scale(1), entree.Y + entree.Height / 2 - diametre / 2, diametre, diametre);
                }
            }

            var pouce = ThumbBounds();
            if (!pouce.IsEmpty)
            {
                // The thumb is more opaque while dragged.
                using var pinceau = new SolidBrush(Color.FromArgb(saisiePouce is null ? 70 : 130, 200, 200, 200));
                using var trace = RoundedRectangle(pouce, Scale(4), -1, 0);
                g.FillPath(pinceau, trace);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException)
        {
            // Police libérée ou GDI indisponible : le prochain dessin reprendra.
        }
    }

    /// <summary>Dessine les lignes d'un message, surlignage de la sélection compris.</summary>
    void DrawMessageText(Graphics g, int message, Color couleur, ((int Message, int Position) Debut, (int Message, int Position) Fin)? selection, Brush surligne)
    {
        // Text is drawn without anti-aliasing; the mode is restored afterwards for shapes.
        g.SmoothingMode = SmoothingMode.None;
        for (int i = premierRang[message]; i < premierRang[message + 1]; i++)
        {
            var r = rangs[i];
            var y = r.Top - decalage;
            if (y + r.Hauteur < 0 || y > Height)
            {
                continue;
            }
            if (selection is { } choix)
            {
                // The highlight is painted before the text so the text stays on top.
                DrawSelection(g, r, y, choix.Debut, choix.Fin, surligne);
            }

            if (r.Texte.Length > 0)
            {
                TextRenderer.DrawText(g, r.Texte, r.Police, new Point(r.Left, y + r.Retrait), couleur, Drapeaux);
            }
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
    }

    /// <summary>
    /// Each channel moves a quarter of the way toward 255. Example: 80 becomes 80 + 43 = 123.
    /// </summary>
    static Color Lighten(Color couleur) => Color.FromArgb(couleur.R + (255 - couleur.R) / 4, couleur.G + (255 - couleur.G) / 4, couleur.B + (255 - couleur.B) / 4);

    /// <summary>Surligne la part de la sélection qui tombe sur cette ligne.</summary>
    void DrawSelection(Graphics g, TextRun run, int y, (int Message, int Position) debutSel, (int Message, int Position) finSel, Brush surligne)
    {
        var debut = (run.Message, run.Debut);
        var fin = (run.Message, run.End);

        // Rows wholly outside the selection are skipped. An empty row uses a looser end test, so a
        // selection starting exactly at its position still highlights it.
        if (finSel.CompareTo(debut) <= 0 || (run.Debut == run.End ? debutSel.CompareTo(fin) > 0 : debutSel.CompareTo(fin) >= 0))
        {
            return;
        }

        // Selection ends are clamped to the row; a selection from another message covers the row
        // from its start or to its end.
        var positionDebut = debutSel.Message == run.Message ? Math.Max(debutSel.Position, run.Debut) : run.Debut;
        var positionFin = finSel.Message == run.Message ? Math.Min(finSel.Position, run.End) : run.End;

        var x1 = OffsetOf(run, positionDebut);
        var x2 = OffsetOf(run, positionFin);
        // When the selection continues past this row, the highlight reaches the row end plus 4
        // scaled pixels, showing the break or newline.
        if (finSel.CompareTo(fin) > 0)
        {
            // La sélection continue après cette ligne : on couvre jusqu'à son bout, et un peu plus.
            x2 = Math.Max(x2, run.Largeur) + Scale(4);
        }

        if (x2 - x1 >= 1)
        {
            g.FillRectangle(surligne, run.Left + x1, y, x2 - x1, run.Hauteur);
        }
    }

    /// <summary>Un rectangle aux coins arrondis ; le coin désigné (0 haut gauche, 3 bas droit) prend le petit rayon.</summary>
    static GraphicsPath RoundedRectangle(Rectangle rectangle, int rayon, int coin = -1, int petitRayon = 0)
    {
        var trace = new GraphicsPath();
        // Diameter is twice the radius, limited by the shorter side and at least 2.
        var d = Math.Max(2, Math.Min(rayon * 2, Math.Min(rectangle.Width, rectangle.Height)));
        var gauche = Math.Max(2, Math.Min(petitRayon * 2, d));
        // Only corners 0 and 3 take the small radius; any other value rounds all four corners
        // alike.
        var gd = coin == 0 ? gauche : d;
        var bd = coin == 3 ? gauche : d;
        // Arcs run clockwise from the top-left corner, and CloseFigure joins the straight edges
        // between them.
        trace.AddArc(rectangle.X, rectangle.Y, gd, gd, 180, 90);
        trace.AddArc(rectangle.Right - d, rectangle.Y, d, d, 270, 90);
        trace.AddArc(rectangle.Right - bd, rectangle.Bottom - bd, bd, bd, 0, 90);
        trace.AddArc(rectangle.X, rectangle.Bottom - d, d, d, 90, 90);
        trace.CloseFigure();
        return trace;
    }

    /// <summary>Classe d'un caractère pour choisir un mot : 1 lettre ou chiffre, 0 espace, 3 retour, 2 le reste.</summary>
    internal static int GetCharClass(char lettre) => char.IsLetterOrDigit(lettre) || lettre is '\'' or '_' or '’' || char.IsSurrogate(lettre) ? 1 : lettre is '\t' or ' ' ? 0 : lettre is '\n' or '\r' ? 3 : 2;
}
