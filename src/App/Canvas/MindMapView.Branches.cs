/*
 * Draws the branch rows of the mind map canvas and drives its search field. DrawBranch lays out
 * one idea and, when it is unfolded, recurses into its children; it, DrawNode and DrawProgressBar
 * return the y they reached so the caller can stack the next row, while DrawAddButton returns the
 * height it used. While painting, each element adds a hit rectangle, with an optional action, to
 * cibles, and the deepest current node queues a halo in halos, so both lists are filled as a side
 * effect of drawing. The search part builds its text box, timers and result list on first use, and
 * ShowSearch and CloseSearch switch rechercheOuverte and listeOuverte. NormalizeText2 and
 * FindMatchRanges map matches of normalized queries back to positions in the original label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Animation;
using App.Planning;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace App.Canvas;

internal sealed partial class MindMapView : Control, IPaintable
{
	// Un nœud de la rangée, avec la carte de ses enfants à côté de son nom.
	private int DrawNode(Graphics graphics, Project nav, TaskNode n, int cote, int centreY, int bord, int ligne, int minX, Font fonteCourte, bool bordAdverse, bool actif, int decalage)
	{
		// The state name picks the marker colour, the halo tint and, when it equals the
		// GetString355 resource, the discreet text colour.
		string colorName = GetNodeState(n);
		Color teinte = GetStateColor(colorName);
		int milieu = bord + ligne / 2;
		// The short label is used only when Detail is 0 and the node is not on the opposite edge;
		// otherwise the full title is used.
		string libelle = Detail == 0 && !bordAdverse ? n.Court : n.Titre;
		// Largeur réservée à la carte des enfants.
		int reservePartie = n.Enfants.Count > 0 && decalage == 0 ? this.MeasureIdeaLabel(n, actif) + this.ScaleValue(6f) : 0;
		// The title gets what is left of minX after the card reservation, never less than 30: minX
		// 120 with a 50 reservation gives 70, and minX 60 gives 30.
		int fitW = Math.Max(30, minX - reservePartie);
		System.Drawing.Size mesure = TextRenderer.MeasureText(libelle, fonteCourte);
		// Measured text plus 4 px of padding, clamped to the fitted width so long labels end with
		// an ellipsis.
		int titreW = Math.Min(fitW, mesure.Width + 4);
		// centreY is used as the x of the marker; with cote 1 the title starts 10 scaled px to its
		// right, otherwise it ends 10 px to its left.
		Rectangle titreRect = cote == 1 ? new Rectangle(centreY + this.ScaleValue(10f), bord, titreW, ligne) : new Rectangle(centreY - this.ScaleValue(10f) - titreW, bord, titreW, ligne);
		// The click target joins the title with a 16 px square around the marker, then grows 4 px
		// sideways and shrinks 1 px vertically so neighbouring rows do not overlap.
		Rectangle cible = Rectangle.Union(titreRect, new Rectangle(centreY - this.ScaleValue(8f), bord + 1, this.ScaleValue(16f), ligne - 2));
		cible.Inflate(this.ScaleValue(4f), -1);
		// Surbrillance plus nette sous le curseur.
		float survole = this.GetSparkle(n);
		if (survole > 0.01f)
		{
			DrawRoundedRect(graphics, cible, Color.FromArgb((int)(34f * survole), Color.White));
		}
		// The base radius is 5 scaled px for a node with decalage 0 and 4 otherwise, grown by up
		// to 25% at full hover.
		float rayon = (decalage == 0 ? this.ScaleValue(5f) : this.ScaleValue(4f)) * (1f + 0.25f * survole);
		// Within 400 ms of a click on this node, the radius is scaled by 1 + 0.45·sin(π·t/400). It
		// peaks at 1.45 at 200 ms and is back to 1 at 400 ms; at t = 100 it is about 1.32.
		if (this.cliquee is { } clic && clic.Item1 == n && (DateTime.Now - clic.Item2).TotalMilliseconds < 400.0)
		{
			rayon *= 1f + 0.45f * (float)Math.Sin(Math.PI * (DateTime.Now - clic.Item2).TotalMilliseconds / 400.0);
		}
		DrawStatusMarker(graphics, colorName, centreY, milieu, rayon);
		// Halo sur le nœud courant le plus profond.
		if (this.actuelles.Contains(n) && (n.Enfants.Count == 0 || !n.Enfants.Any(this.actuelles.Contains)))
		{
			// The halo is queued with its centre, radius and tint rather than drawn here. Only a
			// current node with no current child gets one.
			this.halos.Add((new PointF(centreY, milieu), rayon, teinte));
		}
		System.Drawing.Color qui = colorName == StringResources.GetString355() ? Palette2.TexteDiscret : decalage == 0 ? Palette2.Texte : Color.FromArgb(215, 215, 215);
		// Hover blends the text up to 30% toward white. With cote other than 1 the text is
		// right-aligned so it stays against the marker.
		TextCapture.DrawText(graphics, libelle, fonteCourte, titreRect, BlendColors(qui, Color.White, survole * 0.3f), TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | (cote == 1 ? TextFormatFlags.Default : TextFormatFlags.Right));
		// The target carries no action; clicks on it are resolved through the node it holds.
		this.cibles.Add((cible, nav, n, null));
		if (n.Enfants.Count > 0 && decalage == 0)
		{
			// The card sits 6 px beyond the title's outer edge and is mirrored when cote is not 1.
			// The second element of the returned tuple is invoked at once.
			this.BuildIdeaCard(graphics, nav, n, actif, cote == 1 ? titreRect.Right + this.ScaleValue(6f) : titreRect.X - this.ScaleValue(6f), bord, ligne, !(cote == 1)).Item2();
		}
		// basB is the running bottom of this node; the caller uses it to place the next row.
		int basB = bord + ligne;
		// Le résumé sous le nom, au détail le plus fin.
		if (Detail >= 2 && n.Resume != StringResources.GetString138())
		{
			System.Drawing.Font fonte = GetFont(StringResources.GetString162(), Math.Max(7f, 8.5f * this.zoom));
			// The summary is wrapped to at least 60 px, with its font never below 7 pt.
			int largeurRes = Math.Max(60, minX);
			System.Drawing.Size mesureRes = TextRenderer.MeasureText(graphics, n.Resume, fonte, new System.Drawing.Size(largeurRes, 400), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
			Rectangle rectRes = ((cote == 1) ? new Rectangle(centreY + this.ScaleValue(10f), basB, largeurRes, mesureRes.Height) : new Rectangle(centreY - this.ScaleValue(10f) - largeurRes, basB, largeurRes, mesureRes.Height));
			TextCapture.DrawText(graphics, n.Resume, fonte, rectRes, Color.FromArgb(165, 165, 172), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | ((cote == 1) ? TextFormatFlags.Default : TextFormatFlags.Right));
			// The bottom moves down by the wrapped summary height plus 4 px of spacing.
			basB += mesureRes.Height + this.ScaleValue(4f);
		}
		return basB;
	}

	/// <summary>
	/// Each source is passed through the cached GetChildrenOrSelf delegate and the results are
	/// concatenated. DrawBranch counts active and closed descendants this way.
	/// </summary>
	private static IEnumerable<TaskNode> FlattenNodes(IEnumerable<TaskNode> sources)
	{
		return sources.SelectMany<TaskNode, TaskNode>(DelegateCache.Instance.GetChildrenOrSelf);
	}

	// Le bouton d'ajout en pied de projet, relié à l'arbre par un pointillé.
	private int DrawAddButton(Graphics graphics, Project nav, int gauche, int depuisY, int haut, int largeurMax)
	{
		// The closure holds the view and the project, so the target's action raises a new task for
		// this project.
		AddButtonClosure ajout = new AddButtonClosure();
		ajout.owner = this;
		ajout.Projet = nav;
		// The row is at least 22 scaled px, or the normal font height plus 4 if that is taller.
		int lignePuce = Math.Max(this.ScaleValue(22f), Fonts.Normale.Height + this.ScaleValue(4f));
		int milieu = haut + lignePuce / 2;
		int tronc = gauche + this.ScaleValue(16f);
		using (Pen pen = new Pen(Color.FromArgb(70, 70, 78), 1.4f)
		{
			DashStyle = DashStyle.Dot
		})
		{
			// A dotted line runs down at x = gauche from depuisY to the middle of the button row.
			graphics.DrawLine(pen, gauche, depuisY, gauche, milieu);
		}
		// The button width is the text width plus 34 px for the circle and padding, capped at
		// largeurMax.
		Rectangle rect = new Rectangle(tronc - this.ScaleValue(10f), haut, Math.Min(largeurMax, TextRenderer.MeasureText(StringResources.GetString2535() + Translator.Translate(StringResources.GetString5743()), Fonts.Normale).Width + this.ScaleValue(34f)), lignePuce);
		// Hover is looked up by rectangle here, whereas node hover is looked up by node.
		float survole = this.GetSparkle(rect);
		if (survole > 0f)
		{
			DrawRoundedRect(graphics, rect, Color.FromArgb((int)(40f * survole), Palette2.Vert), Color.FromArgb((int)(140f * survole), Palette2.Vert));
		}
		using (Pen pen = new Pen(BlendColors(Color.FromArgb(110, 110, 118), Palette2.Vert, survole), 1.5f)
		{
			DashStyle = DashStyle.Dash
		})
		{
			graphics.DrawEllipse(pen, tronc - this.ScaleValue(5f), milieu - this.ScaleValue(5f), this.ScaleValue(10f), this.ScaleValue(10f));
		}
		TextCapture.DrawText(graphics, StringResources.GetString2535() + Translator.Translate(StringResources.GetString5743()), Fonts.Normale, new Rectangle(tronc + this.ScaleValue(10f), haut, rect.Right - tronc - this.ScaleValue(10f), lignePuce), BlendColors(Palette2.TexteDiscret, Palette2.Texte, survole), TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
		// The target has no node and carries the add action.
		this.cibles.Add((rect, ajout.Projet, null, new Action(ajout.RaiseNewTask)));
		// Returns the height consumed, the row plus 6 px, rather than an absolute bottom.
		return lignePuce + this.ScaleValue(6f);
	}

	private static void DrawRoundedRect(Graphics graphics, Rectangle rect, Color fond, Color? bord = null)
	{
		using GraphicsPath chemin = new GraphicsPath();
		// The corner diameter is at most the height, so short bars become capsules. A 6 px track
		// gets fully round ends, while tall rectangles cap at 18 scaled px.
		int diametre = Math.Min(rect.Height, ZoomState.ScaleValue(18));
		// The four arcs go clockwise from the top-left corner, and CloseFigure joins their ends
		// with straight edges.
		chemin.AddArc(rect.X, rect.Y, diametre, diametre, 180f, 90f);
		chemin.AddArc(rect.Right - diametre, rect.Y, diametre, diametre, 270f, 90f);
		chemin.AddArc(rect.Right - diametre, rect.Bottom - diametre, diametre, diametre, 0f, 90f);
		chemin.AddArc(rect.X, rect.Bottom - diametre, diametre, diametre, 90f, 90f);
		chemin.CloseFigure();
		using (SolidBrush pinceau = new SolidBrush(fond))
		{
			graphics.FillPath(pinceau, chemin);
		}
		// An outline is stroked only when a border colour is given.
		if (bord.HasValue)
		{
			using Pen plume = new Pen(bord.Value);
			graphics.DrawPath(plume, chemin);
		}
	}

	// La barre d'avancement, suivie du pourcentage et du temps restant.
	// Renvoie le bas atteint ; top sans estimation à afficher.
	private static int DrawProgressBar(Graphics graphics, Project nav, int left, int top, int width)
	{
		if (IdeaTreeBuilder.GetProgressEstimate(nav) is not { } estimation)
		{
			return top;
		}
		(double fraction, TimeSpan remaining) = estimation;
		Rectangle piste = new Rectangle(left, top, width, ZoomState.ScaleValue(6));
		DrawRoundedRect(graphics, piste, Palette2.Piste);
		using (LinearGradientBrush fill = new LinearGradientBrush(piste, Color.FromArgb(67, 160, 71), Color.FromArgb(66, 133, 244), LinearGradientMode.Horizontal))
		{
			using GraphicsPath remplissage = new GraphicsPath();
			// The fill covers fraction of the track but at least 4 px, so zero progress still
			// shows a sliver. For example, 200 px at 0.25 gives 50 px.
			remplissage.AddRectangle(piste with
			{
				Width = Math.Max(4, (int)(piste.Width * fraction))
			});
			graphics.FillPath(fill, remplissage);
		}
		// Under 5 seconds a fixed message is shown. At one minute or more the minutes are rounded
		// up, so 90 s shows 2; below that, whole seconds are shown, truncated.
		string libelle = remaining.TotalSeconds < 5.0 ? Translator.Translate(StringResources.GetString834()) : remaining.TotalMinutes >= 1.0 ? Translator.Translate(StringResources.GetString839() + (int)Math.Ceiling(remaining.TotalMinutes) + StringResources.GetString2293()) : Translator.Translate(StringResources.GetString839() + (int)remaining.TotalSeconds + StringResources.GetString2189());
		TextCapture.DrawText(graphics, (fraction * 100.0).ToString(StringResources.GetString236()) + StringResources.GetString5046() + libelle, Fonts.Petite, new Rectangle(left, top + ZoomState.ScaleValue(9), width, Fonts.Petite.Height), Palette2.TexteDiscret, TextFormatFlags.NoPrefix);
		// The bottom is the 9 px bar area, then the small font's height, then 6 px of spacing.
		return top + ZoomState.ScaleValue(9) + Fonts.Petite.Height + ZoomState.ScaleValue(6);
	}

	// Une idée et, dépliées, ses sous-idées, reliées à la tige de leur parent.
	private int DrawBranch(Graphics graphics, Project nav, TaskNode idee, int niveau, Color coul, int tigeX, int depuisY, int bord, int droite, out int basArbre)
	{
		// etat holds the view and the idea for the MatchesActive and MatchesClosed predicates and
		// for the badge closure.
		NodeDrawState etat = new NodeDrawState();
		etat.owner = this;
		etat.idee = idee;
		string colorName = this.GetNodeState(idee);
		Color teinte = GetStateColor(colorName);
		// The marker sits 16 scaled px right of the parent's stem.
		int left = tigeX + this.ScaleValue(16f);
		bool montre = ouvertes.Contains(idee);
		// An idea unfolds only if it has children and is not in fermees, which overrides
		// everything else. It then unfolds when opened explicitly, at Detail 2, or at Detail 1 for
		// a top-level idea whose descendants are not all done or whose project has at most 4
		// top-level ideas.
		bool depliee = idee.Enfants.Count > 0 && !fermees.Contains(idee) && (montre || (Detail >= 1 && niveau == 0 && (!this.AllDescendantsDone(idee) || nav.Arbre.Count <= 4)) || Detail >= 2);
		Font fonte = GetFont(niveau == 0 ? StringResources.GetString164() : StringResources.GetString162(), Math.Max(7.5f, (niveau == 0 ? 10f : 9f) * this.zoom));
		string libelle = Detail == 0 && !montre ? idee.Court : idee.Titre;
		int hauteur = Math.Max(this.ScaleValue(20f), fonte.Height + this.ScaleValue(4f));
		// basArbre starts as the middle of the row and leaves through the out parameter, so the
		// next sibling's stem starts from this marker.
		basArbre = bord + hauteur / 2;
		// La tige du parent descend puis s'incline vers la puce.
		using (Pen plume = new Pen(Color.FromArgb((niveau == 0) ? 150 : 110, coul), Math.Max(1.2f, ((niveau == 0) ? 2f : 1.5f) * this.zoom)))
		{
			// The stem drops straight down to 6 px above the row middle, then a Bézier curves it
			// into the point 6 px before the marker.
			graphics.DrawLine(plume, tigeX, depuisY, tigeX, basArbre - this.ScaleValue(6f));
			graphics.DrawBezier(plume, tigeX, basArbre - this.ScaleValue(6f), tigeX, basArbre, tigeX + this.ScaleValue(3f), basArbre, left - this.ScaleValue(6f), basArbre);
		}
		float survole = this.GetSparkle(idee);
		System.Drawing.Size mesureLibelle = TextRenderer.MeasureText(graphics, libelle, fonte, new System.Drawing.Size(10000, 100), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
		int titreLargeur = mesureLibelle.Width;
		// Le projet lié à cette idée est signalé par un badge à côté de son nom.
		Project passion = this.GetExternalProject(nav, idee);
		// When a project is linked, the badge text is a prefix plus the project name truncated to
		// 16 characters.
		string libelleCompteur = passion == null ? StringResources.GetString138() : StringResources.GetString8545() + TextFormatter.Truncate(passion.Nom, 16);
		System.Drawing.Font fonteCompteur = Fonts.Petite;
		int compteurLargeur = 0;
		if (passion != null)
		{
			mesureLibelle = TextRenderer.MeasureText(libelleCompteur, fonteCompteur);
			compteurLargeur = mesureLibelle.Width + this.ScaleValue(14f);
		}
		// The available width runs from the title start to droite plus 12 px, at least 40.
		int largeur = Math.Max(40, droite - (left + this.ScaleValue(9f)) + ZoomState.ScaleValue(12));
		if (niveau == 0 && idee.Enfants.Count > 0)
		{
			// A top-level idea with children shows an "active … total" count at the right end of
			// its row, and the count's width is taken from the title space.
			List<TaskNode> list = FlattenNodes(new DescendantSource<TaskNode>(idee)).ToList();
			string noteIa = $"{list.Count(etat.MatchesActive)}{StringResources.GetString846()}{list.Count}";
			mesureLibelle = TextRenderer.MeasureText(noteIa, Fonts.Petite);
			int i = mesureLibelle.Width + 4;
			TextCapture.DrawText(graphics, noteIa, Fonts.Petite, new Rectangle(left + this.ScaleValue(9f) + largeur - i, bord, i, hauteur), this.AllDescendantsDone(idee) ? Color.FromArgb(150, Palette2.Vert) : Palette2.TexteDiscret, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
			largeur -= i + this.ScaleValue(6f);
		}
		// The hit width is the smaller of the available width and the measured title plus 30 px,
		// plus 28 px more when there are children.
		Rectangle cible = new Rectangle(left - this.ScaleValue(10f), bord + 1, Math.Min(largeur + this.ScaleValue(19f), titreLargeur + this.ScaleValue(30f) + ((idee.Enfants.Count > 0) ? this.ScaleValue(28f) : 0)), hauteur - 2);
		if (survole > 0.01f)
		{
			DrawRoundedRect(graphics, cible, Color.FromArgb((int)(34f * survole), Color.White));
		}
		float multiplicateurRayon = ((niveau == 0) ? this.ScaleValue(5f) : this.ScaleValue(4f)) * (1f + 0.25f * survole);
		if (this.cliquee is { } clic && clic.Item1 == idee && (DateTime.Now - clic.Item2).TotalMilliseconds < 400.0)
		{
			multiplicateurRayon *= 1f + 0.45f * (float)Math.Sin(Math.PI * (DateTime.Now - clic.Item2).TotalMilliseconds / 400.0);
		}
		DrawStatusMarker(graphics, colorName, left, basArbre, multiplicateurRayon);
		// Halo sur le nœud courant le plus profond.
		if (this.actuelles.Contains(idee) && (idee.Enfants.Count == 0 || !idee.Enfants.Any(this.actuelles.Contains)))
		{
			this.halos.Add((new PointF(left, basArbre), multiplicateurRayon, teinte));
		}
		Color couleurLibelle = colorName == StringResources.GetString355() ? Palette2.TexteDiscret : ((niveau == 0) ? Palette2.Texte : Color.FromArgb(215, 215, 215));
		// Only leaf ideas count their tasks, and the count is appended only when there is more
		// than one.
		int noms = ((idee.Enfants.Count == 0) ? TasksForIdea(nav, idee).Count : 0);
		string articles = ((noms <= 1) ? StringResources.GetString138() : (StringResources.GetString8587() + noms));
		int enfantsLargeur = ((idee.Enfants.Count > 0) ? (this.MeasureIdeaLabel(idee, depliee) + this.ScaleValue(6f)) : 0);
		// The title gets what remains after the badge and the card, at least 30 px.
		Rectangle titreRect = new Rectangle(left + this.ScaleValue(9f), bord, Math.Max(30, largeur - compteurLargeur - enfantsLargeur), hauteur);
		TextCapture.DrawText(graphics, libelle + articles, fonte, titreRect, BlendColors(couleurLibelle, Color.White, survole * 0.3f), TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
		this.cibles.Add((cible, nav, idee, null));
		if (idee.Enfants.Count > 0)
		{
			// The card starts 6 px after the visible text, whose width is clamped to the title
			// rectangle.
			this.BuildIdeaCard(graphics, nav, idee, depliee, titreRect.X + Math.Min(titreLargeur + TextRenderer.MeasureText(articles, fonte).Width, titreRect.Width) + this.ScaleValue(6f), bord, hauteur, false).Item2();
		}
		if (passion != null)
		{
			ProjectBadgeState badgeEtat = new ProjectBadgeState();
			badgeEtat.state = etat;
			// The badge follows the text and card, but its x is capped so it ends at the right
			// limit of the row.
			System.Drawing.Rectangle badge = new(
				Math.Min(
					titreRect.X
					+ Math.Min(
						titreLargeur
						+ TextRenderer.MeasureText(articles, fonte).Width,
						titreRect.Width)
					+ this.ScaleValue(8f)
					+ enfantsLargeur,
					left
					+ largeur
					- compteurLargeur
					+ this.ScaleValue(9f)),
				basArbre - fonteCompteur.Height / 2 - 2,
				compteurLargeur,
				fonteCompteur.Height + 4);
			float survoleBadge = this.GetSparkle(badge);
			DrawRoundedRect(graphics, badge, BlendColors(Color.FromArgb(40, 52, 72), Color.FromArgb(52, 74, 110), survoleBadge), Color.FromArgb(90 + (int)(100f * survoleBadge), Palette2.Bleu));
			TextCapture.DrawText(graphics, libelleCompteur, fonteCompteur, badge, BlendColors(Color.FromArgb(150, 185, 240), Color.White, survoleBadge), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
			// The target project is set before the badge target is registered, since the action
			// reads it.
			badgeEtat.cibleProjet = passion;
			this.cibles.Add((badge, nav, idee, new Action(badgeEtat.RaiseProjectRequest)));
		}
		// deflecteur is the x where DrawIdeaNode may start drawing: after the text, 8 px, and the
		// badge with its 6 px gap when there is one.
		int deflecteur = titreRect.X + Math.Min(titreLargeur + TextRenderer.MeasureText(articles, fonte).Width, titreRect.Width) + this.ScaleValue(8f) + ((passion == null) ? 0 : (compteurLargeur + this.ScaleValue(6f)));
		this.DrawIdeaNode(graphics, nav, idee, deflecteur, left + this.ScaleValue(9f) + largeur, bord, hauteur);
		bord += hauteur;
		// Sous une idée de premier niveau, la part de ses descendants achevés.
		if (niveau == 0 && idee.Enfants.Count > 0)
		{
			List<TaskNode> sous = FlattenNodes(new DescendantSource<TaskNode>(idee)).ToList();
			// The closed share is guarded against division by zero by Max(1, …); 3 closed out of 8
			// gives 0.375.
			float part = sous.Count(etat.MatchesClosed) / (float)Math.Max(1, sous.Count);
			Rectangle tige = new Rectangle(left + this.ScaleValue(9f), bord - this.ScaleValue(1f), Math.Max(20, droite - (left + this.ScaleValue(9f)) + ZoomState.ScaleValue(12)), Math.Max(2, this.ScaleValue(3f)));
			DrawRoundedRect(graphics, tige, Color.FromArgb(46, 46, 54));
			if (part > 0f)
			{
				// The fill is at least as wide as the bar is tall so its rounded ends stay
				// visible. It is dimmer once every descendant is done.
				DrawRoundedRect(graphics, tige with { Width = Math.Max(tige.Height, (int)(tige.Width * part)) }, Color.FromArgb(this.AllDescendantsDone(idee) ? 130 : 200, coul));
			}
			bord += this.ScaleValue(5f);
		}
		if (Detail >= 2 && idee.Resume != StringResources.GetString138())
		{
			System.Drawing.Font fonte2 = GetFont(StringResources.GetString162(), Math.Max(7f, 8.5f * this.zoom));
			System.Drawing.Size mesure = TextRenderer.MeasureText(graphics, idee.Resume, fonte2, new System.Drawing.Size(largeur, 400), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
			TextCapture.DrawText(graphics, idee.Resume, fonte2, new Rectangle(left + this.ScaleValue(9f), bord, largeur, mesure.Height), System.Drawing.Color.FromArgb(255, 165, 165, 172), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
			// The summary is clickable too and selects the same idea.
			this.cibles.Add((new Rectangle(left - this.ScaleValue(8f), bord, largeur, mesure.Height), nav, idee, null));
			bord += mesure.Height + this.ScaleValue(4f);
		}
		if (depliee)
		{
			// madise chains the stems: the first child starts from the parent's marker, and each
			// later child starts from the previous sibling's marker, which the out parameter
			// returns.
			int madise = basArbre;
			foreach (TaskNode enfant in idee.Enfants)
			{
				bord = this.DrawBranch(graphics, nav, enfant, niveau + 1, coul, left, madise, bord, droite, out madise);
			}
		}
		// Top-level ideas get 4 px of extra space below their whole subtree.
		return bord + ((niveau == 0) ? this.ScaleValue(4f) : 0);
	}

	protected override void Dispose(bool disposing)
	{
		// Owned components are released only on explicit disposal; fondu and rendu may not exist
		// yet.
		if (disposing)
		{
			this.bulle.Dispose();
			this.animation.Dispose();
			this.fluide.Dispose();
			this.fondu?.Dispose();
			this.garde.Dispose();
			this.menuForme.Dispose();
			this.menuRanger.Dispose();
			this.rendu?.Dispose();
		}
		base.Dispose(disposing);
	}

	// Le chercheur : une loupe dans la barre d'outils qui se déroule en champ.

	public bool RechercheOuverte => this.rechercheOuverte;

	// Le champ, créé a la première ouverture.
	private TextBox CreateSearchBox()
	{
		SearchBoxBuilder builder = new SearchBoxBuilder();
		builder.owner = this;
		// An existing field is returned as is, so the controls and timers are created once.
		if (this.saisieRecherche is TextBox existant)
		{
			return existant;
		}
		builder.champ = new TextBox
		{
			BorderStyle = BorderStyle.None,
			BackColor = FondChamp,
			ForeColor = Palette2.Texte,
			Font = Fonts.Normale,
			PlaceholderText = Translator.Translate(StringResources.GetString8588()),
			Visible = false,
			TabStop = false
		};
		// The 120 ms timer spaces out the searches triggered by typing.
		builder.attente = new System.Windows.Forms.Timer
		{
			Interval = 120
		};
		builder.attente.Tick += builder.OnSearchTick;
		builder.champ.TextChanged += builder.OnSearchTextChanged;
		builder.champ.MouseDown += builder.OnSearchClick;
		builder.battement = new System.Windows.Forms.Timer
		{
			Interval = 33
		};
		builder.battement.Tick += builder.OnSearchLeave;
		// The builder's timers are disposed together with the view.
		this.Disposed += builder.DisposeSearchTimers;
		ResultList control = new ResultList(this)
		{
			Visible = false
		};
		this.Controls.Add(builder.champ);
		this.Controls.Add(control);
		// The fields are set only after both controls are added, so later calls find a complete
		// setup.
		this.saisieRecherche = builder.champ;
		this.listeRecherche = control;
		this.attenteRecherche = builder.attente;
		this.pulsation = builder.battement;
		return builder.champ;
	}

	// Ouvre la recherche, avec un texte initial éventuel.
	public void ShowSearch(string texteInitial = null)
	{
		// Nothing happens on a disposed view.
		if (this.IsDisposed)
		{
			return;
		}
		TextBox champ = this.CreateSearchBox();
		// On first opening, the view is repainted and updated synchronously before the field is
		// shown, so the field appears over the drawn bar.
		bool deja = this.rechercheOuverte;
		this.rechercheOuverte = true;
		if (texteInitial != null)
		{
			champ.Text = texteInitial;
		}
		if (!deja)
		{
			this.RepaintView();
			if (base.IsHandleCreated && base.Visible)
			{
				base.Update();
			}
			if (!champ.Visible)
			{
				champ.Visible = true;
			}
		}
		// A search runs when an initial text is given, or on first opening when the trimmed text
		// differs from the GetString138 resource. Otherwise the earlier results are shown again.
		if (texteInitial != null || (!deja && champ.Text.Trim() != StringResources.GetString138()))
		{
			this.RunSearch();
		}
		else
		{
			this.OpenResultList();
		}
		if (champ.CanFocus)
		{
			champ.Focus();
		}
		// Selecting all lets the next keystroke replace the old query.
		champ.SelectAll();
	}

	// Ferme la recherche et restitue le focus à la carte.
	public void CloseSearch()
	{
		if (!this.rechercheOuverte)
		{
			return;
		}
		this.rechercheOuverte = false;
		this.listeOuverte = false;
		this.attenteRecherche?.Stop();
		this.pulsation?.Stop();
		this.trouvees.Clear();
		this.allerVers = null;
		// Focus is read before the field is hidden, so the map takes focus back only if the field
		// had it.
		bool avaitFocus = this.saisieRecherche != null && this.saisieRecherche.Focused;
		if (this.saisieRecherche != null)
		{
			this.saisieRecherche.Visible = false;
		}
		if (this.listeRecherche != null)
		{
			this.listeRecherche.Visible = false;
		}
		if (avaitFocus && base.CanFocus)
		{
			base.Focus();
		}
		// Clearing the stored field and close areas keeps them from reacting to clicks while the
		// search is closed.
		this.zoneChamp = (this.zoneRechFermer = Rectangle.Empty);
		this.RepaintView();
	}

	// Montre la liste des résultats si la recherche en a produit.
	private void OpenResultList()
	{
		// Nothing opens while the search is closed, when there are no results, or when the list is
		// already open.
		if (!this.rechercheOuverte || this.trouvees.Count == 0 || this.listeOuverte)
		{
			return;
		}
		this.listeOuverte = true;
		this.listeRecherche?.EnsureSelectedVisible();
		this.RepaintView();
	}

	private void CloseResultList()
	{
		if (this.listeOuverte)
		{
			this.listeOuverte = false;
			this.RepaintView();
		}
	}

	// Va au clic sur une ligne de la liste, puis rend le focus à la saisie.
	private void SelectResult(int y)
	{
		this.ShowResult(y);
		this.CloseResultList();
		if (this.saisieRecherche != null && this.saisieRecherche.CanFocus)
		{
			this.saisieRecherche.Focus();
		}
	}

	// Donne la molette à la liste sous le curseur ; faux si le défilement s'adresse à la carte.
	private bool ForwardWheel(MouseEventArgs e)
	{
		ResultList liste = this.listeRecherche;
		if (liste == null || !liste.Visible || !liste.Bounds.Contains(e.Location))
		{
			return false;
		}
		// The mouse position is converted into list coordinates before scrolling.
		liste.ScrollBy(e.Delta, new System.Drawing.Point(e.X - liste.Left, e.Y - liste.Top));
		return true;
	}

	// La requête et les noms réduits a la même écriture : sans accent, sans casse
	private static string NormalizeText2(string texte)
	{
		StringBuilder stringBuilder = new StringBuilder(texte.Length);
		// Lowercases, applies two resource replacements, turns ’ into ', then decomposes the text
		// so accents become separate marks. The marks are dropped below, so "Été" becomes "ete".
		string text = texte.ToLowerInvariant()
			.Replace(StringResources.GetString8589(), StringResources.GetString8590())
			.Replace(StringResources.GetString8591(), StringResources.GetString8592())
			.Replace('’', '\'')
			.Normalize(NormalizationForm.FormD);
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
			{
				// Every kind of whitespace becomes a plain space. The output length can differ
				// from the input's.
				stringBuilder.Append(char.IsWhiteSpace(c) ? ' ' : c);
			}
		}
		return stringBuilder.ToString();
	}

	// Les positions (début, longueur) du libellé à souligner, les requêtes déjà réduites.
	private static List<(int Debut, int Longueur)> FindMatchRanges(string libelle, string[] requetes)
	{
		List<(int, int)> list = [];
		if (requetes.Length == 0 || libelle == StringResources.GetString138())
		{
			return list;
		}
		// Each character is normalized on its own, and for every output character list2 records
		// the index of the source character it came from.
		StringBuilder stringBuilder = new StringBuilder(libelle.Length);
		List<int> list2 = new List<int>(libelle.Length);
		for (int i = 0; i < libelle.Length; i++)
		{
			char c;
			string a;
			if (!char.IsSurrogate(libelle[i]))
			{
				c = libelle[i];
				a = NormalizeText2(c.ToString());
			}
			else
			{
				// A surrogate half is kept unchanged rather than normalized on its own.
				c = libelle[i];
				a = c.ToString();
			}
			string text = a;
			for (int j = 0; j < text.Length; j++)
			{
				c = text[j];
				stringBuilder.Append(c);
				list2.Add(i);
			}
		}
		string text2 = stringBuilder.ToString();
		foreach (string text3 in requetes)
		{
			int num = text2.IndexOf(text3, StringComparison.Ordinal);
			// The search restarts after each match, so matches never overlap; an empty query is
			// skipped.
			while (num >= 0 && text3.Length > 0)
			{
				int num2 = list2[num];
				// A range runs from the source of the first matched character to one past the
				// source of the last. In "Café noir", the query "cafe" gives (0, 4).
				list.Add((num2, list2[num + text3.Length - 1] + 1 - num2));
				num = text2.IndexOf(text3, num + text3.Length, StringComparison.Ordinal);
			}
		}
		return list;
	}
}
