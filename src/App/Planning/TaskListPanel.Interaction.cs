/*
 * Handles mouse interaction and the follow-up actions in the task list. It tracks hover over
 * history rows and over an inline button. Clicks either open a task, scroll to a related task, or
 * show a choice menu. It also runs merge and separate actions and reports their outcome.
 * UpdateHover stores three hover fields that the painting code reads, and it repaints only the
 * rows whose hover state changed. GetButtonBounds is the one geometry source for hovering, drawing
 * and clicking the button, so the hit area always matches what is painted. Several fields are
 * static, so every instance of the panel shares their contents.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AiSelection;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using RemotePhone;
using Resources;

namespace App.Planning
{
	internal sealed partial class TaskListPanel : Panel
	{
		private static readonly HashSet<string> equipesDepliees = new HashSet<string>();

		private static readonly Color OngletGriseTexte = Color.FromArgb(124, 124, 124);
		private static readonly Color OngletGriseBord = Color.FromArgb(56, 56, 56);

		/// <summary>
		/// Static, so the chosen view index starts at 1 and is shared by every panel instance.
		/// </summary>
		private static int VueChoisie = 1;

		/// <summary>
		/// Static set keyed by project, shared across panel instances for the life of the process.
		/// </summary>
		private static readonly HashSet<Project> arbresDemandes = new HashSet<Project>();

		private static readonly Dictionary<string, int> decalagesHistorique = new Dictionary<string, int>();

		/// <summary>
		/// Picks history row ab of task aa from GetRecentPassages and counts the tasks CollectTasks
		/// finds for it. It then returns one of four texts: row out of range, no task, exactly one
		/// task (title cut to 70 characters), or a count. With 3 tasks, the result is the
		/// translated prefix, a separator, "3", a separator and the translated suffix.
		/// </summary>
		private string BuildTooltip(Config2 aa, int ab)
		{
			List<HistoryBuilder.HistoryLine> ac = GetRecentPassages(aa);
			if (ab >= ac.Count) return Translator.Translate(StringResources.GetString7053());
			List<Config2> ad = CollectTasks(ac[ab]);
			int af = ad.Count;
			if (af <= 1)
			{
				// Here the count is zero, because a list count cannot be negative.
				if (af != 1) return Translator.Translate(StringResources.GetString7056());
				return Translator.Translate(StringResources.GetString7054()) + StringResources.GetString676() + TextFormatter.Truncate(ad[0].Titre, 70) + StringResources.GetString614();
			}
			return $"{Translator.Translate(StringResources.GetString7055())}{StringResources.GetString197()}{ad.Count}{StringResources.GetString197()}{Translator.Translate(StringResources.GetString5741())}";
		}

		/// <summary>
		/// aa is a list index and ab a point in list coordinates. While a row is being dragged
		/// (Glissee &gt;= 0), or when the index is out of range, all three results stay empty,
		/// which clears the hover. A history row takes precedence: the button is tested only when
		/// the point is not on a history row.
		/// </summary>
		private void UpdateHover(int aa, Point ab)
		{
			Config2 ac = null;
			Config2 ad = null;
			int ae = -1;
			if (liste.Glissee < 0 && aa >= 0 && aa < liste.Items.Count)
			{
				Rectangle af = liste.GetItemRectangle(aa);
				if (af.Contains(ab))
				{
					Config2 ah = (Config2)liste.Items[aa];
					ae = GetHistoryRow(ah, af, ab);
					if (ae >= 0) ac = ah;
					else
					{
						Rectangle ai = GetButtonBounds(af, aa, ah);
						if (ai.Contains(ab)) ad = ah;
					}
				}
			}
			// Returning when nothing changed avoids repainting and touching the tooltip on every
			// mouse move.
			if (ac == grosseSurvolee && ae == passageSurvole && ad == finirSurvole) return;
			// The old hovered rows are invalidated before the fields change, so their highlight is
			// erased. The new rows are invalidated afterwards, so theirs is drawn.
			InvalidateItem(grosseSurvolee);
			InvalidateItem(finirSurvole);
			Config2 aj = ac;
			int ak = ae;
			Config2 al = ad;
			grosseSurvolee = aj;
			passageSurvole = ak;
			finirSurvole = al;
			InvalidateItem(ac);
			InvalidateItem(ad);
			// The list's own tooltip is captured on the first update, so it can be restored once
			// the pointer leaves both rows and button.
			if (bulleGenerale == null) bulleGenerale = bulleInfos.GetToolTip(liste);
			string ag = ((ac != null) ? BuildTooltip(ac, ae) : ((ad != null) ? Translator.Translate(StringResources.GetString6924()) : bulleGenerale));
			// Compared first, so an unchanged text is not set again on each mouse move.
			if (bulleInfos.GetToolTip(liste) != ag) bulleInfos.SetToolTip(liste, ag);
		}

		private void ClearHover()
		{
			// Index -1 fails the range test in UpdateHover, so every hover field resets and the
			// general tooltip comes back.
			UpdateHover(-1, Point.Empty);
		}

		/// <summary>Redessine une bande de l'arbre (sans rien effacer) ; sans effet si elle n'y est pas.</summary>
		private void InvalidateItem(Config2 aa)
		{
			if (aa == null) return;
			int ab = liste.Items.IndexOf(aa);
			if (ab >= 0 && ab >= liste.TopIndex)
			{
				liste.Invalidate(liste.GetItemRectangle(ab));
			}
		}

		/// <summary>
		/// ab and ac are the left and right x of a history line, and ad is its top y. The frame
		/// starts 18 scaled pixels left of ab and ends 6 right of ac. Unscaled, with ab=100 and
		/// ac=300, it spans x=82 to 306 and is LigneHistorique-2 high, one pixel below ad.
		/// </summary>
		private void DrawRoundedFrame(Graphics aa, int ab, int ac, int ad)
		{
			using (GraphicsPath ae = CreateRoundedPath(new RectangleF(ab - ZoomState.ScaleValue(18), ad + 1, ac - ab + ZoomState.ScaleValue(24), LigneHistorique - 2), ZoomState.ScaleValue(6)))
			{
				using (SolidBrush af = new SolidBrush(Color.FromArgb(22, 255, 255, 255)))
				{
					aa.FillPath(af, ae);
				}
				using (Pen ag = new Pen(Color.FromArgb(34, 255, 255, 255), 1))
				{
					aa.DrawPath(ag, ae);
				}
			}
		}

		/// <summary>Ouvre la fiche de la bande, ou le menu de ses bandes jumelles.</summary>
		private void HandleItemClick(Config2 aa, int ab, Point ac)
		{
			// An out-of-range row gives no line and an empty list. One task scrolls to it, several
			// open a drop-down at the click point, and none opens aa itself, with the line key or
			// null.
			List<HistoryBuilder.HistoryLine> ad = GetRecentPassages(aa);
			HistoryBuilder.HistoryLine ae = ((ab >= 0 && ab < ad.Count) ? ad[ab] : null);
			List<Config2> af = ((ae == null) ? (new List<Config2>()) : CollectTasks(ae));
			if (af.Count == 1) ScrollIntoView(aa, af[0]);
			else if (af.Count > 1) Placement.ShowDropDownRelative(BuildChoiceMenu(aa, ae, af), liste, ac, false, false);
			else OpenTask(aa, ae?.Key);
		}

		private void OpenTask(Config2 aa, string cle)
		{
			// Leaves new-task mode before an existing task is shown.
			modeNouvelle = false;

			// Assigned only when different, so the selection is not set again to the same item.
			if (liste.SelectedItem != aa) liste.SelectedItem = aa;
			detail.RefreshTask(aa, cle);
			BlocDemande?.Invoke(BlocDialogue);
		}

		/// <summary>
		/// Shrinks an enlarged tree first, opens aa at the key built from ab and the optional ac,
		/// then focuses the nouvelle control.
		/// </summary>
		public void ShowTaskAt(Config2 aa, Config2 ab, int? ac)
		{
			if (arbreAgrandi)
			{
				ToggleTreeEnlarge(false);
			}
			OpenTask(aa, HistoryBuilder.BuildItemKey(ab, ac));
			nouvelle.Focus();
		}

		/// <summary>Fait défiler l'historique pour montrer la fiche visée en entier — et, si elle tient ensemble avec la précédente dans la zone visible, déjà de celle-ci.</summary>
		private void ScrollIntoView(Config2 aa, Config2 ab)
		{
			// Returns when ab is not in the list, or when everything from TopIndex through ab
			// already fits in the client height. Otherwise aa becomes the top row if it precedes
			// ab and the span fits; if not, ab goes on top. Height 400 with rows 5..8 summing to
			// 350 gives top 5; a sum of 450 gives top 8.
			ShowTask(ab);
			int num = liste.Items.IndexOf(ab);
			if (num < 0 || (num >= liste.TopIndex && SumItemHeights(liste.TopIndex, num) <= liste.ClientSize.Height))
			{
				return;
			}
			int num2 = liste.Items.IndexOf(aa);
			AnimatedReorderListBox box = liste;
			int topIndex;
			if (num2 >= 0 && num2 < num && SumItemHeights(num2, num) <= liste.ClientSize.Height)
			{
				topIndex = num2;
			}
			else topIndex = num;
			box.TopIndex = topIndex;
		}

		/// <summary>
		/// The shared handler keeps the panel, aa and the line. Each task gets its own retry
		/// handler and an item showing its title (cut to 70) and state. A separator and a final
		/// item wired to OnPassageClick follow. The caller shows the menu; OnMenuClosed runs when
		/// it closes.
		/// </summary>
		private ContextMenuStrip BuildChoiceMenu(Config2 aa, HistoryBuilder.HistoryLine ab, List<Config2> ac)
		{
			PassageActionHandler handler = new PassageActionHandler();
			handler.Owner = this;
			handler.grosse = aa;
			handler.passage = ab;
			ContextMenuStrip menu = new ContextMenuStrip();
			menu.ShowImageMargin = false;
			handler.menu = menu;
			foreach (Config2 petite in ac)
			{
				PassageRetryHandler retry = new PassageRetryHandler();
				retry.Parent = handler;
				retry.petite = petite;
				TaskSummary.TaskState etat = TaskSummary.BuildTaskState(orchestrateur, Projet, retry.petite);
				retry.Parent.menu.Items.Add(new ToolStripMenuItem(StringResources.GetString7057() + TextFormatter.Truncate(retry.petite.Titre, 70) + StringResources.GetString7058() + etat.Texte, null, retry.OnRetryClick));
			}
			handler.menu.Items.Add(new ToolStripSeparator());
			handler.menu.Items.Add(new ToolStripMenuItem(Translator.Translate(StringResources.GetString7056()), null, handler.OnPassageClick));
			handler.menu.Closed += handler.OnMenuClosed;
			return handler.menu;
		}

		private bool IsRunningPaused(Config2 aa)
		{
			// All five conditions must hold. Thanks to short-circuit evaluation, BuildTaskState
			// runs only when the cheaper checks pass.
			return chefsFil.ContainsKey(aa) && !aa.Finie && !orchestrateur.IsRunning(aa) && IsStopped(aa) && TaskSummary.BuildTaskState(orchestrateur, Projet, aa).Pause;
		}

		/// <summary>
		/// Empty when the index is outside filCourant, the task is not in the paused state, or it
		/// is a full card. The button is centred vertically between the row top (below the header
		/// for a chain start) and the top of the history area. With Y=100, Bottom=200, header 20
		/// and history 40, the centre is 140; with a scaled height of 22, the top is 129.
		/// </summary>
		private Rectangle GetButtonBounds(Rectangle aa, int ab, Config2 ac)
		{
			if (ab < 0 || ab >= filCourant.Count || !IsRunningPaused(ac) || IsFullCard(ac)) return Rectangle.Empty;
			int num = aa.Y + (IsChainStart(filCourant, ab) ? HauteurEnTete : 0);
			int num2 = aa.Bottom - GetHistoryHeight(ac);
			int num3 = num + (num2 - num) / 2;
			int al = aa.Right - ZoomState.ScaleValue(6) - ZoomState.ScaleValue(8) - LargeurFleche;
			int num4 = TextRenderer.MeasureText(Translator.Translate(StringResources.GetString7059()), PoliceFinir, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + ZoomState.ScaleValue(18);
			int num5 = ZoomState.ScaleValue(22);
			return new Rectangle(al - num4, num3 - num5 / 2, num4, num5);
		}

		/// <summary>
		/// Evaluated on each access; both measuring in GetButtonBounds and drawing use it, so the
		/// label fits its bounds.
		/// </summary>
		private static Font PoliceFinir => Fonts.Create(StringResources.GetString164(), 8.5f, FontStyle.Regular);

		/// <summary>Dessine le bouton interactif posé au bout d'une ligne et renvoie la nouvelle limite droite du texte (qui ne recouvre alors plus l'icône).</summary>
		private int DrawFinishButton(Graphics aa, DrawItemEventArgs ab, Config2 ac, int ad)
		{
			Rectangle af = GetButtonBounds(ab.Bounds, ab.Index, ac);
			if (af.IsEmpty) return ad;
			bool survole = finirSurvole == ac;
			using (GraphicsPath ag = CreateRoundedPath(af, af.Height / 2f))
			{
				using (SolidBrush ah = new SolidBrush(Color.FromArgb(survole ? 70 : 26, Palette2.Vert)))
				{
					aa.FillPath(ah, ag);
				}
				using (Pen ai = new Pen(Color.FromArgb(survole ? 255 : 190, Palette2.Vert), 1.2f))
				{
					aa.DrawPath(ai, ag);
				}
			}
			TextRenderer.DrawText(aa, Translator.Translate(StringResources.GetString7059()), PoliceFinir, af, survole ? Color.FromArgb(150, 225, 155) : Palette2.Vert, TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
			return af.X - ZoomState.ScaleValue(8);
		}

		private bool TryClickFinish(Config2 aa, int ab, Point ac)
		{
			Rectangle ad = GetButtonBounds(liste.GetItemRectangle(ab), ab, aa);
			// Both the release point and the press point (PointAppui) must lie on the button, so
			// pressing elsewhere and releasing over it finishes nothing. Returning true tells the
			// caller the click was consumed.
			if (!ad.Contains(ac) || !ad.Contains(liste.PointAppui)) return false;
			ToggleFinished(aa, true);
			return true;
		}

		/// <summary>La tâche affichée dans le détail, s'il y en a une.</summary>
		public Config2 TacheOuverte
		{
			get
			{
				return Choisie;
			}
		}

		private List<Config2> GetMergeCandidates()
		{
			// Candidates are tasks not removed, without Amelioration, and that are their own root.
			return Projet.Taches.Where(IsMergeable).ToList();
		}

		private void HandleMergeRequest()
		{
			// With fewer than two candidates there is nothing to merge, so only the button's menu
			// state is refreshed.
			if (GetMergeCandidates().Count < 2)
			{
				UpdateMergeButton();
				return;
			}
			PerformMerge();
		}

		private void UpdateMergeButton()
		{
			CancelableTaskHandler handler = new CancelableTaskHandler();
			handler.Owner = this;
			if (boutonReunir == null) return;
			List<Config2> candidates = GetMergeCandidates();
			int count = candidates.Count(handler.HasRecord);
			Config2 choisie = Choisie;
			// Undo is offered only when the chosen task has merged tasks; the target is then that
			// task's root.
			handler.annulable = choisie != null && TaskOrchestrator.HasMergedTasks(Projet, choisie) ? TaskOrchestrator.FindRoot(Projet, choisie) : null;
			SeatActionPopup.ShowSeatMenu(boutonReunir, new SeatActionPopup.Etat(candidates.Count, count, handler.annulable?.Titre), new SeatActionPopup.Gestes(PerformMerge, handler.OnCancel));
		}

		/// <summary>
		/// The list is rebuilt before the root is shown, so ShowTask finds the new item. With a
		/// root and a visible, live button, a countdown popup calling OnReunie replaces the modal
		/// dialog.
		/// </summary>
		private void PerformMerge()
		{
			PendingTaskHandler handler = new PendingTaskHandler();
			handler.Owner = this;
			TaskOrchestrator.ResultatReunion b = orchestrateur.MergeAllEligibleTasks(Projet, Choisie);
			RebuildTaskList(blocage);
			Config2 r = b.Racine;
			if (r != null)
			{
				ShowTask(r);
				RefreshActions();
			}
			string a = BuildMergeMessage(b);
			handler.reunie = b.Racine;
			if (handler.reunie != null)
			{
				var p = boutonReunir;
				if (p != null && !p.IsDisposed && p.Visible)
				{
					SeatActionPopup.ShowCountdown(boutonReunir, a, handler.OnReunie);
					return;
				}
			}
			IdeaBoard2.MessageDialog.Ask(FindForm(), a, StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>Le premier trait désignant l'objectif d'une bande, en texte brut — pour nommer une bande.</summary>
		private static string GetInstructionPreview(Config2 aa)
		{
			return TextFormatter.Truncate(aa.Consigne.Trim().Split('\n')[0].Trim(), 60);
		}

		/// <summary>Le compte-rendu détaillé d'une fusion, pour la fiche — les racines réunies, les étapes qui ont changé de branche, les bandes laissées dehors.</summary>
		private static string BuildMergeMessage(TaskOrchestrator.ResultatReunion aa)
		{
			List<string> ab = new List<string>();
			Config2 racine = aa.Racine;
			if (racine != null)
			{
				ab.Add((aa.Nombre != 1) ? Translator.Translate($"{aa.Nombre}{StringResources.GetString7060()}{GetInstructionPreview(racine)}{StringResources.GetString294()}") : Translator.Translate(StringResources.GetString7061() + GetInstructionPreview(racine) + StringResources.GetString294()));
			}
			else
			{
				ab.Add(Translator.Translate(StringResources.GetString4942()));
			}
			if (aa.Ecartees.Count > 0)
			{
				ab.Add(StringResources.GetString138());
				ab.Add(Translator.Translate((aa.Ecartees.Count == 1) ? StringResources.GetString7063() : StringResources.GetString7062()));
				foreach ((Config2, string) item in aa.Ecartees.Take(8))
				{
					var (b, motif) = item;
					ab.Add($"{StringResources.GetString7064()}{GetInstructionPreview(b)}{StringResources.GetString413()}{Translator.Translate(motif)}{StringResources.GetString232()}");
				}
				if (aa.Ecartees.Count > 8)
				{
					ab.Add($"{StringResources.GetString7065()}{aa.Ecartees.Count - 8}{StringResources.GetString381()}");
				}
				ab.Add(Translator.Translate((aa.Ecartees.Count == 1) ? StringResources.GetString7067() : StringResources.GetString7066()));
			}
			if (aa.Racine != null)
			{
				ab.Add(StringResources.GetString138());
				ab.Add(Translator.Translate(StringResources.GetString7068()));
			}
			return string.Join(StringResources.GetString242(), ab);
		}

		private void ShowDeleteOutcome(Config2 aa)
		{
			// A non-null reason blocks separating and is shown in a dialog; nothing changes then.
			string ab = orchestrateur.GetSeparationRefusalReason(Projet, aa);
			if (ab != null)
			{
				IdeaBoard2.MessageDialog.Ask(FindForm(), StringResources.GetString7069() + ab + StringResources.GetString7070(), StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}
			int num = orchestrateur.SeparateGroup(Projet, aa);
			// The list and actions are refreshed even when nothing was separated; the tooltip
			// appears only for a positive count.
			RebuildTaskList(blocage);
			RefreshActions();
			if (num <= 0)
			{
				return;
			}
			ToolTip bulleInfos = this.bulleInfos;
			string caption = ((num != 1) ? Translator.Translate($"{num}{StringResources.GetString7071()}") : Translator.Translate(StringResources.GetString7072()));
			IWin32Window showControl;
			if (!boutonDefaire.Visible)
			{
				AnimatedReorderListBox showControl2 = liste;
				showControl = showControl2;
			}
			else
			{
				Button showControl2 = boutonDefaire;
				showControl = showControl2;
			}
			// Anchored to the undo button when visible, else to the list, 30 scaled pixels above,
			// for 5000 ms.
			bulleInfos.Show(caption, showControl, 0, ZoomState.ScaleValue(-30), 5000);
		}

		#region Construction de l'interface

		private bool IsDepartureTask(Config2 aa)
		{
			return aa.Id == departUnique.Apres;
		}

		internal static Button CreateButton(string aa, EventHandler ab)
		{
			Button button = Palette2.CreateButton(aa, 0, ab);
			button.AutoSize = true;
			// Minimum height 34 and padding 6 are not passed through ZoomState.
			button.MinimumSize = new Size(0, 34);
			button.Padding = new Padding(6, 0, 6, 0);
			return button;
		}

		private bool IsBlocked(Config2 aa)
		{
			// Blocked means running, or, when not running, status AttenteReset.
			if (!orchestrateur.IsRunning(aa)) return aa.Statut == JobState.AttenteReset;
			return true;
		}

		/// <summary>
		/// Linear interpolation per channel; ac 0 gives aa and 1 gives ab, and the alpha is 255.
		/// Black to white at 0.5 gives 127, since 127.5 truncates. With ac outside 0..1 a channel
		/// can leave 0–255, and FromArgb then throws.
		/// </summary>
		internal static Color BlendColors(Color aa, Color ab, double ac)
		{
			return Color.FromArgb((int)(aa.R + (ab.R - aa.R) * ac), (int)(aa.G + (ab.G - aa.G) * ac), (int)(aa.B + (ab.B - aa.B) * ac));
		}

		/// <summary>
		/// Same formula as BlendColors.
		/// </summary>
		internal static Color MixColors(Color aa, Color ab, double ac)
		{
			return Color.FromArgb((int)(aa.R + (ab.R - aa.R) * ac), (int)(aa.G + (ab.G - aa.G) * ac), (int)(aa.B + (ab.B - aa.B) * ac));
		}
		#endregion

		private void ResetOrchestrator()
		{
			orchestrateur.RefreshAll();
		}

		#region Rafraîchissements

		/// <summary>
		/// BeginInvoke needs a window handle, so the call is skipped when disposed or not yet
		/// created. It returns without waiting for UpdateAutoButton.
		/// </summary>
		private void RefreshAsync2()
		{
			if (!base.IsDisposed && base.IsHandleCreated)
			{
				base.BeginInvoke(new Action(UpdateAutoButton));
			}
		}

		/// <summary>
		/// The EventHandler signature lets this hang on an event such as Disposed. Detaching from
		/// the static AutoChange stops it from keeping this panel alive.
		/// </summary>
		private void UnsubscribeAutoChange(object aa, EventArgs ab)
		{
			SkillManager.AutoChange -= new Action(RefreshAsync2);
		}
		#endregion

		/// <summary>
		/// Inclusive range, clamped to 0 and the item count; aa &gt; ab yields 0.
		/// </summary>
		private int SumItemHeights(int aa, int ab)
		{
			int total = 0;
			for (int i = Math.Max(0, aa); i <= ab && i < liste.Items.Count; i++)
			{
				total += liste.GetItemHeight(i);
			}
			return total;
		}

		private bool IsMergeable(Config2 aa)
		{
			return !aa.Retiree && aa.Amelioration == null && TaskOrchestrator.FindRoot(Projet, aa) == aa;
		}

		/// <summary>
		/// As a record it compares by value, but Pieces is a list and compares by reference.
		/// </summary>
		public sealed record Brouillon(string Texte, List<string> Pieces, Config2 Ouverte, bool ModeNouvelle, Config2 EnModification, string Bandeau);
	}
}
