using System.Globalization;
using System.Text;
using App.Planning;
using IdeaBoard2;

namespace ClaudeRunner;

/// <summary>
/// La disposition d'un bureau : ses blocs rangés en colonnes et en rangées, chaque case avec son
/// poids. La disposition s'écrit en texte (<see cref="SerializeLayout"/>) : une clé de bloc, ou
/// <c>H(…;…)</c> pour des colonnes côte à côte et <c>V(…;…)</c> pour des rangées, chaque élément
/// pouvant porter son poids après <c>*</c>. Les séparations se tirent à la souris ; un bloc glissé
/// montre où il se posera (à gauche, à droite, au-dessus, au-dessous ou à la place d'une case).
/// </summary>
internal class DockLayoutPanel : Panel
{
    /// <summary>Où un bloc se pose par rapport à sa case cible.</summary>
    public enum Anchor { Gauche, Droite, Haut, Bas, Centre }

    private const int Ecart = 6;

    private abstract class Noeud
    {
        public double Poids = 1;
    }

    private sealed class Feuille(string cle) : Noeud
    {
        public string Cle = cle;
    }

    private sealed class Partage(bool horizontal) : Noeud
    {
        public readonly bool Horizontal = horizontal;
        public readonly List<Noeud> Enfants = new();
    }

    private Noeud? racine;
    private readonly List<CollapsiblePanel> blocs = new();
    private readonly HashSet<CollapsiblePanel> ailleurs = new();
    private readonly HashSet<string> masques = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> masquesModules = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(Rectangle Zone, Partage Parent, int Rang)> separations = new();
    private readonly Dictionary<string, Rectangle> cases = new(StringComparer.OrdinalIgnoreCase);
    private (Partage Parent, int Rang, Point Depart, double[] Poids)? tirage;
    private Form? voile;

    /// <summary>Clic droit sur une partie vide du bureau : position à l'écran.</summary>
    public event Action<Point>? MenuVideDemande;

    /// <summary>Clic sur le « + » d'un bureau vide.</summary>
    public event Action? AjoutDemande;

    /// <summary>Une séparation commence à être tirée.</summary>
    public event Action? RedimensionnementCommence;

    /// <summary>Une séparation a été lâchée à sa nouvelle place.</summary>
    public event Action? Redimensionnee;

