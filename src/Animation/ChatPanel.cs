/*
 * Builds a chat panel that is docked at the bottom of its parent and starts hidden with zero
 * height. It stacks a header, a transcript, a collapsible proposal frame and an input area with a
 * status row, all inside one inner panel. The constructor wires every child control to its event
 * handlers and reads the saved settings once. It also subscribes to a module-registry event and to
 * conversation and dictation events that are reached through their type names. The visible height
 * comes from the parent's client height, and the proposal frame's height is left alone while its
 * slide timer runs.
 */
#pragma warning disable CA1416 // warnings de compatibilité plateforme : inopérants, fenêtre Windows seule

using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AiSelection;
using App.Badges;
using App.Controls;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace Animation;

internal sealed partial class ChatPanel : Panel
{
	/// <summary>
	/// Delegate that yields a project and configuration pair; storing the delegate rather than a
	/// value lets the current pair be fetched each time it is called.
	/// </summary>
	private readonly Func<(Project fabrique, Config2 siege)> contexte;
	/// <summary>
	/// Takes a string and returns a configuration; when it is null, the launch-task button is
	/// hidden at construction.
	/// </summary>
	private readonly Func<string, Config2> lancer;
	private readonly Button micro;
	private readonly Button envoyer;
	private readonly Button lancerTache;
	private readonly Button refuserTache;
	private readonly Button reduire;
	private readonly Button effacer;
	private readonly Button joindre;
	private readonly Button generer;
	/// <summary>
	/// Frame returned by DictationToolbar.WrapInTextFrame around the proposal box; this frame, not
	/// the box itself, is what sits in the proposal container.
	/// </summary>
	private readonly Control cadreTexte;
	private bool consigneReduite;
	private bool consigneTenue;
	private bool parlaitDeja;
	private int departCadre;
	private int cibleCadre;
	private long debutGlisse;
	private DateTime majLe;
	private Retrait retrait;
	private readonly Panel bottomPanel;
	private readonly TableLayoutPanel barreSaisie;
	private string fichier;
	private bool chargee;
	private ChatState etape;
	private bool ecouteVue;
	private bool lectureVue;
	private bool propose;
	private bool questionEnvoi;
	private bool recherche;
	private bool coupe;
	private DateTime lectureDemandee;
	private Control boutonLie;
	private Rectangle zoneModele;
	private bool survolModele;
	private bool menuModeleOuvert;
	/// <summary>
	/// Static cache shared by every panel instance; it stays null until ChoixIaVu is first read.
	/// </summary>
	private static bool? choixIaVu;
	private Conversation effacee;
	private DateTime effaceeLe;
	private bool enMouvement;
	private BubbleAnimation mouvement;
	private OverlaySurface surface;
	private CancellationTokenSource rechercheEnCours;
	private VoiceAssistant.Reponse reponsePrete;
	private SpeechPlayer.SpeechSession lectureTour;
	private SpeechRecorder veilleVoix;
	private SpeechRecorder veilleRepos;
	private SpeechRecorder mainPassee;
	private DateTime? reposDepuis;
	private bool verifieRepos;
	private bool veilleSeule;
	private long voixTueeLe;
	private bool attendAvant;
	private List<string> resteCoupe;
	private bool voixCoupee;
	private int tours;
	private Task enRoute;
	private CancellationTokenSource arretReflexion;
	private DateTime reflexionDepuis;
	private long signeLe;
	private DateTime rechercheDepuis;
	private bool consigneEnRoute;
	private DateTime? transcriptionVue;
	private DateTime sonEntenduLe;
	private DateTime? routeFinieLe;
	private DateTime memoireLue;
	private int volumeVu;
	private bool verifieEuh;
	private TimeSpan derniereVerification;
	private bool relecture;
	private bool relectureVue;
	private int? relue;
	private DateTime relueLe;
	private SpeechPlayer.SpeechSession lectureAvantRelecture;
	private bool fermerApres;
	private DateTime? fermetureLe;
	private const int LignesSaisieMax = 6;
	private Font policeLigne;
	private int hauteurLigne;
	private bool ajustement;
	/// <summary>
	/// Edit-control message numbers for SendMessage; 186, 206, 182 and 183 are the Win32
	/// EM_GETLINECOUNT, EM_GETFIRSTVISIBLELINE, EM_LINESCROLL and EM_SCROLLCARET codes.
	/// </summary>
	private const int EmLigneCompte = 186;
	private const int EmPremiereVisible = 206;
	private const int EmDefiler = 182;
	private const int EmCurseurEnVue = 183;
	private ToolStripDropDown menuReglages;
	private SettingsPanel panneauReglages;
	private const double VolumeEndRatio = 0.64;
	private const double FinFondu = 0.24;
	private int ignorer;

