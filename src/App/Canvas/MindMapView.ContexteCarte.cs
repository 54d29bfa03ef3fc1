/*
 * Holds the small helper objects that MindMapView nested types hand to LINQ queries, events and
 * deferred drawing: hit-target predicates over (rectangle, project, node, action) tuples, task
 * lookups, state checks and scorers. SectionPainter, BranchContext and CardContext work out row
 * layout first. They add a draw closure to a shared dessins list instead of painting at once, and
 * register clickable rectangles in the owner's cibles list. A running Top field moves down by each
 * row's height, so successive rows stack vertically and their order depends on the call order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Animation;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Canvas;

internal sealed partial class MindMapView : Control, IPaintable
{
	private sealed partial class CardContext
	{
		/// <summary>
		/// Lays out and optionally paints a label row and returns its height, which is at least 24
		/// scaled units or the font height plus 6. For example, with unscaled values and a 20-pixel
		/// font, it is max(24, 26) = 26. The clickable zone reaches 6 scaled units beyond Left on
		/// each side.
		/// </summary>
		internal int DrawLabel(string texte, Color couleur, Action action)
		{
			int hauteur = Math.Max(ZoomState.ScaleValue(24), policeTexte.Height + ZoomState.ScaleValue(6));
			Rectangle zone = new Rectangle(Left - ZoomState.ScaleValue(6), Top, Width + ZoomState.ScaleValue(12), hauteur);
			// With no Graphics the call only measures. The zone is still registered and the height
			// still returned, so a layout pass and a paint pass give the same hit areas.
			if (Graphics != null)
			{
				// The hover strength sets the overlay alpha as 40 times survol, so 0.5 gives alpha
				// 20. Values at or below 0.01 skip the overlay entirely.
				float survol = GetFieldLabelWidth(zone);
				if (survol > 0.01f)
					DrawRoundedRect(Graphics, zone, Color.FromArgb((int)(40f * survol), Color.White), null);
				using (SolidBrush pinceau = new SolidBrush(couleur))
				{
					// Draws a 6-unit dot at Left plus 2, centred vertically: its top is half the
					// row height minus 3.
					Graphics.FillEllipse(pinceau, Left + ZoomState.ScaleValue(2), Top + hauteur / 2 - ZoomState.ScaleValue(3), ZoomState.ScaleValue(6), ZoomState.ScaleValue(6));
				}
				// The text starts 14 units right of Left to clear the dot, and its colour blends
				// from grey toward white as hover strength rises.
				TextCapture.DrawText(Graphics, texte, policeTexte, new Rectangle(Left + ZoomState.ScaleValue(14), Top, Width - ZoomState.ScaleValue(14), hauteur), BlendColors(Color.FromArgb(215, 215, 220), Color.White, survol), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			}
			AddFieldZone(zone, action);
			return hauteur;
		}

		/// <summary>
		/// Returns the wrapped text height reported by DrawWrappedText for the translated text,
		/// plus 2 scaled units of spacing.
		/// </summary>
		internal int MeasureLabel(string texte)
			=> DrawWrappedText(Translator.Translate(texte), policeTitreSection, Palette2.TexteDiscret, Left, Top, Width, true) + ZoomState.ScaleValue(2);

		internal void ResetSelection()
			=> Owner.SelectIdea(null, null);

		/// <summary>
		/// True only when noeud is the direct parent of idee; deeper ancestors do not count.
		/// </summary>
		internal bool HasChildIdee(TaskNode noeud)
			=> noeud.Enfants.Contains(idee);

		/// <summary>
		/// Ordinal string equality against two resource state strings; any other state, including
		/// null, gives false.
		/// </summary>
		internal bool IsDoneEtat(TaskNode noeud)
		{
			string etat = Owner.GetNodeState(noeud);
			return etat == StringResources.GetString295() || etat == StringResources.Dv();
		}

		/// <summary>
		/// Turns the owner's all-descendants-done check into 1 or 0.
		/// </summary>
		internal int IdeeFlag(TaskNode noeud)
			=> Owner.AllDescendantsDone(noeud) ? 1 : 0;

		/// <summary>
		/// A remembered task takes priority. Only when derniere is null is the no-task event
		/// raised, and that does nothing if no handler is attached.
		/// </summary>
		internal void Activate()
		{
			if (derniere != null)
			{
				Owner.NotifyTaskChosen(Projet, derniere, FindSeverity(idee, derniere));
				return;
			}
			Owner.IdeeSansTache?.Invoke(Projet, idee);
		}

		internal void RequestProject()
			=> Owner.ProjetDemande?.Invoke(autre, BestMatchingTask(autre, idee));
	}

	private sealed class ChipContext
	{
		/// <summary>
		/// State string that ApplyState writes onto the card's idea.
		/// </summary>
		public string nouvel;
		public CardContext ParentHolder;

		/// <summary>
		/// Sets the child state before recomputing the parent, so the parent check sees the new
		/// value. The parent gets GetString301 if any child is active. Otherwise it gets
		/// GetString295 if every child is pending or done, and if neither holds it keeps its state.
		/// An empty child list makes All true, so it yields GetString295.
		/// </summary>
		internal void ApplyState()
		{
			ParentHolder.idee.Etat = nouvel;
			if (ParentHolder.parent != null)
			{
				ParentHolder.parent.Etat = ParentHolder.parent.Enfants.Any(ParentHolder.Owner.IsActive) ? StringResources.GetString301()
					: ParentHolder.parent.Enfants.All(ParentHolder.Owner.IsPendingOrDone) ? StringResources.GetString295()
					: ParentHolder.parent.Etat;
			}
			ParentHolder.Owner.NotifyModified();
		}
	}

	private sealed class ChildRowContext
	{
		public TaskNode Target;
		public CardContext Holder;

		internal void ActivateIdee()
			=> Holder.Owner.SelectIdea(Holder.Projet, Target);
	}

	private sealed class ActionRowContext
	{
		public Config2 Tache;
		public CardContext Holder;

		internal void AssignTache()
			=> Holder.Owner.NotifyTaskChosen(Holder.Projet, Tache, FindSeverity(Holder.idee, Tache));
	}

	private sealed class ChildrenFinder
	{
		public TaskNode idee;

		/// <summary>
		/// Depth-first search returning the first child list that directly contains idee, or null
		/// if none does. Select is lazy, so the search stops at the first hit.
		/// </summary>
		internal List<TaskNode> FindFirstChildren(IEnumerable<TaskNode> noeuds)
			=> noeuds.Select(FindChildren).FirstOrDefault(enfants => enfants != null);

		/// <summary>
		/// Returns the node's own Enfants list rather than a copy, so callers that change it change
		/// the tree.
		/// </summary>
		internal List<TaskNode> FindChildren(TaskNode noeud)
		{
			if (!noeud.Enfants.Contains(idee))
				return FindFirstChildren(noeud.Enfants);
			return noeud.Enfants;
		}
	}

	private sealed class DoubleClickWindow
	{
		public DateTime maintenant;

		/// <summary>
		/// Strictly greater than 600 ms: exactly 600 ms apart counts as recent, and a moment later
		/// than maintenant gives a negative span and false.
		/// </summary>
		internal bool IsOlderThanDoubleClick(DateTime moment)
			=> (maintenant - moment).TotalMilliseconds > 600d;
	}

	private sealed class TacheIdMatcher
	{
		public string Id;

		internal bool MatchesTache(Config2 tache)
			=> tache.Id == Id;
	}

	private sealed class LatestTaskFinder
	{
		public Project Projet;

		internal Config2 ResolveTache(string id)
			=> FindTaskById(Projet, id);

		internal Config2 ResolveTacheForIdee(TaskNode idee)
			=> FindLatestTask(Projet, idee);
	}

	private sealed class SeverityMatch
	{
		public string idTache;

		/// <summary>
		/// Accepts exactly two parts whose first equals idTache and whose second parses as an int.
		/// With idTache "a", ["a","3"] passes but ["a","x"] and ["a","3","1"] fail.
		/// </summary>
		internal bool IsTacheIdPair(string[] parties)
			=> parties.Length == 2 && parties[0] == idTache && int.TryParse(parties[1], out _);
	}

	private sealed class ActiveBranchFinder
	{
		public Config2 Tache;

		/// <summary>
		/// Pre-order walk. Each node gets a fresh copy of the path plus itself, so sibling branches
		/// never share a path list. ordre rises once per visited node whether or not it matches,
		/// which gives a global visit index. For a matching root with children A and matching B,
		/// the matches get indices 0 and 2. It is passed by ref so every recursion level shares the
		/// counter and the results.
		/// </summary>
		internal void Search(TaskNode noeud, List<TaskNode> chemin, ref ActiveBranchState etat)
		{
			List<TaskNode> suite = new List<TaskNode>(chemin) { noeud };
			if (noeud.Taches.Contains(Tache.Id))
				etat.trouvees.Add((noeud, suite, etat.ordre));
			etat.ordre++;
			foreach (TaskNode enfant in noeud.Enfants)
				Search(enfant, suite, ref etat);
		}

		/// <summary>
		/// Rates a found match by the message severity of its node for this task.
		/// </summary>
		internal int MatchesTacheIdee((TaskNode, List<TaskNode>, int) trouvee)
			=> GetMessageSeverity(trouvee.Item1, Tache.Id);
	}

	private sealed class OpenTabFilter
	{
		public Project Projet;

		/// <summary>
		/// Excludes the current project by reference, not by equality, and also excludes any
		/// project whose tab is closed.
		/// </summary>
		internal bool IsOtherOpenTab(Project projet)
			=> !ReferenceEquals(projet, Projet) && !projet.OngletFerme;
	}

	private sealed class CandidateProject
	{
		public Project autre;

		internal bool IsNotOtherProjet(Project projet)
			=> !ReferenceEquals(projet, autre);
	}

	private sealed class ElsewhereFilter
	{
		public string ailleurs;

		/// <summary>
		/// Words under 4 characters are dropped. A longer word is kept only when ailleurs lacks it
		/// wrapped on both sides by the same resource string, which avoids matches on a fragment of
		/// a longer entry.
		/// </summary>
		internal bool IsElsewhereWord(string mot)
			=> mot.Length >= 4 && !ailleurs.Contains(StringResources.GetString197() + mot + StringResources.GetString197());
	}

	private sealed class ConsigneScorer
	{
		public HashSet<string> mots;

		/// <summary>
		/// The score counts distinct words found anywhere in the instruction text, ignoring case.
		/// For example, {"plan","draft"} against "Draft the PLAN" scores 2. The set never counts a
		/// repeated word twice.
		/// </summary>
		internal (Config2, int) ScoreTache(Config2 tache)
		{
			ConsigneMatcher matcher = new ConsigneMatcher();
			matcher.Tache = tache;
			return (matcher.Tache, mots.Count(matcher.ConsigneContains));
		}
	}

	private sealed class ConsigneMatcher
	{
		public Config2 Tache;

		internal bool ConsigneContains(string mot)
			=> Tache.Consigne.Contains(mot, StringComparison.OrdinalIgnoreCase);
	}

	private sealed class CibleIdeeMatcher
	{
		public TaskNode idee;

		/// <summary>
		/// The null action picks the idea's main row target, not its action chip.
		/// </summary>
		internal bool MatchesIdeeTarget((Rectangle, Project, TaskNode, Action) cible)
			=> ReferenceEquals(cible.Item3, idee) && cible.Item4 == null;
	}

	private sealed class ClosestTargetFinder
	{
		public PointF dans;

		/// <summary>
		/// Returns 0 for targets containing the rounded point, so an ascending sort puts them
		/// before the others.
		/// </summary>
		internal int ContainsPointOrder((Rectangle, Project, TaskNode, Action) cible)
			=> !cible.Item1.Contains(Point.Round(dans)) ? 1 : 0;

		/// <summary>
		/// Squared distance from the point to the target centre, for example centre (10,10) to
		/// point (13,14) gives 9 + 16 = 25. Skipping the square root keeps the same ordering.
		/// </summary>
		internal double DistanceToCenter((Rectangle, Project, TaskNode, Action) cible)
			=> Math.Pow(cible.Item1.X + cible.Item1.Width / 2f - dans.X, 2d) + Math.Pow(cible.Item1.Y + cible.Item1.Height / 2f - dans.Y, 2d);
	}

	private sealed class ClickedIdeaHolder
	{
		public (TaskNode, DateTime) Item;

		/// <summary>
		/// Unlike the other node matchers, this one also accepts targets with an action, so chips
		/// of the clicked idea match too.
		/// </summary>
		internal bool MatchesItem((Rectangle, Project, TaskNode, Action) cible)
			=> ReferenceEquals(cible.Item3, Item.Item1);
	}

	private sealed class ActionlessIdeeMatcher
	{
		public TaskNode idee;

		internal bool MatchesActionlessIdee((Rectangle, Project, TaskNode, Action) cible)
			=> ReferenceEquals(cible.Item3, idee) && cible.Item4 == null;
	}

	private sealed class HoverIdeaHolder
	{
		public TaskNode regardee;

		internal bool MatchesRegardee((Rectangle, Project, TaskNode, Action) cible)
			=> ReferenceEquals(cible.Item3, regardee) && cible.Item4 == null;
	}

	private sealed class DoubleClickContext
	{
		public MindMapView Planning;
		public MouseEventArgs MouseArgs;

		/// <summary>
		/// The mouse location is in screen space and is converted to canvas space before the
		/// rectangle test.
		/// </summary>
		internal bool HitsMouse((Rectangle, Project, TaskNode, Action) cible)
			=> cible.Item1.Contains(Planning.ScreenToCanvas(MouseArgs.Location));

		internal bool HitsMouseAlt((Rectangle, Project, TaskNode, Action) cible)
			=> cible.Item1.Contains(Planning.ScreenToCanvas(MouseArgs.Location));
	}

	private sealed class HoverContext
	{
		public Point Point;
		public MindMapView Planning;

		/// <summary>
		/// Plain zones are tested against the point as given. The four-part targets below are
		/// tested after conversion to canvas space.
		/// </summary>
		internal bool HitsPoint((Rectangle, Action) zone)
			=> zone.Item1.Contains(Point);

		internal bool HitsPoint((Rectangle, Project, TaskNode, Action) cible)
			=> cible.Item1.Contains(Planning.ScreenToCanvas(Point));
	}

	private sealed class ProjetTacheLookup
	{
		public Project projet;

		internal Config2 LookupTache(string id)
			=> FindTaskById(projet, id);
	}

	private sealed class ClickContext
	{
		public MouseEventArgs MouseArgs;
		public MindMapView Planning;
		public Point Here;

		/// <summary>
		/// Zones use the raw mouse location, while targets use Here, which the caller supplies.
		/// </summary>
		internal bool HitsHere((Rectangle, Action) zone)
			=> zone.Item1.Contains(MouseArgs.Location);

		internal bool HitsHere((Rectangle, Project, TaskNode, Action) cible)
			=> cible.Item1.Contains(Here);
	}

	private sealed class ClickHandler
	{
		public string Tache;
		public ClickContext Tester;

		/// <summary>
		/// Matches the EventHandler signature, so it can be attached as a click handler that
		/// applies the captured shape name.
		/// </summary>
		internal void HandleClick(object sender, EventArgs e)
			=> Tester.Planning.ApplyShape(Tache);
	}

	private sealed class HoverContext2
	{
		public TaskNode survolee;
		public Func<(Project, TaskNode, Rectangle, string), bool> Filter;

		internal bool MatchesHover((Project, TaskNode, Rectangle, string) item)
			=> ReferenceEquals(item.Item2, survolee);
	}

	private sealed class IdeeFreeTargetMatcher
	{
		public TaskNode idee;

		internal bool MatchesFreeIdee((Rectangle, Project, TaskNode, Action) cible)
			=> ReferenceEquals(cible.Item3, idee) && cible.Item4 == null;
	}

	private sealed class ProjectFilter
	{
		public Project projet;

		/// <summary>
		/// A project-level target is one that carries neither a node nor an action.
		/// </summary>
		internal bool MatchesProjetTarget((Rectangle, Project, TaskNode, Action) cible)
			=> ReferenceEquals(cible.Item2, projet) && cible.Item3 == null && cible.Item4 == null;
	}

	private sealed class EtatActions
	{
		public MindMapView Planning;
		public Project Projet;

		internal void Refaire()
			=> Planning.RefaireDemande?.Invoke(Projet);

		/// <summary>
		/// The three checks compare against three different resource state strings with ordinal
		/// equality.
		/// </summary>
		internal bool IsEtatCr(TaskNode noeud)
			=> Planning.GetNodeState(noeud) == StringResources.GetString295();

		internal bool IsEtatCu(TaskNode noeud)
			=> Planning.GetNodeState(noeud) == StringResources.GetString301();

		internal bool IsEtatCU(TaskNode noeud)
			=> Planning.GetNodeState(noeud) == StringResources.GetString300();
	}

	private sealed class ProjectDateFinder
	{
		public Project Projet;
		public Func<string, Config2> Lookup;

		internal Config2 FindTache(string id)
			=> FindTaskById(Projet, id);
	}

	private sealed class SectionPainter
	{
		public MindMapView Planning;
		public Project Projet;
		/// <summary>
		/// Pairs of a row's idea and its branch; counts and filters in this painter work over this
		/// list.
		/// </summary>
		public List<(TaskNode, TaskNode)> restent;
		public Graphics Graphics;
		public string titre;
		public Font policeTitre;
		public int Left;
		public int yTitre;
		public int droite;
		public int hTitre;
		public List<(string, string)> comptes;
		public Font policeIdee;
		/// <summary>
		/// Running y cursor that each row-adding method moves down by the height it used.
		/// </summary>
		public int Top;
		/// <summary>
		/// Deferred draw actions, run after layout in insertion order.
		/// </summary>
		public List<Action> dessins;

		/// <summary>
		/// True when the row state is any of three resource states.
		/// </summary>
		internal bool BuildCompte((TaskNode, TaskNode) ligne)
		{
			string etat = Planning.GetNodeState(ligne.Item1);
			return etat == StringResources.GetString301() || etat == StringResources.GetString300() || etat == StringResources.GetString299();
		}

		/// <summary>
		/// Sort key where GetString301 comes first (0), GetString299 second (1) and every other
		/// state last (2).
		/// </summary>
		internal int RowOrder((TaskNode, TaskNode) ligne)
		{
			string etat = Planning.GetNodeState(ligne.Item1);
			if (etat == StringResources.GetString301())
				return 0;
			if (etat == StringResources.GetString299())
				return 1;
			return 2;
		}

		/// <summary>
		/// A row with no recorded activity maps to the earliest possible date, so it sorts as the
		/// oldest.
		/// </summary>
		internal DateTimeOffset RowDate((TaskNode, TaskNode) ligne)
			=> LatestActivity(Projet, ligne.Item1) ?? DateTimeOffset.MinValue;

		/// <summary>
		/// Only rows in state GetString295 with activity strictly inside the last 7 days qualify: 6
		/// days ago gives true, 8 days ago gives false, and no date gives false.
		/// </summary>
		internal bool IsRecent((TaskNode, TaskNode) ligne)
		{
			if (Planning.GetNodeState(ligne.Item1) == StringResources.GetString295())
			{
				DateTimeOffset? date = LatestActivity(Projet, ligne.Item1);
				if (date.HasValue)
					return date.Value > DateTimeOffset.Now.AddDays(-7d);
			}
			return false;
		}

		internal DateTimeOffset? RowNullableDate((TaskNode, TaskNode) ligne)
			=> LatestActivity(Projet, ligne.Item1);

		/// <summary>
		/// Yields the state key with a label made of the count of matching rows, the separator
		/// string and the translated name. Three matching rows give "3", the separator, then the
		/// name.
		/// </summary>
		internal (string, string) BuildCompte((string, string) compte)
		{
			SectionEtatMatcher matcher = new SectionEtatMatcher();
			matcher.Section = this;
			matcher.Etat = compte;
			return (matcher.Etat.Item1, $"{restent.Count(matcher.MatchesEtat)}{StringResources.GetString197()}{Translator.Translate(matcher.Etat.Item2)}");
		}

		internal void DrawHeader()
		{
			// The title turns a translucent green when no rows remain.
			TextCapture.DrawText(Graphics, titre, policeTitre, new Rectangle(Left, yTitre, droite - Left, hTitre), restent.Count == 0 ? Color.FromArgb(170, Palette2.Vert) : Palette2.Texte, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			// Counters begin 14 scaled units after the measured title width.
			int x = Left + TextRenderer.MeasureText(titre, policeTitre).Width + Planning.ScaleValue(14f);
			foreach ((string etat, string libelle) in comptes)
			{
				// Each counter puts a 3.5-unit marker centred 3.5 past x, puts text 10 past x,
				// then moves x by 10 plus the text width plus 14.
				DrawStatusMarker(Graphics, etat, x + Planning.ScaleValue(3.5f), yTitre + hTitre / 2f, Planning.ScaleValue(3.5f));
				int largeur = TextRenderer.MeasureText(libelle, Fonts.Petite).Width;
				TextCapture.DrawText(Graphics, libelle, Fonts.Petite, new Rectangle(x + Planning.ScaleValue(10f), yTitre, largeur + 4, hTitre), Palette2.TexteDiscret, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
				x += Planning.ScaleValue(10f) + largeur + Planning.ScaleValue(14f);
			}
		}

		/// <summary>
		/// Computes the row geometry now and defers painting. It registers the row as a target with
		/// a null action and, when action is set, the chip as a second target that runs Run.
		/// </summary>
		internal void DrawIdeeRow(TaskNode idee, TaskNode branche, bool action)
		{
			IdeeRow ligne = new IdeeRow();
			ligne.Section = this;
			ligne.idee = idee;
			ligne.action = action;
			ligne.etat = Planning.GetNodeState(ligne.idee);
			ligne.Height = Math.Max(Planning.ScaleValue(22f), policeIdee.Height + Planning.ScaleValue(6f));
			ligne.Top = Top;
			ligne.tache = FindLatestTask(Projet, ligne.idee);
			// The resume label applies only when a latest task exists and the idea is in state
			// GetString301; otherwise the other label is used.
			ligne.reprendre = ligne.tache != null && ligne.etat == StringResources.GetString301();
			ligne.libelle = Translator.Translate(ligne.reprendre ? StringResources.Cgd() : StringResources.bis());
			// Without an action the chip is zero wide and the row zone is not shortened.
			int largeurPastille = ligne.action ? TextRenderer.MeasureText(ligne.libelle, Fonts.Petite).Width + Planning.ScaleValue(16f) : 0;
			int hauteurPastille = Fonts.Petite.Height + Planning.ScaleValue(4f);
			// The chip is right-aligned to droite and centred vertically in the row.
			ligne.zonePastille = new Rectangle(droite - largeurPastille, ligne.Top + (ligne.Height - hauteurPastille) / 2, largeurPastille, hauteurPastille);
			// With an action the row zone ends the chip width plus 6 before droite, so the row and
			// chip targets do not overlap.
			ligne.zone = new Rectangle(Left - Planning.ScaleValue(6f), ligne.Top, droite - Left + Planning.ScaleValue(6f) - (ligne.action ? largeurPastille + Planning.ScaleValue(6f) : 0), ligne.Height);
			// A missing branch stores GetString138, which Draw treats as a marker for not painting
			// a branch name.
			ligne.nomBranche = branche == null ? StringResources.GetString138() : branche.Court;
			dessins.Add(ligne.Draw);
			Planning.cibles.Add((ligne.zone, Projet, ligne.idee, null));
			if (ligne.action)
				Planning.cibles.Add((ligne.zonePastille, Projet, ligne.idee, ligne.Run));
			Top += ligne.Height;
		}

		internal void DrawTexteLabel(string texte, Action action)
		{
			TexteLabel label = new TexteLabel();
			label.Section = this;
			label.texte = texte;
			int hauteur = Math.Max(Planning.ScaleValue(20f), Fonts.Petite.Height + Planning.ScaleValue(6f));
			// The label width follows its measured text plus 20 scaled units, not the section
			// width.
			label.zone = new Rectangle(Left - Planning.ScaleValue(6f), Top, TextRenderer.MeasureText(label.texte, Fonts.Petite).Width + Planning.ScaleValue(20f), hauteur);
			dessins.Add(label.Draw);
			// A null node means clicks on this target carry only the given action.
			Planning.cibles.Add((label.zone, Projet, null, action));
			Top += hauteur;
		}

		/// <summary>
		/// Flips the flag and invalidates so the next paint uses the new value.
		/// </summary>
		internal void ToggleResteTout()
		{
			Planning.resteTout = !Planning.resteTout;
			Planning.Invalidate();
		}

		internal void ToggleSemaine()
		{
			Planning.semaineMontree = !Planning.semaineMontree;
			Planning.Invalidate();
		}
	}

	private sealed class ChildPairWalker
	{
		public TaskNode Branche;

		internal (TaskNode, TaskNode) BuildPair(TaskNode noeud)
			=> (noeud, Branche);
	}

	private sealed class SectionEtatMatcher
	{
		public (string, string) Etat;
		public SectionPainter Section;

		internal bool MatchesEtat((TaskNode, TaskNode) ligne)
			=> Section.Planning.GetNodeState(ligne.Item1) == Etat.Item1;
	}

	private sealed class IdeeRow
	{
		public TaskNode idee;
		public Rectangle zone;
		public string etat;
		public int Top;
		public int Height;
		public string nomBranche;
		public bool action;
		public Rectangle zonePastille;
		public bool reprendre;
		public string libelle;
		public Config2 tache;
		public SectionPainter Section;

		/// <summary>
		/// Paints from geometry fixed in DrawIdeeRow, using the hover strength at paint time.
		/// </summary>
		internal void Draw()
		{
			MindMapView planning = Section.Planning;
			float survol = planning.GetSparkle(idee);
			if (survol > 0.01f)
				DrawRoundedRect(Section.Graphics, zone, Color.FromArgb((int)(30f * survol), Color.White), null);
			planning.DrawNodeLabel(Section.Graphics, idee, etat, Section.Left + planning.ScaleValue(4f), Top + Height / 2f, planning.ScaleValue(4f));
			// The branch name takes its measured width plus 4, capped at 170 scaled units, or
			// nothing when it is the marker string.
			int largeurBranche = nomBranche == StringResources.GetString138() ? 0 : Math.Min(planning.ScaleValue(170f), TextRenderer.MeasureText(nomBranche, Fonts.Petite).Width + 4);
			// The title takes its measured width unless the room left after the dot, branch name
			// and a 10-unit gap is smaller. For example, 300 of room against a 120-wide title
			// gives 124.
			int largeurTitre = Math.Min(zone.Right - Section.Left - planning.ScaleValue(16f) - largeurBranche - planning.ScaleValue(10f), TextRenderer.MeasureText(idee.Titre, Section.policeIdee).Width + 4);
			TextCapture.DrawText(Section.Graphics, idee.Titre, Section.policeIdee, new Rectangle(Section.Left + planning.ScaleValue(14f), Top, largeurTitre, Height), BlendColors(Color.FromArgb(220, 220, 224), Color.White, survol * 0.3f), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			if (nomBranche != StringResources.GetString138())
				TextCapture.DrawText(Section.Graphics, nomBranche, Fonts.Petite, new Rectangle(Section.Left + planning.ScaleValue(14f) + largeurTitre + planning.ScaleValue(10f), Top, largeurBranche, Height), Color.FromArgb(125, 125, 135), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			if (!action)
				return;
			// The chip colour signals the choice made at layout: bluish for resume, greenish
			// otherwise.
			DrawRoundedRect(Section.Graphics, zonePastille, reprendre ? Color.FromArgb(38, 60, 92) : Color.FromArgb(36, 70, 44), reprendre ? Color.FromArgb(150, Palette2.Bleu) : Color.FromArgb(150, Palette2.Vert));
			TextCapture.DrawText(Section.Graphics, libelle, Fonts.Petite, zonePastille, Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
		}

		/// <summary>
		/// Resumes the remembered task only when reprendre was set at layout and the task exists;
		/// otherwise it raises the no-task event, if it has a handler.
		/// </summary>
		internal void Run()
		{
			if (reprendre && tache != null)
			{
				Section.Planning.NotifyTaskChosen(Section.Projet, tache, FindSeverity(idee, tache));
				return;
			}
			Section.Planning.IdeeSansTache?.Invoke(Section.Projet, idee);
		}
	}

	private sealed class TexteLabel
	{
		public Rectangle zone;
		public string texte;
		public SectionPainter Section;

		internal void Draw()
		{
			// The overlay alpha is 30 times the hover strength, and the text blends halfway as far
			// toward white.
			float survol = Section.Planning.GetSparkle(zone);
			if (survol > 0.01f)
				DrawRoundedRect(Section.Graphics, zone, Color.FromArgb((int)(30f * survol), Color.White), null);
			Rectangle zoneTexte = zone;
			// The text starts 6 scaled units inside the zone's left edge.
			zoneTexte.X = zone.X + Section.Planning.ScaleValue(6f);
			TextCapture.DrawText(Section.Graphics, texte, Fonts.Petite, zoneTexte, BlendColors(Palette2.TexteDiscret, Color.White, survol * 0.5f), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
		}
	}

	private sealed class DividerPainter
	{
		public int yTrait;
		public SectionPainter Section;

		internal void DrawDivider()
		{
			// The using block disposes the pen after the single line is drawn across the section
			// width.
			using (Pen trait = new Pen(Color.FromArgb(52, 52, 60)))
			{
				Section.Graphics.DrawLine(trait, Section.Left, yTrait, Section.droite, yTrait);
			}
		}
	}

	private sealed partial class BranchContext
	{
		public MindMapView Planning;
		public TaskNode branche;
		public Graphics Graphics;
		public Rectangle zoneTitre;
		public string etat;
		public int Left;
		public int yTitre;
		public int hTitre;
		public string titre;
		public Font police;
		public int placeTitre;
		public bool fini;
		public string compte;
		public int droite;
		public int largeurCompte;
		public Color teinte;
		public Font policeResume;
		public int Top;
		public List<Action> dessins;
		public Project Projet;
		public Font policeIdee;

		/// <summary>
		/// Ordinal comparison against two resource state strings.
		/// </summary>
		internal bool IsEtatCrOrDv(TaskNode noeud)
		{
			string etatNoeud = Planning.GetNodeState(noeud);
			return etatNoeud == StringResources.GetString295() || etatNoeud == StringResources.Dv();
		}

		/// <summary>
		/// A finished branch gets a muted title and a green count; the count is right-aligned to
		/// droite.
		/// </summary>
		internal void DrawBrancheHeader()
		{
			float survol = Planning.GetSparkle(branche);
			if (survol > 0.01f)
				DrawRoundedRect(Graphics, zoneTitre, Color.FromArgb((int)(28f * survol), Color.White), null);
			Planning.DrawNodeLabel(Graphics, branche, etat, Left + Planning.ScaleValue(2f), yTitre + hTitre / 2f, Planning.ScaleValue(5f));
			TextCapture.DrawText(Graphics, titre, police, new Rectangle(Left + Planning.ScaleValue(12f), yTitre, placeTitre, hTitre), BlendColors(fini ? Palette2.TexteDiscret : Palette2.Texte, Color.White, survol * 0.3f), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			TextCapture.DrawText(Graphics, compte, Fonts.Petite, new Rectangle(droite - largeurCompte, yTitre, largeurCompte, hTitre), fini ? Color.FromArgb(160, Palette2.Vert) : Palette2.TexteDiscret, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
		}

		/// <summary>
		/// Adds nothing below detail level 2 or when the summary equals GetString138. Otherwise it
		/// measures the word-wrapped summary at least 40 wide, defers its painting, registers it as
		/// an idea target and advances Top by its height plus 4.
		/// </summary>
		internal void DrawResume(TaskNode idee, int gauche)
		{
			ResumeLabelPainter resume = new ResumeLabelPainter();
			resume.branch = this;
			resume.idee = idee;
			if (Planning.Detail < 2 || resume.idee.Resume == StringResources.GetString138())
				return;
			int largeur = Math.Max(40, droite - gauche);
			int hauteur = TextRenderer.MeasureText(Graphics, resume.idee.Resume, policeResume, new Size(largeur, 400), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
			resume.zone = new Rectangle(gauche, Top, largeur, hauteur);
			dessins.Add(resume.DrawResume);
			Planning.cibles.Add((resume.zone, Projet, resume.idee, null));
			Top += hauteur + Planning.ScaleValue(4f);
		}
	}
}
