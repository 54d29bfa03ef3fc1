using System.ComponentModel;
using System.Drawing.Drawing2D;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using IdeaBoard2;
using Resources;
using SuiviClaude;
using Timer = System.Windows.Forms.Timer;

namespace AiSelection;

/// <summary>Étiquette d'une ligne d'état : des pastilles dans sa marge gauche, ou bien des <em>parts</em> — une
/// pastille ou le logo d'une Ia, puis un texte — regroupées en cadres numérotés. Le survol d'un cadre désigne
/// son Ia (celle de la part sous la souris quand le cadre en réunit plusieurs) et ouvre un apercu de ses quotas.</summary>
sealed class PartStrip : Label
{
    private Color[] pastilles = [];
    private IReadOnlyList<PartBref> parts = [];

    /// <summary>Les pastilles peintes dans la marge gauche, qui s'élargit d'autant. Vides dès qu'il y a des
    /// parts (<see cref="SetParts"/>).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color[] Pastilles
    {
        get => pastilles;
        set
        {
            value ??= [];
            // The same colours do nothing, which avoids a needless padding reset and repaint.
            if (value.SequenceEqual(pastilles))
            {
                return;
            }

            pastilles = value;
            // The margin is one 10 px step per dot plus 3, scaled by DPI. For example, 3 dots at
            // 144 dpi give (3*10+3)*1.5 = 49.5, which rounds to 50. No dots means no margin.
            var marge = pastilles.Length == 0 ? 0 : (int)Math.Round((pastilles.Length * 10 + 3) * this.ScreenDpi / 96f);
            Padding = new Padding(marge, Padding.Top, Padding.Right, Padding.Bottom);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // When parts exist they replace the label's own text painting entirely, so base.OnPaint is
        // skipped.
        if (DessinerParts(e.Graphics))
        {
            return;
        }

        base.OnPaint(e);

        if (pastilles.Length == 0)
        {
            return;
        }

        try
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var k = this.ScreenDpi / 96f;
            var diametre = 7 * k;
            var centreY = Padding.Top + Fonts.HauteurFente(Font) / 2f;

            for (var i = 0; i < pastilles.Length; i++)
            {
                using var pinceau = new SolidBrush(pastilles[i]);
                g.FillEllipse(pinceau, 1 + (i * 10 * k), centreY - (diametre / 2), diametre, diametre);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            // Dessin raté : la ligne reste une ligne, sans pastilles.
        }
    }

    /// <summary>Les parts d'un suivi, dans l'ordre ; sans parts, la ligne retombe sur les pastilles données.</summary>
    public void SetParts(Color[] couleurs, IReadOnlyList<PartBref> parts)
    {
        parts ??= [];
        var change = !parts.SequenceEqual(this.parts);

        this.parts = parts;
        // Parts and colours are stored even when the parts are unchanged, so new colours still
        // reach the dots. Any parts at all empty the dots, and so also their left margin.
        Pastilles = parts.Count > 0 ? [] : couleurs;

        if (!change)
        {
            return;
        }

        if (AutoSize)
        {
            Size = GetPreferredSize(Size.Empty);
        }

        Invalidate();
    }

    private const int Diametre = 7;
    private float K => this.ScreenDpi / 96f;

    /// <summary>Faut-il la hauteur d'un cadre ? Seulement si une part appartient à un cadre.</summary>
    private bool AvecCadres => parts.Any(p => p.Cadre >= 0);
    private const int Pas = 10;
    private const TextFormatFlags LigneParts = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
    private const int DiametreParts = 7;
    private const int CadreHaut = 4, CadreGauche = 6, CadreDroite = 7, Logo = 12;
    private const int RayonCadre = 6;

    private sealed record Place(PartBref Part, float X, float Logo, float Espace, float Texte);
    private sealed record Encadre(int Numero, float Gauche, float Droite, AiProvider? Ia, bool Plusieurs, Color? Bord);

    /// <summary>Place chaque part à la suite et ferme un cadre à chaque changement de numéro : la largeur des
    /// textes varie d'une part à l'autre, un pas fixe n'y suffirait pas.</summary>
    private (List<Place> Places, List<Encadre> Cadres, float Largeur) Disposer()
    {
        var k = K;
        var places = new List<Place>();
        var cadres = new List<Encadre>();
        var x = (float)Padding.Left;
        var debut = 0f;
        var courant = -1;

        // Closes the open frame, if any (a number below 0 means the parts are outside any frame).
        // The right edge gets CadreDroite of padding. The frame names an Ia only when its parts
        // hold exactly one distinct one, and its border takes the first colour given.
        void Fermer()
        {
            if (courant < 0)
            {
                return;
            }

            x += CadreDroite * k;
            var dedans = places.Where(p => p.Part.Cadre == courant).Select(p => p.Part).ToList();
            var ias = dedans.Select(p => p.Provider).Where(ia => ia.HasValue).Distinct().ToList();
            cadres.Add(new Encadre(courant, debut, x, ias.Count == 1 ? ias[0] : null, ias.Count > 1,
                dedans.Select(p => p.Bord).FirstOrDefault(b => b.HasValue)));
        }

        foreach (var part in parts)
        {
            // A frame opens only when the number changes, so only consecutive parts with the same
            // number share a frame. The gap Ecart is added before the frame's left padding, so it
            // falls outside the frame.
            if (part.Cadre != courant)
            {
                Fermer();
                x += part.Ecart * k;
                courant = part.Cadre;

                if (courant >= 0)
                {
                    debut = x;
                    x += CadreGauche * k;
                }
            }
            else
            {
                x += part.Ecart * k;
            }

            // There is no room for the marker without a colour. Otherwise it is 7 px for a plain
            // dot or 12 px for a logo, scaled.
            var logo = part.Pastille is null ? 0f : (part.Provider is null ? DiametreParts : Logo) * k;
            // The gap between marker and text is dropped when there is no marker or no text.
            var espace = part.Pastille is null || part.Texte == StringResources.GetString138() ? 0f : (part.Provider is null ? 4 : 3) * k;
            var texte = part.Texte == StringResources.GetString138() ? 0 : TextRenderer.MeasureText(part.Texte, Font, Size.Empty, LigneParts).Width;
            places.Add(new Place(part, x, logo, espace, texte));
            x += logo + espace + texte;
        }

        Fermer();
        // The width counts from the left padding, which the caller adds back.
        return (places, cadres, x - Padding.Left);
    }

    private float HauteurCadre => Fonts.HauteurFente(Font) + (8 * K);

    public override Size GetPreferredSize(Size proposedSize)
    {
        var naturel = base.GetPreferredSize(proposedSize);

        if (parts.Count == 0)
        {
            return naturel;
        }

        // Frames need their full height plus 1 px for the border. Without frames the label keeps
        // its natural height. The 2 extra px of width cover rounding and the right border.
        var haut = AvecCadres ? Padding.Vertical + (int)Math.Ceiling(HauteurCadre) + 1 : naturel.Height;
        return new Size(Padding.Horizontal + (int)Math.Ceiling(Disposer().Largeur) + 2, haut);
    }

    private bool DessinerParts(Graphics g)
    {
        if (parts.Count == 0)
        {
            return false;
        }

        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var k = K;
            var (places, cadres, _) = Disposer();
            // The text drops by CadreHaut only when frames are drawn, so it sits inside them.
            var haut = Padding.Top + (cadres.Count > 0 ? (int)Math.Round(CadreHaut * k) : 0);
            var centreY = haut + (Fonts.HauteurFente(Font) / 2f);

            for (var i = 0; i < cadres.Count; i++)
            {
                var (numero, gauche_, droite, _, _, coul) = cadres[i];
                var survole = numero == survolCadre;
                var chemin = (GraphicsPath?)null;
                var fond = (Brush?)null;
                var bord = (Pen?)null;
                try
                {
                    // The half-pixel inset keeps the border inside the frame. A width of at least
                    // 4 keeps the rounded path valid for very narrow frames.
                    chemin = PathHelper.CreateRoundedRect(new RectangleF(gauche_ + 0.5f, Padding.Top + 0.5f, Math.Max(4, droite - gauche_ - 1f), HauteurCadre - 1f), RayonCadre * k);
                    // The hovered frame is drawn brighter, both in fill and border.
                    fond = new SolidBrush(Color.FromArgb(survole ? 30 : 15, 255, 255, 255));
                    g.FillPath(fond, chemin);

                    var couleur = coul is { } teinte
                        ? Color.FromArgb(survole ? 175 : 100, teinte)
                        : Color.FromArgb(survole ? 85 : 36, 255, 255, 255);
                    bord = new Pen(couleur, Math.Max(1f, k));
                    g.DrawPath(bord, chemin);
                }
                finally
                {
                    chemin?.Dispose();
                    fond?.Dispose();
                    bord?.Dispose();
                }
            }

            foreach (var place in places)
            {
                var part = place.Part;

                if (part.Pastille is { } couleur)
                {
                    // A marker under 2 px is skipped rather than drawn as a speck.
                    if (place.Logo >= 2)
                    {
                        var disque = new RectangleF(place.X, centreY - place.Logo / 2, place.Logo, place.Logo);

                        if (part.Provider is { } repere)
                        {
                            ProviderIcons2.DrawIcon(g, repere, disque, couleur);
                        }
                        else
                        {
                            using var pinceau = new SolidBrush(couleur);
                            g.FillEllipse(pinceau, disque);
                        }
                    }
                }

                if (part.Texte != StringResources.GetString138())
                {
                    TextRenderer.DrawText(g, part.Texte, Font,
                        new Point((int)Math.Round(place.X + place.Logo + place.Espace), haut), part.Couleur, LigneParts);
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.ExternalException or OutOfMemoryException)
        {
            // Dessin raté : les marqueurs sont une aide, pas un affichage à sauver.
        }

        // This returns true even after a failed draw, so the base text is never painted on top of
        // the parts.
        return true;
    }

    /// <summary>L'Ia du cadre survolé (dans un cadre à plusieurs Ia, celle de la part sous la souris), null hors
    /// cadre ou sans Ia désignée.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public AiProvider? IaSouris { get; private set; }

    /// <summary>La zone du cadre survolé ; la ligne entière une fois la souris sortie.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Rectangle ZoneSouris { get; private set; }

    /// <summary>La souris est passée sur un autre cadre ou une autre Ia.</summary>
    public event Action? SurvolChange;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        if (parts.Count == 0)
        {
            return;
        }

        var (places, cadres, _) = Disposer();
        // The hit test is on X only. The first frame covering the pointer wins. Outside every
        // frame the previous hover is kept and no event fires.
        var cadre = cadres.FirstOrDefault(c => e.X >= c.Gauche && e.X < c.Droite);

        if (cadre is null)
        {
            return;
        }

        var ia = cadre.Ia;

        if (cadre.Plusieurs)
        {
            // Un cadre à plusieurs Ia : celle de la part sous la souris, sinon celle déjà retenue dans ce cadre.
            var k = K;
            // Each part's hit zone reaches 3 px (scaled) past either end, so a pointer between two
            // parts still picks one.
            var place = places.FirstOrDefault(p => p.Part.Cadre == cadre.Numero
                && p.Part.Provider is not null && e.X >= p.X - (3 * k) && e.X < p.X + p.Logo + p.Espace + p.Texte + (3 * k));
            // In the gap between parts, the Ia already chosen is kept only while the pointer stays
            // in the same frame.
            ia = place?.Part.Provider ?? (cadre.Numero == survolCadre ? IaSouris : null);
        }

        // No change means no repaint and no SurvolChange, so the popup is not refreshed on every
        // mouse move.
        if (cadre.Numero == survolCadre && ia == IaSouris)
        {
            return;
        }

        survolCadre = cadre.Numero;
        IaSouris = ia;
        ZoneSouris = Rectangle.Round(new RectangleF(cadre.Gauche, 0, cadre.Droite - cadre.Gauche, Height));
        Invalidate();
        SurvolChange?.Invoke();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // On leaving, the zone becomes the whole line, so a popup opened now anchors on the line.
        IaSouris = null;
        ZoneSouris = ClientRectangle;

        if (survolCadre < 0)
        {
            return;
        }

        survolCadre = -1;
        Invalidate();
    }

    // Le survol ouvre un apercu des quotas ; il reste tant que la souris est sur la ligne, sur l'apercu ou
    // entre les deux, et se ferme après DelaiFermeture ms ailleurs.
    private Timer? attente, suivi;
    private UsagePopup? apercu;
    private Func<SuiviClaude.Mesure>? mesureApercu;
    private Func<AppSettings>? configApercu;
    private Func<bool>? permisApercu;
    private AiProvider? iaApercu;
    private Rectangle zoneApercu;
    private long? horsDepuis;
    internal const int DelaiFermeture = 450;
    private int survolCadre = -1;

    /// <summary>Branche l'apercu au survol, une seule fois ; <paramref name="permis"/> peut le refuser.</summary>
    public void AttachPreview(Func<SuiviClaude.Mesure> mesure, Func<AppSettings> config, Func<bool>? permis = null)
    {
        // Wiring happens once. Later calls, even with other delegates, are ignored.
        if (attente is not null)
        {
            return;
        }

        mesureApercu = mesure;
        configApercu = config;
        permisApercu = permis;
        attente = new Timer { Interval = 250 };
        suivi = new Timer { Interval = 120 };
        MouseEnter += (_, _) => attente.Start();
        MouseLeave += (_, _) => attente.Stop();
        attente.Tick += (_, _) =>
        {
            attente.Stop();

            // The delay only opens the popup if the pointer is still on the line when it fires.
            if (!IsDisposed && ClientRectangle.Contains(PointToClient(Cursor.Position)))
            {
                Apercu();
            }
        };
        suivi.Tick += (_, _) => Suivre(Cursor.Position, Environment.TickCount64);
        // Un autre cadre survolé : l'apercu ouvert se rafraîchit, sinon l'attente reprend.
        SurvolChange += () =>
        {
            if (apercu?.Visible == true)
            {
                Apercu();
            }
            else if (!attente.Enabled)
            {
                attente.Start();
            }
        };
        // A click closes the popup. The next hover change or entry opens it again.
        Click += (_, _) => apercu?.Hide();
    }

    /// <summary>Rafraîchit l'apercu s'il est ouvert.</summary>
    public void RefreshPreview()
    {
        if (apercu is { Visible: true })
        {
            Apercu();
        }
    }

    /// <summary>Ferme l'apercu.</summary>
    public void HidePreview()
    {
        apercu?.Hide();
    }

    /// <summary>Ferme l'apercu quand la souris a quitté la ligne, l'apercu et l'espace entre eux depuis
    /// <see cref="DelaiFermeture"/> ms ; épinglé, il ne se ferme que si une fenêtre étrangère passe devant.</summary>
    private void Suivre(Point ecran, long maintenant)
    {
        if (apercu is not { Visible: true })
        {
            horsDepuis = null;
            suivi?.Stop();
            return;
        }

        if (apercu.Epingle)
        {
            horsDepuis = null;

            if (apercu.HasForeignForeground())
            {
                apercu.Hide();
            }

            return;
        }

        // Once the line is disposed, only the popup itself keeps it open. Otherwise the line, the
        // popup and the gap between them all count.
        var dedans = IsDisposed
            ? apercu.Bounds.Contains(ecran)
            : UsagePopup.IsPointInGap(RectangleToScreen(ClientRectangle), apercu.Bounds, ecran);

        if (dedans)
        {
            horsDepuis = null;
            return;
        }

        // The time the pointer went outside is recorded only once, at the first tick outside.
        horsDepuis ??= maintenant;

        // With a 120 ms check and a 450 ms delay, the popup closes between 450 and 570 ms after
        // the pointer leaves.
        if (maintenant - horsDepuis < DelaiFermeture)
        {
            return;
        }

        horsDepuis = null;
        apercu.Hide();
        suivi?.Stop();
    }

    private void Apercu()
    {
        if (IsDisposed || configApercu is null || mesureApercu is null || permisApercu?.Invoke() == false)
        {
            return;
        }

        // When the pointer is on the open popup, the Ia and the zone are not taken from the line,
        // so the popup does not jump or change content.
        if (apercu is { Visible: true } && !ClientRectangle.Contains(PointToClient(Cursor.Position)))
        {
            // La souris est passée sur l'apercu : il garde son Ia et sa zone.
        }
        else
        {
            iaApercu = IaSouris;
            // With no Ia and no hovered frame, the popup anchors on the whole line.
            zoneApercu = IaSouris is null && survolCadre < 0 ? ClientRectangle : ZoneSouris;
        }

        var config = configApercu();

        // Une Ia désignée seule, sinon toutes celles de la barre : leurs quotas sont rafraîchis avant l'affichage.
        IReadOnlyList<AiProvider> ias = iaApercu is { } designee ? [designee] : QuotaService.Barre;

        foreach (var ia in ias)
        {
            // Quotas are refreshed before each display, whether the popup opens or is refreshed.
            QuotaService.RefreshQuota(config, ia, false);
        }

        // The popup is created on first use and then reused.
        apercu ??= new UsagePopup();

        // A freshly opened popup starts its closing count from zero.
        if (!apercu.Visible)
        {
            horsDepuis = null;
        }

        apercu.UpdateInZone(this, zoneApercu, mesureApercu(), ias, config);
        // Checking starts only once a popup is shown. It stops itself when the popup is hidden.
        suivi?.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Timers and the popup exist only after AttachPreview, hence the null checks.
            attente?.Dispose();
            suivi?.Dispose();
            apercu?.Dispose();
        }

        base.Dispose(disposing);
    }
}
