/*
 * Lays out and paints the detail card for a chosen idea, and keeps the supporting canvas state:
 * Escape handling, moving nodes, zoom-based detail level, wheel gesture tracking, task and
 * severity lookups, state markers, matching ideas to other projects, and deferred redraws.
 * DrawCard builds the card block by block, advancing carte.Top, and hands every clickable
 * rectangle and its callback to AddFieldZone. When its Graphics is null, DrawCard skips its own
 * painting but still runs the layout and zone registration. Several caches are kept across calls:
 * a per-project id index, a font cache keyed by name and size, and an external-project cache
 * emptied every ten seconds. ScheduleRedraw either marks the view stale at once or waits for
 * FreezeMonitor.Reprise while a move is in progress.
 */
using Patterns;
using App.Planning;
using Domain;
using Animation;
using IdeaBoard2;
using Resources;
using AiSelection;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using TextRenderer=System.Windows.Forms.TextRenderer;
using TextFormatFlags=System.Windows.Forms.TextFormatFlags;
using System.Text;
using System.Windows.Forms;
namespace App.Canvas;

internal sealed partial class MindMapView : Control, IPaintable
{
	/// <summary>
	/// Returns the card's height as carte.Top minus top. Every block adds its own height to
	/// carte.Top, so the order of the blocks below is the vertical order on screen.
	/// </summary>
	private int DrawCard(Graphics g, Project p, TaskNode idee, int left, int top, int width)
	{
		CardContext carte = new CardContext { Graphics = g, Owner = this, idee = idee, Projet = p };
		// If ScaleValue(14) returns 14, a width of 300 leaves a content width of 300 - 28 = 272.
		int pad = ZoomState.ScaleValue(14);
		carte.Left = left + pad;
		carte.Width = width - 2 * pad;
		carte.Top = top + ZoomState.ScaleValue(12);
		Font f = Fonts.Get(StringResources.GetString164(), 11f, FontStyle.Regular);
		carte.policeTexte = Fonts.Get(StringResources.GetString162(), 9f, FontStyle.Regular);
		carte.policeTitreSection = Fonts.Get(StringResources.GetString164(), 8.5f, FontStyle.Regular);
		// The close box is a 24-pixel square placed 32 from the right edge and 8 from the top.
		Rectangle closeRect = new Rectangle(left + width - ZoomState.ScaleValue(32), top + ZoomState.ScaleValue(8), ZoomState.ScaleValue(24), ZoomState.ScaleValue(24));
		if (g != null)
		{
			// Une petite croix discrète ; son fond n'apparaît qu'au survol.
			float h = carte.GetFieldLabelWidth(closeRect);
			// h is used as a blend factor. The fill alpha is 60*h, so h = 0.5 gives alpha 30, and
			// values near zero skip the fill entirely.
			if (h > 0.01f)
			{
				using SolidBrush t = new SolidBrush(Color.FromArgb((int)(60f * h), Color.White));
				g.FillEllipse(t, closeRect);
			}
			TextCapture.DrawText(g, StringResources.GetString250(), carte.policeTexte, closeRect,
				BlendColors(Palette2.TexteDiscret, Color.White, h), TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
		}
		// Registered outside the g check, so the close zone exists even in a measuring pass.
		// Clicking it calls ResetSelection.
		carte.AddFieldZone(closeRect, carte.ResetSelection);

		// For nodes in actuelles this returns an override state rather than the stored Etat, so
		// the dot and the subtitle caption follow the active-branch marking.
		string etat = GetNodeState(idee);

		// Titre accompagné d'un simple point d'état de couleur.
		if (g != null)
		{
			using SolidBrush pte = new SolidBrush(GetStateColor(etat));
			g.FillEllipse(pte, carte.Left, carte.Top + f.Height / 2 - ZoomState.ScaleValue(4), ZoomState.ScaleValue(9), ZoomState.ScaleValue(9));
		}
		// The title starts 16 to the right of the dot and gives up 22 more on the right. It
		// therefore ends at left + width - 36, just before the close box, which begins at left +
		// width - 32.
		carte.Top += carte.DrawWrappedText(idee.Titre, f, Color.White, carte.Left + ZoomState.ScaleValue(16), carte.Top, carte.Width - ZoomState.ScaleValue(16) - ZoomState.ScaleValue(22), false) + ZoomState.ScaleValue(2);

		// Sous-titre, texte nu.
		carte.parent = p.Arbre.FirstOrDefault(carte.HasChildIdee);
		List<TaskNode> descendants = FlattenNodes(new DescendantSource<TaskNode>(idee)).ToList();
		string sousTitre = carte.parent != null
			? Translator.Translate(StringResources.GetString5823()) + carte.parent.Titre + StringResources.GetString614()
			: idee.Enfants.Count > 0
				? Translator.Translate(StringResources.GetString8530() + descendants.Count(carte.IsDoneEtat) + StringResources.GetString846() + descendants.Count + StringResources.GetString8531())
				: Translator.Translate(StringResources.GetString8529());
		carte.Top += carte.DrawWrappedText(sousTitre + StringResources.GetString314() + Translator.Translate(MapCaption(etat)), Fonts.Petite, Palette2.TexteDiscret, carte.Left + ZoomState.ScaleValue(16), carte.Top, carte.Width - ZoomState.ScaleValue(16), true) + ZoomState.ScaleValue(10);
		// The summary is skipped when it equals that resource string or repeats the title.
		if (idee.Resume != StringResources.GetString138() && idee.Resume != idee.Titre)
			carte.Top += carte.DrawWrappedText(idee.Resume, carte.policeTexte, Color.FromArgb(200, 200, 206), carte.Left, carte.Top, carte.Width, false) + ZoomState.ScaleValue(12);

		// État : bouton marqué pour l'état courant, bouton discret pour les autres états.
		carte.Top += carte.MeasureLabel(StringResources.GetString8532());
		int cx = carte.Left, touche = ZoomState.ScaleValue(24);
		List<(string, string)> etats = [
			(StringResources.GetString295(), StringResources.GetString8533()),
			(StringResources.GetString301(), StringResources.GetString8534()),
			(StringResources.GetString300(), StringResources.GetString8535()),
			(StringResources.GetString355(), StringResources.GetString8536())
		];
		// This fifth state is listed only when the idea is already in it, so its button can only
		// show as the active one.
		if (idee.Etat == StringResources.GetString299())
			etats.Add((StringResources.GetString299(), StringResources.GetString8537()));
		foreach ((string nouvel, string libelle) in etats)
		{
			ChipContext puce = new ChipContext { ParentHolder = carte, nouvel = nouvel };
			string lb = Translator.Translate(libelle);
			int w = TextRenderer.MeasureText(lb, Fonts.Petite).Width + ZoomState.ScaleValue(16);
			// A chip wraps only when it is not first on its row. A chip wider than the card
			// therefore stays on its own row instead of wrapping forever.
			if (cx > carte.Left && cx + w > carte.Left + carte.Width) { cx = carte.Left; carte.Top += touche + ZoomState.ScaleValue(4); }
			Rectangle zone = new Rectangle(cx, carte.Top, w, touche);
			// The highlight compares the stored Etat, not GetNodeState. A node marked through
			// actuelles still highlights the button for its stored state.
			bool actif = idee.Etat == nouvel;
			if (g != null)
			{
				float r = carte.GetFieldLabelWidth(zone);
				Color ce = GetStateColor(nouvel);
				DrawRoundedRect(g, zone,
					actif ? Color.FromArgb(70, ce) : Color.FromArgb((int)(30f + 30f * r), 255, 255, 255),
					actif ? ce : Color.FromArgb(70, 120, 120, 130));
				TextCapture.DrawText(g, lb, Fonts.Petite, zone, actif ? Color.White : BlendColors(Palette2.TexteDiscret, Color.White, r),
					TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
			}
			// Each chip has its own ChipContext, so its callback applies that chip's state value.
			carte.AddFieldZone(zone, puce.ApplyState);
			cx += w + ZoomState.ScaleValue(6);
		}
		// The loop adds height only when a row wraps, so the last row's height is added here.
		carte.Top += touche + ZoomState.ScaleValue(12);

		if (idee.Enfants.Count > 0)
		{
			carte.Top += carte.MeasureLabel(StringResources.GetString8538());
			// Children are sorted by the IdeeFlag key and at most six are drawn. With 9 children,
			// six rows appear, followed by a line carrying the remaining count of 3.
			List<TaskNode> enfants = idee.Enfants.OrderBy(carte.IdeeFlag).ToList();
			foreach (TaskNode enfant in enfants.Take(6))
			{
				ChildRowContext ligne = new ChildRowContext { Holder = carte, Target = enfant };
				carte.Top += carte.DrawLabel(enfant.Titre, GetStateColor(GetNodeState(enfant)), ligne.ActivateIdee);
			}
			if (enfants.Count > 6)
				carte.Top += carte.DrawWrappedText(Translator.Translate(StringResources.GetString8539() + (enfants.Count - 6) + StringResources.GetString6023()), Fonts.Petite, Palette2.TexteDiscret, carte.Left + ZoomState.ScaleValue(14), carte.Top, carte.Width, true);
			carte.Top += ZoomState.ScaleValue(10);
		}

		// Up to three tasks resolved by TasksForIdea are listed. When none resolve but idee.Taches
		// is not empty, an orange notice is shown instead.
		List<Config2> tâches = TasksForIdea(p, idee);
		if (tâches.Count > 0)
		{
			carte.Top += carte.MeasureLabel(tâches.Count == 1 ? StringResources.GetString8541() : StringResources.GetString8540());
			foreach (Config2 t in tâches.Take(3))
			{
				ActionRowContext ligne = new ActionRowContext { Holder = carte, Tache = t };
				carte.Top += carte.DrawLabel(DescribeTask(p, t), Palette2.Bleu, ligne.AssignTache);
			}
			carte.Top += ZoomState.ScaleValue(10);
		}
		else if (idee.Taches.Count > 0)
			carte.Top += carte.DrawWrappedText(Translator.Translate(StringResources.GetString8542()), Fonts.Petite, Palette2.Orange, carte.Left, carte.Top, carte.Width, false) + ZoomState.ScaleValue(10);

		// Lien le plus direct vers l'action : la tâche la plus récente de l'idée.
		carte.derniere = FindLatestTask(p, idee);
		// The label of the main button depends on whether FindLatestTask found a task.
		string lib = Translator.Translate(carte.derniere != null ? StringResources.GetString8544() : StringResources.GetString8543());
		// Button width is the text width plus 32, capped at the card width.
		Rectangle act = new Rectangle(carte.Left, carte.Top, Math.Min(carte.Width, TextRenderer.MeasureText(lib, carte.policeTexte).Width + ZoomState.ScaleValue(32)), ZoomState.ScaleValue(32));
		if (g != null)
		{
			float r = carte.GetFieldLabelWidth(act);
			DrawRoundedRect(g, act, BlendColors(Color.FromArgb(46, 125, 60), Color.FromArgb(60, 150, 75), r), Palette2.Vert);
			TextCapture.DrawText(g, lib, carte.policeTexte, act, Color.White,
				TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
		}
		carte.AddFieldZone(act, carte.Activate);
		carte.Top += act.Height + ZoomState.ScaleValue(8);

		carte.autre = GetExternalProject(p, idee);
		if (carte.autre != null)
		{
			string titreTrouvé = StringResources.GetString8545() + Translator.Translate(StringResources.GetString8546()) + carte.autre.Nom + StringResources.GetString614();
			// The link is single-line with an ellipsis and never wider than the card.
			Rectangle rectTraiter = new Rectangle(carte.Left, carte.Top, Math.Min(carte.Width, TextRenderer.MeasureText(titreTrouvé, carte.policeTexte).Width + ZoomState.ScaleValue(8)), carte.policeTexte.Height + ZoomState.ScaleValue(6));
			if (g != null)
				TextCapture.DrawText(g, titreTrouvé, carte.policeTexte, rectTraiter, BlendColors(Color.FromArgb(150, 185, 240), Color.White, carte.GetFieldLabelWidth(rectTraiter)),
					TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
			carte.AddFieldZone(rectTraiter, carte.RequestProject);
			carte.Top += rectTraiter.Height + ZoomState.ScaleValue(4);
		}
		carte.Top += carte.DrawWrappedText(Translator.Translate(ClicVersMessage ? StringResources.GetString8548() : StringResources.GetString8547()), Fonts.Petite, Color.FromArgb(120, 120, 128), carte.Left, carte.Top, carte.Width, false) + ZoomState.ScaleValue(12);
		return carte.Top - top;
	}

	// Escape doit parvenir à OnKeyDown pour fermer le détail.
	protected override bool IsInputKey(Keys clé) => clé == Keys.Escape || base.IsInputKey(clé);
	protected override void OnKeyDown(KeyEventArgs e)
	{
		// Escape is consumed only while an idea is selected. SelectIdea(null, null) clears the
		// selection.
		if (e.KeyCode == Keys.Escape && choisie != null) { SelectIdea(null, null); e.Handled = true; }
		base.OnKeyDown(e);
	}

	/// <summary>
	/// Returns the list that holds the idea: the root list for a root node, otherwise whatever
	/// ChildrenFinder finds, which may be null.
	/// </summary>
	private static List<TaskNode> GetVisibleNodes(Project p, TaskNode idée)
	{
		if (p.Arbre.Contains(idée)) return p.Arbre;
		return new ChildrenFinder { idee = idée }.FindFirstChildren(p.Arbre);
	}

	// Déplace l'idée dans l'arbre, en mémoire.
	private void MoveNode(Project p, TaskNode idée, TaskNode? vers)
	{
		// The node is removed from its current list before being appended to the target. A null
		// target means the root list, and the target node is added to ouvertes.
		List<TaskNode>? ancien = GetVisibleNodes(p, idée);
		if (ancien == null) return;
		ancien.Remove(idée);
		(vers?.Enfants ?? p.Arbre).Add(idée);
		if (vers != null) ouvertes.Add(vers);
		NotifyModified();
	}

	private int Detail => niveau;
	/// <summary>
	/// The result is the higher of a zoom level and min(niveau, a looser zoom level). Without a
	/// fast gesture at zoom 0.9, the first gives 1 and the second gives min(niveau, 2), so niveau 2
	/// yields 2. During a fast gesture both use 1.3/0.95, so 0.9 yields 0.
	/// </summary>
	private int DetailForZoom(float voyant) => Math.Max(gesteRapide
		? (voyant >= 1.3f ? 2 : voyant >= 0.95f ? 1 : 0)
		: (voyant >= 1.3f ? 2 : voyant >= 0.85f ? 1 : 0),
		Math.Min(niveau, gesteRapide
			? (voyant >= 1.3f ? 2 : voyant >= 0.95f ? 1 : 0)
			: (voyant >= 0.85f ? 2 : voyant >= 0.6f ? 1 : 0)));

	/// <summary>
	/// A non-forward notch clears the history and ends the fast gesture. Notches older than the
	/// double-click window are dropped, so three forward notches inside that window turn on the
	/// fast gesture. The 600 ms reset compares against dernierZoom, which this method does not
	/// update.
	/// </summary>
	private void TrackWheelGesture(bool enAvant)
	{
		DoubleClickWindow fenêtre = new DoubleClickWindow { maintenant = DateTime.Now };
		// Le geste rapide s'éteint dès que le zoom ne bouge plus depuis assez longtemps.
		if ((fenêtre.maintenant - dernierZoom).TotalMilliseconds > 600) gesteRapide = false;
		if (!enAvant)
		{
			cransArriere.Clear();
			gesteRapide = false;
			return;
		}
		cransArriere.RemoveAll(fenêtre.IsOlderThanDoubleClick);
		cransArriere.Add(fenêtre.maintenant);
		if (cransArriere.Count >= 3) gesteRapide = true;
	}

	/// <summary>
	/// Applies zoom and rounds before the ZoomState scaling: 46 at zoom 1.5 becomes 69.
	/// </summary>
	private int ScaleValue(float u) => ZoomState.ScaleValue((int)Math.Round(u * zoom));

	/// <summary>
	/// With no index, a linear search is used. Otherwise a project's map is built once, keeping the
	/// first task for a duplicate id, and is reused as is on later calls.
	/// </summary>
	private static Config2? FindTaskById(Project p, string id)
	{
		// Un seul dictionnaire id → tâche par projet, construit à la première demande.
		if (index == null) return p.Taches.FirstOrDefault(t => t.Id == id);
		if (!index.TryGetValue(p, out Dictionary<string, Config2>? m)) index[p] = m = p.Taches.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
		return m.GetValueOrDefault(id);
	}
	// Une police par corps, reprise à chaque peinture : créer un Font à cette cadence marque le tas de façon visible quand on dessine en continu.
	private static Font GetFont(string nom, float corps)
	{
		(string, float) clé = (nom, MathF.Round(corps * 4) / 4);
		// Sizes are rounded to quarter points, so 10.2 is stored as 10.25, and nearby sizes share
		// one Font.
		if (!polices.TryGetValue(clé, out Font? f)) polices[clé] = f = new Font(nom, clé.Item2);
		return f;
	}
	private string JoinProjectNames()
		=> string.Join(StringResources.GetString296(), (projets() ?? Array.Empty<Project>()).Select(BuildStatusText));
	private static Config2? FindLatestTask(Project p, TaskNode idée)
	{
		// The idea's own tasks win, newest close date first. Only when none of them resolve are
		// the children's tasks searched.
		if (idée == null) return null;
		LatestTaskFinder recherche = new LatestTaskFinder { Projet = p };
		return idée.Taches.Select(recherche.ResolveTache).OfType<Config2>().OrderByDescending(DelegateCache.Instance.GetCloseDate).FirstOrDefault()
			?? idée.Enfants.Select(recherche.ResolveTacheForIdee).OfType<Config2>().OrderByDescending(DelegateCache.Instance.GetCloseDateOrDefault).FirstOrDefault();
	}

	private string GetNodeState(TaskNode idée) => actuelles.Contains(idée) ? StringResources.GetString301() : idée.Etat;
	/// <summary>
	/// Each message is split on a colon. Messages whose pair matches the task id have their second
	/// field parsed, and the largest value is returned. int.MinValue stands for "no match", and
	/// FindSeverity turns it into null.
	/// </summary>
	private static int GetMessageSeverity(TaskNode idée, string idTache)
	{
		SeverityMatch correspondance = new SeverityMatch { idTache = idTache };
		return idée.Messages.Select(DelegateCache.Instance.SplitColon).Where(correspondance.IsTacheIdPair)
			.Select(DelegateCache.Instance.ParseSecondField).DefaultIfEmpty(int.MinValue).Max();
	}
	private static int? FindSeverity(TaskNode idée, Config2 tâche)
	{
		int gravité = GetMessageSeverity(idée, tâche.Id);
		return gravité <= int.MinValue ? null : gravité;
	}
	/// <summary>
	/// For every task accepted by enCours, all roots are searched. The best candidate is chosen by
	/// match, then child count, then the third tuple item, and its whole path is added to
	/// actuelles. This method only adds to that set.
	/// </summary>
	private void MarkActiveBranches(Project p)
	{
		foreach (Config2 b in p.Taches.Where(enCours))
		{
			ActiveBranchFinder recherche = new ActiveBranchFinder { Tache = b };
			ActiveBranchState état = new ActiveBranchState { trouvees = [], ordre = 0 };
			foreach (TaskNode r in p.Arbre)
				recherche.Search(r, [], ref état);
			var (idée, chemin, _) = état.trouvees.OrderByDescending(recherche.MatchesTacheIdee)
				.ThenByDescending(DelegateCache.Instance.CountChildrenList)
				.ThenByDescending(DelegateCache.Instance.GetThirdItem)
				.FirstOrDefault();
			if (idée != null) actuelles.UnionWith(chemin);
		}
	}
	private static void DrawStatusMarker(Graphics g, string état, float cx, float cy, float r)
	{
		Color c = GetStateColor(état);
		// These two states are drawn as outlines, the second with a thicker pen; all others are
		// filled discs.
		bool contour = état == StringResources.GetString355() || état == StringResources.GetString300();
		if (contour)
		{
			using Pen p = new Pen(c, état == StringResources.GetString300() ? 1.9f : 1.6f);
			g.DrawEllipse(p, cx - r, cy - r, 2f * r, 2f * r);
		}
		else
		{
			// The halo's radius is 3 larger than the disc's, with alpha 70 for the active state
			// and 40 for the rest.
			using (SolidBrush seul = new SolidBrush(Color.FromArgb(état == StringResources.GetString301() ? 70 : 40, c)))
				g.FillEllipse(seul, cx - r - 3f, cy - r - 3f, 2f * r + 6f, 2f * r + 6f);
			using (SolidBrush plein = new SolidBrush(c)) g.FillEllipse(plein, cx - r, cy - r, 2f * r, 2f * r);
			// The check mark is drawn only for this state and when r is at least 3.4. Its stroke
			// width is max(1.2, r / 3.2).
			if (état == StringResources.GetString295() && r >= 3.4f)
			{
				using Pen trait = new Pen(Color.FromArgb(30, 30, 30), Math.Max(1.2f, r / 3.2f))
					{ StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
				g.DrawLines(trait, [new PointF(cx - r * 0.45f, cy + r * 0.02f), new PointF(cx - r * 0.1f, cy + r * 0.4f), new PointF(cx + r * 0.5f, cy - r * 0.35f)]);
			}
		}
	}
	/// <summary>
	/// Any state not matched here, including an empty one, falls through to VertFait.
	/// </summary>
	private static Color GetStateColor(string état) => état == StringResources.GetString301() ? BleuActif : état == StringResources.GetString300() ? Palette2.Orange : état == StringResources.GetString355() ? Palette2.Gris : état == StringResources.GetString299() ? Palette2.Rouge : VertFait;

	/// <summary>
	/// Lowercases the text, decomposes it to FormD and drops combining marks so accented letters
	/// lose their accents, then maps each remaining character through ToLetterOrSpace. The same
	/// separator is added at both ends, so words can later be matched with that separator on both
	/// sides.
	/// </summary>
	private static string NormalizeText(string texte)
		=> StringResources.GetString197()
			+ new string(texte.ToLowerInvariant().Normalize(NormalizationForm.FormD)
				.Where(DelegateCache.Instance.IsNotCombiningMark)
				.Select(DelegateCache.Instance.ToLetterOrSpace).ToArray())
			+ StringResources.GetString197();

	private Project? GetExternalProject(Project p, TaskNode idée)
	{
		// The whole cache is emptied once more than ten seconds have passed since the last clear.
		if ((DateTime.Now - externesLe).TotalSeconds > 10)
		{
			externes.Clear();
			externesLe = DateTime.Now;
		}
		string clé = $"{idée.Titre}{StringResources.GetString296()}{idée.Court}{StringResources.GetString296()}{idée.Resume}";
		// A cached entry is reused only if the title, short text and summary still form the same
		// key.
		if (externes.TryGetValue(idée, out (string, Project) connu) && connu.Item1 == clé)
			return connu.Item2;
		Project? trouvé = FindExternalProject(p, idée);
		// Null results are cached as well, so a miss is not recomputed until the key changes or
		// the cache is cleared.
		externes[idée] = (clé, trouvé);
		return trouvé;
	}
	private Project? FindExternalProject(Project p, TaskNode idée)
	{
		OpenTabFilter filtre = new OpenTabFilter { Projet = p };
		string texte = NormalizeText($"{idée.Titre}{StringResources.GetString197()}{idée.Court}{StringResources.GetString197()}{idée.Resume}");
		List<Project> candidats = (tous() ?? Array.Empty<Project>()).Where(filtre.IsOtherOpenTab).ToList();
		HashSet<Project> liés = ProjectLinker.FindRelatedProjects(filtre.Projet, tous() ?? Array.Empty<Project>()).ToHashSet();
		foreach (Project candidat in candidats)
		{
			CandidateProject courant = new CandidateProject { autre = candidat };
			ElsewhereFilter ailleurs = new ElsewhereFilter();
			string nom = NormalizeText(courant.autre.Nom);
			// Rule one: the candidate's normalized name must have at least 3 characters after
			// trimming, differ from the current project's name, and appear in the idea text.
			if (nom.Trim().Length >= 3 && nom.Trim() != NormalizeText(filtre.Projet.Nom).Trim() && texte.Contains(nom))
				return courant.autre;
			// Rule two, for related projects only: the first word of the candidate's name accepted
			// by IsElsewhereWord, checked against the current project's name and the other
			// candidates' names, must appear as a whole word. The first candidate in list order
			// that passes either rule wins.
			if (liés.Contains(courant.autre))
			{
				ailleurs.ailleurs = NormalizeText(filtre.Projet.Nom) + string.Join(StringResources.GetString197(), candidats.Where(courant.IsNotOtherProjet).Select(DelegateCache.Instance.GetNormalizedName));
				string? mot = nom.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(ailleurs.IsElsewhereWord);
				if (mot != null && texte.Contains(StringResources.GetString197() + mot + StringResources.GetString197()))
					return courant.autre;
			}
		}
		return null;
	}
	private static Config2? BestMatchingTask(Project p, TaskNode idée)
	{
		// Builds a lowercase word set from the title and summary, split on spaces and punctuation
		// and filtered by IsAtLeastFourChars. The top-scored visible task is chosen by exchange
		// count, then by exchange close date.
		ConsigneScorer score = new ConsigneScorer
		{
			mots = (idée.Titre + StringResources.GetString197() + idée.Resume).ToLowerInvariant()
				.Split(new char[] { ' ', ',', '.', ':', '\'', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
				.Where(DelegateCache.Instance.IsAtLeastFourChars).ToHashSet()
		};
		return p.TachesVisibles.Select(score.ScoreTache)
			.OrderByDescending(DelegateCache.Instance.GetExchangeCount)
			.ThenByDescending(DelegateCache.Instance.GetExchangeCloseDate)
			.Select(DelegateCache.Instance.GetFirstExchange)
			.FirstOrDefault();
	}

	public bool EnMouvement => fluide.Enabled || glisse || fondu != null;
	private bool Libre => forme == StringResources.GetString1537();
	private static int Haut => ZoomState.ScaleValue(32);
	/// <summary>
	/// Measures the widest root label and, at detail 1 and above, the widest child label. Fonts
	/// shrink with zoom down to floors of 7.5 and 7 points. Before DPI scaling at zoom 1, a widest
	/// label of 400 gives 2 * (400 + 12) = 824, which falls inside the 700 to 2100 clamp.
	/// </summary>
	private int LargeurCarte
	{
		get
		{
			int largeur = 0;
			Font titre = GetFont(StringResources.GetString164(), Math.Max(7.5f, 10f * zoom));
			Font petit = GetFont(StringResources.GetString162(), Math.Max(7f, 9f * zoom));
			foreach (Project p in projets() ?? Array.Empty<Project>())
			{
				foreach (TaskNode idée in p.Arbre)
				{
					// At detail 0 the short text is measured; otherwise the full title is.
					string texte = (Detail == 0 ? idée.Court : idée.Titre) + StringResources.GetString8549() + idée.Enfants.Count;
					largeur = Math.Max(largeur, TextRenderer.MeasureText(texte, titre).Width + ScaleValue(46f));
					if (Detail >= 1)
						foreach (TaskNode enfant in idée.Enfants)
							largeur = Math.Max(largeur, TextRenderer.MeasureText(enfant.Titre, petit).Width + ScaleValue(66f));
				}
			}
			return Math.Clamp(2 * (largeur + ScaleValue(12f)), ScaleValue(700f), ScaleValue(2100f));
		}
	}

	protected override void OnInvalidated(InvalidateEventArgs e)
	{
		// Invalidations count as stale except when vueSeule or redimension is set.
		if (!vueSeule && !redimension) perime = true;
		base.OnInvalidated(e);
	}

	private void ScheduleRedraw(bool libreSeulement)
	{
		// Nothing to do when a cached render exists that is at least as tall as the control and
		// the request applies to the current layout.
		if (rendu != null && (Libre || !libreSeulement) && Height <= rendu.Height) return;
		// Outside a move, the view is marked stale at once. During a move, one subscription to
		// Reprise defers the redraw, and refaireApresGeste blocks duplicate subscriptions.
		if (!FreezeMonitor.EnDeplacement)
		{
			perime = true;
			return;
		}
		if (refaireApresGeste) return;
		refaireApresGeste = true;
		FreezeMonitor.Reprise += OnResumeRedraw;
	}

	private void OnResumeRedraw()
	{
		// Unsubscribing first makes the handler fire once. The disposal check avoids invalidating
		// a disposed control.
		FreezeMonitor.Reprise -= OnResumeRedraw;
		refaireApresGeste = false;
		if (IsDisposed) return;
		perime = true;
		Invalidate();
	}
}