	/// <summary>
	/// Windows-only import of the wide SendMessage; the four arguments are window handle, message,
	/// wParam and lParam.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "SendMessageW")]
	private static extern nint SendMessage(nint p0, int p1, nint p2, nint p3);

	/// <summary>
	/// Marker file in the application data folder; only whether it exists is ever read here.
	/// </summary>
	private static string RepereChoixIa => Path.Combine(AppPaths.Donnees, "ia-externe");

	private static bool ChoixIaVu
	{
		get
		{
			// The disk is checked on the first read only; after that the cached value is returned,
			// so a file created or deleted later is not seen unless the field is cleared.
			choixIaVu ??= File.Exists(RepereChoixIa);
			return choixIaVu.Value;
		}
	}

	/// <summary>
	/// A null animation does not match the property pattern, so a visible panel with no animation
	/// counts as open; only a running closing animation makes it report closed.
	/// </summary>
	public bool Ouverte => Visible && mouvement is not { Fermeture: true };

	public SpellCheckTextBox Saisie => saisie;

	/// <summary>
	/// Registers outside controls that the panel stands in for; AddRange keeps duplicates, which
	/// only means the same control is toggled twice.
	/// </summary>
	public void AddReplaced(params Control[] barre)
	{
		remplacees.AddRange(barre);
	}

	public event Action<bool> Remplacement;

	/// <summary>
	/// Toggles every registered control before raising Remplacement, so subscribers already see the
	/// new visibility.
	/// </summary>
	private void SetReplacedVisible(bool remplace)
	{
		foreach (Control controle in remplacees)
		{
			controle.Visible = !remplace;
		}
		Remplacement?.Invoke(remplace);
	}

	private string EnAttente
	{
		get
		{
			// Returns null when no proposal is shown or when the trimmed text equals the resource
			// placeholder that several string fields also start with; otherwise it returns the
			// trimmed text, so "  go  " yields "go".
			if (!propose || proposition.Text.Trim() == StringResources.GetString138())
			{
				return null;
			}
			return proposition.Text.Trim();
		}
	}

	/// <summary>
	/// Goes through ZoomState on each call, so sizes follow the zoom in effect at that moment;
	/// values stored at construction keep the zoom of that time.
	/// </summary>
	private static int Scale(int valeur) => ZoomState.ScaleValue(valeur);

	/// <summary>
	/// Radius and tail size are recomputed on each read rather than cached, so they pick up zoom
	/// changes.
	/// </summary>
	private static float Rayon => Scale(16);

	private static int Queue => Scale(9);