    public DockLayoutPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Disposed += delegate { voile?.Dispose(); };
    }

    /// <summary>Les blocs du bureau, y compris ceux qui sont pour l'instant dans une fenêtre à part.</summary>
    public IReadOnlyList<CollapsiblePanel> Blocs => blocs;

    public bool ContainsBloc(CollapsiblePanel bloc) => blocs.Contains(bloc);

    /// <summary>Le bloc est montré ici : posé sur ce bureau visible, ni masqué, ni dans une fenêtre à part.</summary>
    public bool IsDisplayed(CollapsiblePanel bloc) =>
        Visible && blocs.Contains(bloc) && !ailleurs.Contains(bloc) && !EstMasque(bloc.Key);

    private bool EstMasque(string cle) => masques.Contains(cle) || masquesModules.Contains(cle);

    // ---- blocs ----

    /// <summary>Ajoute un bloc (une nouvelle colonne), ou le garde seulement en place s'il flotte ailleurs.</summary>
    public void AddBloc(CollapsiblePanel bloc, bool flottant)
    {
        if (blocs.Contains(bloc)) return;
        blocs.Add(bloc);
        if (flottant) ailleurs.Add(bloc);
        else if (bloc.Parent != this) Controls.Add(bloc);
        if (Trouver(bloc.Key) is null) Inserer(new Feuille(bloc.Key), null, Anchor.Droite);
        PerformLayout();
    }

    public void RemoveBloc(CollapsiblePanel bloc)
    {
        if (!blocs.Remove(bloc)) return;
        ailleurs.Remove(bloc);
        if (bloc.Parent == this) Controls.Remove(bloc);
        Retirer(bloc.Key);
        PerformLayout();
    }

    /// <summary>Met un bloc à la place d'un autre, dans la même case.</summary>
    public void ReplaceBloc(CollapsiblePanel ancien, CollapsiblePanel nouveau)
    {
        int rang = blocs.IndexOf(ancien);
        if (rang < 0) { AddBloc(nouveau, false); return; }
        blocs[rang] = nouveau;
        if (ailleurs.Remove(ancien)) ailleurs.Add(nouveau);
        if (ancien.Parent == this) Controls.Remove(ancien);
        if (!ailleurs.Contains(nouveau) && nouveau.Parent != this) Controls.Add(nouveau);
        if (Trouver(ancien.Key) is { } feuille) feuille.Cle = nouveau.Key;
        PerformLayout();
    }

    /// <summary>Le bloc part dans une fenêtre à part ; sa case lui est gardée.</summary>
    public void MoveElsewhere(CollapsiblePanel bloc)
    {
        if (!blocs.Contains(bloc)) return;
        ailleurs.Add(bloc);
        if (bloc.Parent == this) Controls.Remove(bloc);
        PerformLayout();
    }

    /// <summary>Le bloc revient de sa fenêtre à part dans sa case.</summary>
    public void ReturnFromElsewhere(CollapsiblePanel bloc)
    {
        if (!blocs.Contains(bloc)) { AddBloc(bloc, false); return; }
        ailleurs.Remove(bloc);
        if (bloc.Parent != this) Controls.Add(bloc);
        PerformLayout();
    }

    /// <summary>Cache ou remontre la case d'un bloc sans le retirer.</summary>
    public void SetMasked(string cle, bool masque)
    {
        if (masque ? masques.Add(cle) : masques.Remove(cle)) PerformLayout();
    }

    public double? GetBlocWeight(string cle) => Trouver(cle)?.Poids;

    public void SetBlocWeight(string cle, double poids)
    {
        if (Trouver(cle) is not { } feuille || poids <= 0) return;
        feuille.Poids = poids;
        PerformLayout();
    }

    /// <summary>Déplace la case d'un bloc à côté d'une autre case (ou au centre du bureau sans cible).</summary>
    public void MoveBloc(string cle, string? cible, Anchor ancre)
    {
        if (cible is null || string.Equals(cible, cle, StringComparison.OrdinalIgnoreCase) || Trouver(cible) is null)
        {
            DockToWindowCenter(cle);
            return;
        }
        var feuille = Trouver(cle) ?? new Feuille(cle);
        Retirer(cle);
        var visee = Trouver(cible)!;
        // A target that is no block (a free space) is simply taken over by the block.
        if (ancre == Anchor.Centre && !blocs.Any(b => string.Equals(b.Key, cible, StringComparison.OrdinalIgnoreCase)))
        {
            visee.Cle = cle;
            visee.Poids = Math.Max(visee.Poids, feuille.Poids);
        }
        else Inserer(feuille, visee, ancre == Anchor.Centre ? Anchor.Bas : ancre);
        PerformLayout();
    }

    /// <summary>Met la case du bloc au milieu du bureau, en colonne.</summary>
    public void DockToWindowCenter(string cle)
    {
        var feuille = Trouver(cle) ?? new Feuille(cle);
        Retirer(cle);
        if (racine is null) racine = feuille;
        else
        {
            if (racine is not Partage { Horizontal: true } colonnes)
            {
                colonnes = new Partage(true) { Poids = racine.Poids };
                racine.Poids = 1;
                colonnes.Enfants.Add(racine);
                racine = colonnes;
            }
            feuille.Poids = Math.Max(1, colonnes.Enfants.Max(e => e.Poids));
            colonnes.Enfants.Insert((colonnes.Enfants.Count + 1) / 2, feuille);
        }
        PerformLayout();
    }

    // ---- disposition en texte ----

    public string SerializeLayout() => Ecrire(racine);

    /// <summary>La disposition actuelle en texte, pour la garder à part.</summary>
    public string Clone() => SerializeLayout();

    /// <summary>
    /// Range les blocs présents selon cette disposition ; les blocs qu'elle ne nomme pas sont
    /// ajoutés en colonnes, les clés sans bloc sont oubliées. Les clés de <paramref name="masquees"/>
    /// restent en place sans être montrées.
    /// </summary>
    public void ApplyLayout(string disposition, IEnumerable<string> masquees)
    {
        masquesModules = new HashSet<string>(masquees, StringComparer.OrdinalIgnoreCase);
        var vues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        racine = Nettoyer(Lire(disposition), cle => blocs.Any(b => string.Equals(b.Key, cle, StringComparison.OrdinalIgnoreCase)) && vues.Add(cle));
        foreach (var bloc in blocs.Where(b => !vues.Contains(b.Key)))
            Inserer(new Feuille(bloc.Key), null, Anchor.Droite);
        PerformLayout();
    }

    /// <summary>Les clés des blocs d'une disposition écrite, dans l'ordre.</summary>
    public static List<string> ExtractKeys(string disposition)
    {
        var cles = new List<string>();
        void Parcourir(Noeud? n)
        {
            if (n is Feuille f) cles.Add(f.Cle);
            else if (n is Partage p) foreach (var e in p.Enfants) Parcourir(e);
        }
        Parcourir(Lire(disposition));
        return cles;
    }

    /// <summary>La même disposition avec ses clés renommées.</summary>
    public static string RenameKeys(string disposition, Func<string, string> renommer)
    {
        var arbre = Lire(disposition);
        void Parcourir(Noeud? n)
        {
            if (n is Feuille f) f.Cle = renommer(f.Cle);
            else if (n is Partage p) foreach (var e in p.Enfants) Parcourir(e);
        }
        Parcourir(arbre);
        return Ecrire(arbre);
    }

    /// <summary>La même disposition sans ces clés.</summary>
    public static string RemoveKeys(string disposition, ISet<string> cles) =>
        Ecrire(Nettoyer(Lire(disposition), cle => !cles.Contains(cle)));

    private static string Echapper(string cle)
    {
        var texte = new StringBuilder();
        foreach (char c in cle)
            if (c is '(' or ')' or ';' or '*' or '%') texte.Append('%').Append(((int)c).ToString("X2", CultureInfo.InvariantCulture));
            else texte.Append(c);
        return texte.ToString();
    }

    private static string Ecrire(Noeud? n)
    {
        if (n is null) return "";
        string poids = Math.Abs(n.Poids - 1) < 1e-9 ? "" : "*" + n.Poids.ToString("0.###", CultureInfo.InvariantCulture);
        return n switch
        {
            Feuille f => Echapper(f.Cle) + poids,
            Partage p => (p.Horizontal ? "H(" : "V(") + string.Join(";", p.Enfants.Select(Ecrire)) + ")" + poids,
            _ => "",
        };
    }

    /// <summary>Lit une disposition écrite ; un texte mal formé donne ce qui a pu être lu.</summary>
    private static Noeud? Lire(string? texte)
    {
        if (string.IsNullOrWhiteSpace(texte)) return null;
        int i = 0;
        return LireNoeud(texte!.Trim(), ref i);
    }

    private static Noeud? LireNoeud(string t, ref int i)
    {
        Noeud? noeud;
        if (i + 1 < t.Length && (t[i] == 'H' || t[i] == 'V') && t[i + 1] == '(')
        {
            var partage = new Partage(t[i] == 'H');
            i += 2;
            while (i < t.Length && t[i] != ')')
            {
                if (LireNoeud(t, ref i) is { } enfant) partage.Enfants.Add(enfant);
                if (i < t.Length && t[i] == ';') i++;
                else if (i < t.Length && t[i] != ')') i++;
            }
            if (i < t.Length) i++;
            noeud = partage.Enfants.Count == 0 ? null : partage;
        }
        else
        {
            var cle = new StringBuilder();
            while (i < t.Length && t[i] is not ('(' or ')' or ';' or '*'))
            {
                if (t[i] == '%' && i + 2 < t.Length && int.TryParse(t.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                {
                    cle.Append((char)code);
                    i += 3;
                }
                else cle.Append(t[i++]);
            }
            string nom = cle.ToString().Trim();
            noeud = nom.Length == 0 ? null : new Feuille(nom);
        }
        if (i < t.Length && t[i] == '*')
        {
            int debut = ++i;
            while (i < t.Length && (char.IsDigit(t[i]) || t[i] == '.')) i++;
            if (noeud is not null && double.TryParse(t.Substring(debut, i - debut), NumberStyles.Float, CultureInfo.InvariantCulture, out double poids) && poids > 0)
                noeud.Poids = poids;
        }
        return noeud;
    }

    /// <summary>L'arbre sans les feuilles refusées, les partages vides ôtés et ceux d'un seul enfant aplatis.</summary>
    private static Noeud? Nettoyer(Noeud? n, Func<string, bool> garder)
    {
        switch (n)
        {
            case Feuille f:
                return garder(f.Cle) ? f : null;
            case Partage p:
                var enfants = p.Enfants.Select(e => Nettoyer(e, garder)).OfType<Noeud>().ToList();
                p.Enfants.Clear();
                p.Enfants.AddRange(enfants);
                if (enfants.Count == 0) return null;
                if (enfants.Count == 1)
                {
                    enfants[0].Poids = p.Poids;
                    return enfants[0];
                }
                return p;
            default:
                return null;
        }
    }

    // ---- arbre ----

    private Feuille? Trouver(string cle)
    {
        Feuille? Chercher(Noeud? n) => n switch
        {
            Feuille f when string.Equals(f.Cle, cle, StringComparison.OrdinalIgnoreCase) => f,
            Partage p => p.Enfants.Select(Chercher).FirstOrDefault(x => x is not null),
            _ => null,
        };
        return Chercher(racine);
    }

    private Partage? ParentDe(Noeud cible, Noeud? n = null)
    {
        n ??= racine;
        if (n is not Partage p) return null;
        if (p.Enfants.Contains(cible)) return p;
        return p.Enfants.Select(e => ParentDe(cible, e)).FirstOrDefault(x => x is not null);
    }

    private void Retirer(string cle)
    {
        if (Trouver(cle) is null) return;
        racine = Nettoyer(racine, c => !string.Equals(c, cle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Pose une feuille à côté d'une autre (ou, sans voisine, en bout de bureau).</summary>
    private void Inserer(Feuille feuille, Noeud? voisine, Anchor ancre)
    {
        bool horizontal = ancre is Anchor.Gauche or Anchor.Droite;
        bool avant = ancre is Anchor.Gauche or Anchor.Haut;
        voisine ??= racine;
        if (voisine is null)
        {
            racine = feuille;
            return;
        }
        var parent = ParentDe(voisine);
        if (parent is not null && parent.Horizontal == horizontal)
        {
            int rang = parent.Enfants.IndexOf(voisine);
            parent.Enfants.Insert(avant ? rang : rang + 1, feuille);
            return;
        }
        var partage = new Partage(horizontal) { Poids = voisine.Poids };
        voisine.Poids = 1;
        partage.Enfants.Add(avant ? feuille : voisine);
        partage.Enfants.Add(avant ? voisine : feuille);
        if (parent is null) racine = partage;
        else parent.Enfants[parent.Enfants.IndexOf(voisine)] = partage;
    }

    // ---- placement ----

    private CollapsiblePanel? BlocDe(string cle) => blocs.FirstOrDefault(b => string.Equals(b.Key, cle, StringComparison.OrdinalIgnoreCase));

    private bool Montre(Noeud n) => n switch
    {
        Feuille f => BlocDe(f.Cle) is { } b && !ailleurs.Contains(b) && !EstMasque(f.Cle),
        Partage p => p.Enfants.Any(Montre),
        _ => false,
    };

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        separations.Clear();
        cases.Clear();
        var zone = new Rectangle(Padding.Left, Padding.Top, Math.Max(0, ClientSize.Width - Padding.Horizontal), Math.Max(0, ClientSize.Height - Padding.Vertical));
        if (racine is not null && Montre(racine)) Placer(racine, zone);
        foreach (var bloc in blocs)
            if (bloc.Parent == this) bloc.Visible = cases.ContainsKey(bloc.Key);
        Invalidate();
    }

    private void Placer(Noeud n, Rectangle zone)
    {
        if (n is Feuille f)
        {
            cases[f.Cle] = zone;
            if (BlocDe(f.Cle) is { } bloc && bloc.Parent == this) bloc.Bounds = zone;
            return;
        }
        var p = (Partage)n;
        var montres = p.Enfants.Select((e, rang) => (e, rang)).Where(x => Montre(x.e)).ToList();
        double total = montres.Sum(x => x.e.Poids);
        int longueur = (p.Horizontal ? zone.Width : zone.Height) - Ecart * (montres.Count - 1);
        int position = p.Horizontal ? zone.X : zone.Y;
        for (int i = 0; i < montres.Count; i++)
        {
            int taille = i == montres.Count - 1
                ? (p.Horizontal ? zone.Right : zone.Bottom) - position
                : (int)Math.Round(longueur * montres[i].e.Poids / total);
            var sousZone = p.Horizontal ? new Rectangle(position, zone.Y, taille, zone.Height) : new Rectangle(zone.X, position, zone.Width, taille);
            Placer(montres[i].e, sousZone);
            position += taille;
            if (i < montres.Count - 1)
            {
                var ecart = p.Horizontal ? new Rectangle(position, zone.Y, Ecart, zone.Height) : new Rectangle(zone.X, position, zone.Width, Ecart);
                separations.Add((ecart, p, montres[i].rang));
                position += Ecart;
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (cases.Count > 0) return;
        // An empty desk shows a "+" that asks for a block to be added.
        var centre = new Point(ClientSize.Width / 2, ClientSize.Height / 2);
        using var plume = new Pen(Palette2.TexteDiscret, 3f);
        e.Graphics.DrawLine(plume, centre.X - 14, centre.Y, centre.X + 14, centre.Y);
        e.Graphics.DrawLine(plume, centre.X, centre.Y - 14, centre.X, centre.Y + 14);
    }

    // ---- souris ----

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && separations.FirstOrDefault(s => s.Zone.Contains(e.Location)) is { Parent: not null } s)
        {
            tirage = (s.Parent, s.Rang, e.Location, s.Parent.Enfants.Select(x => x.Poids).ToArray());
            Capture = true;
            RedimensionnementCommence?.Invoke();
            return;
        }
        if (e.Button == MouseButtons.Right) MenuVideDemande?.Invoke(PointToScreen(e.Location));
        else if (e.Button == MouseButtons.Left && cases.Count == 0) AjoutDemande?.Invoke();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (tirage is { } t)
        {
            int voisin = t.Parent.Enfants.FindIndex(t.Rang + 1, x => Montre(x));
            if (voisin < 0) return;
            var zoneA = ZoneDe(t.Parent.Enfants[t.Rang]);
            var zoneB = ZoneDe(t.Parent.Enfants[voisin]);
            if (zoneA is not { } a || zoneB is not { } b) return;
            int ensemble = t.Parent.Horizontal ? a.Width + b.Width : a.Height + b.Height;
            if (ensemble <= 0) return;
            int delta = t.Parent.Horizontal ? e.X - t.Depart.X : e.Y - t.Depart.Y;
            double poidsEnsemble = t.Poids[t.Rang] + t.Poids[voisin];
            double part = Math.Max(0.1, Math.Min(0.9, ((t.Parent.Horizontal ? a.Width : a.Height) + delta) / (double)ensemble));
            t.Parent.Enfants[t.Rang].Poids = poidsEnsemble * part;
            t.Parent.Enfants[voisin].Poids = poidsEnsemble * (1 - part);
            tirage = (t.Parent, t.Rang, e.Location, t.Parent.Enfants.Select(x => x.Poids).ToArray());
            PerformLayout();
            return;
        }
        var dessus = separations.FirstOrDefault(s => s.Zone.Contains(e.Location));
        Cursor = dessus.Parent is null ? Cursors.Default : dessus.Parent.Horizontal ? Cursors.VSplit : Cursors.HSplit;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (tirage is null) return;
        tirage = null;
        Capture = false;
        Redimensionnee?.Invoke();
    }

    private Rectangle? ZoneDe(Noeud n)
    {
        var zones = new List<Rectangle>();
        void Parcourir(Noeud x)
        {
            if (x is Feuille f && cases.TryGetValue(f.Cle, out var z)) zones.Add(z);
            else if (x is Partage p) foreach (var enfant in p.Enfants) Parcourir(enfant);
        }
        Parcourir(n);
        return zones.Count == 0 ? null : zones.Aggregate(Rectangle.Union);
    }

    // ---- dépôt d'un bloc glissé ----

    public bool ContainsScreenPoint(Point ecran) => Visible && RectangleToScreen(ClientRectangle).Contains(ecran);

    /// <summary>Le cadre du bureau à l'écran, où les repères de dépôt s'affichent.</summary>
    public Rectangle WindowAnchorsBounds() => RectangleToScreen(ClientRectangle);

    /// <summary>Où le bloc se poserait à ce point de l'écran : la case visée et le côté, ou rien.</summary>
    public (bool Ok, string? Cible, Anchor? Ancre) ResolveDrop(CollapsiblePanel bloc, Point ecran, bool copie)
    {
        if (Viser(bloc, ecran, copie) is not { } visee) return (false, null, null);
        return (true, visee.Cible, visee.Ancre);
    }

    private (string? Cible, Anchor Ancre, Rectangle Zone)? Viser(CollapsiblePanel bloc, Point ecran, bool copie)
    {
        if (!ContainsScreenPoint(ecran)) return null;
        var p = PointToClient(ecran);
        if (cases.Count == 0) return (null, Anchor.Centre, ClientRectangle);
        foreach (var (cle, zone) in cases)
        {
            if (!zone.Contains(p)) continue;
            if (!copie && string.Equals(cle, bloc.Key, StringComparison.OrdinalIgnoreCase)) return null;
            double x = (p.X - zone.X) / (double)Math.Max(1, zone.Width), y = (p.Y - zone.Y) / (double)Math.Max(1, zone.Height);
            if (x is > 0.3 and < 0.7 && y is > 0.3 and < 0.7) return (cle, Anchor.Centre, zone);
            // The nearest edge decides the side.
            var cotes = new[] { (x, Anchor.Gauche), (1 - x, Anchor.Droite), (y, Anchor.Haut), (1 - y, Anchor.Bas) };
            var ancre = cotes.OrderBy(c => c.Item1).First().Item2;
            var moitie = ancre switch
            {
                Anchor.Gauche => new Rectangle(zone.X, zone.Y, zone.Width / 2, zone.Height),
                Anchor.Droite => new Rectangle(zone.X + zone.Width / 2, zone.Y, zone.Width - zone.Width / 2, zone.Height),
                Anchor.Haut => new Rectangle(zone.X, zone.Y, zone.Width, zone.Height / 2),
                _ => new Rectangle(zone.X, zone.Y + zone.Height / 2, zone.Width, zone.Height - zone.Height / 2),
            };
            return (cle, ancre, moitie);
        }
        return null;
    }

    /// <summary>Montre, sous le bloc glissé, la zone où il se poserait.</summary>
    public void ShowAnchorsAt(CollapsiblePanel bloc, Point ecran, bool copie)
    {
        if (Viser(bloc, ecran, copie) is not { } visee)
        {
            HideAnchors();
            return;
        }
        voile ??= new VoileDepot();
        voile.Bounds = RectangleToScreen(visee.Zone);
        if (!voile.Visible) voile.Show();
    }

    public void HideAnchors() => voile?.Hide();

    /// <summary>Ce que ferait le dépôt à ce point : la case visée et le côté, ou <see langword="null"/>.</summary>
    public string? GetHintText(CollapsiblePanel bloc, Point ecran, bool copie)
    {
        if (Viser(bloc, ecran, copie) is not { } visee) return null;
        string fleche = visee.Ancre switch { Anchor.Gauche => "←", Anchor.Droite => "→", Anchor.Haut => "↑", Anchor.Bas => "↓", _ => "◎" };
        return visee.Cible is { } cible && BlocDe(cible) is { } voisin ? fleche + " " + Translator.Translate(voisin.DisplayName) : fleche;
    }

    /// <summary>Un voile bleu translucide, sans activation, posé sur la zone de dépôt.</summary>
    private sealed class VoileDepot : Form
    {
        public VoileDepot()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            Opacity = 0.3;
            BackColor = Palette2.Bleu;
            StartPosition = FormStartPosition.Manual;
            Enabled = false;
        }

        protected override bool ShowWithoutActivation => true;
    }
}
