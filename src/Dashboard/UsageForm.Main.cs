/*
 * Opens and places the floating usage summary, keeping at most one live form per project name, and
 * holds the state the drawing class reads. Open reuses a live form. Otherwise it builds one and
 * shows it transparent, then draws once to learn the content height. It fits the window, places it
 * under the anchor or centred on the screen, clamps it to the working area, and only then makes it
 * opaque. Changing the period filters the records into montres and redraws; the weekly total and
 * per-project ranking are computed on first use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SuiviClaude;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using AiSelection;
using Resources;

namespace Dashboard;

/// <summary>Bilan des sessions dans un panneau flottant : quotas des assistants, coût par modèle
/// et par tâche, plafonds hebdomadaires et avis IA. Tout est lu depuis le disque, rien n'est resaisi.</summary>
sealed partial class UsageForm : Form
{
    /// Bilans ouverts, un seul par projet.
    static readonly Dictionary<string, UsageForm> Ouvertes = [];
    /// Avis IA par projet, période et nombre de relevés.
	static readonly Dictionary<string, string> Avis = [];
	/// <summary>
	/// Colours for known model names; any other name falls back to grey in ColorForModel.
	/// </summary>
	static readonly Dictionary<string, Color> Couleurs = new() { [StringResources.GetString220()] = Color.FromArgb(120, 170, 255), [StringResources.GetString221()] = Color.FromArgb(186, 140, 255), [StringResources.GetString222()] = Color.FromArgb(95, 208, 104), [StringResources.GetString223()] = Color.FromArgb(255, 170, 70) };
	static readonly string[] NomsPeriodes = [StringResources.aIM(), StringResources.aIm(), StringResources.aIN()];

	private bool calculDeplie;

	private readonly AppSettings config;

	/// Les relevés lus depuis le disque.
	private readonly List<Releve> tous;

	private readonly Project projet;

	private readonly UsageContent contenu;

	private List<Releve> montres = [];

	/// 0 = aujourd'hui, 1 = 7 jours, 2 = tout.
	private int periode;

	private bool avisEnCours;
	private AiProvider conseiller;
	/// Écran portant le panneau à l'ouverture.
	private Rectangle ecran;

	private AppSettings reglages;

	/// <summary>
	/// Cache for WeekSessionsAll; it is only ever set there, so it keeps its first value for the
	/// form's lifetime.
	/// </summary>
	private double? semaineTous;

	/// Chaque projet avec ses sessions et son quota, calculé à la demande.
	private List<(Project, double, double)>? parProjet;

	private static string[] FormulaLines(double dollarsParSession, string formule) => [string.Format(Translator.Translate(StringResources.aIF()), formule), string.Format(Translator.Translate(StringResources.aIf()), UsageStatistics.GetWeeklySessions().ToString(StringResources.GetString236())), string.Format(Translator.Translate(StringResources.aIG()), dollarsParSession.ToString(StringResources.GetString236()), formule), Translator.Translate(StringResources.aIg()), Translator.Translate(StringResources.aIH()), string.Format(Translator.Translate(StringResources.aIh()), dollarsParSession.ToString(StringResources.GetString236()))];

	static public void Open(Project projet, AppSettings config, Control? ancre = null, Rectangle? zone = default) => Open(projet, config, ancre, zone, null);

	/// <summary>
	/// All records for every project are loaded up front and passed in, so the constructor does not
	/// read a single project.
	/// </summary>
	public static void OpenForAll(AppSettings config, Control? ancre = null)
		=> Open(new Project { Nom = Translator.Translate(StringResources.aIi()) }, config, ancre, null, ClaudeUsage.LoadAllRecords(AllProjects(), config));

	static private void Open(Project projet, AppSettings config, Control? ancre, Rectangle? zone, List<Releve>? releves)
	{
		// Keyed by project name; a disposed entry is replaced by a new form.
		if (Ouvertes.TryGetValue(projet.Nom, out UsageForm? deja) && !deja.IsDisposed) { deja.Activate(); return; }
		UsageForm fenetre = Ouvertes[projet.Nom] = new(projet, config, releves);
		Rectangle? ancrage = ancre?.RectangleToScreen(zone ?? ancre.ClientRectangle);
		Point centre = ancrage is { } r ? new(r.X + r.Width / 2, r.Y + r.Height / 2) : Cursor.Position;
		Rectangle ecran = fenetre.ecran = Placement.GetWorkingAreaAt(centre);
		// Kept invisible while the height is measured and the window moved.
		fenetre.Opacity = 0;
		fenetre.Location = new(ecran.X, ecran.Y);
		if (ancre?.FindForm() is { } proprietaire) fenetre.Show(proprietaire); else fenetre.Show();
		fenetre.contenu.RefreshContent();
		fenetre.FitHeight(fenetre.contenu.HauteurVoulue);
		int largeur = fenetre.Width, hauteur = fenetre.Height;
		// Anchored: right edges aligned and 6 px below the anchor. Otherwise centred horizontally
		// and a third of the way down; a screen of 900 with a 300 px window puts it 200 px from
		// the top.
		Point position = ancrage is { } a2 ? new(a2.Right - largeur, a2.Bottom + 6) : new(ecran.X + ((ecran.Width - largeur) / 2), ecran.Y + ((ecran.Height - hauteur) / 3));
		// Clamped 4 px inside the working area on every side.
		fenetre.Location = new(Math.Clamp(position.X, ecran.Left + 4, ecran.Right - largeur - 4), Math.Clamp(position.Y, ecran.Top + 4, ecran.Bottom - hauteur - 4));
		fenetre.Opacity = 1;
	}

	private UsageForm(Project projet, AppSettings config, List<Releve>? releves = null)
	{
		this.projet = projet; this.config = config;
		// Uses the best context choice when there is one, otherwise the active provider for the
		// project.
		conseiller = ContextResolver.ChooseBest(config, projet)?.Provider ?? ModelRouter.ActiveProviderFor(config, projet);
		reglages = config;
		tous = releves ?? ClaudeUsage.ReadProjectRecords(projet, config);
		Text = Translator.Translate(StringResources.aII()) + StringResources.GetString314() + projet.Nom;
		Icon = Palette2.Icone; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; BackColor = Color.FromArgb(78, 78, 86); ForeColor = Palette2.Texte; KeyPreview = true;
		Padding = new(1);
		Controls.Add(contenu = new(this) { Dock = DockStyle.Fill });
		ecran = Screen.FromPoint(Cursor.Position).WorkingArea; ClientSize = new(Px(500), Px(420));
		FormClosed += (_, _) => Ouvertes.Remove(projet.Nom);
		// Closes on deactivation unless the newly active form is a ContextMenuForm, such as the
		// quota menu. The check runs after the event returns.
		Deactivate += (_, _) => BeginInvoke(() => { if (!IsDisposed && ActiveForm is not ContextMenuForm) Close(); });
		// Starts on the 7-day tab, which also fills montres before the first draw.
		SelectPeriod(1);
	}
	/// <summary>
	/// Scales by DPI over 96 and by zoom: 18 at 144 DPI and zoom 1 gives 27.
	/// </summary>
	private int Px(int valeur) => (int)Math.Round(valeur * this.ScreenDpi / 96f * ZoomState.Facteur);
	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// The arrow keys move between tabs, clamped to 0–2.
		switch (keyData) { case Keys.Escape: Close(); return true; case Keys.Left: SelectPeriod(Math.Max(0, periode - 1)); return true; case Keys.Right: SelectPeriod(Math.Min(2, periode + 1)); return true; default: return base.ProcessCmdKey(ref msg, keyData); }
	}
	private void FitHeight(int hauteurContenu)
	{
		// Capped 8 px short of the screen height; if the window then overflows the bottom, it is
		// moved up but never above the top margin.
		int hauteur = Math.Min(hauteurContenu + Padding.Vertical, ecran.Height - 8);
		if (hauteur == ClientSize.Height) return;
		ClientSize = new(ClientSize.Width, hauteur);
		if (Visible && Bottom > ecran.Bottom - 4) Top = Math.Max(ecran.Top + 4, ecran.Bottom - 4 - Height);
	}

	private void SelectPeriod(int choix)
	{
		periode = choix;
		// Today starts at midnight; the 7-day tab covers today plus the six previous days; the
		// last tab takes everything.
		DateTime debut = choix switch { 0 => DateTimeOffset.Now.Date, 1 => DateTimeOffset.Now.Date.AddDays(-6), _ => DateTime.MinValue };
		montres = [.. tous.Where(r => r.Le.LocalDateTime >= debut)]; contenu.RefreshContent();
	}
	/// <summary>
	/// Including the record count means new records give a new key, so cached advice for older data
	/// is not shown.
	/// </summary>
	private string AdviceKey() => $"{projet.Nom}{StringResources.GetString296()}{periode}{StringResources.GetString296()}{montres.Count}";
	static private Color ColorForModel(string modele) => Couleurs.TryGetValue(modele, out Color couleur) ? couleur : Palette2.Gris;
	/// <summary>
	/// Extended when a record's model family is none of the three named ones, or when ModelRouter
	/// reports access for the active provider.
	/// </summary>
	private bool HasExtendedUsage() => montres.Any(r => ClaudeUsage.GetModelFamily(r.Modele) is not ("opus" or "sonnet" or "haiku")) || ModelRouter.HasAccess(config, ModelRouter.ActiveProviderFor(config, projet));

	private string QuotasKey() => $"{projet.QuotaSessions}{StringResources.GetString296()}{reglages.QuotaGlobalSessions}{StringResources.GetString296()}{reglages.QuotaProjetSessions}";

	private double WeekSessionsAll()
	{
		if (semaineTous is { } deja) return deja;
		DateTime debut = ClaudeUsage.DebutQuota;
		// All-projects view: counted from the loaded records. Single project: summed from each
		// project's used sessions.
		semaineTous = TousLesProjets ? ClaudeUsage.SessionsFromRecords(tous.Where(r => r.Le.LocalDateTime >= debut), config) : AllProjects().Sum(p => ClaudeUsage.GetProjectSessionsUsed(p, config));
		return semaineTous.Value;
	}

	/// <summary>
	/// Hides Claude, Perso and any provider for which ModelRouter.HasAccess is true.
	/// </summary>
	private bool IsDisplayable(AiProvider ia) => !(ia == AiProvider.Claude || ia == AiProvider.Perso) && !ModelRouter.HasAccess(config, ia);

	private string ProviderKey(AiProvider ia)
	{
		QuotaIa quota = QuotaService.GetQuotaMerged(config, ia);
		string s = StringResources.GetString296();
		// Joins the quota fields the card draws, so a change in any of them changes the panel's
		// fingerprint.
		return $"{ia}{s}{quota.LastUpdate}{s}{quota.EstAtteint}{s}{quota.Message}{s}{quota.Credits}{s}{string.Join(StringResources.PK(), quota.Fenetres.Select(f => f.Montre))}";
	}
}