	public ChatPanel(Func<(Project fabrique, Config2 siege)> contexte, Func<string, Config2> lancer)
	{
		this.contexte = contexte;
		this.lancer = lancer;
		// All painting happens in WM_PAINT into a double buffer, and ResizeRedraw invalidates the
		// whole panel on every resize.
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		Dock = DockStyle.Bottom;
		Visible = false;
		Height = 0;
		Margin = Padding.Empty;
		Font = new Font(StringResources.GetString162(), 10f);
		ForeColor = Palette2.Texte;
		Padding = new Padding(Scale(18), Scale(14), Scale(18), Scale(22));

		interieur.Dock = DockStyle.Fill;
		interieur.BackColor = BubblePainter.Fond;
		interieur.Visible = false;

		// Settings are read once; the instant-mode checkbox, speed, delay, volume and tooltips are
		// all seeded from this one snapshot.
		AppSettings reglagesLus = AppSettings.LoadSettings();

		entete.Dock = DockStyle.Top;
		entete.Height = Scale(34);
		entete.BackColor = BubblePainter.Fond;
		entete.Paint += OnPaint2;
		entete.MouseMove += OnModelMouseMove;
		entete.MouseLeave += OnModelMouseLeave;
		entete.MouseUp += OnModelRightClick;

		effacer = Palette2.CreateBarButton(StringResources.GH(), 0, OnResetRequested2);
		effacer.AutoSize = true;
		effacer.Height = Scale(26);
		effacer.Font = new Font(StringResources.GetString162(), 8.5f);
		effacer.ForeColor = Palette2.TexteDiscret;
		effacer.Margin = new Padding(0, Scale(2), Scale(6), 0);
		bulles.SetToolTip(effacer, Translator.Translate(StringResources.Gh()));

		reduire = Palette2.CreateBarButton(StringResources.GI(), Scale(30), OnLinkedButtonClick);
		reduire.Height = Scale(26);
		reduire.Margin = new Padding(0, Scale(2), 0, 0);
		bulles.SetToolTip(reduire, Translator.Translate(StringResources.Gi()));

		// Controls are laid out left to right in the order they are added: waiting badge, clear,
		// then reduce.
		var actionsEntete = new FlowLayoutPanel
		{
			Dock = DockStyle.Right,
			AutoSize = true,
			WrapContents = false,
			BackColor = BubblePainter.Fond,
			Margin = Padding.Empty,
			Padding = Padding.Empty
		};
		pastilleAttente.BackColor = BubblePainter.Fond;
		pastilleAttente.Margin = new Padding(0, Scale(4), Scale(8), 0);
		pastilleAttente.Click += OnHelpRequested;
		bulles.SetToolTip(pastilleAttente, Translator.Translate(StringResources.GJ()));
		actionsEntete.Controls.Add(pastilleAttente);
		actionsEntete.Controls.Add(effacer);
		actionsEntete.Controls.Add(reduire);
		entete.Controls.Add(actionsEntete);

		fil.Dock = DockStyle.Fill;
		fil.BackColor = BubblePainter.Fond;
		fil.Accueil = string.Concat(Translator.Translate(StringResources.Gj()), StringResources.GetString274(), Translator.Translate(StringResources.GK()));

		titreConsigne.Dock = DockStyle.Top;
		titreConsigne.Height = Scale(26);
		titreConsigne.BackColor = BubblePainter.Fond;

		proposition.Multiline = true;
		proposition.ScrollBars = ScrollBars.Vertical;
		proposition.Dock = DockStyle.Fill;
		proposition.BackColor = Color.FromArgb(28, 40, 30);
		proposition.ForeColor = Palette2.Texte;
		proposition.Font = new Font(StringResources.GetString162(), 11.5f);
		proposition.Leave += OnClearClicked;
		proposition.TextChanged += OnPromptChanged;

		lancerTache = Palette2.CreateBarButton(StringResources.Gk(), 0, OnPendingRetry);
		lancerTache.AutoSize = true;
		lancerTache.BackColor = Color.FromArgb(34, 84, 38);
		lancerTache.FlatAppearance.BorderColor = Palette2.Vert;
		// The launch button only appears when a launch delegate was supplied.
		lancerTache.Visible = lancer != null;
		lancerTache.Margin = new Padding(0, 0, Scale(8), 0);

		refuserTache = Palette2.CreateBarButton(StringResources.GL(), 0, OnFormRefresh);
		refuserTache.AutoSize = true;
		refuserTache.Margin = Padding.Empty;
		bulles.SetToolTip(refuserTache, Translator.Translate(StringResources.Gl()));

		boutonsProposition.Dock = DockStyle.Bottom;
		boutonsProposition.AutoSize = true;
		boutonsProposition.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		// With right-to-left flow, the refuse button, added first, sits at the right edge and the
		// launch button sits to its left.
		boutonsProposition.FlowDirection = FlowDirection.RightToLeft;
		boutonsProposition.Padding = new Padding(0, Scale(6), 0, 0);
		boutonsProposition.WrapContents = false;
		boutonsProposition.BackColor = BubblePainter.Fond;
		boutonsProposition.Controls.Add(refuserTache);
		boutonsProposition.Controls.Add(lancerTache);

		cadreProposition.Dock = DockStyle.Bottom;
		// Starting height only; ComputeListHeight replaces it with HauteurCadre whenever the slide
		// timer is stopped.
		cadreProposition.Height = Scale(150);
		cadreProposition.Padding = new Padding(0, Scale(8), 0, Scale(2));
		cadreProposition.BackColor = BubblePainter.Fond;

		resumeConsigne.Dock = DockStyle.Fill;
		resumeConsigne.BackColor = BubblePainter.Fond;
		resumeConsigne.MouseDown += OnRightMouseUp;
		bulles.SetToolTip(resumeConsigne, Translator.Translate(StringResources.GM()));
		titreConsigne.MouseDown += OnMouseDownHide;
		proposition.Enter += OnDismissRequested;

		// WinForms docks from the last added control back, so the buttons take the bottom and the
		// title takes the top before the fill controls share what remains.
		cadreTexte = DictationToolbar.WrapInTextFrame(proposition);
		cadreProposition.Controls.Add(resumeConsigne);
		cadreProposition.Controls.Add(cadreTexte);
		cadreProposition.Controls.Add(titreConsigne);
		cadreProposition.Controls.Add(boutonsProposition);
		cadreProposition.Visible = false;
		glisseCadre.Tick += OnDisplayUpdate;

		micro = Palette2.CreateBarButton(StringResources.Gm(), Scale(44), OnStartShutdownAsync);
		micro.Font = new Font(StringResources.GN(), 11f);
		micro.Margin = new Padding(0, 0, Scale(8), 0);
		micro.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		micro.Height = Scale(44);
		aideMicro = GetStatusText();
		bulles.SetToolTip(micro, aideMicro);

		envoyer = DictationToolbar.CreateSendButton(saisie, Translator.Translate(StringResources.Gn()), OnSubmitPrompt);
		envoyer.Margin = Padding.Empty;
		envoyer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		envoyer.Height = Scale(44);

		joindre = DictationToolbar.CreateAttachButton(saisie);
		joindre.Margin = new Padding(0, 0, Scale(4), 0);
		joindre.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		joindre.Height = Scale(44);

		generer = Palette2.CreateBarButton(StringResources.eX(), Scale(40), OnOpenDialog);
		generer.Font = new Font(StringResources.GN(), 10f);
		generer.Margin = new Padding(0, 0, Scale(8), 0);
		generer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		generer.Height = Scale(44);
		bulles.SetToolTip(generer, Translator.Translate(StringResources.GO()));

		saisie.Multiline = true;
		saisie.Dock = DockStyle.Fill;
		saisie.BackColor = Color.FromArgb(40, 40, 44);
		saisie.ForeColor = Palette2.Texte;
		saisie.Margin = new Padding(0, 0, Scale(8), 0);
		saisie.Aide = Translator.Translate(StringResources.Go());
		WriteGate.BindTextBox(saisie);
		// Several handlers hang off the same TextChanged event, and they run in the order they are
		// subscribed.
		saisie.TextChanged += OnInputChanged;
		saisie.TextChanged += OnResetRequested;
		saisie.SizeChanged += OnResetTick;
		saisie.FontChanged += OnResetClick;
		saisie.KeyDown += OnPromptKeyDown;

		// Five columns: microphone 52, attach 40, generate 48, the input taking the remaining
		// width, and send 44, all scaled.
		barreSaisie = new TableLayoutPanel
		{
			Dock = DockStyle.Top,
			Height = Scale(44),
			ColumnCount = 5,
			RowCount = 1,
			Margin = Padding.Empty,
			BackColor = BubblePainter.Fond
		};
		barreSaisie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Scale(52)));
		barreSaisie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Scale(40)));
		barreSaisie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Scale(48)));
		barreSaisie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		barreSaisie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Scale(44)));
		barreSaisie.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		barreSaisie.Controls.Add(micro, 0, 0);
		barreSaisie.Controls.Add(joindre, 1, 0);
		barreSaisie.Controls.Add(generer, 2, 0);
		barreSaisie.Controls.Add(DictationToolbar.WrapInTextFrame(saisie), 3, 0);
		barreSaisie.Controls.Add(envoyer, 4, 0);
		// The generate column takes no width while its module is cut.
		void RefreshVisibility()
		{
			bool generation = ModuleRegistry.IsModuleAllowed(StringResources.GenerateToolKey());
			generer.Visible = generation;
			barreSaisie.ColumnStyles[2].Width = generation ? Scale(48) : 0;
		}
		// Column visibility is computed once now, then again on every module registry change. The
		// subscription is dropped on dispose.
		RefreshVisibility();
		// This is a static event, and it holds the panel alive until Disposed runs.
		ModuleRegistry.Change += RefreshVisibility;
		// Removal matches because both conversions of the local function bind the same method and
		// the same instance.
		Disposed += (_, _) => ModuleRegistry.Change -= RefreshVisibility;

		etat.Dock = DockStyle.Fill;
		etat.AutoSize = false;
		etat.TextAlign = ContentAlignment.MiddleLeft;
		etat.BackColor = BubblePainter.Fond;
		etat.Font = new Font(StringResources.GetString162(), 9f, FontStyle.Bold);
		etat.Click += OnStageTick;

		instantanee.Text = Translator.Translate(StringResources.GP());
		// The saved state is applied before CheckedChanged is subscribed, so seeding the checkbox
		// does not fire the handler.
		instantanee.Checked = reglagesLus.ConversationInstantanee;
		instantanee.CheckedChanged += OnInstantModeChanged;
		Disposed += OnInstantDisposed;

		// Speed, delay and volume are snapshots taken at construction from the same settings read.
		vitesseVue = reglagesLus.ConversationVitesse;
		delaiVu = reglagesLus.ConversationDelai;
		volumeVu = reglagesLus.ConversationVolume;

		veilleRapide.Dock = DockStyle.Right;
		veilleRapide.Height = Scale(26);
		veilleRapide.BackColor = BubblePainter.Fond;
		veilleRapide.Icone = StringResources.Gp();
		veilleRapide.Text = Translator.Translate(StringResources.GQ());
		veilleRapide.Click += OnConversationSwitch;

		rouvreRapide.Dock = DockStyle.Right;
		rouvreRapide.Height = Scale(26);
		rouvreRapide.BackColor = BubblePainter.Fond;
		rouvreRapide.Icone = StringResources.Gq();
		rouvreRapide.Text = Translator.Translate(StringResources.GR());
		rouvreRapide.Click += OnInstantSettingChanged;

		UpdateTooltips(reglagesLus);

		reglages.Dock = DockStyle.Right;
		reglages.Width = Scale(28);
		reglages.BackColor = BubblePainter.Fond;
		reglages.Click += OnSessionReset;

		// Docking runs in reverse add order, so the orb takes the left, the settings badge takes
		// the far right, the reopen toggle, listen toggle and cancel link follow leftward, and the
		// status label fills the rest.
		var ligneEtat = new Panel
		{
			Dock = DockStyle.Top,
			Height = Scale(26),
			BackColor = BubblePainter.Fond
		};
		ligneEtat.Controls.Add(etat);

		lienAnnuler.Dock = DockStyle.Right;
		lienAnnuler.BackColor = BubblePainter.Fond;
		lienAnnuler.Margin = Padding.Empty;
		lienAnnuler.Click += OnFocusRequested;
		bulles.SetToolTip(lienAnnuler, Translator.Translate(StringResources.Gr()));
		ligneEtat.Controls.Add(lienAnnuler);
		ligneEtat.Controls.Add(veilleRapide);
		ligneEtat.Controls.Add(rouvreRapide);
		ligneEtat.Controls.Add(reglages);

		temoin.Dock = DockStyle.Left;
		temoin.Width = Scale(34);
		temoin.BackColor = BubblePainter.Fond;
		// Assigned as a method group, so the orb can call ComputeLevel whenever it needs a level
		// instead of holding a fixed value.
		temoin.Niveau = ComputeLevel;
		bulles.SetToolTip(temoin, Translator.Translate(StringResources.GS()));
		ligneEtat.Controls.Add(temoin);

		bottomPanel = new Panel
		{
			Dock = DockStyle.Bottom,
			Height = Scale(78),
			Padding = new Padding(0, Scale(8), 0, 0),
			BackColor = BubblePainter.Fond
		};
		bottomPanel.Paint += OnPaintPanel;
		minuterieFermeture.Tick += OnRestart;

		saisie.Pieces.Dock = DockStyle.Top;
		saisie.Pieces.BackColor = BubblePainter.Fond;
		// Adding or removing attachment pieces changes the content, so the input height is
		// refitted.
		saisie.Pieces.Change += FitInputHeight;

		bottomPanel.Resize += OnRefreshClick;
		// All three are docked to the top in reverse add order, so the input bar comes first,
		// attachments sit under it and the status row is last.
		bottomPanel.Controls.Add(ligneEtat);
		bottomPanel.Controls.Add(saisie.Pieces);
		bottomPanel.Controls.Add(barreSaisie);

		// Reverse add order puts the header on top and the bottom panel at the very bottom, with
		// the privacy banner and proposal frame above it; the install card shares the fill area
		// with the transcript and starts hidden.
		interieur.Controls.Add(fil);
		cartePaquet.Dock = DockStyle.Fill;
		cartePaquet.Visible = false;
		cartePaquet.Fini += HandleDictationToggle;
		interieur.Controls.Add(cartePaquet);
		interieur.Controls.Add(jauge);
		jauge.Arret += CancelAndReport;
		jauge.Cachee += fil.ScrollToBottom;
		interieur.Controls.Add(cadreProposition);
		confidentialite.Ferme += HideConfidentiality;
		interieur.Controls.Add(confidentialite);
		interieur.Controls.Add(bottomPanel);
		interieur.Controls.Add(entete);
		Controls.Add(interieur);

		interieur.Resize += OnLayoutRefresh;
		interieur.VisibleChanged += OnLayoutTick;
		cadreProposition.Resize += OnLayoutChanged;
		cadreProposition.VisibleChanged += OnLayoutRequest;
		jauge.VisibleChanged += OnLayoutUpdate;
		jauge.Resize += OnLayoutSync;

		// Three handlers share the 200 ms timer and run in subscription order; neither timer is
		// started here.
		veille.Tick += OnListenStart;
		fil.Relire += ShowPrompt;
		veille.Tick += OnFinished;
		veille.Tick += OnNavigate;
		pas.Tick += OnAnswered;

		// These events are reached through their type names, so they keep a reference to this
		// panel for as long as they stay attached.
		ConversationHelper.Changee += OnFileChangedAsync;
		Dictation.MicroFerme += OnMicrophoneClosed;
		Dictation.Finie += OnSessionFinished;
		Disposed += OnFormDisposed;
	}

	private readonly Panel interieur = new Panel();
	private readonly Panel entete = new Panel();
	private readonly Panel cadreProposition = new Panel();
	private readonly TranscriptView fil = new TranscriptView();
	private readonly SpellCheckTextBox saisie = new SpellCheckTextBox();
	private readonly TextBox proposition = new TextBox();
	private readonly CountBadge pastilleAttente = new CountBadge();
	private readonly StatusLabel titreConsigne = new StatusLabel();
	private readonly InstructionButton resumeConsigne = new InstructionButton();
	private readonly FlowLayoutPanel boutonsProposition = new FlowLayoutPanel();
	private readonly TextLink lienAnnuler = new TextLink();
	/// <summary>
	/// While this 15 ms timer is enabled, ComputeListHeight leaves the proposal frame's height
	/// alone.
	/// </summary>
	private readonly System.Windows.Forms.Timer glisseCadre = new System.Windows.Forms.Timer { Interval = 15 };
	private bool deplieAffiche = true;
	private bool cibleDepliee = true;
	/// <summary>
	/// Starts at a scaled 170 and is recomputed on each ComputeListHeight call to 36% of the parent
	/// height, clamped to 170–320 scaled.
	/// </summary>
	private int hauteurConsigne = Scale(170);
	/// <summary>
	/// Outside controls hidden or shown together by SetReplacedVisible.
	/// </summary>
	private readonly List<Control> remplacees = new List<Control>();
	private readonly CheckBox instantanee = new CheckBox();
	private readonly Label etat = new Label();
	private readonly ToolTip bulles = new ToolTip();
	private readonly Font policeTitre = new Font(StringResources.GetString164(), 10f);
	private readonly Font policeMemoire = new Font(StringResources.GetString162(), 8.5f);
	private readonly System.Windows.Forms.Timer veille = new System.Windows.Forms.Timer { Interval = 200 };
	private readonly System.Windows.Forms.Timer pas = new System.Windows.Forms.Timer { Interval = 15 };
	private Conversation memoire = new Conversation();
	/// <summary>
	/// DateTime.MinValue stands for "not yet set".
	/// </summary>
	private DateTime avisLe = DateTime.MinValue;
	private string avis = StringResources.GetString138();
	private string memoireTexte = StringResources.GetString138();
	private (AiProvider, string) modele = (AiProvider.Claude, StringResources.GetString138());
	private readonly Font policePastille = new Font(StringResources.GetString164(), 7f);
	private readonly TaskProgressBar jauge = new TaskProgressBar();
	private string aideMicro = StringResources.GetString138();
	private DateTime revenueLe = DateTime.MinValue;
	private readonly AssistantOrb temoin = new AssistantOrb();
	private readonly DictationInstallPanel cartePaquet = new DictationInstallPanel();
	private readonly NotificationBanner confidentialite = new NotificationBanner { Dock = DockStyle.Bottom, Visible = false };
	private readonly StatusToggle veilleRapide = new StatusToggle();
	private readonly StatusToggle rouvreRapide = new StatusToggle();
	private readonly StarBadge reglages = new StarBadge();
	private string vitesseVue = StringResources.GetString138();
	private string delaiVu = StringResources.GetString138();
	/// <summary>
	/// A 30 ms tick; it is not started in the constructor.
	/// </summary>
	private readonly System.Windows.Forms.Timer minuterieFermeture = new System.Windows.Forms.Timer { Interval = 30 };
	private DateTime fermeParEngrenage = DateTime.MinValue;

	/// <summary>
	/// Every parent the panel is attached to gets its Resize hooked to OnUpdateHeight; a null
	/// parent is skipped.
	/// </summary>
	protected override void OnParentChanged(EventArgs e)
	{
		base.OnParentChanged(e);
		Control parent = Parent;
		if (parent != null)
		{
			parent.Resize += OnUpdateHeight;
		}
	}

	private int ComputeListHeight()
	{
		// Without a parent, a scaled 600 is used as the reference height.
		int hauteurParent = Parent?.ClientSize.Height ?? Scale(600);
		hauteurConsigne = Math.Clamp((int)(hauteurParent * 0.36), Scale(170), Scale(320));
		// The proposal frame's height is snapped only while no slide is running, and only when it
		// differs, which avoids a needless layout pass.
		if (!glisseCadre.Enabled)
		{
			int cadre = HauteurCadre;
			if (cadreProposition.Height != cadre)
			{
				cadreProposition.Height = cadre;
			}
		}
		// Ceiling: the parent height minus a margin (90 below 520, else 160), capped at 700 when a
		// proposal is shown and 580 otherwise, and never below 200. At a parent height of 1000
		// with no proposal, this gives min(580, 840) = 580.
		int plafond = Math.Max(Scale(200), Math.Min(propose ? Scale(700) : Scale(580), hauteurParent - (hauteurParent < Scale(520) ? Scale(90) : Scale(160))));
		// Keeping the floor at or below the ceiling stops Math.Clamp from throwing. At a parent
		// height of 400, the ceiling is 400 − 90 = 310, so the floor is also 310.
		int plancher = Math.Min(Scale(320), plafond);
		// At 1000 with no proposal: clamp(540, 320, 580) = 540; with a proposal: 540 + 320 = 860,
		// clamped to 700; at 400: clamp(216, 310, 310) = 310.
		return Math.Clamp((int)(hauteurParent * 0.54) + (propose ? hauteurConsigne : 0), plancher, plafond);
	}
}
