/*
 * Paints three nested parts of the project screen and handles their input: a task list, a
 * dictation button and a project panel. The task list draws one row per (project, task) pair,
 * showing a status dot, the title and a short note. It rebuilds its row rectangles on every paint,
 * so mouse handling hit-tests against what was last drawn. The dictation button polls the
 * dictation state on a timer, resizes to fit its status text and paints a pulsing outline while
 * active. The project panel hosts a mind map under a header row, and both a row click and a tree
 * choice end in the screen's OpenTask.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

using AiSelection;
using Animation;
using App.Canvas;
using App.Drawing;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace App.Planning;

internal sealed partial class ProjectScreen : UserControl {
	// Les onglets d'un ou de plusieurs projets, une rangée par tâche avec son état.
	private sealed partial class TaskListPanel : Control {
		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			BackdropPainter.PaintBackground(g, this);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// Cleared before the early return, so an empty task list also leaves no clickable rows
			// for the mouse handlers.
			lignes.Clear();

			if (taches.Count == 0) {
				return;
			}

			string entete;
			// With a current project the header names it; otherwise enCours chooses between the
			// running and recent headers.
			if (Projet is { } courant) {
				entete = Translator.Translate(StringResources.ProjectTasksHeader()) + StringResources.GetString314() + courant.Nom;
			} else {
				entete = Translator.Translate(enCours ? StringResources.RunningTasksHeader() : StringResources.RecentTasksHeader());
			}
			TextCapture.DrawText(g, entete, titre, new Point(2, 4), Palette2.TexteDiscret, TextFormatFlags.NoPrefix);

			int y = HauteurTitre;
			foreach ((Project projet, Config2 tache) in taches) {
				// Row i starts at HauteurTitre + i × HauteurRangee, and subtracting 2 from the
				// height leaves a gap between rows; the hover fill uses the last mouse position.
				Rectangle zone = new(0, y, Width, HauteurRangee - 2);
				if (zone.Contains(souris)) {
					using GraphicsPath forme = CreateRoundedRect(new RectangleF(zone.X, zone.Y, zone.Width - 1, zone.Height), 8);
					using SolidBrush brosse = new(Color.FromArgb(36, 36, 36));
					g.FillPath(brosse, forme);
				}

				// Counts the running separated tasks, and skips GetSeparatedTasks entirely when
				// the task has no Separees.
				int banderoles = tache.Separees.Count == 0 ? 0 : TaskOrchestrator.GetSeparatedTasks(projet, tache).Count(ecran.orchestrateur.IsRunning);
				// A row counts as processing when the task itself runs or any of its separated
				// tasks does; this drives both the green dot and the green note.
				bool enTraitement = ecran.orchestrateur.IsRunning(tache) || banderoles > 0;

				// La puce d'état : pleine et verte quand la tâche tourne, un anneau en mode « en cours », sinon un point discret.
				RectangleF puce = new(10, y + HauteurRangee / 2f - 5, 9, 9);
				if (enTraitement) {
					using SolidBrush brosse = new(VertClair);
					g.FillEllipse(brosse, puce);
				} else if (enCours) {
					using Pen stylo = new(Palette2.TexteDiscret, 1.4f);
					g.DrawEllipse(stylo, puce);
				} else {
					using SolidBrush brosse = new(Palette2.Gris);
					g.FillEllipse(brosse, puce.X + 1.5f, puce.Y + 1.5f, 6, 6);
				}

				// The model note is built for every row, loading the settings each time.
				string ilya = string.Format(Translator.Translate(StringResources.ModelNoteFormat()), ModelRouter.MatchNoteProvider(AppSettings.LoadSettings(), projet, tache));
				// Not running with running split tasks gives the model note. Not running otherwise
				// gives the elapsed time from FinLe, then DebutLe, then CreeeLe when Statut is not
				// default, else the not-started label. Running gives the note joined to the
				// progress label, trimmed.
				string contenu = ecran.orchestrateur.IsRunning(tache) is false
					? (banderoles > 0
						? ilya
						: (tache.Statut != default ? FormatElapsed(tache.FinLe ?? tache.DebutLe ?? tache.CreeeLe) : Translator.Translate(StringResources.NotStartedLabel())))
					: (ilya + StringResources.GetString197() + Translator.Translate(ecran.orchestrateur.GetProgress(tache)?.Libelle)).Trim();
				if (banderoles > 0) {
					contenu += Translator.Translate(StringResources.SplitCountPrefix() + banderoles + StringResources.SplitCountSuffix());
				}

				// The note column takes its measured width plus 4, capped at a third of the panel
				// width.
				int largeurContenu = Math.Min(Width / 3, TextRenderer.MeasureText(contenu, petite).Width + 4);
				int x = 28;
				// Reference comparison: when Projet is null every row shows its project name.
				if (!ReferenceEquals(projet, Projet)) {
					// L'onglet appartient à un autre projet : son nom s'affiche devant le titre.
					string nom = projet.Nom + StringResources.ProjectNameSuffix();
					TextCapture.DrawText(g, nom, police, new Point(x, y + 6), Palette2.TexteDiscret, TextFormatFlags.NoPrefix);
					// The title starts 6 pixels before the measured end of the project name.
					x += TextRenderer.MeasureText(nom, police).Width - 6;
				}
				// The title keeps its natural width but no more than the space left, which is
				// floored at 40. Example: Width 600, x 28, note 120 gives 428, so a title
				// measuring 500 is cut with an ellipsis, while one measuring 30 keeps 30.
				int largeurTitre = Math.Min(Math.Max(40, Width - x - largeurContenu - 24), TextRenderer.MeasureText(tache.Titre, police).Width);
				TextCapture.DrawText(g, tache.Titre, police, new Rectangle(x, y, largeurTitre, HauteurRangee - 2), Palette2.Texte, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
				// The note sits 10 pixels after the title, so it follows short titles instead of
				// being right-aligned.
				TextCapture.DrawText(g, contenu, petite, new Rectangle(x + largeurTitre + 10, y + 1, largeurContenu, HauteurRangee - 2), enTraitement ? VertClair : Palette2.TexteDiscret, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

				// Rows are recorded in drawing order, which matches taches.
				lignes.Add((zone, projet, tache));
				y += HauteurRangee;
			}
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			// Hovered row indices before and after the move are compared, so the panel repaints
			// only when the hover changes row, not on every pixel.
			int avant = lignes.FindIndex(l => l.Item1.Contains(souris));
			souris = e.Location;
			int apres = lignes.FindIndex(l => l.Item1.Contains(souris));
			Cursor = apres >= 0 ? Cursors.Hand : Cursors.Default;
			if (avant != apres) {
				Invalidate();
			}
		}

		protected override void OnMouseLeave(EventArgs e) {
			base.OnMouseLeave(e);
			// (-1, -1) lies outside every row, which all start at x 0 and y ≥ HauteurTitre, so the
			// hover fill disappears.
			souris = new Point(-1, -1);
			Invalidate();
		}

		protected override void OnMouseClick(MouseEventArgs e) {
			base.OnMouseClick(e);
			if (e.Button != MouseButtons.Left) {
				return;
			}

			// With no hit, FirstOrDefault yields the default tuple with null project and task, and
			// the pattern check below filters it out.
			var ligne = lignes.FirstOrDefault(l => l.Item1.Contains(e.Location));
			if (ligne.Item2 is { } p && ligne.Item3 is { } tache) {
				ecran.OpenTask(p, tache);
			}
		}

		/// <summary>
		/// Releases the three fonts the panel holds.
		/// </summary>
		private void OnDisposed(object? sender, EventArgs e) {
			titre.Dispose();
			police.Dispose();
			petite.Dispose();
		}
	}

	// Le bouton du micro : lance la dictée et montre l'état de l'enregistrement.
	private sealed class StatusButton : Control {
		private readonly SpellCheckTextBox cible;
		private readonly Func<AppSettings> config;
		/// <summary>
		/// Polls the dictation state every 120 ms; it starts once the handle exists and is disposed
		/// with the control.
		/// </summary>
		private readonly System.Windows.Forms.Timer veille = new() { Interval = 120 };
		private readonly ToolTip bulle = new();
		private bool survol;
		/// <summary>
		/// Last text shown, starting at the idle value that every comparison below uses.
		/// </summary>
		private string dernier = StringResources.GetString138();

		public StatusButton(SpellCheckTextBox cibleTexte, Func<AppSettings> reglages) {
			cible = cibleTexte;
			config = reglages;
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
			Size = new Size(40, 40);
			Cursor = Cursors.Hand;
			BackColor = Palette2.FondBloc;
			Font = new Font(StringResources.GetString164(), 9);
			veille.Tick += delegate {
				RefreshStatus();
			};
			HandleCreated += delegate {
				veille.Start();
			};
			Disposed += delegate {
				veille.Dispose();
				bulle.Dispose();
			};
			MouseEnter += delegate {
				// Rebuilt on each entry so the tooltip shows the current DicteeTouche from the
				// settings delegate.
				bulle.SetToolTip(this, Translator.Translate(StringResources.GetText11748()) + StringResources.GetString314() + config().DicteeTouche + StringResources.GetString314() + Translator.Translate(StringResources.GetText11749()));
			};
			MouseUp += delegate (object? sender, MouseEventArgs args) {
				// A right click opens the voice settings, and OnClick ignores non-left buttons so
				// it does not also start dictation.
				if (args.Button is MouseButtons.Right) {
					VoiceSettingsForm.OpenModal(FindForm());
				}
			};
		}

		// L'état de l'enregistrement et du traitement, dans un court ordre de priorité.
		private static (string Texte, Color? Accent) GetStatus() {
			// Checked in priority order: transcription with known progress, processing, recording,
			// a ready state, then idle, which alone has no accent.
			if (Dictation.EnTraitement && WhisperEngine.Avancement is { } pourcent) {
				string libelle = Translator.Translate(StringResources.TranscribingLabel()) + StringResources.GetString197() + pourcent.ToString(StringResources.ProgressFormat());
				return (libelle, Palette2.Bleu);
			}
			if (Dictation.EnTraitement) {
				return (StringResources.ProcessingLabel(), Palette2.Bleu);
			}
			if (Dictation.EnEnregistrement) {
				return (StringResources.RecordingLabel(), Palette2.Rouge);
			}
			// The ready state lasts only 4 seconds after WindowsOuverteLe.
			if (DateTime.Now - Dictation.WindowsOuverteLe < TimeSpan.FromSeconds(4)) {
				return (StringResources.DictationReadyLabel(), Palette2.Vert);
			}
			return (StringResources.GetString138(), null);
		}

		private void RefreshStatus() {
			string texte = GetStatus().Texte;
			// The idle value is kept untranslated so the equality checks below still match it.
			texte = texte == StringResources.GetString138() ? StringResources.GetString138() : Translator.Translate(texte);
			// Idle is the 40-pixel icon alone; any status adds 46 plus the measured text width.
			int largeur = texte == StringResources.GetString138() ? 40 : 46 + TextRenderer.MeasureText(texte, Font).Width;
			if (Width != largeur) {
				Width = largeur;
			}
			// Repaints on each tick while a status shows, which animates the pulse, plus one more
			// tick after returning to idle to erase the last status; idle ticks cause no repaint.
			if (texte != StringResources.GetString138() || dernier != StringResources.GetString138()) {
				Invalidate();
			}
			dernier = texte;
		}

		protected override void OnMouseEnter(EventArgs e) {
			survol = true;
			Invalidate();
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e) {
			survol = false;
			Invalidate();
			base.OnMouseLeave(e);
		}

		protected override async void OnClick(EventArgs e) {
			base.OnClick(e);
			if (e is MouseEventArgs { Button: not MouseButtons.Left }) {
				return;
			}

			// After dictation completes, the status is refreshed at once rather than on the next
			// tick.
			await Dictation.StartDictation(cible, config, _ => { }, false, null, null, false, null, null, null, false);
			RefreshStatus();
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			BackdropPainter.PaintBackground(g, this);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			(string texte, Color? accent) = GetStatus();
			RectangleF cadre = new(3.5f, 4.5f, Width - 7, Height - 9);
			if (accent is { } teinte) {
				// Sine of TickCount64 / 260 gives a period of about 1.6 seconds, and the border
				// alpha below swings from 140 (pulse 0) to 255 (pulse 1).
				double pulsation = 0.5 + 0.5 * Math.Sin(Environment.TickCount64 / 260.0);
				using GraphicsPath forme = CreateRoundedRect(cadre, cadre.Height / 2f);
				using SolidBrush fond = new(Color.FromArgb(teinte.R / 3, teinte.G / 3, teinte.B / 3));
				g.FillPath(fond, forme);
				using Pen bord = new(Color.FromArgb((int)(140.0 + 115.0 * pulsation), teinte), 1.5f);
				g.DrawPath(bord, forme);
			} else if (survol) {
				using SolidBrush fond = new(Color.FromArgb(58, 58, 58));
				g.FillEllipse(fond, 4, 4, 32, 32);
			}

			Color couleur = accent.HasValue ? Color.White : (survol ? Palette2.Texte : Palette2.TexteDiscret);
			// The microphone glyph is drawn at fixed coordinates around x 20, inside the first 34
			// pixels where the text column starts.
			using (GraphicsPath micro = CreateRoundedRect(new RectangleF(16.5f, 10f, 7f, 12f), 3.5f))
			using (SolidBrush remplissage = new(couleur)) {
				g.FillPath(remplissage, micro);
			}
			using (Pen trait = new(couleur, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
				g.DrawArc(trait, 13.5f, 13f, 13f, 11f, 0f, 180f);
				g.DrawLine(trait, 20f, 24f, 20f, 27f);
				g.DrawLine(trait, 16.5f, 27f, 23.5f, 27f);
			}
			if (texte != StringResources.GetString138()) {
				TextCapture.DrawText(g, Translator.Translate(texte), Font, new Rectangle(34, 0, Width - 38, Height), Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
			}
		}
	}

	// Le panneau d'un projet : son arbre d'idées sous une barre de titre avec un bouton de retour.
	private sealed partial class ProjectPanel : Panel {
		private MindMapView? arbreDuProjet;

		public void RefreshTree() {
			// Calls ShowSearch with null on the tree; this does nothing while the tree is unset.
			arbreDuProjet?.ShowSearch(null);
		}

		public ProjectPanel(ProjectScreen ecran, Project projet) {
			// The handler object carries the project and screen so the tree events can bind to its
			// methods; the refresher holds both the handlers and the tree.
			ProjectPanelHandlers gestion = new();
			gestion.projet = projet;
			gestion.ecran = ecran;
			TreeRefresher rafraichisseur = new();
			rafraichisseur.handlers = gestion;
			Dock = DockStyle.Fill;
			BackColor = Palette2.Fond;
			Padding = new Padding(16, 10, 16, 12);
			MindMapView arbre = new MindMapView(gestion.GetProjects, gestion.GetProjectList, ecran.orchestrateur.IsRunning, false)
			{
				Dock = DockStyle.Fill,
				Margin = Padding.Empty,
				PleinEcran = true
			};
			arbreDuProjet = arbre;
			rafraichisseur.arbre = arbre;
			arbre.TacheChoisie += gestion.OnTaskChosen;
			arbre.ModifieParToi += ecran.orchestrateur.RefreshAll;
			arbre.BrancheDemandee += gestion.OnBranchRequested;
			arbre.NouvelleTacheDemandee += gestion.RefreshScreen;
			arbre.IdeeSansTache += gestion.ApplyTaskTitle;
			arbre.RefaireDemande += gestion.OpenTaskDialog;
			// Static event subscription, paired with Unsubscribe running when the panel is
			// disposed.
			IdeaTreeBuilder.Change += rafraichisseur.InvalidateTree;
			Disposed += rafraichisseur.Unsubscribe;
			Button revenir = CreateLinkButton(StringResources.BackButtonText(), gestion.RefreshOnEvent);
			revenir.Margin = new Padding(0, 0, 12, 0);
			revenir.Anchor = AnchorStyles.Left;
			Label label = new Label
			{
				Text = StringResources.TitlePrefix() + Translator.Translate(StringResources.ProjectLabel()) + StringResources.GetString314() + projet.Nom,
				AutoSize = true,
				Anchor = AnchorStyles.Left,
				ForeColor = Color.White,
				Font = new Font(StringResources.GetString164(), 13f),
				BackColor = Palette2.Fond,
				Margin = Padding.Empty
			};
			Label label2 = new Label
			{
				Text = Translator.Translate(StringResources.TreeHintText()),
				AutoSize = true,
				Anchor = AnchorStyles.Right,
				ForeColor = Palette2.TexteDiscret,
				Font = new Font(StringResources.GetString162(), 9f),
				BackColor = Palette2.Fond,
				Margin = Padding.Empty
			};
			// Back button and title size to content; the hint column takes the rest, anchored
			// right.
			TableLayoutPanel t = new TableLayoutPanel
			{
				Dock = DockStyle.Top,
				Height = 46,
				ColumnCount = 3,
				BackColor = Palette2.Fond,
				Margin = Padding.Empty,
				Padding = new Padding(0, 0, 0, 8)
			};
			t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			t.Controls.Add(revenir, 0, 0);
			t.Controls.Add(label, 1, 0);
			t.Controls.Add(label2, 2, 0);
			// The tree is added before the header because WinForms docks the last-added control
			// first, so the header claims the top and Fill takes what remains.
			Controls.Add(arbre);
			Controls.Add(t);
			BackdropPainter.Decorate(this, 2, true);
		}

		private sealed partial class ProjectPanelHandlers {
			public Project projet;
			public ProjectScreen ecran;

			internal IReadOnlyList<Project> GetProjects() {
				// The tree's project source wraps this panel's project in DescendantSource.
				return new DescendantSource<Project>(projet);
			}

			internal IReadOnlyList<Project> GetProjectList() {
				return ecran.orchestrateur.ListeProjets;
			}

			/// <summary>
			/// The rank argument is unused; choosing a task and requesting a branch both open the
			/// task.
			/// </summary>
			internal void OnTaskChosen(Project choisi, Config2 tache, int? rang) {
				ecran.OpenTask(choisi, tache);
			}

			internal void OnBranchRequested(Project choisi, Config2 tache) {
				ecran.OpenTask(choisi, tache);
			}
		}
	}
}
