/*
 * Draws a scrollable board of projects, their topics and their ideas, and turns clicks into
 * selection changes stored in IdeaService.Etat or into events for the host. Each ArrangeContent
 * pass lays out project bubbles in a grid, then the detail block of the chosen project and, below
 * it, the chosen idea with its sub-ideas. Every bubble and block is recorded in zonesIdees, so
 * GetVisibleEntries and PendingIdeas can report what is on screen. Colours start from a
 * per-project tint that CalculerEncres adjusts to WCAG contrast ratios. Selection handlers save
 * state, set defilerVers and then call RecomputeLayout and RefreshContent, and the next layout
 * pass scrolls once to the marked block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;
using Idea = IdeaBoard2.Idea;

namespace IdeaBoard;

/// <summary>
/// Le projet, ses sujets et ses idées, comme une ardoise : on choisit un projet,
/// puis un sujet, puis une idée ; l'assistant trie, étudie et précise le reste.
/// </summary>
internal sealed class IdeaBoardPanel : PanelBase
{
    /// <summary>
    /// Nine base tints, chosen by the project's index in projets and reused cyclically once there
    /// are more than nine projects.
    /// </summary>
    private static readonly Color[] Teintes =
    [
        Color.FromArgb(214, 69, 65), Color.FromArgb(230, 145, 40), Color.FromArgb(56, 150, 80),
        Color.FromArgb(60, 120, 220), Color.FromArgb(142, 68, 173), Color.FromArgb(0, 145, 135),
        Color.FromArgb(220, 60, 120), Color.FromArgb(140, 105, 90), Color.FromArgb(84, 110, 122),
    ];

    /// <summary>Encre sombre, utilisée quand le blanc ne contraste pas assez.</summary>
    private static readonly Color EncreSombre = Color.FromArgb(24, 24, 24);

    // Seuils WCAG : le texte principal doit tenir 5.5:1 sur le fond, les textes
    // plus discrets le minimum AA de 4.5:1.
    private const double ContrasteFond = 5.5;
    private const double ContrasteDouce = 4.5;
    private const double ContrasteDiscrete = 4.5;

    /// <summary>
    /// Converts an sRGB channel from 0 to 255 into linear light, as the WCAG luminance formula
    /// requires: 0 gives 0 and 255 gives 1. Small values use the straight division by 12.92, and
    /// larger ones use the 2.4 power curve.
    /// </summary>
    internal static double Linearize(int canal)
    {
        var valeur = canal / 255d;
        return valeur <= 0.03928 ? valeur / 12.92 : Math.Pow((valeur + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Moves each channel toward 255 by the fraction vers and keeps alpha. For example, R=200 with
    /// vers 0.15 gives 200 + (int)(55 * 0.15) = 208.
    /// </summary>
    static Color Eclaircir(Color couleur, float vers) => Color.FromArgb(couleur.A,
        couleur.R + (int)((255 - couleur.R) * vers), couleur.G + (int)((255 - couleur.G) * vers), couleur.B + (int)((255 - couleur.B) * vers));

    /// <summary>
    /// Scales each channel toward 0 by the fraction vers and keeps alpha. For example, R=200 with
    /// vers 0.3 gives (int)(200 * 0.7) = 140.
    /// </summary>
    static Color Assombrir(Color couleur, float vers) =>
        Color.FromArgb(couleur.A, (int)(couleur.R * (1 - vers)), (int)(couleur.G * (1 - vers)), (int)(couleur.B * (1 - vers)));

    /// <summary>
    /// Linear blend from ici toward la; vers 0 returns ici and vers 1 returns la. The result is
    /// always opaque because no alpha is passed.
    /// </summary>
    static Color Melanger(Color ici, Color la, float vers) => Color.FromArgb((int)(ici.R + (la.R - ici.R) * vers),
        (int)(ici.G + (la.G - ici.G) * vers), (int)(ici.B + (la.B - ici.B) * vers));

    /// <summary>
    /// WCAG relative luminance: the weighted sum of the linearised channels, 0 for black and 1 for
    /// white.
    /// </summary>
    static double Luminance(Color couleur) => 0.2126 * Linearize(couleur.R) + 0.7152 * Linearize(couleur.G) + 0.0722 * Linearize(couleur.B);

    static double Contraste(Color premier, Color second)
    {
        var lumPremier = Luminance(premier);
        var lumSecond = Luminance(second);
        // WCAG contrast ratio with the lighter colour on top, so argument order does not matter.
        // White on black gives 1.05 / 0.05 = 21, and two equal colours give 1.
        return (Math.Max(lumPremier, lumSecond) + 0.05) / (Math.Min(lumPremier, lumSecond) + 0.05);
    }

    /// <summary>Choisit l'encre (blanche ou sombre) et renforce le dégradé jusqu'au contraste voulu.</summary>
    static (Color Haut, Color Bas, ColorScheme Encres) CalculerEncres(Color haut, Color bas)
    {
        // ContrasteMin reads haut and bas before Renforcer reassigns them, so the ink is chosen
        // from the original gradient ends. White wins ties.
        var blanche = ContrasteMin(Color.White) >= ContrasteMin(EncreSombre);
        var encre = blanche ? Color.White : EncreSombre;
        // Both gradient ends are pushed until the chosen ink reaches ContrasteFond on each of
        // them. The push darkens under white ink and lightens under dark ink.
        haut = Renforcer(haut);
        bas = Renforcer(bas);
        // The weaker of the two adjusted ends is the reference the softer inks must stay readable
        // on.
        var pire = Contraste(encre, haut) <= Contraste(encre, bas) ? haut : bas;
        return (haut, bas, new ColorScheme(encre, TeinteLisible(0.12f, ContrasteDouce), TeinteLisible(0.3f, ContrasteDiscrete)));

        double ContrasteMin(Color couleur) => Math.Min(Contraste(couleur, haut), Contraste(couleur, bas));

        Color Renforcer(Color couleur)
        {
            // The loop stops after at most 40 steps even if 5.5:1 is never reached. In that case
            // the colour is returned with whatever contrast it has by then.
            for (var i = 0; i < 40 && Contraste(encre, couleur) < ContrasteFond; i++)
                couleur = blanche ? Assombrir(couleur, 0.05f) : Eclaircir(couleur, 0.07f);
            return couleur;
        }

        Color TeinteLisible(float vers, double seuil)
        {
            // Starts at vers and steps down by 0.02, for example 0.3, 0.28, 0.26, and so on. It
            // returns the first blend of ink toward pire that still meets seuil against pire. If
            // no step qualifies, it falls back to the plain ink.
            for (; vers > 0.001f; vers -= 0.02f)
            {
                var teinte = Melanger(encre, pire, vers);
                if (Contraste(teinte, pire) >= seuil) return teinte;
            }

            return encre;
        }
    }

    /// <summary>
    /// A project missing from projets gets IndexOf -1, which Math.Max turns into the first tint. An
    /// index of 10 maps to tint 10 % 9 = 1.
    /// </summary>
    Color CouleurProjet(Project projet) => Teintes[Math.Max(0, projets.ToList().IndexOf(projet)) % Teintes.Length];

    readonly IReadOnlyList<Project> projets;
    /// <summary>
    /// Whether each project has context, as computed by ADuContexte. It is rebuilt on every
    /// GetStateKey call and read by EstVisible, where a missing project counts as false.
    /// </summary>
    Dictionary<Project, bool> sources = [];
    /// <summary>
    /// Every bubble, project block and idea block drawn in the last layout pass, with the project,
    /// topic or idea it shows. Individual idea cards are not recorded here.
    /// </summary>
    private readonly List<(Rectangle Rect, Project Projet, Topic? Sujet, Idea? Idee)> zonesIdees = [];

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Message { get; set; }

    /// <summary>
    /// The panel only raises these events and leaves the work to the host. TriDemande comes from a
    /// project toggle or the project pencil. EtudeDemandee comes from the pencil when a topic is
    /// chosen. PrecisionDemandee comes from an idea toggle or the idea pencil. ConsigneChoisie
    /// comes from clicks on the chosen idea's title card or its sub-idea cards. SelectionChangee
    /// comes only from project toggles.
    /// </summary>
    public event Action<Project>? TriDemande;
    public event Action<Project, Topic>? EtudeDemandee;
    public event Action<Project, Idea>? PrecisionDemandee;
    public event Action<Project, string>? ConsigneChoisie;
    public event Action? SelectionChangee;

    public IdeaBoardPanel(IReadOnlyList<Project> projets)
    {
        this.projets = projets;
        BackColor = Palette2.FondBloc;
    }

    /// <summary>Clé d'état : message, catégories, choix retenus, ce qui s'exécute et le contenu des projets.</summary>
    protected override string LireEmpreinte() => GetStateKey();

    private string GetStateKey()
    {
        // Side effect: refreshes the context map that EstVisible later uses to filter projects.
        sources = projets.ToDictionary(p => p, ADuContexte);
        // Each part of the key is a piece of state the drawing depends on, so any change to one of
        // them yields a different string.
        var cle = new StringBuilder($"{Message}|{string.Join(",", CategoriesCachees)}|{IdeaService.Etat.ProjetChoisi}|{IdeaService.Etat.SujetChoisi}|{IdeaService.Etat.IdeeChoisie}|{string.Join(",", IdeaService.EnCours)}|{string.Join(",", IdeaService.Erreurs.Keys)}");
        foreach (var projet in projets)
        {
            // The context flag is part of the key, so a project gaining or losing context changes
            // the key even when its ideas are unchanged.
            cle.Append('|').Append(projet.Nom).Append(sources[projet]);
            var dossier = IdeaService.FindProject(projet);
            if (dossier == null) continue;
            // Idées et sujets comptés : un ajout ou une suppression redessine le panneau
            foreach (var idee in dossier.Idees.Concat(dossier.Sujets.SelectMany(s => s.Idees)))
                cle.Append(';').Append(idee.Id).Append(idee.Titre).Append(idee.Sous?.Count).Append(idee.Pour?.Count).Append(idee.Genre);
            foreach (var sujet in dossier.Sujets)
                cle.Append('#').Append(sujet.Id).Append(sujet.Idees.Count);
        }

        return cle.ToString();
    }

    #region Événements

    /// <summary>Choisit le projet, ou le relâche s'il l'était déjà ; sujet et idée retenus sont oubliés.</summary>
    void BasculerProjet(Project projet)
    {
        // Projects are matched on their Dossier value, and that same value is stored as the
        // selection.
        var deja = IdeaService.Etat.ProjetChoisi == projet.Dossier;
        IdeaService.Etat.ProjetChoisi = deja ? null : projet.Dossier;
        // Topic and idea are cleared on every toggle, because they belong to the previously chosen
        // project.
        IdeaService.Etat.SujetChoisi = null;
        IdeaService.Etat.IdeeChoisie = null;
        IdeaService.SaveState();
        Message = null;
        SelectionChangee?.Invoke();
        // Projet sans idées : on demande tout de suite un tri
        if (!deja && IdeaService.FindProject(projet)?.Idees is not [_, ..])
            TriDemande?.Invoke(projet);
        // 2 makes the next layout scroll to the project block; a deselection requests no scroll.
        defilerVers = deja ? -1 : 2;
        RecomputeLayout();
        RefreshContent();
    }

    /// <summary>Mémorise le sujet retenu, ou remet toutes les idées à plat.</summary>
    void ChoisirSujet(Project projet, Topic? sujet)
    {
        // A null topic means the "all ideas" chip; any chosen idea is cleared because it may not
        // belong to the new filter.
        IdeaService.Etat.SujetChoisi = sujet?.Id;
        IdeaService.Etat.IdeeChoisie = null;
        IdeaService.SaveState();
        RecomputeLayout();
        RefreshContent();
    }

    /// <summary>Retient ou relâche l'idée, puis demande la précision s'il en manque.</summary>
    void BasculerIdee(Project projet, Idea idee)
    {
        var retiree = IdeaService.Etat.IdeeChoisie == idee.Id;
        IdeaService.Etat.IdeeChoisie = retiree ? null : idee.Id;
        IdeaService.SaveState();
        // Precision is requested only when selecting, not when deselecting. It happens when the
        // idea has no sub-ideas, or when any sub-idea still lacks its list of pros.
        if (!retiree) // Sous-idées absentes ou incomplètes : on demande la précision
            if (idee.Sous == null || idee.Sous.Any(i => i.Pour == null))
                PrecisionDemandee?.Invoke(projet, idee);
        defilerVers = retiree ? -1 : 3;
        RecomputeLayout();
        RefreshContent();
    }

    /// <summary>Projets, sujets et idées dont la zone est visible à l'écran, sans doublons.</summary>
    public List<(Project Projet, Topic? Sujet, Idea? Idee)> GetVisibleEntries()
    {
        // AutoScrollPosition.Y is negative when scrolled down, so its negation is the top of the
        // visible area in content coordinates. The very large width means only vertical overlap
        // counts.
        var vue = new Rectangle(0, -AutoScrollPosition.Y, 1073741823, ClientSize.Height);
        // Distinct merges entries that appear twice. For example, with no topic chosen, both the
        // chosen project's bubble and its detail block yield (project, null, null).
        return zonesIdees.Where(z => z.Rect.IntersectsWith(vue)).Select(z => (z.Projet, z.Sujet, z.Idee)).Distinct().ToList();
    }

    /// <summary>Les entrées visibles pas encore envoyées, que l'hôte envoie d'elles-mêmes quand on s'attarde
    /// sur la zone des idées : projet ou sujet sans idées, idée sans sous-idées complètes, hors demandes en cours.</summary>
    public List<(Project Projet, Topic? Sujet, Idea? Idee)> PendingIdeas() => GetVisibleEntries().Where(e => e switch
    {
        (_, _, { } idee) => !IdeaService.EnCours.Contains(idee.Id) && (idee.Sous == null || idee.Sous.Any(i => i.Pour == null)),
        (_, { } sujet, _) => !IdeaService.EnCours.Contains(sujet.Id) && sujet.Idees.Count == 0,
        _ => !IdeaService.EnCours.Contains(e.Projet.Dossier) && IdeaService.FindProject(e.Projet)?.Idees is not [_, ..],
    }).ToList();

    /// <summary>Efface le message et ramène la vue sur le projet choisi.</summary>
    public void ResetSelection()
    {
        Message = null;
        // Unlike Rebuild, this also recomputes layout and asks for a scroll to the chosen project
        // block.
        defilerVers = 2;
        RecomputeLayout();
        RefreshContent();
    }

    /// <summary>Un sujet vient d'être soumis : la vue revient au projet choisi, sans l'ancien message.</summary>
    public void MarkBusy() => ResetSelection();

    /// <summary>Repose le panneau (catégories masquées changées, idées générées, relecture de la copie).</summary>
    public void Rebuild() => RefreshContent();

    /// <inheritdoc cref="Rebuild"/>
    public void RefreshPanel() => RefreshContent();

    #endregion

    #region Dessin

    /// <summary>Cible du prochain défilement : 2 vise le projet choisi, 3 l'idée retenue, -1 rien.</summary>
    int defilerVers = -1;

    protected override int PoserContenu(int largeur) => ArrangeContent(largeur);

    private int ArrangeContent(int largeur)
    {
        // A 10 px margin on each side; every x in the layout starts from 10.
        var Large = largeur - 20;
        var Y = 10;
        zonesIdees.Clear();
        if (Message != null)
            Y += DrawText(Message, Fonts.PetiteGras, Palette2.Orange, 10, Y, Large, true) + 8;

        // A project appears only if its category is not hidden and EstVisible accepts it.
        var Tous = projets.Where(CategorieVisible).Where(EstVisible).ToList();
        // Tout est masqué par les catégories décochées
        if (Tous.Count == 0 && CategoriesCachees.Count > 0)
            return Y + DrawText(StringResources.bfi(), Fonts.Normale, Palette2.TexteDiscret, 10, Y, Large, true) + 12;
        if (Tous.Count == 0)
            return Y + DrawText(StringResources.bfJ(), Fonts.Normale, Palette2.TexteDiscret, 10, Y, Large, true) + 12;

        // Sous 560 px, deux colonnes seulement
        var Colonnes = Large >= 560 ? 3 : 2;
        var Haut = ZoomState.ScaleValue(104);
        var Demi = (Large - 10 * (Colonnes - 1)) / Colonnes;
        for (var i = 0; i < Tous.Count; i++)
        {
            // Bubbles fill rows left to right: index i goes to column i % Colonnes and row i /
            // Colonnes.
            DessinerBulle(Tous[i], new Rectangle(10 + i % Colonnes * (Demi + 10), Y + i / Colonnes * (Haut + 10), Demi, Haut));
        }

        // Ceiling division counts the rows; for example, 7 projects in 3 columns make (7 + 2) / 3
        // = 3 rows.
        Y += (Tous.Count + Colonnes - 1) / Colonnes * (Haut + 10) + 4;
        // Le projet choisi, puis l'idée retenue
        var projetChoisi = Tous.FirstOrDefault(p => p.Dossier == IdeaService.Etat.ProjetChoisi);
        var y = -1;
        var yi = -1;
        if (projetChoisi != null)
        {
            y = Y;
            Y = DessinerProjet(projetChoisi, 10, Y, Large) + 12;
            var idees = IdeaService.GetIdeas(projetChoisi);
            // The idea block appears only when the chosen idea id is found in GetIdeas for this
            // project; its displayed rank is 1-based.
            var rang = idees.FindIndex(i => i.Id == IdeaService.Etat.IdeeChoisie);
            if (rang >= 0)
            {
                yi = Y;
                Y = DessinerIdee(projetChoisi, idees[rang], rang + 1, 10, Y, Large) + 12;
            }
        }

        // y and yi stay -1 when their block was not drawn, so a pending scroll to a missing block
        // is dropped.
        if (defilerVers == 2 && y >= 0)
            DefilerVers(y);
        if (defilerVers == 3 && yi >= 0)
            DefilerVers(yi);
        // Cleared on every pass, so each requested scroll happens at most once.
        defilerVers = -1;
        return Y;
    }

    /// <summary>Une bulle de projet : un clic le choisit ou le relâche.</summary>
    void DessinerBulle(Project projet, Rectangle rect)
    {
        var couleur = CouleurProjet(projet);
        var depuis = IdeaService.Etat.ProjetChoisi == projet.Dossier;
        // The selected bubble starts from a lighter top, and every bubble fades to a 30% darker
        // bottom before contrast adjustment.
        var (haut, bas, encres) = CalculerEncres(depuis ? Eclaircir(couleur, 0.15f) : couleur, Assombrir(couleur, 0.3f));

        // The background position is captured before the contents are drawn and passed to
        // FillGradient after them.
        var position = PositionFond;

        var tourne = IdeaService.EnCours.Contains(projet.Dossier);
        if (tourne) DrawSpinner(new Rectangle(rect.Right - 28, rect.Y + 12, 16, 16), encres.Principale);
        // The name's width shrinks by 22 px while the spinner occupies the top right corner.
        DrawText(projet.Nom, Fonts.Bulle, encres.Principale, rect.X + 14, rect.Y + 10, rect.Width - 28 - (tourne ? 22 : 0), true);
        var idees = IdeaService.FindProject(projet)?.Idees ?? [];
        var x = rect.X + 12;
        var y = rect.Y + ZoomState.ScaleValue(44);
        if (idees.Count == 0)
            DrawText(tourne ? StringResources.bfK() : StringResources.bfj(), Fonts.Petite, encres.Douce, rect.X + 14, y + 2, rect.Width - 28, true);
        foreach (var idee in idees.Take(4))
        {
            var texte = TextFormatter.Truncate(idee.Titre, 26);
            var largeur = PanelBase.MeasureWidth(texte, Fonts.PetiteGras) + 16;
            // A badge wraps to a new row unless it is the first in its row. Drawing stops once a
            // new row would come within 6 px of the bubble's bottom, so at most four badges show
            // and possibly fewer.
            if (x > rect.X + 12 && x + largeur > rect.Right - 10)
            {
                x = rect.X + 12;
                y += PanelBase.HauteurPuce + 5;
                if (y + PanelBase.HauteurPuce > rect.Bottom - 6) break;
            }

            x += DrawBadge(texte, encres.Principale, x, y, false, encres.Voile(60)) + 5;
        }

        FillGradient(rect, haut, bas, 16, position);
        if (depuis) DrawRoundedBorder(rect, encres.Principale, 2.5f, 16);
        ZoneClic(rect, () => BasculerProjet(projet));
        zonesIdees.Add((rect, projet, null, null));
    }

    /// <summary>Pastille d'action : un sablier tant que la demande tourne, sinon le pinceau cliquable.</summary>
    void DessinerPastille(Rectangle rect, bool enCours, ColorScheme encres, Action action)
    {
        // When busy, the spinner is inset by 5 px and no click zone is registered, so the pencil
        // cannot be clicked twice.
        A(rect, encres.Voile(60), rect.Height / 2, null);
        if (enCours)
        {
            DrawSpinner(Rectangle.Inflate(rect, -5, -5), encres.Principale);
            return;
        }

        DrawText("✎", Fonts.Titre, encres.Principale, rect.X + (rect.Width - PanelBase.MeasureWidth("✎", Fonts.Titre)) / 2,
            rect.Y + (rect.Height - Fonts.Titre.Height) / 2 - 1, rect.Width, true);
        ZoneClic(rect, action, null, null);
    }

    /// <summary>Texte centré dans la largeur donnée.</summary>
    int TexteCentre(string texte, Font police, Color couleur, int x, int y, int largeur)
    {
        // The text box is clamped to its measured width plus 4 and centred. For example, a width
        // of 300 with a measured 96 gives a 100 px box offset by 100.
        var utile = Math.Min(largeur, PanelBase.MeasureWidth(texte, police) + 4);
        return DrawText(texte, police, couleur, x + (largeur - utile) / 2, y, utile, true);
    }

    /// <summary>Détails du projet choisi : ses sujets, puis ses idées.</summary>
    int DessinerProjet(Project p, int x, int y, int l)
    {
        var couleur = CouleurProjet(p);
        // The detail block uses a slightly lighter top and a 40% darker bottom than the bubble.
        var (haut, bas, n) = CalculerEncres(Eclaircir(couleur, 0.08f), Assombrir(couleur, 0.4f));
        var position = PositionFond;

        var yTop = y;
        var dossier = IdeaService.FindProject(p);
        var sujet = IdeaService.GetChosenSubject(p);
        // Requests, errors, progress and the scene mark are keyed by the topic id when a topic is
        // chosen, and by the project's Dossier otherwise.
        var adresse = sujet?.Id ?? p.Dossier;
        var enCours = IdeaService.EnCours.Contains(adresse);

        y += 14;
        // The pencil studies the chosen topic if there is one, and otherwise asks for a new sort
        // of the whole project.
        DessinerPastille(new Rectangle(x + 14, y, 30, 30), enCours, n, () =>
        {
            if (sujet != null)
            {
                EtudeDemandee?.Invoke(p, sujet);
                return;
            }

            TriDemande?.Invoke(p);
        });

        if (sujet != null) DrawLink(StringResources.bfk(), x + l - 14, y + 6, () =>
        {
            IdeaService.RemoveSubject(p, sujet);
            RecomputeLayout();
            RefreshContent();
        }, n.Discrete);
        // Le nom en grand, le sous-titre en petit dessous
        y += TexteCentre(p.Nom.ToUpperInvariant(), Fonts.Geante, n.Principale, x + 50, y, l - 100) + 2;
        y += TexteCentre(sujet == null
            ? dossier?.Idees is [_, ..]
                ? StringResources.bfl() + TextFormatter.FormatTimestamp(dossier.CreatedAt) + StringResources.bfM()
                : StringResources.bfL()
            : StringResources.bfm() + sujet.Titre + StringResources.bfN(), Fonts.Petite, n.Douce, x + 50, y, l - 100) + 10;
        // Une puce par sujet, plus une pour toutes les idées
        if (dossier?.Sujets is [_, ..])
        {
            var px = x + 16;
            Puce(StringResources.bfn(), sujet == null, () => ChoisirSujet(p, null));
            foreach (var s in dossier.Sujets)
                Puce(TextFormatter.Truncate(s.Titre, 34), ReferenceEquals(s, sujet), () => ChoisirSujet(p, s));

            y += PanelBase.HauteurPuce + 12;

            // Updates the captured px and y, so each call continues where the previous chip ended
            // and wraps lines as needed.
            void Puce(string texte, bool choisi, Action action)
            {
                var largeur = PanelBase.MeasureWidth(texte, Fonts.PetiteGras) + 16;
                if (px > x + 16 && px + largeur > x + l - 16)
                {
                    px = x + 16;
                    y += PanelBase.HauteurPuce + 6;
                }

                var zone = new Rectangle(px, y, largeur, PanelBase.HauteurPuce);
                // A chosen chip swaps colours, with dark text on white under white ink and the
                // reverse under dark ink. Other chips use the main ink on a light veil.
                DrawBadge(texte, choisi ? encres() == Color.White ? EncreSombre : Color.White : encres(), px, y, false,
                    choisi ? encres() == Color.White ? Color.White : EncreSombre : n.Voile(50));
                ZoneClic(zone, action, null, null);
                px += largeur + 6;
            }
        }

        if (IdeaService.Erreurs.TryGetValue(adresse, out var erreur))
            y += DrawText(StringResources.bfO() + erreur, Fonts.Petite, n.Principale, x + 18, y, l - 36, true) + 8;
        var idees = IdeaService.GetIdeas(p);
        if (idees.Count == 0)
        {
            var message = sujet != null
                ? StringResources.bfP() + sujet.Titre + StringResources.Jq()
                : StringResources.bfo();
            // While a request runs, the topic or project message and a half-width progress bar are
            // shown; otherwise a plain empty-state text appears.
            y += TexteCentre(enCours ? message : StringResources.bfp(), Fonts.Normale, n.Douce, x, y, l) + 8;
            if (enCours) DrawProgress(new Rectangle(x + l / 4, y, l / 2, 6), StringResources.bfQ() + adresse, 0.85,
                n.Principale);
            y += 18;
        }
        else
        {
            // Idea cards here show one pro and one con at most. Clicking a card toggles that idea
            // rather than sending its instruction.
            y = DessinerListe(idees, x + 14, y, l - 28, n, 1,
                (idee, rang) =>
                    (StringResources.CgM() + rang, IdeaService.Etat.IdeeChoisie == idee.Id, new Action(() => BasculerIdee(p, idee))));
        }

        y += 14;
        // The block's height is known only after its contents are laid out, so the gradient is
        // filled last.
        var rect = new Rectangle(x, yTop, l, y - yTop);
        FillGradient(rect, haut, bas, 22, position);
        DrawSceneMark(rect, StringResources.bfq() + adresse, 0);
        zonesIdees.Add((rect, p, sujet, null));
        return y;

        Color encres() => n.Principale;
    }

    /// <summary>L'idée retenue, au-dessus de ses sous-idées.</summary>
    int DessinerIdee(Project p, Idea idee, int ne, int x, int r, int l)
    {
        // The idea block starts from a project tint darkened by 25%, so it stands apart from the
        // project block above it.
        var couleur = Assombrir(CouleurProjet(p), 0.25f);
        var (haut, bas, n) = CalculerEncres(Eclaircir(couleur, 0.1f), Assombrir(couleur, 0.35f));
        var position = PositionFond;

        var yTop = r;
        var enCours = IdeaService.EnCours.Contains(idee.Id);
        r += 14;
        DessinerPastille(new Rectangle(x + 14, r, 30, 30), enCours, n, () => PrecisionDemandee?.Invoke(p, idee));

        DrawLink(StringResources.bfR(), x + l - 14, r + 6, () =>
        {
            IdeaService.DiscardIdea(p, idee);
            RecomputeLayout();
            RefreshContent();
        }, n.Discrete);
        var yGang = r;
        // The header shows the upper-case project name followed by the idea's 1-based rank.
        r = yGang + TexteCentre(p.Nom.ToUpperInvariant() + StringResources.bfr() + ne, Fonts.Section, n.Douce, x + 50, r + 8, l - 100) + 14;
        // The title card is always drawn as chosen and shows up to three pros and cons; clicking
        // it sends the idea's instruction.
        var rectTitre = DessinerCarte(idee, StringResources.bfS(), x + 14, r, l - 28, true, Fonts.Bulle, n, 3);
        ZoneClic(rectTitre, () => ConsigneChoisie?.Invoke(p, idee.Consigne));
        r = rectTitre.Bottom + 14;
        r += DrawText(StringResources.bfs(), Fonts.Section, n.Douce, x + 18, r, l - 36, true) + 8;
        if (IdeaService.Erreurs.TryGetValue(idee.Id, out var erreur))
            r += DrawText(StringResources.bfT() + erreur, Fonts.Petite, n.Principale, x + 18, r, l - 36, true) + 8;
        var sousIdees = idee.Sous;
        // While a precision request runs, existing sub-ideas are hidden behind the progress
        // message.
        if (sousIdees == null || sousIdees.Count == 0 || enCours)
        {
            r += TexteCentre(enCours ? StringResources.bfU() : StringResources.bft(), Fonts.Normale, n.Douce, x, r, l) + 8;
            if (enCours) DrawProgress(new Rectangle(x + l / 4, r, l / 2, 6), StringResources.bfu() + idee.Id, 0.85,
                n.Principale);
            r += 18;
        }
        else
        {
            // Sub-idea cards show at most two points each, are never marked chosen, and send their
            // own instruction when clicked.
            r = DessinerListe(sousIdees, x + 14, r, l - 28, n, 2,
                (s, rang) => (StringResources.Cgm() + rang, false,
                    new Action(() => ConsigneChoisie?.Invoke(p, s.Consigne))));
        }

        r += 6;
        r += TexteCentre(StringResources.bfV() + p.Nom + StringResources.bfv(), Fonts.Petite, n.Douce, x + 14, r, l - 28) + 14;

        var rect = new Rectangle(x, yTop, l, r - yTop);
        FillGradient(rect, haut, bas, 22, position);
        DrawSceneMark(rect, StringResources.bfW() + idee.Id, 0);
        zonesIdees.Add((rect, p, null, idee));
        return r;
    }

    /// <summary>Cartes d'idées, sur deux colonnes quand la place le permet.</summary>
    int DessinerListe(List<Idea> tous, int x, int y, int l, ColorScheme encres, int pointsMax, Func<Idea, int, (string, bool, Action)> details)
    {
        // Two columns from 420 px; for example, l=500 gives cards (500 - 12) / 2 = 244 px wide.
        var colonnes = l >= 420;
        var demi = colonnes ? (l - 12) / 2 : l;
        // The second column starts 22 px lower, so the first card goes left and the second right.
        int[] haut = [y, y + (colonnes ? 22 : 0)];
        for (var i = 0; i < tous.Count; i++)
        {
            // La carte va dans la colonne la moins haute
            var colonne = colonnes && haut[1] < haut[0] ? 1 : 0;
            var (entete, choisi, action) = details(tous[i], i + 1);
            var rangee = DessinerCarte(tous[i], entete, x + colonne * (demi + 12), haut[colonne], demi, choisi, Fonts.Titre, encres, pointsMax);
            ZoneClic(rangee, action);
            haut[colonne] = rangee.Bottom + 12;
        }

        // The next y is below the taller column.
        return Math.Max(haut[0], colonnes ? haut[1] : 0);
    }

    /// <summary>Carte d'une idée : en-tête, titre, description, exemple, points pour et contre.</summary>
    Rectangle DessinerCarte(Idea idee, string entete, int x, int y, int l, bool choisi, Font police, ColorScheme encres, int pointsMax)
    {
        var yTop = y;
        var large = l - 28;
        var position = PositionFond;
        y += 10;
        // Three known genre values get their own label; any other value falls back to the same
        // resource string that Description and Example are compared with below.
        var genre = idee.Genre switch
        {
            _ when idee.Genre == StringResources.bfw() => StringResources.bfY(),
            _ when idee.Genre == StringResources.bfX() => StringResources.bfy(),
            _ when idee.Genre == StringResources.bfx() => StringResources.bfZ(),
            _ => StringResources.GetString138(),
        };

        y += DrawText(entete + genre, Fonts.Section, encres.Discrete, x + 14, y, large, true) + 2;
        y += DrawText(idee.Titre, police, encres.Principale, x + 14, y, large, true) + 4;
        if (idee.Description != StringResources.GetString138()) y += DrawText(idee.Description, Fonts.Normale, encres.Douce, x + 14, y, large, true) + 4;
        if (idee.Exemple != StringResources.GetString138()) y += DrawText(StringResources.bfz() + idee.Exemple, Fonts.Petite, encres.Discrete, x + 14, y, large, true) + 2;
        // Up to pointsMax pros and pointsMax cons are shown, pros first; a null list counts as
        // empty.
        var pour = idee.Pour?.Take(pointsMax).ToList() ?? [];
        var contre = idee.Contre?.Take(pointsMax).ToList() ?? [];
        if (pour.Count + contre.Count > 0) y += 4;
        foreach (var (point, favorable) in pour.Select(t => (t, true)).Concat(contre.Select(t => (t, false))))
        {
            DessinerBadge(new Rectangle(x + 14, y + 1, 15, 15), favorable);
            y += DrawText(point, Fonts.Petite, encres.Principale, x + 36, y, large - 22, true) + 3;
        }

        y += 10;
        var rect = new Rectangle(x, yTop, l, y - yTop);
        // A chosen card gets a stronger veil, 72 against 38, and a thin border.
        A(rect, encres.Voile(choisi ? 72 : 38), 14, position);
        if (choisi) DrawRoundedBorder(rect, encres.Principale, 1.5f, 14);
        return rect;
    }

    // Pastille pour/contre : verte pour un point favorable, rouge sinon
    void DessinerBadge(Rectangle rect, bool favorable)
    {
        // The slightly larger white disc behind the coloured one forms a 1 px ring.
        A(Rectangle.Inflate(rect, 1, 1), Color.White, rect.Height, null);
        A(rect, favorable ? Color.FromArgb(46, 160, 67) : Color.FromArgb(214, 48, 49), rect.Height, null);
        var libelle = favorable ? StringResources.aNt() : StringResources.vn();
        DrawText(libelle, Fonts.PetiteGras, Color.White, rect.X + (rect.Width - PanelBase.MeasureWidth(libelle, Fonts.PetiteGras)) / 2,
            rect.Y + (rect.Height - Fonts.PetiteGras.Height) / 2, rect.Width, true);
    }

    /// <summary>
    /// True whenever BuildProjectContext returns anything other than that resource string.
    /// </summary>
    bool ADuContexte(Project projet) => IdeaService.BuildProjectContext(projet, projets) != StringResources.GetString138();

    bool CategorieVisible(Project projet) => !CategoriesCachees.Contains(projet.NomGroupe);

    // Catégories du registre décochées par l'hôte
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ISet<string> CategoriesCachees { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Visible s'il a des idées ou des sujets, si une demande tourne, ou s'il a du contexte.</summary>
    bool EstVisible(Project projet)
    {
        var dossier = IdeaService.FindProject(projet);
        // The && binds before the ||, so a running request or context alone makes the project
        // visible even when it has no folder.
        return dossier != null && (dossier.Idees.Count > 0 || dossier.Sujets.Count > 0)
            || IdeaService.EnCours.Contains(projet.Dossier)
            || sources.GetValueOrDefault(projet);
    }

    /// <summary>Encres d'une carte : principale, douce et discrète.</summary>
    private sealed record ColorScheme(Color Principale, Color Douce, Color Discrete)
    {
        // Voile noir sous une encre blanche, voile blanc sous une encre sombre
        public Color Voile(int opacite) => Principale == Color.White
            ? Color.FromArgb(opacite, 0, 0, 0) : Color.FromArgb(opacite, 255, 255, 255);
    }

    #endregion
}
