/*
 * A WinForms side panel that lists a project's tasks. This part handles expanding a lead task's
 * team, the history strip drawn under an expanded item, the top toolbar, the scheduled-start label
 * and saving and restoring the draft of a new request. A left mouse press is tried in a fixed
 * order: the finish button, then a history row, then the team toggle. Expanded teams are kept as
 * task Ids in equipesDepliees, and chefsFil maps each follower row to its lead. Drawing,
 * hit-testing and item heights all read history lines through GetPassages, so they agree on how
 * many rows an item has.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Canvas;
using App.Drawing;
using App.Planning2;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using RemotePhone;
using Resources;
using TransferRows;
using HistoryLine = IdeaBoard2.HistoryBuilder.HistoryLine;

namespace App.Planning;

/// <summary>
/// Le panneau latéral gauche : la liste des étapes, les nouvelles demandes et les réglages.
/// </summary>
internal sealed partial class TaskListPanel : Panel
{
    /// <summary>
    /// At most this many history lines are drawn under an expanded task. Longer histories get one
    /// extra summary row below them.
    /// </summary>
    private const int PassagesMontres = 4;

    /// <summary>
    /// History cache keyed by task Id, exchange count and separated-task count. An entry is reused
    /// only while it is under a second old.
    /// </summary>
    private readonly Dictionary<string, (DateTime Quand, int Nombre, List<HistoryLine> Lignes)> passagesLus = [];

    private TableLayoutPanel barreChef;

    public CollapsiblePanel BlocTaches { get; }
    public CollapsiblePanel BlocDialogue { get; }

    public Panel Centre { get; }

    public event Action<CollapsiblePanel> BlocDemande;
    public readonly Project Projet;
    private readonly TaskOrchestrator orchestrateur;
    private readonly Func<AppSettings> config;
    private readonly Label etatFile;
    private readonly ToolTip bulleInfos;
    private string texteInfos, bulleEconome;
    private readonly Button boutonDossier;
    private readonly Button boutonExport;
    private readonly Button boutonParametres;
    private readonly Button boutonAuto;
    private readonly Button boutonEconome;
    private ColorIndicator boutonIa;
    private string bulleIa;
    private Control boutonEspaces;
    private DictationToolbar outilsSaisie;
    public Control BoutonAutonomie => boutonAuto;
    public Control ListeDesTaches => liste;
    public Control ZoneNouvelle => nouvelle;
    public Control Attente => attente;
    public Control BoutonEconome => boutonEconome;
    public Control BoutonAmelioration => boutonAmelioration;
    public Control BoutonDepart => boutonDepart;
    public Control OngletArbre => ongletArbre;
    public Control BoutonIa => boutonIa;
    public Control BoutonEspaces => boutonEspaces;
    public Control BoutonConversation => outilsSaisie?.BoutonConversation;
    private readonly AnimatedReorderListBox liste;
    private readonly DancerControl attente;
    private readonly Action ajusterAttente;
    private int droiteAvant;
    private readonly SpellCheckTextBox nouvelle;
    private readonly TaskTimelinePanel detail;
    private readonly Action suivreZoom;
    private readonly Button boutonFile, boutonArreter, boutonReprendre, boutonVoir, boutonAppliquer,
        boutonPlus, boutonEnvoyer, boutonAmelioration, boutonPatch, boutonFinir, boutonLire;
    private readonly FlowLayoutPanel actions;
    private readonly Label bandeau;
    private readonly CheckBox cumuler;
    private readonly SnoozeInfo departUnique;
    private StartButton boutonDepart;
    private static bool? cumulerSuggestions;
    private Config2 enModification;
    private bool modeNouvelle;
    private string blocage;
    private Button boutonSkills, boutonDebloquer;
    private Exchange2 correctionDe;
    private (string Titre, IReadOnlyList<string> Separees, Exchange2 Passage, bool Ajouter)? repris;
    private Config2 repriseDe, correctionPour;
    private bool suivreSkills;
    private Color? fondSkills, bordSkills, texteSkills;
    private readonly Button boutonCommunaute;
    private readonly Func<Project, ProjectRun> verificationDe;
    private readonly TransferRow sceneVerification;
    private readonly HashSet<string> petitesEnRoute = [];
    private Config2 petiteOuverte;
    private int? hauteurVoulue;

    private Config2 partDe;
    private MindMapView vueArbre;
    private CommunityPanel vueCommunaute;
    private Button boutonNouvelleTache;
    private Button ongletArbre, ongletFil, ongletCommunaute;
    private static Project communauteGriseeOuverte;
    private bool arbreAgrandi;
    private System.Windows.Forms.Timer animationAgrandir;

    private bool brancheDemandee;

    private string signatureFil;
    private Dictionary<Config2, ThreadGroupKey> groupesFil;
    private Dictionary<Config2, Config2> chefsFil;
    private Dictionary<Config2, List<Config2>> equipesFil;
    private List<Config2> filCourant;
    private HashSet<int> debutsFil;
    private Dictionary<ThreadGroupKey, int> nombresFil;
    private Dictionary<Config2, (int Rang, int? Col)> placesFil;
    private const int ColonnesMax = 4;
    private List<(int Rang, double X, double Y)> traitsFil;
    private int colonnesFil;
    private List<(int De, int Vers, int ADroite)> courbesFil;
    private Dictionary<Config2, Config2> origineFil;
    private bool enRemplissage;
    private readonly Dictionary<Config2, string> empreintes = [];

    private const int LbSetItemHeight = 416;

    private Config2 grosseSurvolee;
    private int passageSurvole = -1;
    private Config2 finirSurvole;
    private string bulleGenerale;
    private const string TexteFinirLigne = "✔ Finir";

    private MergeButton boutonReunir;
    private Button boutonDefaire;
    private Action ajusterBarre;
    private const string BulleDefaire =
        "Sépare de nouveau les tâches réunies ici, comme avant : chacune retrouve sa conversation, ses petites tâches et son état. Rien n'est effacé.";

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// Expansion is looked up by the task's Id, not by the object.
    /// </summary>
    private bool IsTeamExpanded(Config2 tache)
    {
        return equipesDepliees.Contains(tache.Id);
    }

    /// <summary>
    /// True only when the task has separated tasks, is not a follower row in chefsFil, and at least
    /// one of its separated tasks passes OtherActiveFilter.IsOtherActive. This relies on chefsFil
    /// having been filled by the list rebuild.
    /// </summary>
    private bool CanCollapse(Config2 tache)
    {
        var filtre = new OtherActiveFilter { ExcludedTask = tache };
        return filtre.ExcludedTask.Separees.Count > 0
            && !chefsFil.ContainsKey(filtre.ExcludedTask)
            && TaskOrchestrator.GetSeparatedTasks(Projet, filtre.ExcludedTask).Any(filtre.IsOtherActive);
    }

    /// <summary>
    /// Returns GetString138 when the team can't be collapsed or a status badge is shown. Otherwise
    /// it builds the text from the count of separated tasks that pass SiblingActiveFilter. A count
    /// above 1 picks the plural resource, so 3 active tasks gives the plural form and 1 gives the
    /// singular.
    /// </summary>
    private string BuildSummary(Config2 tache)
    {
        var filtre = new SiblingActiveFilter { ExcludedTask = tache };
        if (!CanCollapse(filtre.ExcludedTask) || GetStatusBadge(filtre.ExcludedTask).HasValue)
        { return StringResources.GetString138(); }
        int nombre = TaskOrchestrator.GetSeparatedTasks(Projet, filtre.ExcludedTask).Count(filtre.IsOtherActive);
        return StringResources.GetString6871() + nombre + StringResources.GetString197()
            + Translator.Translate(nombre > 1 ? StringResources.GetString5741() : StringResources.GetString5740());
    }

    private int LargeurFleche
    {
        get { return ZoomState.ScaleValue(24); }
    }

    /// <summary>
    /// The arrow zone is the rightmost 40 scaled pixels of the list at any height within the item.
    /// </summary>
    private bool IsOnExpandArrow(Point point)
    {
        return point.X >= liste.ClientSize.Width - ZoomState.ScaleValue(40);
    }

    /// <summary>
    /// Ignores right clicks and presses that end a drag. It also ignores presses where
    /// liste.PointAppui falls on another item or outside the item rectangle. Finish and history-row
    /// hits take priority over the team toggle.
    /// </summary>
    private void OnListMouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || liste.AGlisse) { return; }
        int index = liste.IndexFromPoint(e.Location);
        if (index < 0 || index >= liste.Items.Count) { return; }
        Rectangle cadre = liste.GetItemRectangle(index);
        if (!cadre.Contains(e.Location)) { return; }
        if (liste.IndexFromPoint(liste.PointAppui) != index) { return; }
        Config2 tache = (Config2)liste.Items[index];
        if (TryClickFinish(tache, index, e.Location)) { return; }
        if (TryToggleAt(tache, cadre, e.Location)) { return; }
        if (!CanCollapse(tache)) { return; }
        bool deplie = IsTeamExpanded(tache);
        // A click on the body of an expanded team collapses it only if that task was already
        // selected before the press. A first click on an unselected expanded lead just selects it.
        // Clicks on the arrow always toggle.
        if (!IsOnExpandArrow(e.Location) && deplie && liste.ChoisieAvantAppui != tache) { return; }
        SetTeamExpanded(tache, !deplie);
    }

    /// <summary>
    /// Clears the stored history offset for the task, so the strip starts again at the newest
    /// lines. It then rebuilds the list and reselects the task if it is still listed.
    /// </summary>
    private void SetTeamExpanded(Config2 tache, bool deplier)
    {
        if (deplier) { equipesDepliees.Add(tache.Id); } else { equipesDepliees.Remove(tache.Id); }
        decalagesHistorique.Remove(tache.Id);
        RebuildTaskList(blocage);
        liste.Invalidate();
        if (!liste.Items.Contains(tache)) { return; }
        liste.SelectedItem = tache;
        if (!deplier) { return; }
        int i = liste.Items.IndexOf(tache);
        int dernier = i;
        // Walks down the following rows whose lead in chefsFil is this task, to find the last row
        // of the team.
        while (dernier + 1 < liste.Items.Count
            && chefsFil.TryGetValue((Config2)liste.Items[dernier + 1], out Config2 chef)
            && chef == tache)
        { dernier++; }
        // If the team's last row ends below the visible area, the lead is scrolled to the top so
        // as much of the team as fits is shown.
        if (liste.GetItemRectangle(dernier).Bottom > liste.ClientSize.Height)
        { liste.TopIndex = i; }
    }

    private int LigneHistorique
    {
        get { return ZoomState.ScaleValue(22); }
    }

    /// <summary>
    /// A new exchange or separated task changes the cache key, so fresh activity skips a cached
    /// entry even within the second. Lines are filtered by IsShownLine before caching.
    /// </summary>
    private List<HistoryLine> GetPassages(Config2 tache)
    {
        string clef = string.Concat(tache.Id, StringResources.GetString296(), tache.Echanges.Count, StringResources.GetString296(), tache.Separees.Count);
        if (this.passagesLus.TryGetValue(clef, out var copie) && DateTime.Now - copie.Quand < TimeSpan.FromSeconds(1))
        { return copie.Lignes; }
        List<HistoryLine> lignes = HistoryBuilder.BuildHistory(this.orchestrateur, this.Projet, tache).Lignes
            .Where(DelegateCache.Instance.IsShownLine).ToList();
        // The cache is emptied wholesale once it holds more than 50 keys, which keeps it small
        // without tracking which entries are oldest.
        if (this.passagesLus.Count > 50)
        { this.passagesLus.Clear(); }
        this.passagesLus[clef] = (DateTime.Now, lignes.Count, lignes);
        return lignes;
    }

    /// <summary>
    /// Reverses the lines so the newest comes first, skips the stored offset, and keeps up to four.
    /// With 10 lines and an offset of 4, it returns newest-first positions 5 to 8.
    /// </summary>
    private List<HistoryLine> GetRecentPassages(Config2 tache)
    {
        var passages = this.GetPassages(tache);
        return Enumerable.Reverse(passages).Skip(GetHistoryOffset(tache, passages.Count)).Take(PassagesMontres).ToList();
    }

    /// <summary>
    /// Height is rows times the scaled 22-pixel line, plus 8 scaled pixels of padding. Rows are
    /// min(count, 4), plus 1 when there are more than 4 lines. With 7 lines and ScaleValue
    /// returning its input, this gives (4 + 1) × 22 + 8 = 118. It is 0 when the team is collapsed,
    /// not collapsible or has no lines.
    /// </summary>
    private int GetHistoryHeight(Config2 tache)
    {
        if (!IsTeamExpanded(tache) || !CanCollapse(tache)) { return 0; }
        int nombre = this.GetPassages(tache).Count;
        if (nombre == 0) { return 0; }
        return (Math.Min(nombre, PassagesMontres) + (nombre > PassagesMontres ? 1 : 0)) * LigneHistorique + ZoomState.ScaleValue(8);
    }

    /// <summary>
    /// The label carries the computed pixel height, not the line count.
    /// </summary>
    private string GetHistoryLabel(Config2 tache)
    {
        int n = this.GetHistoryHeight(tache);
        return n > 0 ? (StringResources.GetString1656() + n.ToString()) : StringResources.GetString138();
    }

    /// <summary>
    /// Paints into the bottom `hauteur` pixels of the item bounds. First come connector lines: the
    /// grey column-0 line on every item but the last, and the blue indent line when the next row is
    /// a follower of this task. Then the visible lines and the optional summary row are drawn.
    /// </summary>
    private void DrawHistory(Graphics g, DrawItemEventArgs e, Config2 tache, int hauteur)
    {
        Rectangle zone = new(e.Bounds.X, e.Bounds.Bottom - hauteur, e.Bounds.Width, hauteur);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (e.Index < liste.Items.Count - 1)
        {
            using Pen pen = new(Color.FromArgb(78, 78, 84), 2f);
            g.DrawLine(pen, GetColumnX(zone, 0), zone.Y, GetColumnX(zone, 0), zone.Bottom);
        }
        Config2 suivante = (e.Index + 1 < liste.Items.Count) ? (Config2)liste.Items[e.Index + 1] : null;
        if (suivante != null && chefsFil.TryGetValue(suivante, out Config2 chef) && chef == tache)
        {
            using Pen pen = new(Color.FromArgb(150, 110, 150, 220), 2f);
            g.DrawLine(pen, GetIndentX(zone), zone.Y, GetIndentX(zone), zone.Bottom);
        }
        List<HistoryLine> lignes = this.GetPassages(tache);
        List<HistoryLine> visibles = this.GetRecentPassages(tache);
        var policeEtat = Fonts.Get(StringResources.GetString162(), 8.5f, FontStyle.Regular);
        var policeBande = Fonts.Get(StringResources.GetString162(), 8f, FontStyle.Regular);
        var mesure = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
        var trace = TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.EndEllipsis
            | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Left;
        int gauche = GetLastColumnX(zone) + ZoomState.ScaleValue(40);
        int droite = zone.Right - ZoomState.ScaleValue(14);
        int y = zone.Y + ZoomState.ScaleValue(2);
        // Only the item stored in grosseSurvolee shows a hovered row. Other items use -1, so no
        // row matches.
        int reste = (tache == grosseSurvolee) ? passageSurvole : -1;
        for (int n = 0; n < visibles.Count; n++)
        {
            HistoryLine d = visibles[n];
            bool sur = n == reste;
            Rectangle boite = new(gauche, y, droite - gauche, LigneHistorique);
            if (sur) { DrawRoundedFrame(g, gauche, droite, y); }
            using (SolidBrush carre = new(d.Couleur))
            { g.FillEllipse(carre, gauche - ZoomState.ScaleValue(12), y + LigneHistorique / 2f - ZoomState.ScaleValue(3), ZoomState.ScaleValue(6), ZoomState.ScaleValue(6)); }
            string etat = d.Etat;
            // The status text is right-aligned and its width is capped at half the row, so a long
            // status can't push out the time and the message.
            int larg = Math.Min(boite.Width / 2, TextRenderer.MeasureText(g, etat, policeBande, new Size(int.MaxValue, int.MaxValue), mesure).Width + 4);
            TextRenderer.DrawText(g, etat, policeBande, new Rectangle(boite.Right - larg, y, larg, LigneHistorique), sur ? d.Couleur : Color.FromArgb(210, d.Couleur), trace);
            string heure = HistoryBuilder.FormatLocalDate(d.Timestamp);
            int largHeure = TextRenderer.MeasureText(g, heure, policeBande, new Size(int.MaxValue, int.MaxValue), mesure).Width + ZoomState.ScaleValue(8);
            TextRenderer.DrawText(g, heure, policeBande, new Rectangle(gauche, y, largHeure, LigneHistorique), sur ? Color.FromArgb(175, 175, 182) : Palette2.TexteDiscret, trace);
            // The message goes through a regular-expression replacement from resources before
            // drawing.
            string sobre = Regex.Replace(d.Texte, StringResources.GetString795(), StringResources.GetString197());
            TextRenderer.DrawText(g, sobre, policeEtat, new Rectangle(gauche + largHeure, y, Math.Max(0, boite.Width - largHeure - larg - ZoomState.ScaleValue(10)), LigneHistorique), sur ? Color.White : Color.FromArgb(200, 200, 204), trace);
            y += LigneHistorique;
        }
        // The summary row counts as hovered when the hover index lies past the visible lines. The
        // range text is built from offset + 1: with offset 0, 4 visible lines and 10 in total, the
        // numbers are 1, 4 and 10. The trailing marker is added because 4 < 10, and the leading
        // prefix only appears when the first number is above 1.
        if (lignes.Count > PassagesMontres)
        {
            bool sur = reste >= visibles.Count;
            if (sur) { DrawRoundedFrame(g, gauche, droite, y); }
            TextRenderer.DrawText(g, Translator.Translate(StringResources.GetString6872()) + StringResources.GetString262() + lignes.Count + StringResources.GetString6873(), policeEtat, new Rectangle(gauche, y, droite - gauche, LigneHistorique), sur ? Color.FromArgb(185, 210, 250) : Color.FromArgb(140, 175, 235), trace);
            int premiere = this.GetHistoryOffset(tache, lignes.Count) + 1;
            string portee = (premiere > 1 ? StringResources.GetString6874() : StringResources.GetString138()) + premiere + StringResources.GetString6875() + (premiere + visibles.Count - 1) + StringResources.GetString422() + lignes.Count + (premiere + visibles.Count - 1 < lignes.Count ? StringResources.GetString6876() : StringResources.GetString138());
            // The range shares the summary row's rectangle but is right-aligned by swapping the
            // Left flag for Right.
            TextRenderer.DrawText(g, portee, policeBande, new Rectangle(gauche, y, droite - gauche, LigneHistorique), Palette2.TexteDiscret, (trace & ~TextFormatFlags.Left) | TextFormatFlags.Right);
        }
    }

    /// <summary>
    /// Returns true whenever the point is on a history row, even when the press began on another
    /// row. The click is then consumed without toggling the team. HandleItemClick runs only when
    /// press and click are on the same row.
    /// </summary>
    private bool TryToggleAt(Config2 tache, Rectangle cadre, Point point)
    {
        int rangee = GetHistoryRow(tache, cadre, point);
        if (rangee < 0) { return false; }
        if (GetHistoryRow(tache, cadre, liste.PointAppui) == rangee) { HandleItemClick(tache, rangee, point); }
        return true;
    }

    /// <summary>
    /// Does nothing while a row is being dragged. The hand cursor shows over the history strip or
    /// the item's button, and the cursor is assigned only when it changes. UpdateHover still runs
    /// when the pointer is over no item.
    /// </summary>
    private void OnListMouseMove(object sender, MouseEventArgs e)
    {
        if (liste.Glissee >= 0) { return; }
        int index = liste.IndexFromPoint(e.Location);
        bool lien = false;
        if (index >= 0 && index < liste.Items.Count)
        {
            Rectangle cadre = liste.GetItemRectangle(index);
            if (cadre.Contains(e.Location))
            {
                int hauteur = GetHistoryHeight((Config2)liste.Items[index]);
                if (hauteur > 0 && e.Y >= cadre.Bottom - hauteur) { lien = true; }
                else { lien = GetButtonBounds(cadre, index, (Config2)liste.Items[index]).Contains(e.Location); }
            }
        }
        Cursor curseur = lien ? Cursors.Hand : Cursors.Default;
        if (liste.Cursor != curseur) { liste.Cursor = curseur; }
        UpdateHover(index, e.Location);
    }

    /// <summary>
    /// Draws a downward V when the team is expanded and a right-pointing one when collapsed. The
    /// pen is at least 1.6 pixels wide.
    /// </summary>
    private void DrawChevron(Graphics g, Config2 tache, float x, float y, bool actif)
    {
        int taille = ZoomState.ScaleValue(4);
        Pen crayon = new(actif ? Palette2.Texte : Palette2.TexteDiscret, Math.Max(1.6f, ZoomState.ScaleValue(2) * 0.8f))
        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using (crayon)
        {
            PointF[] pts = this.IsTeamExpanded(tache)
                ? new[] { new PointF(x - taille, y - taille / 2f), new PointF(x, y + taille / 2f), new PointF(x + taille, y - taille / 2f) }
                : new[] { new PointF(x - taille / 2f, y - taille), new PointF(x + taille / 2f, y), new PointF(x - taille / 2f, y + taille) };
            g.DrawLines(crayon, pts);
        }
    }

    /// <summary>
    /// Builds a one-row table with four columns: the multitask toggle (column 0 starts at width 0),
    /// the start button at its measured width, the merge button filling the rest, and the help
    /// button. ToolbarController keeps the full and compact widths of both the toggle and the start
    /// button. Its UpdateLayout is stored in ajusterBarre and also runs through Resize and the
    /// static MultitaskToggle.Change event. The table's Disposed event goes to the controller's
    /// OnDisposed.
    /// </summary>
    private TableLayoutPanel BuildToolbar()
    {
        var controleur = new ToolbarController { Owner = this };
        controleur.barre = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 4,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 6),
            Padding = Padding.Empty,
            BackColor = this.BackColor
        };
        int hauteur = ZoomState.ScaleValue(30);
        boutonDepart = new StartButton(config) { Dock = DockStyle.Fill, Height = hauteur, MinimumSize = new Size(0, hauteur), Margin = new Padding(0, 0, 4, 0) };
        boutonDepart.Click += controleur.OnStartClicked;
        bulleInfos.SetToolTip(boutonDepart, Translator.Translate(StringResources.GetString6877()));
        // Both measured widths include the button's horizontal margin, so they can be used
        // directly as column widths.
        controleur.largeurDepart = boutonDepart.MeasureWidth(false) + boutonDepart.Margin.Horizontal;
        controleur.largeurCompacte = boutonDepart.MeasureWidth(true) + boutonDepart.Margin.Horizontal;
        // This call comes after boutonDepart is created, so RefreshStartLabel does not stop at its
        // null check.
        RefreshStartLabel();
        controleur.barre.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0f));
        controleur.barre.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, controleur.largeurDepart));
        controleur.barre.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        controleur.barre.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        controleur.barre.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        controleur.interrupteur = new MultitaskToggle
        {
            ProjetVu = controleur.GetProject,
            Centre = true,
            Dock = DockStyle.Fill,
            Height = hauteur,
            MinimumSize = new Size(0, hauteur),
            Margin = new Padding(0, 0, 4, 0)
        };
        controleur.largeurInterrupteur = controleur.interrupteur.CalculateWidth(false) + controleur.interrupteur.Margin.Horizontal;
        controleur.interrupteurCourt = controleur.interrupteur.CalculateWidth(true) + controleur.interrupteur.Margin.Horizontal;
        controleur.reunir = new MergeButton { Dock = DockStyle.Fill, Height = hauteur, MinimumSize = new Size(0, hauteur), Margin = new Padding(0, 0, 4, 0) };
        controleur.reunir.Reunir += HandleMergeRequest;
        controleur.reunir.Fleche += UpdateMergeButton;
        bulleInfos.SetToolTip(controleur.reunir, Translator.Translate(StringResources.GetString6878()));
        controleur.reunir.SurvolChange += controleur.UpdateTooltip;
        boutonReunir = controleur.reunir;
        controleur.aide = ReportForm.CreateHelpButton();
        controleur.aide.Size = new Size(hauteur, hauteur);
        controleur.aide.Margin = Padding.Empty;
        controleur.barre.Controls.Add(controleur.interrupteur, 0, 0);
        controleur.barre.Controls.Add(boutonDepart, 1, 0);
        controleur.barre.Controls.Add(controleur.reunir, 2, 0);
        controleur.barre.Controls.Add(controleur.aide, 3, 0);
        ajusterBarre = controleur.UpdateLayout;
        controleur.barre.Resize += controleur.OnLayoutChanged;
        controleur.SetVisibility(MultitaskToggle.IsMultitask(Projet));
        MultitaskToggle.Change += controleur.OnSwitchChanged;
        controleur.barre.Disposed += controleur.OnDisposed;
        controleur.aide.BackColor = controleur.barre.BackColor;
        barreChef = controleur.barre;
        return controleur.barre;
    }

    public event Action<Project, Config2, CommunityPost> PatchDemande;

    /// <summary>
    /// Returns null when the community module isn't allowed or the project has no project URL.
    /// Otherwise it returns the first post matching the task under GetPostOrder ordering.
    /// </summary>
    private CommunityPost FindCommunityMember(Config2 tache)
    {
        var filtre = new TaskIdMatcher { tache = tache };
        if (!ModuleRegistry.IsModuleAllowed(StringResources.GetString6205()) || !Feedback.HasProjectUrl(Projet))
        { return null; }
        return Projet.Communaute.Where(filtre.MatchesTaskId).OrderBy(DelegateCache.Instance.GetPostOrder).FirstOrDefault();
    }

    /// <summary>
    /// When the start is set to follow the special GetString2389 value, that value is returned as
    /// it is. Otherwise it is the Id of the departure task, or null when there is no such task or
    /// it is done.
    /// </summary>
    private string ApresValide
    {
        get
        {
            if (departUnique.Apres == StringResources.GetString2389())
            { return StringResources.GetString2389(); }
            Config2 tache = Projet.Taches.FirstOrDefault(IsDepartureTask);
            if (tache == null || TaskOrchestrator.IsDone(tache)) { return null; }
            return tache.Id;
        }
    }

    /// <summary>
    /// Clears the scheduled start when its "after" target is no longer valid. The label is then the
    /// formatted time, null when nothing is planned, or a translated waiting text. The reset
    /// happens even before the start button exists.
    /// </summary>
    private void RefreshStartLabel()
    {
        if (departUnique.Apres != null && ApresValide == null) { departUnique.Reset(); }
        DateTimeOffset? heure = departUnique.Heure;
        string prevu;
        if (heure.HasValue) { prevu = TextFormatter.FormatTime(heure.Value); }
        else if (departUnique.Apres == null) { prevu = null; }
        else { prevu = Translator.Translate(StringResources.GetString626()); }
        if (boutonDepart == null) { return; }
        boutonDepart.Prevu = prevu;
        boutonDepart.Invalidate();
    }

    public event Action<TaskListPanel> ReglagesDemandes;
    public event Action<TaskListPanel> SkillsDemandes;
    public event Action<TaskListPanel> CommunauteDemandee;
    public event Action<Project, Config2> ContinuerSurClaudeAiDemande;

    /// <summary>
    /// PrepareNewTask runs before the text is inserted.
    /// </summary>
    public void Reload(string texte)
    {
        PrepareNewTask();
        InsertNewTaskText(texte);
    }

    /// <summary>
    /// The banner text is kept only while the banner is visible, otherwise it is stored as null.
    /// Attachment paths are copied into a new list.
    /// </summary>
    public Brouillon CaptureDraft()
    {
        return new Brouillon(nouvelle.Text, nouvelle.Pieces.Chemins.ToList(), Choisie, modeNouvelle, enModification, bandeau.Visible ? bandeau.Text : null);
    }

    /// <summary>
    /// modeNouvelle is set before the list is rebuilt. The saved task is selected again only if it
    /// is still in the list. Otherwise, in new-request mode, the selection is cleared and the
    /// actions are refreshed. A null banner leaves the current banner unchanged. The caret is
    /// placed at the end of the restored text.
    /// </summary>
    public void ApplyDraft(Brouillon brouillon)
    {
        modeNouvelle = brouillon.ModeNouvelle;
        RebuildTaskList(blocage);
        Config2 ouverte = brouillon.Ouverte;
        if (ouverte != null && liste.Items.Contains(ouverte))
        {
            liste.SelectedItem = ouverte;
        }
        else if (brouillon.ModeNouvelle)
        {
            liste.ClearSelected();
            RefreshActions();
        }
        nouvelle.Text = brouillon.Texte;
        nouvelle.SelectionStart = nouvelle.TextLength;
        enModification = brouillon.EnModification;
        string texteBandeau = brouillon.Bandeau;
        if (texteBandeau != null)
        {
            bandeau.Text = texteBandeau;
            bandeau.Visible = true;
        }
        if (brouillon.Pieces.Count > 0)
        {
            // Saved attachment paths are added back through CreateTextSupplier, and only when
            // there are some.
            nouvelle.Pieces.AddPaths(brouillon.Pieces.Select(DelegateCache.Instance.CreateTextSupplier));
        }
    }
}
