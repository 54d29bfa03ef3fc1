/*
 * Runs a two-step setup dialog for picking an AI subscription. In step one, the user picks a card
 * under one of three provider columns. In step two, three status rows (tool, sign-in, test) are
 * driven by asynchronous reads of the provider's state. The fields choisi, temps, generation and
 * etat, plus a set of busy flags, are shared by every async operation. Each operation compares a
 * captured generation before applying its result, so anything from an earlier visit to step two is
 * dropped. A 3-second poll rereads the state while step two is shown, and a half-second clock
 * repaints rows in progress and the footer countdown. The test writes the choice early, so closing
 * without confirming writes the earlier provider and subscription back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Patterns;
using App.Drawing;
using Dashboard;
using IdeaBoard2;
using App.Planning;
using AiSelection;
using Resources;

namespace ClaudeRunner;

/// <summary>L'assistant de démarrage (ou de changement d'abonnement)  : choix, vérifications, essai concret.</summary>
internal sealed class SetupWizardForm : Form
{
	private static readonly Color Vert = Color.FromArgb(95, 208, 104);

	private static readonly Color VertFonce = Color.FromArgb(56, 142, 60);

	/// <summary>
	/// Created once and shared by every instance; the family name comes from a resource string.
	/// </summary>
	private static readonly Font PoliceTitre = new(StringResources.GetString164(), 18f);

	private static readonly Font PoliceSousTitre = new(StringResources.GetString162(), 10f);

	/// <summary>
	/// When set, changes the Back and Next captions and lets the constructor fall back to a default
	/// Claude subscription.
	/// </summary>
	private readonly bool auDemarrage;

	/// <summary>Le choix d'avant, gardé pour rendre la main à l'identique si l'utilisateur renonce à l'essai.</summary>
	private readonly string ancienFournisseur;

	/// <summary>
	/// Written back, together with ancienFournisseur, by OnFormClosed when the test saved a choice
	/// that was never confirmed.
	/// </summary>
	private readonly string ancienAbonnement;

	private readonly Panel entete;

	private readonly Panel zone;

	private readonly Panel barre;

	private readonly Label aide;

	private readonly Button retour;

	private readonly Button suivant;

	/// <summary>
	/// One card per subscription of the three shown providers; Relayout groups them by provider to
	/// stack them under their column.
	/// </summary>
	private readonly List<SubscriptionCard> cartes;

	/// <summary>
	/// Exactly three tiles, in the order Claude, ChatGPT, Gemini; Relayout indexes them 0 to 2.
	/// </summary>
	private readonly List<ProviderTile> colonnes;

	private readonly StatusRow etapeOutil;

	private readonly StatusRow etapeConnexion;

	private readonly StatusRow etapeEssai;

	/// <summary>
	/// Shown only at step two when the tool is installed but not signed in and nothing is running;
	/// it confirms without waiting for sign-in.
	/// </summary>
	private readonly LinkLabel sansConnexion;

	/// <summary>
	/// Runs only while step two is shown: GoToStep starts and stops it, and OnFormClosed stops it.
	/// </summary>
	private readonly System.Windows.Forms.Timer sondage;

	/// <summary>
	/// Started by the constructor and running until close; it never reads state, only repaints.
	/// </summary>
	private readonly System.Windows.Forms.Timer horloge;

	/// <summary>
	/// Null blocks both Next at step one and the move to step two.
	/// </summary>
	private SuiviClaude.Abonnement? choisi;

	/// <summary>L'étape en cours : 1, le choix, ou 2, le dépliement.</summary>
	private int temps = 1;

	/// <summary>Change à chaque changement de choix : les résultats d'un dépliement d'avant arrivés en retard se jettent.</summary>
	private int generation;

	/// <summary>L'état du fournisseur choisi, lu à l'étape 2 puis suivi par le sondage.</summary>
	private SuiviClaude.EtatIa? etat;

	/// <summary>
	/// Stops reads from overlapping, since a poll tick can fire while an earlier read is still
	/// awaiting.
	/// </summary>
	private bool lecture;

	/// <summary>
	/// Busy flags for install, sign-in, test and confirmation; the last one also disables both bar
	/// buttons until saving fails or the form closes.
	/// </summary>
	private bool installation;

	private bool connexion;

	private bool essai;

	private bool demarrage;

	/// <summary>Le choix a été écrit pour l'essai : une sortie sans confirmation remet l'ancien.</summary>
	private bool essaiEcrit;

	/// <summary>
	/// Makes only the first failed read since entering step two report with true; later failures
	/// pass false.
	/// </summary>
	private bool erreurNotee;

	/// <summary>
	/// Re-entry guard for Relayout.
	/// </summary>
	private bool disposition;

	/// <summary>
	/// Problem texts for the tool and sign-in rows; a later read clears each one once it shows the
	/// tool installed or the account connected.
	/// </summary>
	private string? souciOutil;

	private string? souciConnexion;

	private string? resultatEssai;

	private bool essaiReussi;

	/// <summary>Attente de la liste des modèles Gemini  : le décompte passe dans la barre.</summary>
	private Stopwatch? attenteBarre;

	/// <summary>
	/// Label placed before the elapsed seconds while attenteBarre runs.
	/// </summary>
	private string texteBarre = StringResources.GetString138();

	/// <summary>L'accent de la marque du fournisseur.</summary>
	internal static Color GetProviderColor(AiProvider f)
	{
		// Claude and any provider not listed fall to the last arm.
		return f switch
		{
			AiProvider.ChatGpt => Color.FromArgb(16, 163, 127), 
			AiProvider.Gemini => Palette2.Bleu, 
			AiProvider.Glm => BenchmarkData.ProviderColor(f), 
			AiProvider.Kimi => BenchmarkData.ProviderColor(f), 
			AiProvider.Perso => Color.FromArgb(70, 194, 207), 
			_ => Color.FromArgb(217, 119, 87), 
		};
	}

	/// <summary>Ouvre l'assistant au démarrage selon le fournisseur enregistré. True si le choix a été sauvegardé, ou si l'assistant n'était pas nécessaire.</summary>
	public static bool ShowSetupDialog(AppSettings m)
	{
		// If the stored provider differs from this resource value, no wizard is needed and the
		// method reports success without showing a form.
		if (m.FournisseurIa != StringResources.GetString138())
		{
			return true;
		}
		using SetupWizardForm form = new SetupWizardForm(m, auDemarrage: true)
		{
			StartPosition = FormStartPosition.CenterScreen,
			ShowInTaskbar = true
		};
		// Only ConfirmAsync sets DialogResult to OK; closing by Back, Escape or the title bar
		// yields false.
		return form.ShowDialog() == DialogResult.OK;
	}

	/// <summary>L'abonnement Claude déduit des réglages, sinon celui de la formule enregistrée.</summary>
	private static SuiviClaude.Abonnement? DefaultSubscription(AppSettings m)
	{
		SuiviClaude.Abonnement? abonnement = PlanResolver.ResolveSubscription(m, AiProvider.Claude).Item1;
		if (abonnement == null)
		{
			string formule = m.Formule;
			// An empty stored formula is passed as null.
			abonnement = PlanResolver.FindSubscription(AiProvider.Claude, string.IsNullOrEmpty(formule) ? null : formule);
		}
		return abonnement;
	}

	/// <summary>
	/// Builds every control up front, then wires events, then shows step one; layout waits for the
	/// window handle, so OnShown does the first real layout.
	/// </summary>
	public SetupWizardForm(AppSettings p, bool auDemarrage = false)
	{
		entete = new DoubleBufferedPanel
		{
			Dock = DockStyle.Top,
			Height = 104,
			BackColor = Palette2.Fond
		};
		zone = new Panel
		{
			Dock = DockStyle.Fill,
			AutoScroll = true,
			BackColor = Palette2.Fond
		};
		barre = new DoubleBufferedPanel
		{
			Dock = DockStyle.Bottom,
			Height = 66,
			BackColor = Palette2.Barre
		};
		aide = new Label
		{
			AutoSize = false,
			TextAlign = ContentAlignment.MiddleCenter,
			ForeColor = Palette2.TexteDiscret,
			Font = new Font(StringResources.GetString162(), 9.5f),
			BackColor = Color.Transparent
		};
		cartes = new List<SubscriptionCard>();
		colonnes = new List<ProviderTile>();
		etapeOutil = new StatusRow(1);
		etapeConnexion = new StatusRow(2);
		etapeEssai = new StatusRow(3)
		{
			Derniere = true
		};
		sansConnexion = new LinkLabel
		{
			AutoSize = true,
			LinkColor = Color.FromArgb(95, 208, 104),
			ActiveLinkColor = Color.White,
			LinkBehavior = LinkBehavior.HoverUnderline,
			BackColor = Palette2.Fond,
			Font = new Font(StringResources.GetString162(), 9f),
			Visible = false
		};
		sondage = new System.Windows.Forms.Timer
		{
			Interval = 3000
		};
		horloge = new System.Windows.Forms.Timer
		{
			Interval = 500
		};
		this.auDemarrage = auDemarrage;
		ancienFournisseur = p.FournisseurIa;
		ancienAbonnement = p.Abonnement;
		// Without an active subscription, a startup run preselects a default Claude one; otherwise
		// nothing is selected and Next stays disabled.
		choisi = ModelRouter.ActiveSubscription(p) ?? (auDemarrage ? DefaultSubscription(p) : null);
		base.Text = Translator.Translate(StringResources.afD());
		base.Icon = Palette2.Icone;
		base.Font = new Font(StringResources.GetString162(), 10f);
		base.BackColor = Palette2.Fond;
		base.ForeColor = Palette2.Texte;
		base.FormBorderStyle = FormBorderStyle.FixedDialog;
		base.MaximizeBox = (base.MinimizeBox = false);
		base.AutoScaleDimensions = new SizeF(96f, 96f);
		base.AutoScaleMode = AutoScaleMode.Dpi;
		base.ClientSize = new Size(880, 560);
		base.StartPosition = FormStartPosition.Manual;
		base.ShowInTaskbar = false;
		DoubleBuffered = true;
		entete.Paint += OnHeaderPaint;
		barre.Paint += OnBarPaint;
		// Only these three providers get a column, so only their subscriptions get a card.
		AiProvider[] array = new AiProvider[3]
		{
			AiProvider.Claude,
			AiProvider.ChatGpt,
			AiProvider.Gemini
		};
		foreach (AiProvider fournisseur in array)
		{
			colonnes.Add(new ProviderTile(fournisseur));
			foreach (SuiviClaude.Abonnement item in ModelRouter.Abonnements.Where((SuiviClaude.Abonnement s) => s.Fournisseur == fournisseur))
			{
				SubscriptionCard z = new SubscriptionCard(item)
				{
					Choisie = (item == choisi)
				};
				z.Click += delegate
				{
					SelectSubscription(item);
				};
				// A double click selects the card and goes straight to step two.
				z.DoubleClick += delegate
				{
					SelectSubscription(item);
					GoToStep(2);
				};
				cartes.Add(z);
			}
		}
		// Both steps' controls live in the zone at once; GoToStep only switches their visibility.
		zone.Controls.AddRange(colonnes.Cast<Control>().Concat(cartes).Concat(new Control[] { etapeOutil, etapeConnexion, etapeEssai, sansConnexion })
			.ToArray());
		sansConnexion.Text = Translator.Translate(StringResources.afd());
		sansConnexion.LinkClicked += OnSkipConnectionClick;
		etapeOutil.Bouton.Click += OnInstallClick;
		etapeOutil.Lien.LinkClicked += OnToolLinkClick;
		etapeConnexion.Bouton.Click += OnConnectClick;
		etapeEssai.Bouton.Click += OnTestClick;
		// Captions are set by GoToStep, which picks them per step.
		retour = Palette2.CreateBarButton(StringResources.GetString138(), 120, OnBackClick);
		suivant = Palette2.CreateBarButton(StringResources.GetString138(), 180, OnNextClick);
		suivant.BackColor = VertFonce;
		suivant.ForeColor = Color.White;
		suivant.Font = new Font(StringResources.GetString162(), 10.5f, FontStyle.Bold);
		suivant.FlatAppearance.BorderColor = Vert;
		barre.Controls.AddRange(new Control[3] { retour, aide, suivant });
		// The zone is added first, so it sits at the front of the z-order; WinForms docks it last,
		// and it fills what the header and bar leave.
		base.Controls.AddRange(new Control[3] { zone, entete, barre });
		zone.Resize += OnZoneResize;
		zone.ClientSizeChanged += OnZoneClientSizeChanged;
		barre.Resize += OnBarResize;
		base.Shown += OnShown;
		horloge.Tick += OnClockTick;
		sondage.Tick += OnPollTick;
		base.FormClosed += OnFormClosed;
		Placement.AttachFormHandlers(this);
		// The clock runs from the start, while the poll only starts at step two.
		horloge.Start();
		GoToStep(1);
	}

	protected override void Dispose(bool disposing)
	{
		// Both timers are owned by the form and disposed with it.
		if (disposing)
		{
			sondage.Dispose();
			horloge.Dispose();
		}
		base.Dispose(disposing);
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// Escape behaves like Back: at step two it returns to step one, at step one it closes the
		// dialog.
		if (keyData == Keys.Escape)
		{
			retour.PerformClick();
			return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}

	/// <summary>
	/// Updates the selection marks on every card and the footer; the generation is left unchanged
	/// because cards are only visible at step one.
	/// </summary>
	private void SelectSubscription(SuiviClaude.Abonnement a)
	{
		choisi = a;
		foreach (SubscriptionCard card in cartes)
		{
			card.Choisie = card.Abonnement == a;
		}
		UpdateFooter();
	}

	/// <summary>Passe à l'étape choisie. Au dépliement, l'état est remis à zéro, les étapes sont redessinées et le sondage démarre.</summary>
	private void GoToStep(int nouveau)
	{
		// Step two needs a choice; the call is ignored without one.
		if (nouveau == 2 && choisi == null)
		{
			return;
		}
		temps = nouveau;
		foreach (Control control in colonnes.Cast<Control>().Concat(cartes))
		{
			control.Visible = temps == 1;
		}
		StatusRow[] array = new StatusRow[3] { etapeOutil, etapeConnexion, etapeEssai };
		foreach (StatusRow a in array)
		{
			a.Visible = temps == 2;
		}
		// Scroll is reset first, because Relayout offsets every control by the current scroll
		// position.
		zone.AutoScrollPosition = Point.Empty;
		if (temps == 2)
		{
			// Bumping the generation makes late results from an earlier step-two visit be
			// discarded; the install and confirmation flags are not reset here.
			generation++;
			etat = null;
			connexion = (essai = (essaiReussi = (erreurNotee = false)));
			souciOutil = (souciConnexion = (resultatEssai = null));
			UpdateSteps();
			sondage.Start();
			// The first read is not awaited; the poll keeps rereading every 3 seconds.
			_ = ReadStateAsync();
		}
		else
		{
			sondage.Stop();
		}
		retour.Text = Translator.Translate((temps == 2) ? StringResources.afE() : (auDemarrage ? StringResources.GetString173() : StringResources.GetString210()));
		suivant.Text = Translator.Translate((temps == 1) ? StringResources.afF() : (auDemarrage ? StringResources.afe() : StringResources.GetString209()));
		// Enter triggers Next at both steps.
		base.AcceptButton = suivant;
		entete.Invalidate();
		Relayout();
		UpdateFooter();
	}

	/// <summary>Recalcul de la mise en page à chaque changement utile. Boucle silencieuse : le réajustement de la barre de défilement rappelle le <c>ClientSizeChanged</c> de la zone, qui rappelle ce calcul déjà engagé.</summary>
	private void Relayout()
	{
		// Before the handle exists, ScreenDpi and sizes are not final, so the layout is skipped
		// and OnShown runs it later.
		if (!base.IsHandleCreated || disposition)
		{
			return;
		}
		disposition = true;
		try
		{
			// All sizes are in 96-DPI units; at 144 DPI, k is 1.5 and Scale(28) gives 42.
			float k = this.ScreenDpi / 96f;
			int Scale(float dip) => (int)Math.Round(dip * k);
			entete.Height = Scale(104f);
			barre.Height = Scale(66f);
			int num = Scale(28f);
			// Y is zero or negative once scrolled; adding it keeps controls in their scrolled
			// positions.
			int y = zone.AutoScrollPosition.Y;
			int num3;
			if (temps == 1)
			{
				int num2 = Scale(142f);
				// Content height leaves room for two card rows: at 96 DPI, 62 + 2×142 + 14 + 18 =
				// 378.
				num3 = Scale(62f) + 2 * num2 + Scale(14f) + Scale(18f);
				// The scrollbar width is taken off only when the content is taller than the zone.
				int width = zone.Width - ((num3 > zone.Height) ? SystemInformation.VerticalScrollBarWidth : 0);
				int num4 = Scale(16f);
				// With a zone 880 wide and no scrollbar, (880 − 56 − 32) / 3 gives 264 per column;
				// no column gets narrower than 150.
				int num5 = Math.Max(Scale(150f), (width - 2 * num - 2 * num4) / 3);
				for (int num6 = 0; num6 < 3; num6++)
				{
					// Column x positions for that width are 28, 308 and 588.
					int num7 = num + num6 * (num5 + num4);
					colonnes[num6].Bounds = new Rectangle(num7, y + Scale(8f), num5, Scale(50f));
					List<SubscriptionCard> list = cartes.Where((SubscriptionCard s) => s.Abonnement.Fournisseur == colonnes[num6].Fournisseur).ToList();
					for (int num8 = 0; num8 < list.Count; num8++)
					{
						// Cards start 62 below the top with a pitch of 142 + 14 = 156.
						list[num8].Bounds = new Rectangle(num7, y + Scale(62f) + num8 * (num2 + Scale(14f)), num5, num2);
					}
				}
			}
			else
			{
				int num9 = Scale(98f);
				// Step two height at 96 DPI is 14 + 3×98 + 34 = 342.
				num3 = Scale(14f) + 3 * num9 + Scale(34f);
				int width2 = zone.Width - ((num3 > zone.Height) ? SystemInformation.VerticalScrollBarWidth : 0) - 2 * num;
				StatusRow[] array = new StatusRow[3] { etapeOutil, etapeConnexion, etapeEssai };
				for (int num10 = 0; num10 < array.Length; num10++)
				{
					// Rows never get narrower than 300, so a narrow zone scrolls rather than
					// squeezing them.
					array[num10].Bounds = new Rectangle(num, y + Scale(14f) + num10 * num9, Math.Max(Scale(300f), width2), num9);
				}
				// The link sits just under the third row, indented by 46 and raised by 4.
				sansConnexion.Location = new Point(num + Scale(46f), y + Scale(14f) + 3 * num9 - Scale(4f));
			}
			// Changing the scroll extent can show or hide the scrollbar, which raises
			// ClientSizeChanged; the guard makes that nested call return at once.
			zone.AutoScrollMinSize = new Size(0, num3);
			// Buttons are centred vertically: (66 − 34) / 2 = 16 at 96 DPI.
			int num11 = (barre.Height - Scale(34f)) / 2;
			retour.Bounds = new Rectangle(num, num11, Scale(120f), Scale(34f));
			suivant.Bounds = new Rectangle(barre.Width - num - Scale(180f), num11, Scale(180f), Scale(34f));
			// The help label fills the space between the buttons, with gaps of 12 and 14; its
			// width is clamped at zero.
			aide.Bounds = new Rectangle(retour.Right + Scale(12f), num11, Math.Max(0, suivant.Left - Scale(14f) - retour.Right - Scale(12f)), Scale(34f));
		}
		finally
		{
			// Cleared in finally, so an exception cannot leave layout blocked for good.
			disposition = false;
		}
	}

	private void PaintHeader(Graphics g)
	{
		g.SmoothingMode = SmoothingMode.AntiAlias;
		float k = this.ScreenDpi / 96f;
		int Scale(float dip) => (int)Math.Round(dip * k);
		int num = Scale(28f);
		int num2 = entete.Width - 2 * num;
		int num3 = num;
		string text;
		string text2;
		// At step two, the provider icon is drawn and the title shifts right by 36 to clear it.
		if (temps == 2 && choisi is SuiviClaude.Abonnement abonnement)
		{
			string text3 = ModelRouter.ProviderDisplayName(abonnement.Fournisseur);
			ProviderIcons2.DrawIcon(g, abonnement.Fournisseur, new RectangleF(num, Scale(27f), Scale(24f), Scale(24f)), GetProviderColor(abonnement.Fournisseur));
			num3 += Scale(36f);
			text = Translator.Translate(StringResources.aff() + abonnement.Nom);
			text2 = Translator.Translate(StringResources.afG() + text3 + StringResources.afg());
		}
		else
		{
			text = Translator.Translate(StringResources.afH());
			text2 = Translator.Translate(StringResources.afh());
		}
		// The title is single-line with an ellipsis; the subtitle wraps across up to 40 units of
		// height.
		TextRenderer.DrawText(g, text, PoliceTitre, new Rectangle(num3, Scale(20f), entete.Width - num3 - num, Scale(38f)), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
		TextRenderer.DrawText(g, text2, PoliceSousTitre, new Rectangle(num, Scale(62f), num2, Scale(40f)), Palette2.TexteDiscret, TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
	}

	/// <summary>Synthèse du pied selon l'étape  : conseil d'accueil ou attente aidante, avec l'accent vert dès que tout est en place.</summary>
	private void UpdateFooter()
	{
		// Async continuations can call this after the form has closed.
		if (base.IsDisposed)
		{
			return;
		}
		string text;
		Color color = Palette2.TexteDiscret;
		// Visible only at step two with the tool installed, not connected, and no sign-in or
		// confirmation running.
		sansConnexion.Visible = temps == 2 && etat is SuiviClaude.EtatIa { Installe: not false, Connecte: false } && !connexion && !demarrage;
		if (temps == 1)
		{
			suivant.Enabled = choisi != null;
			retour.Enabled = true;
			text = ((choisi == null) ? StringResources.afi() : Translator.Translate(choisi.Nom + StringResources.afI() + ModelRouter.ProviderTagline(choisi.Fournisseur)));
		}
		else
		{
			// Ready means the tool is installed and the account connected; Next is also held off
			// during install and confirmation.
			bool flag = etat is SuiviClaude.EtatIa { Installe: not false, Connecte: not false };
			suivant.Enabled = flag && !demarrage && !installation;
			retour.Enabled = !installation && !demarrage;
			string text2 = ((choisi == null) ? StringResources.GetString138() : ModelRouter.ProviderTagline(choisi.Fournisseur));
			// The countdown wins over every other text and shows whole elapsed seconds; the clock
			// tick refreshes it.
			if (attenteBarre != null)
			{
				text = Translator.Translate(texteBarre) + StringResources.GetString314() + (int)attenteBarre.Elapsed.TotalSeconds + StringResources.Vc();
			}
			else if (flag)
			{
				text = StringResources.afJ();
				color = Vert;
			}
			else if (etat is SuiviClaude.EtatIa { Installe: not false })
			{
				text = StringResources.afj();
			}
			else
			{
				text = Translator.Translate(StringResources.afK() + text2 + StringResources.afk());
			}
		}
		aide.Text = Translator.Translate(text);
		aide.ForeColor = color;
	}

	/// <summary>Redessine les trois étapes (outil, connexion, essai) selon l'état connu, puis le pied.</summary>
	private void UpdateSteps()
	{
		// Each row takes the first case that applies, so a running action overrides what the last
		// read said.
		if (choisi == null || base.IsDisposed)
		{
			return;
		}
		AiProvider fournisseur = choisi.Fournisseur;
		string nom = ModelRouter.ProviderDisplayName(fournisseur);
		string outil = ModelRouter.ProviderTagline(fournisseur);
		etapeOutil.Titre = Translator.Translate(StringResources.afL() + outil);
		etapeConnexion.Titre = Translator.Translate(StringResources.afl() + nom);
		etapeEssai.Titre = Translator.Translate(StringResources.afM());
		if (installation)
		{
			etapeOutil.Update(TaskState.EnCours, StringResources.afm(), null, true, false);
		}
		else if (etat == null)
		{
			// A null state means a read is pending, so the tool row shows progress rather than a
			// verdict.
			etapeOutil.Update(TaskState.EnCours, StringResources.afN(), null, true, false);
		}
		else if (etat.Installe)
		{
			etapeOutil.Update(TaskState.Faite, StringResources.afn(), null, true, false);
		}
		else if (souciOutil != null)
		{
			etapeOutil.Update(TaskState.Souci, souciOutil, StringResources.XQ(), true, true);
		}
		else
		{
			etapeOutil.Update(TaskState.Attente, StringResources.afO(), StringResources.afo(), true, false);
		}
		// This also covers a null state, so sign-in stays blocked until a read shows the tool
		// installed.
		if (etat is not SuiviClaude.EtatIa { Installe: true })
		{
			etapeConnexion.Update(TaskState.Bloquee, StringResources.afP(), StringResources.MT(), false, false);
		}
		else if (etat.Connecte)
		{
			string compte = etat.Compte;
			// The account name is shown when the state carries one; otherwise a generic done text
			// is shown.
			etapeConnexion.Update(TaskState.Faite, !string.IsNullOrEmpty(compte) ? Translator.Translate(StringResources.afQ() + compte) : StringResources.afp(), null, true, false);
		}
		else if (connexion)
		{
			etapeConnexion.Update(TaskState.EnCours, Translator.Translate(StringResources.afq() + nom + StringResources.afR()), null, true, false);
		}
		else if (souciConnexion != null)
		{
			etapeConnexion.Update(TaskState.Souci, souciConnexion, StringResources.MT(), true, false);
		}
		else
		{
			string detail = etat.Detail;
			etapeConnexion.Update(TaskState.Attente, !string.IsNullOrEmpty(detail) ? detail : Translator.Translate(StringResources.afr() + nom + StringResources.afS()), StringResources.MT(), true, false);
		}
		bool pret = etat is SuiviClaude.EtatIa { Installe: true, Connecte: true };
		if (essai)
		{
			etapeEssai.Update(TaskState.EnCours, Translator.Translate(StringResources.afs() + nom), null, true, false);
		}
		else if (resultatEssai != null)
		{
			// After a result, the test button stays enabled only while the provider is still
			// ready.
			etapeEssai.Update(essaiReussi ? TaskState.Faite : TaskState.Souci, resultatEssai, essaiReussi ? StringResources.afT() : StringResources.XQ(), pret, false);
		}
		else if (pret)
		{
			etapeEssai.Update(TaskState.Attente, Translator.Translate(StringResources.aft() + nom + StringResources.afU()), StringResources.afu(), true, false);
		}
		else
		{
			etapeEssai.Update(TaskState.Bloquee, Translator.Translate(StringResources.aft() + nom + StringResources.afU()), StringResources.afu(), false, false);
		}
		UpdateFooter();
	}

	/// <summary>Lit l'état du fournisseur choisi à l'étape deux. Un résultat arrivé après un changement de choix est jeté.</summary>
	private async Task ReadStateAsync()
	{
		// Skipped while another read runs, away from step two, or after close.
		if (lecture || choisi == null || temps != 2 || base.IsDisposed)
		{
			return;
		}
		lecture = true;
		// The generation and provider are captured before awaiting, so a result can be matched to
		// the choice that asked for it.
		int tick = generation;
		AiProvider fournisseur = choisi.Fournisseur;
		SuiviClaude.EtatIa etat;
		try
		{
			// CleanPath runs before the read unless the last known state already showed the tool
			// installed.
			if (this.etat is not SuiviClaude.EtatIa { Installe: true })
			{
				ToolInstaller.CleanPath();
			}
			// Settings are reloaded on every read, so overrides written by the test or a
			// confirmation are seen.
			etat = await Task.Run(() => ModelRouter.GetProviderStatusAsync(AppSettings.LoadSettings(), fournisseur));
		}
		catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException or OperationCanceledException)
		{
			ErrorReporter.Report(ex, !erreurNotee);
			erreurNotee = true;
			// On a caught failure, installed is judged by whether the executable can be found, and
			// the account counts as not connected.
			etat = new SuiviClaude.EtatIa(ModelRouter.FindExecutable(AppSettings.LoadSettings(), fournisseur) != null, false, null, null);
		}
		finally
		{
			// Released in finally, so a failed read does not block later polls.
			lecture = false;
		}
		// A result from an earlier generation, or one arriving after close, is dropped.
		if (!base.IsDisposed && tick == generation)
		{
			this.etat = etat;
			if (etat.Installe)
			{
				souciOutil = null;
			}
			if (etat.Connecte)
			{
				souciConnexion = null;
			}
			UpdateSteps();
		}
	}

	/// <summary>Installe l'outil du fournisseur choisi, puis relit l'état.</summary>
	private async Task InstallAsync()
	{
		// A second click while installing is ignored.
		if (choisi == null || installation)
		{
			return;
		}
		AiProvider fournisseur = choisi.Fournisseur;
		installation = true;
		souciOutil = null;
		UpdateSteps();
		try
		{
			await ToolInstaller.RunInstallScriptAsync([new SuiviClaude.Outil(ModelRouter.ProviderTagline(fournisseur), StringResources.BSr(), false, ModelRouter.ProviderUrl(fournisseur), ModelRouter.ProviderSignupUrl(fournisseur), true, true)]);
		}
		catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is IOException)
		{
			ErrorReporter.Report(ex, true);
			souciOutil = StringResources.bNl();
		}
		// CleanPath runs whether the script succeeded or threw one of the caught exceptions.
		ToolInstaller.CleanPath();
		installation = false;
		if (base.IsDisposed)
		{
			return;
		}
		// The state is cleared so the tool row shows a pending read.
		etat = null;
		UpdateSteps();
		// If a poll read is already running, this call returns at once, and the check below uses
		// whatever state is set at that moment.
		await ReadStateAsync();
		// A script that ended without error but left the tool missing still gets a problem text.
		if (!base.IsDisposed && etat is SuiviClaude.EtatIa { Installe: false } && souciOutil == null)
		{
			souciOutil = Translator.Translate(ModelRouter.ProviderTagline(fournisseur) + StringResources.bNM());
			UpdateSteps();
		}
	}

	/// <summary>Ouvre la connexion du fournisseur choisi, puis relit l'état.</summary>
	private async Task ConnectAsync()
	{
		if (choisi == null || connexion)
		{
			return;
		}
		// On a stale generation, connexion is not cleared here; the next GoToStep(2) resets it.
		int gen = generation;
		connexion = true;
		souciConnexion = null;
		UpdateSteps();
		try
		{
			await ModelRouter.OpenProviderSession(AppSettings.LoadSettings(), choisi.Fournisseur);
		}
		catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is IOException)
		{
			ErrorReporter.Report(ex, true);
			if (gen == generation)
			{
				souciConnexion = StringResources.bNI();
			}
		}
		if (base.IsDisposed || gen != generation)
		{
			return;
		}
		connexion = false;
		UpdateSteps();
		await ReadStateAsync();
	}

	/// <summary>Écrit le choix puis lance un premier échange réel avec le fournisseur.</summary>
	private async Task TestAsync()
	{
		if (choisi == null || essai)
		{
			return;
		}
		int gen = generation;
		string nomEssai = ModelRouter.ProviderDisplayName(choisi.Fournisseur);
		// The test gets no provider and reloads the settings, so the choice is saved first; if
		// saving fails, nothing runs.
		if (!SaveChoice(new Dictionary<string, string>
		{
			[StringResources.Nd()] = ModelRouter.ProviderKey(choisi.Fournisseur),
			[StringResources.NH()] = choisi.Cle
		}))
		{
			return;
		}
		// From here on, closing without confirming restores the earlier provider and subscription.
		essaiEcrit = true;
		essai = true;
		resultatEssai = null;
		UpdateSteps();
		(bool Ok, string Detail, TimeSpan Temps) t;
		try
		{
			t = await Task.Run(() => ModelRouter.TestConnectionAsync(AppSettings.LoadSettings(), default(AiProvider?)));
		}
		catch (Exception ex) when (!(ex is OutOfMemoryException))
		{
			ErrorReporter.Report(ex, true);
			t = (Ok: false, Detail: StringResources.KF(), Temps: TimeSpan.Zero);
		}
		if (!base.IsDisposed && gen == generation)
		{
			essai = false;
			essaiReussi = t.Ok;
			if (t.Ok)
			{
				// Success shows the elapsed seconds, formatted with the translator's culture.
				resultatEssai = Translator.Translate(StringResources.gU() + nomEssai + StringResources.bNi() + t.Temps.TotalSeconds.ToString(StringResources.pl(), Translator.Culture) + StringResources.Vc());
			}
			else
			{
				// This detail value adds a separate error report naming the provider.
				if (t.Detail == StringResources.GetString138())
				{
					ErrorReporter.Report(new InvalidOperationException(StringResources.bNJ() + nomEssai + StringResources.bNj()), true);
				}
				// One detail value selects its own message; every other failure gets the generic
				// one.
				resultatEssai = ((t.Detail == StringResources.bNK()) ? Translator.Translate(nomEssai + StringResources.bNL()) : Translator.Translate(nomEssai + StringResources.bNk()));
			}
			UpdateSteps();
		}
	}

	/// <summary>Enregistre le choix et ferme sur une confirmation. Pour Gemini, les modèles disponibles sont d'abord listés pour retenir le modèle préféré.</summary>
	private async Task ConfirmAsync(bool sansVerifier = false)
	{
		SuiviClaude.Abonnement? abonnement = choisi;
		// Confirming needs the tool installed, a connected account unless sansVerifier is set, and
		// no confirmation already running.
		if (abonnement == null || etat is not SuiviClaude.EtatIa { Installe: true } || !(sansVerifier || etat.Connecte) || demarrage)
		{
			return;
		}
		demarrage = true;
		UpdateFooter();
		Dictionary<string, string> choix = new Dictionary<string, string>
		{
			[StringResources.Nd()] = ModelRouter.ProviderKey(abonnement.Fournisseur),
			[StringResources.NH()] = abonnement.Cle
		};
		if (abonnement.Fournisseur == AiProvider.Gemini)
		{
			texteBarre = StringResources.bNh();
			// The stopwatch drives the footer countdown through the clock tick until the model
			// list returns.
			attenteBarre = Stopwatch.StartNew();
			UpdateFooter();
			IEnumerable<string> modeles = Array.Empty<string>();
			try
			{
				// With no executable found, the model list stays empty and both model keys get the
				// fallback value.
				string? chemin = ModelRouter.FindExecutable(AppSettings.LoadSettings(), AiProvider.Gemini);
				if (chemin != null)
				{
					modeles = await Task.Run(() => ClaudeRunner2.ListSessionFilesAsync(chemin));
				}
			}
			catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is IOException || ex is OperationCanceledException)
			{
				ErrorReporter.Report(ex, true);
			}
			attenteBarre = null;
			if (base.IsDisposed)
			{
				return;
			}
			List<string> liste = modeles.ToList();
			// A preferred model equal to the resource value is stored as is; otherwise the first
			// listed model containing it, ignoring case, is stored, or the fallback.
			choix[StringResources.Nu()] = (abonnement.ModelePrefere == StringResources.GetString138()) ? StringResources.GetString138() : (liste.FirstOrDefault((string s) => s.Contains(abonnement.ModelePrefere, StringComparison.OrdinalIgnoreCase)) ?? StringResources.GetString138());
			// The second key takes the first listed model containing either of two resource
			// substrings, ignoring case.
			choix[StringResources.ne()] = liste.FirstOrDefault((string s) => s.Contains(StringResources.Bbi(), StringComparison.OrdinalIgnoreCase) || s.Contains(StringResources.Bbn(), StringComparison.OrdinalIgnoreCase)) ?? StringResources.GetString138();
		}
		if (!SaveChoice(choix))
		{
			// A failed save re-enables the buttons, so the user can try again.
			demarrage = false;
			UpdateFooter();
			return;
		}
		// Setting DialogResult closes the modal form, and OnFormClosed then skips the restore.
		base.DialogResult = DialogResult.OK;
	}

	/// <summary>Écrit le choix ; faux si l'écriture échoue, avec un avertissement.</summary>
	private bool SaveChoice(Dictionary<string, string> e)
	{
		try
		{
			AppSettings.SaveOverrides(e);
			return true;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			ErrorReporter.Report(ex, true);
			if (!base.IsDisposed)
			{
				// The warning is skipped once the form is disposed, as during the restore run by
				// OnFormClosed.
				MessageDialog.Ask(this, StringResources.afV(), StringResources.GetString161());
			}
			return false;
		}
	}

	private void OnHeaderPaint(object? _, PaintEventArgs e)
	{
		PaintHeader(e.Graphics);
	}

	private void OnBarPaint(object? _, PaintEventArgs e)
	{
		using Pen pen = new Pen(Color.FromArgb(44, 44, 44));
		// A one-pixel separator along the top edge of the bar.
		e.Graphics.DrawLine(pen, 0, 0, barre.Width, 0);
	}

	/// <summary>Confirme sans attendre la connexion.</summary>
	private async void OnSkipConnectionClick(object? _, LinkLabelLinkClickedEventArgs __)
	{
		await ConfirmAsync(sansVerifier: true);
	}

	private async void OnInstallClick(object? _, EventArgs __)
	{
		await InstallAsync();
	}

	/// <summary>Ouvre la page du fournisseur dans le navigateur.</summary>
	private void OnToolLinkClick(object? _, LinkLabelLinkClickedEventArgs __)
	{
		if (choisi == null)
		{
			return;
		}
		try
		{
			// UseShellExecute lets the shell open the URL in the default browser.
			Process.Start(new ProcessStartInfo(ModelRouter.ProviderUrl(choisi.Fournisseur))
			{
				UseShellExecute = true
			});
		}
		catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
		{
			ErrorReporter.Report(ex, true);
		}
	}

	private async void OnConnectClick(object? _, EventArgs __)
	{
		await ConnectAsync();
	}

	private async void OnTestClick(object? _, EventArgs __)
	{
		await TestAsync();
	}

	private void OnBackClick(object? _, EventArgs __)
	{
		if (temps == 2)
		{
			GoToStep(1);
		}
		else
		{
			Close();
		}
	}

	private async void OnNextClick(object? _, EventArgs __)
	{
		if (temps == 1)
		{
			GoToStep(2);
		}
		else
		{
			await ConfirmAsync();
		}
	}

	private void OnZoneResize(object? _, EventArgs __)
	{
		Relayout();
	}

	private void OnZoneClientSizeChanged(object? _, EventArgs __)
	{
		Relayout();
	}

	private void OnBarResize(object? _, EventArgs __)
	{
		Relayout();
	}

	private void OnShown(object? _, EventArgs __)
	{
		// Runs the first layout once the handle exists and ScreenDpi is known.
		Relayout();
	}

	private void OnClockTick(object? _, EventArgs __)
	{
		StatusRow[] array = new StatusRow[3] { etapeOutil, etapeConnexion, etapeEssai };
		for (int i = 0; i < array.Length; i++)
		{
			StatusRow a = array[i];
			// Only rows in progress are repainted twice a second; the others stay unchanged.
			if (a.Etat == TaskState.EnCours)
			{
				a.Invalidate();
			}
		}
		if (attenteBarre != null)
		{
			UpdateFooter();
		}
	}

	private async void OnPollTick(object? _, EventArgs __)
	{
		// Ticks that land during a read are ignored through the lecture flag.
		await ReadStateAsync();
	}

	/// <summary>À la fermeture sans confirmation, remet le choix d'avant si l'essai l'avait écrit.</summary>
	private void OnFormClosed(object? _, FormClosedEventArgs __)
	{
		// Timers stop first, so no poll or repaint runs during the restore.
		sondage.Stop();
		horloge.Stop();
		// The earlier choice is written back only if the test had saved one and the dialog was not
		// confirmed.
		if (base.DialogResult != DialogResult.OK && essaiEcrit)
		{
			SaveChoice(new Dictionary<string, string>
			{
				[StringResources.Nd()] = ancienFournisseur,
				[StringResources.NH()] = ancienAbonnement
			});
		}
	}

	private sealed class DoubleBufferedPanel : Panel
	{
		public DoubleBufferedPanel()
		{
			DoubleBuffered = true;
			// ResizeRedraw repaints the whole panel on resize, so the header text and the bar line
			// follow the new width.
			ResizeRedraw = true;
		}
	}
}
