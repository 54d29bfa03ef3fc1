/*
 * Draws the usage panel top to bottom in one pass. Each helper draws at a given y and returns the
 * height it used, so the caller can advance. The order is header with a close zone, one card per
 * visible provider, period tabs, the cost block, the cap section when there is no primary
 * provider, and the advice area. Click zones are registered while drawing, so they match the
 * current layout. The final height is stored in HauteurVoulue and pushed to the form, which
 * resizes to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SuiviClaude;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using AiSelection;
using Resources;

namespace Dashboard;

sealed partial class UsageForm
{
	/// <summary>
	/// Keeps only its wanted height and reads everything else from the owning form's fields, so
	/// state changes go through the form followed by RefreshContent.
	/// </summary>
	private sealed class UsageContent : PanelBase
	{
		/// <summary>Saisie du formulaire depuis sa zone de titre, comme une barre de titre.</summary>
		[DllImport("user32.dll")] private static extern bool ReleaseCapture();
		[DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

		private readonly UsageForm form;

		/// <summary>Hauteur du contenu ; le formulaire s'y cale.</summary>
		public int HauteurVoulue { get; private set; }

		public UsageContent(UsageForm owner) { this.form = owner; BackColor = Color.FromArgb(32, 32, 34); }

		/// <summary>
		/// Fingerprint built from the values the drawing depends on: tab, record count, advice
		/// running, length of the cached advice, calculation expanded, quota settings, extended
		/// usage, provider quota state with the current time from ProvidersKey, and zoom.
		/// </summary>
		protected override string LireEmpreinte() => $"{form.periode}{StringResources.GetString296()}{form.montres.Count}{StringResources.GetString296()}{form.avisEnCours}{StringResources.GetString296()}{Avis.GetValueOrDefault(form.AdviceKey(), StringResources.GetString138()).Length}{StringResources.GetString296()}{form.calculDeplie}{StringResources.GetString296()}{form.QuotasKey()}{StringResources.GetString296()}{form.HasExtendedUsage()}{StringResources.GetString296()}{form.ProvidersKey()}{StringResources.GetString296()}{ZoomState.Pourcentage}";

		private int Px(int valeur) => form.Px(valeur);

		/// <summary>
		/// Centres by measured width and line height and adds 4 px of width slack; a 40 px text in
		/// a 100 px zone starts 30 px in.
		/// </summary>
		private void DrawCentered(string texte, Font police, Color couleur, Rectangle zone) => base.DrawText(texte, police, couleur, zone.X + (zone.Width - PanelBase.MeasureWidth(texte, police)) / 2, zone.Y + (zone.Height - PanelBase.LineHeight(police)) / 2, PanelBase.MeasureWidth(texte, police) + 4, false);
		/// <summary>
		/// Places the text so its right edge lands on droite.
		/// </summary>
		private void DrawRightAligned(string texte, Font police, Color couleur, int droite, int y) => base.DrawText(texte, police, couleur, droite - PanelBase.MeasureWidth(texte, police), y, PanelBase.MeasureWidth(texte, police) + 4, false);

		private void DrawLogo(int x, int y, int taille, Color couleur)
		{
			// Three bottom-aligned bars at 50, 80 and 100 percent of taille. For taille 16, each
			// bar is 3 px wide, the heights are 8, 12 and 16, and the bars step 5 px apart.
			int largeurBarre = Math.Max(2, taille / 5);
			int[] hauteurs = [taille * 5 / 10, taille * 8 / 10, taille * 10 / 10];
			for (int i = 0; i < 3; i++)
				A(new Rectangle(x + i * (largeurBarre + (largeurBarre / 2) + 1), y + taille - hauteurs[i], largeurBarre, hauteurs[i]), couleur, 1, null);
		}

		protected override int PoserContenu(int largeur)
		{
			int marge = Px(18);
			int interieur = largeur - (2 * marge);
			int y = Px(14);
			int hauteurEntete = PanelBase.LineHeight(Fonts.Entete);
			DrawLogo(marge, y + ((hauteurEntete - Px(16)) / 2), Px(16), Palette2.Bleu);
			string titre = Translator.Translate(StringResources.aII());
			base.DrawText(titre, Fonts.Entete, Palette2.Texte, marge + Px(26), y, PanelBase.MeasureWidth(titre, Fonts.Entete) + 4, false);
			// Square close zone, 26 px, pulled 6 px into the right margin and centred on the
			// header line.
			Rectangle fermer = new(largeur - marge - Px(26) + Px(6), y + ((hauteurEntete - Px(26)) / 2), Px(26), Px(26));
			ZoneClic(fermer, form.Close);
			DrawCentered(StringResources.GetString250(), Fonts.Gras, Palette2.TexteDiscret, fermer);
			string sousTitre = TextFormatter.Truncate(StringResources.uW() + form.projet.Nom + StringResources.fV(), 40);
			int xSousTitre = marge + Px(26) + PanelBase.MeasureWidth(titre, Fonts.Entete) + Px(10);
			// The subtitle width runs up to 8 px before the close zone, but never below 10 px.
			base.DrawText(sousTitre, Fonts.Petite, Palette2.TexteDiscret, xSousTitre, y + hauteurEntete - PanelBase.LineHeight(Fonts.Petite) - Px(2), Math.Max(10, fermer.X - Px(8) - xSousTitre), false);
			y += hauteurEntete + Px(14);
			// Read before the cards are drawn; a null result makes the cap section appear further
			// down.
			AiProvider? principal = form.PrimaryProvider();
			foreach (AiProvider ia in form.VisibleProviders()) y += DrawProviderCard(ia, marge, y, interieur);
			int hauteurOnglets = Px(34);
			Rectangle onglets = new(marge, y, interieur, hauteurOnglets);
			A(onglets, Color.FromArgb(24, 24, 26), Px(9), null);
			Rectangle zoneOnglets = Rectangle.Inflate(onglets, -Px(3), -Px(3));
			// The third tab takes the remainder. An inner width of 301 gives 100, 100 and 101.
			int largeurOnglet = zoneOnglets.Width / 3;
			for (int n = 0; n < 3; n++)
			{
				// Copied so each closure captures its own index rather than the shared loop
				// variable.
				int index = n;
				Rectangle onglet = new(zoneOnglets.X + (n * largeurOnglet), zoneOnglets.Y, n == 2 ? zoneOnglets.Right - zoneOnglets.X - (2 * largeurOnglet) : largeurOnglet, zoneOnglets.Height);
				bool actif = n == form.periode;
				// The active tab gets no click zone, so clicking it does nothing.
				if (actif)
				{
					A(onglet, Palette2.Selection, Px(7), null);
					A(new Rectangle(onglet.X + onglet.Width / 2 - Px(12), onglet.Bottom - Px(2), Px(24), Px(2)), Palette2.Vert, 1, null);
				}
				else
					ZoneClic(onglet, () => form.SelectPeriod(index));
				DrawCentered(Translator.Translate(NomsPeriodes[n]), actif ? Fonts.Gras : Fonts.Normale, actif ? Palette2.Texte : Palette2.TexteDiscret, onglet);
			}
			y += hauteurOnglets + Px(14);
			int debutBloc = y;
			// Captured before the block's content is drawn and handed to A afterwards, once the
			// block's height is known.
			int? fond = PositionFond;
			int retrait = Px(16), x = marge + retrait, largeurBloc = interieur - (2 * retrait);
			y += retrait;
			double total = form.montres.Sum(r => r.Cout);
			// No cost in the period. A single message is shown, naming the primary provider when
			// there is one.
			if (total <= 0)
			{
				int avant = y;
				int hauteur = principal is { } fournisseur
					? base.DrawText(string.Format(Translator.Translate(StringResources.bOv()), ModelRouter.ProviderDisplayName(fournisseur)), Fonts.Normale, Palette2.TexteDiscret, x, y, largeurBloc, false)
					: base.DrawText(StringResources.bOV(), Fonts.Normale, Palette2.TexteDiscret, x, y, largeurBloc, true);
				y = avant + hauteur;
			}
			else
			{
				double dollars = Math.Max(1, Autonomy.PickFormula(form.config).DollarsParSession);
				// Cost as a percentage of one session price: $3 at $2 per session gives 150, and
				// the gauge receives 1.5.
				double sessions = total * 100.0 / dollars;
				y += DrawSessionGauge(sessions / 100.0, x, y, largeurBloc);
				// Per-model totals, most expensive first; only the first five rows are drawn.
				var parModele = form.montres.GroupBy(r => r.Modele).Select(g => (Modele: g.Key, Cout: g.Sum(r => r.Cout))).OrderByDescending(m => m.Cout).ToList();
				y += DrawSectionTitle(Translator.Translate(StringResources.bOW()), x, y, largeurBloc);
				int hauteurLigne = PanelBase.LineHeight(Fonts.Normale) + Px(8), xMontant = x + largeurBloc - PanelBase.MeasureWidth(StringResources.BQF(), Fonts.PetiteGras) - Px(14);
				int largeurMontant = parModele.Take(5).Max(m => PanelBase.MeasureWidth(ClaudeUsage.FormatPercentOfSession(m.Cout / dollars), Fonts.Normale));
				// The label column is the widest of the five model names plus 26 px, kept between
				// 78 px and a third of the block.
				int xBarre = x + Math.Clamp(parModele.Take(5).Max(m => PanelBase.MeasureWidth(Capitalize(m.Modele), Fonts.Normale)) + Px(26), Px(78), largeurBloc / 3);
				int finBarre = xMontant - largeurMontant - Px(14);
				foreach ((string modele, double cout) in parModele.Take(5))
				{
					int yTexte = y + ((hauteurLigne - PanelBase.LineHeight(Fonts.Normale)) / 2), pastille = Px(10);
					base.DessinerBulle(new Rectangle(x, y + ((hauteurLigne - pastille) / 2), pastille, pastille), ColorForModel(modele), false);
					base.DrawText(Capitalize(modele), Fonts.Normale, Palette2.Texte, x + Px(18), yTexte, xBarre - x - Px(22), false);
					// The bar is left out when 30 px or less remain between the label column and
					// the amounts.
					if (finBarre - xBarre > Px(30)) DrawBar(xBarre, y + ((hauteurLigne - Px(6)) / 2), finBarre - xBarre, Px(6), cout / total, ColorForModel(modele));
					DrawRightAligned(ClaudeUsage.FormatPercentOfSession(cout / dollars), Fonts.Normale, Palette2.Texte, xMontant, yTexte);
					// Share of the period's total, so the five rows sum to less than 100 when more
					// models exist.
					DrawRightAligned((cout * 100.0 / total).ToString(StringResources.GetString236()) + StringResources.dj(), Fonts.PetiteGras, Palette2.TexteDiscret, x + largeurBloc, yTexte + ((PanelBase.LineHeight(Fonts.Normale) - PanelBase.LineHeight(Fonts.PetiteGras)) / 2));
					y += hauteurLigne;
				}
				bool detail = form.HasExtendedUsage();
				// Groups by task and takes the title of the group's last record. Tokens are summed
				// only when at least one record has them; otherwise they stay null and no token
				// figure is drawn. Extended usage keeps up to 8 tasks, compact mode up to 3.
				var parTache = form.montres.GroupBy(r => r.Tache).Select(g => (Titre: g.Last().Titre, Cout: g.Sum(r => r.Cout), Jetons: g.Any(r => r.Jetons.HasValue) ? g.Sum(r => r.Jetons.GetValueOrDefault()) : (double?)null)).OrderByDescending(t => t.Cout).Take(detail ? 8 : 3).ToList();
				// Compact mode needs at least two tasks for the list to appear; extended mode
				// needs one.
				if (parTache.Count >= (detail ? 1 : 2))
				{
					y += Px(10);
					string enteteJetons = Translator.Translate(StringResources.bOw());
					int largeurJetons = detail ? Math.Max(PanelBase.MeasureWidth(enteteJetons, Fonts.PetiteGras), parTache.Max(t => t.Jetons is { } nb ? PanelBase.MeasureWidth(ProviderGateway.FormatCost(nb), Fonts.Normale) : 0)) : 0;
					// Without the token column, costs are right-aligned on the block's edge; with
					// it, they sit 16 px left of the widest token value or header.
					int xJetons = x + largeurBloc, xCout = detail ? xJetons - largeurJetons - Px(16) : x + largeurBloc;
					int hauteurTitre = DrawSectionTitle(Translator.Translate(StringResources.bOX()), x, y, xCout - x);
					if (detail) DrawRightAligned(enteteJetons, Fonts.PetiteGras, Palette2.TexteDiscret, xJetons, y);
					y += hauteurTitre;
					int pas = PanelBase.LineHeight(Fonts.Normale) + Px(6);
					foreach ((string titreTache, double coutTache, double? jetons) in parTache)
					{
						string montant = ClaudeUsage.FormatPercentOfSession(coutTache / dollars);
						int largeurTitre = xCout - x - PanelBase.MeasureWidth(montant, Fonts.Normale) - Px(16);
						// A blank title gets a fallback label; any other title is quoted and
						// shortened to the room left beside the amount.
						string libelle = titreTache.Trim() == StringResources.GetString138() ? Translator.Translate(StringResources.bOx()) : QuoteFitting(titreTache.Trim(), Fonts.Normale, largeurTitre - Px(4));
						base.DrawText(libelle, Fonts.Normale, Color.FromArgb(200, 204, 210), x, y + Px(3), largeurTitre, false);
						DrawRightAligned(montant, Fonts.Normale, Palette2.Texte, xCout, y + Px(3));
						if (detail && jetons is { } valeurJetons) DrawRightAligned(ProviderGateway.FormatCost(valeurJetons), Fonts.Normale, Color.White, xJetons, y + Px(3));
						y += pas;
					}
				}
				y += Px(8);
				base.TracerLigne(x, y, largeurBloc, Color.FromArgb(56, 56, 60));
				y += Px(12);
				// Shown only when some record carries a token count; records without one add zero.
				if (form.montres.Any(r => r.Jetons.HasValue))
				{
					string libelleJetons = Translator.Translate(StringResources.bOY()), totalJetons = ProviderGateway.FormatCost(form.montres.Sum(r => r.Jetons.GetValueOrDefault()));
					base.DrawText(libelleJetons, Fonts.Normale, Palette2.Texte, x, y, largeurBloc - PanelBase.MeasureWidth(totalJetons, Fonts.Gras) - Px(12), false);
					DrawRightAligned(totalJetons, Fonts.Gras, Color.White, x + largeurBloc, y);
					y += PanelBase.LineHeight(Fonts.Normale) + Px(10);
				}
				string libelleEquivalent = Translator.Translate(StringResources.bOy()) + StringResources.GetString262() + Autonomy.PickFormula(form.config).Nom + StringResources.di();
				string equivalent = StringResources.EU() + UsageStatistics.GetPercentCost(sessions, form.config).ToString(StringResources.lf()) + StringResources.lG();
				base.DrawText(libelleEquivalent, Fonts.Normale, Palette2.Texte, x, y, largeurBloc - PanelBase.MeasureWidth(equivalent, Fonts.Gras) - Px(12), false);
				DrawRightAligned(equivalent, Fonts.Gras, Color.White, x + largeurBloc, y);
				y += PanelBase.LineHeight(Fonts.Normale) + Px(2);
				// DrawText returns the wrapped height, which is used here to advance past the cost
				// summary.
				y += base.DrawText(UsageStatistics.FormatCostSummary(form.config), Fonts.Petite, Palette2.TexteDiscret, x, y, largeurBloc, false) + Px(8);
				string libelleCout = Translator.Translate(StringResources.bOZ()), coutTotal = total.ToString(StringResources.lf()) + StringResources.lG();
				base.DrawText(libelleCout, Fonts.Petite, Palette2.TexteDiscret, x, y, largeurBloc - PanelBase.MeasureWidth(coutTotal, Fonts.Petite) - Px(12), false);
				DrawRightAligned(coutTotal, Fonts.PetiteGras, Palette2.TexteDiscret, x + largeurBloc, y);
				y += PanelBase.LineHeight(Fonts.Petite);
				// Adds the toggle line and, when expanded, the formula lines.
				y += DrawCalculation(x, y, largeurBloc, dollars);
			}
			y += retrait;
			// The block background spans from debutBloc to the current y, including the bottom
			// indent.
			A(new Rectangle(marge, debutBloc, interieur, y - debutBloc), Palette2.FondBloc, Px(10), fond);
			y += Px(16);
			// The cap section appears only when PrimaryProvider returned null.
			if (principal == null) y += DrawCapSection(marge, y, interieur);
			AiProvider conseiller = form.conseiller;
			string nomConseiller = ModelRouter.ProviderDisplayName(conseiller);
			if (form.montres.Count > 0)
			{
				base.DrawText(StringResources.ags() + string.Format(Translator.Translate(StringResources.bOz()), nomConseiller), Fonts.Gras, Palette2.Texte, marge, y, interieur, false);
				y += PanelBase.LineHeight(Fonts.Gras) + Px(8);
				// Looked up under the current key, so a tab change or a new record count hides
				// earlier advice without deleting it.
				string avis = Avis.GetValueOrDefault(form.AdviceKey(), StringResources.GetString138());
				if (avis != StringResources.GetString138())
				{
					int debutAvis = y;
					int? fondAvis = PositionFond;
					y += Px(12);
					// Removes some configured strings, trims trailing whitespace and leading '#'
					// and spaces from each line, drops empty lines, then rejoins them.
					string texte = string.Join(StringResources.GetString242(), avis.Replace(StringResources.GetString324(), StringResources.GetString138()).Split('\n').Select(l => l.TrimEnd().TrimStart('#', ' ').Replace(StringResources.kQ(), StringResources.GetString138()).Replace(StringResources.mg(), StringResources.GetString138())).Where(l => l.Length > 0));
					y += base.DrawText(texte, Fonts.Normale, Color.FromArgb(214, 218, 222), marge + Px(18), y, interieur - Px(32), false);
					y += Px(12);
					A(new Rectangle(marge, debutAvis, interieur, y - debutAvis), Color.FromArgb(36, 40, 48), Px(10), fondAvis);
					// Left accent stripe inset 8 px at top and bottom.
					FillRect(new Rectangle(marge, debutAvis + Px(8), Px(3), y - debutAvis - Px(16)), Palette2.Bleu);
				}
				else if (form.avisEnCours)
				{
                    int taille = PanelBase.LineHeight(Fonts.Normale);
					DrawSpinner(new Rectangle(marge + Px(2), y, taille, taille), Palette2.Bleu);
					base.DrawText(conseiller == AiProvider.Claude ? Translator.Translate(StringResources.boa()) : string.Format(Translator.Translate(StringResources.boA()), nomConseiller), Fonts.Normale, Palette2.TexteDiscret, marge + taille + Px(10), y, interieur - taille - Px(10), false);
                    y += taille;
                }
                else
                {
					y += base.DrawText(conseiller == AiProvider.Claude ? Translator.Translate(StringResources.bob()) : string.Format(Translator.Translate(StringResources.boB()), nomConseiller), Fonts.Petite, Palette2.TexteDiscret, marge, y, interieur, false) + Px(10);
					string bouton = conseiller == AiProvider.Claude ? Translator.Translate(StringResources.boc()) : string.Format(Translator.Translate(StringResources.boC()), nomConseiller);
					var zone = new Rectangle(marge, y, PanelBase.MeasureWidth(bouton, Fonts.Gras) + Px(36), Px(34));
					A(zone, Color.FromArgb(30, 50, 86), Px(8), null);
					base.DrawRoundedBorder(zone, Palette2.Bleu, 1f, Px(8));
					ZoneClic(zone, form.RequestAdvice);
					DrawCentered(bouton, Fonts.Gras, Palette2.Texte, zone);
					y += zone.Height;
				}
				y += Px(18);
            }
            else y += Px(2);
			// The new height is passed on only when it changed. BeginInvoke defers the resize
			// until after this drawing pass, and it is skipped while the handle does not exist.
			// For the first display, Open calls FitHeight itself.
			if (y != HauteurVoulue)
			{
				HauteurVoulue = y;
				if (IsHandleCreated) BeginInvoke(ApplyHeight);
			}
			return y;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// Drag band: top margin, header line and 8 px below it.
			int limite = Px(14) + PanelBase.LineHeight(Fonts.Entete) + Px(8);
			// A left press in the band, left of the close zone, is forwarded to the form's handle
			// after releasing capture; returning skips the base handling.
			if (e.Button == MouseButtons.Left && e.Y < limite && e.X < Width - Px(18) - Px(26) && form.IsHandleCreated) { ReleaseCapture(); SendMessage(form.Handle, 0xA1, 2, 0); return; }
			base.OnMouseDown(e);
		}

		private int DrawProviderCard(AiProvider ia, int x0, int y, int largeur)
		{
			int debut = y;
			// Quota data merged for this provider; ProviderKey reads the same fields for the
			// fingerprint.
			QuotaIa quota = QuotaService.GetQuotaMerged(form.config, ia);
			Color couleur = BenchmarkData.ProviderColor(ia);
			// A mention appears only in a single-project view with a first model. It uses the
			// first label when this provider owns that model, the second when it is the provider
			// ModelRouter resolves, and otherwise none.
			string? mention = form.TousLesProjets || ModelRouter.FirstProviderModel(form.projet) is not (AiProvider choisi, _) ? null : ia == choisi ? StringResources.BVn() : ia == ModelRouter.ResolveProvider(form.config, form.projet) ? StringResources.BVO() : null;
			string entete = string.Format(Translator.Translate(StringResources.boD()), ModelRouter.ProviderDisplayName(ia));
			string? plan = quota.Plan;
			string titre = entete + (plan != null ? StringResources.GetString314() + plan : StringResources.GetString138()) + (mention == null ? StringResources.GetString138() : StringResources.GetString314() + Translator.Translate(mention));
			base.DrawText(titre, Fonts.Gras, Palette2.Texte, x0, y, largeur, false);
			y += PanelBase.LineHeight(Fonts.Gras) + Px(8);
			int debutBloc = y;
			int? fond = PositionFond;
			int retrait = Px(14), x = x0 + retrait, largeurBloc = largeur - (2 * retrait);
			y += retrait;
			// Gemini without percentages gets a status text instead of gauges.
			if (ia == AiProvider.Gemini && !quota.AvecPourcentages)
			{
				y += base.DrawText(QuotaService.GetStatusMessage(quota), Fonts.Normale, Palette2.Texte, x, y, largeurBloc, true) + Px(6);
				int avant = y;
				int hauteur;
				if (!quota.EstAtteint)
					hauteur = base.DrawText(StringResources.BtM(), Fonts.Petite, Palette2.TexteDiscret, x, y, largeurBloc, true);
				else
				{
					// When the limit is reached, shows the time it lasts until if known; otherwise
					// the last update time, or now when that is missing.
					string limite = quota.AtteintJusqua is { } jusqua
						? string.Format(Translator.Translate(StringResources.Btl()), TextFormatter.FormatTimestamp(jusqua))
						: string.Format(Translator.Translate(StringResources.BtL()), (quota.LastUpdate ?? DateTimeOffset.Now).ToLocalTime().ToString(StringResources.FZ()));
					hauteur = base.DrawText(limite, Fonts.Gras, Palette2.Rouge, x, y, largeurBloc, false);
				}
				y = avant + hauteur;
				if (quota.Credits is { } credits) y += Px(4) + base.DrawText(credits, Fonts.Petite, Palette2.Orange, x, y + Px(4), largeurBloc, true);
				y += Px(8);
			}
			else
			{
				bool aJour = quota.Etat == FileStatus.AJour;
				int hauteurLigne = PanelBase.LineHeight(Fonts.Normale);
				foreach (FenetreQuota fenetre in quota.Fenetres)
				{
					double? montre = fenetre.Montre;
					string nom = Translator.Translate(fenetre.Nom);
					base.DrawText(nom, Fonts.Normale, Palette2.TexteDiscret, x, y, PanelBase.MeasureWidth(nom, Fonts.Normale) + 4, false);
					string valeur = montre is { } pct ? string.Format(Translator.Translate(StringResources.Btm()), pct.ToString(StringResources.GetString236())) : StringResources.Jc();
					// Colour by usage when the data is up to date: 95 or more is red, 80 or more
					// is orange, otherwise the provider colour. For example, 85 gives orange.
					// Stale data or a missing value uses the muted text colour.
					Color couleurValeur = montre is { } part && aJour
						? part >= 95 ? Palette2.Rouge : part >= 80 ? Palette2.Orange : couleur
						: Palette2.TexteDiscret;
					int xValeur = x + Math.Max(Px(78), PanelBase.MeasureWidth(nom, Fonts.Normale) + Px(10));
					base.DrawText(valeur, Fonts.Gras, couleurValeur, xValeur, y, PanelBase.MeasureWidth(valeur, Fonts.Gras) + 4, false);
					// The reset time is shown only when the window has a value.
					if (montre.HasValue && fenetre.Recharge is { } recharge) DrawRightAligned(QuotaService.FormatResetTime(recharge), Fonts.Petite, Palette2.TexteDiscret, x + largeurBloc, y + ((hauteurLigne - PanelBase.LineHeight(Fonts.Petite)) / 2));
					y += hauteurLigne + Px(6);
					// A null value fails both comparisons and takes the provider colour, but the
					// bar is drawn empty because the fill falls back to zero.
					Color couleurBarre = aJour ? montre >= 95 ? Palette2.Rouge : montre >= 80 ? Palette2.Orange : couleur : Palette2.Gris;
					DrawBar(x, y, largeurBloc, Px(8), montre.GetValueOrDefault() / 100.0, couleurBarre);
					y += Px(8) + Px(12);
				}
				if (quota.Credits is { } credits)
					y += base.DrawText(Translator.Translate(StringResources.BtN()) + StringResources.GetString235() + Translator.Translate(credits), Fonts.Normale, Palette2.Texte, x, y, largeurBloc, false)
					      + Px(6);
				if (quota.EstAtteint && quota.AtteintJusqua is { } jusqua)
					y += base.DrawText(string.Format(Translator.Translate(StringResources.Btn()), TextFormatter.FormatTimestamp(jusqua)), Fonts.Gras, Palette2.Rouge, x, y, largeurBloc, false)
					      + Px(6);
				// The provider's message is shown only when the state is not up to date.
				if (quota.Message is { } message && !aJour)
					y += base.DrawText(message, Fonts.Petite, Palette2.TexteDiscret, x, y, largeurBloc, true) + Px(6);
			}
			string commande = Translator.Translate(QuotaService.GetLoginCommandLabel(ia));
			int largeurCommande = PanelBase.MeasureWidth(commande, Fonts.Petite);
			// Shown only with percentages and a known update time. Stale data gets a prefix label
			// and FormatTimestamp; fresh data gets the plain local time.
			string releve = quota.AvecPourcentages && quota.LastUpdate is { } le
				? quota.Etat != FileStatus.AJour
					? Translator.Translate(StringResources.BtJ()) + StringResources.GetString314() + string.Format(Translator.Translate(StringResources.Btj()), TextFormatter.FormatTimestamp(le))
					: string.Format(Translator.Translate(StringResources.Btj()), le.ToLocalTime().ToString(StringResources.FZ()))
				: StringResources.GetString138();
			if (releve != StringResources.GetString138()) base.DrawText(releve, Fonts.Petite, Palette2.TexteDiscret, x, y, Math.Max(10, largeurBloc - largeurCommande - Px(12)), false);
			// The click zone extends 4 px beyond the command text on each side and 2 px above and
			// below.
			Rectangle zone = new(x + largeurBloc - largeurCommande - Px(4), y - Px(2), largeurCommande + Px(8), PanelBase.LineHeight(Fonts.Petite) + Px(4));
			ZoneClic(zone, () => QuotaService.OpenLoginProcess(form.config, ia));
			base.DrawText(commande, Fonts.Petite, Color.FromArgb(125, 165, 235), x + largeurBloc - largeurCommande, y, largeurCommande + 4, false);
			y += PanelBase.LineHeight(Fonts.Petite);
			y += retrait;
			A(new Rectangle(x0, debutBloc, largeur, y - debutBloc), Palette2.FondBloc, Px(10), fond);
			FillRect(new Rectangle(x0, debutBloc + Px(8), Px(3), y - debutBloc - Px(16)), couleur);
			// Height used, plus a 16 px gap before the next card.
			return y - debut + Px(16);
		}

		private int DrawCapSection(int x0, int y, int largeur)
		{
			int debut = y;
			base.DrawText(Translator.Translate(StringResources.bod()), Fonts.Gras, Palette2.Texte, x0, y, largeur, false);
			y += PanelBase.LineHeight(Fonts.Gras) + Px(8);
			int debutBloc = y;
			int? fond = PositionFond;
			int retrait = Px(14), x = x0 + retrait, largeurBloc = largeur - (2 * retrait);
			y += retrait;
			if (!form.TousLesProjets)
			{
				// Single project: this project's sessions since ClaudeUsage.DebutQuota, measured
				// against its own quota.
				double semaine = ClaudeUsage.SessionsFromRecords(form.tous.Where(r => r.Le.LocalDateTime >= ClaudeUsage.DebutQuota), form.config);
				y += DrawCapLine(Translator.Translate(StringResources.Bvl()), semaine, ClaudeUsage.GetQuotaSessions(form.projet, form.reglages), false, x, y, largeurBloc);
				y += Px(12);
			}
			// Global line, using WeekSessionsAll, which is computed once per form.
			y += DrawCapLine(Translator.Translate(StringResources.aIi()), form.WeekSessionsAll(), form.reglages.QuotaGlobalSessions, true, x, y, largeurBloc);
			// The per-project breakdown is shown only in the all-projects view.
			if (form.TousLesProjets) y += DrawProjectShares(x, y, largeurBloc);
			y += Px(10);
			y += base.DrawText(Translator.Translate(StringResources.boE()), Fonts.Petite, Palette2.TexteDiscret, x, y, largeurBloc, false);
			y += retrait;
			A(new Rectangle(x0, debutBloc, largeur, y - debutBloc), Palette2.FondBloc, Px(10), fond);
			return y - debut + Px(16);
		}

		private int DrawCapLine(string libelle, double utilise, double quota, bool quotaGlobal, int x, int y, int largeur)
		{
			int debut = y;
			int hauteurNormale = PanelBase.LineHeight(Fonts.Normale);
			int yPetit = y + ((hauteurNormale - PanelBase.LineHeight(Fonts.Petite)) / 2);
			base.DrawText(libelle, Fonts.Normale, Palette2.Texte, x, y, PanelBase.MeasureWidth(libelle, Fonts.Normale) + 4, false);
			string regler = Translator.Translate(StringResources.boe());
			int xRegler = x + PanelBase.MeasureWidth(libelle, Fonts.Normale) + Px(10);
			int largeurRegler = PanelBase.MeasureWidth(regler, Fonts.Petite);
			ZoneClic(new Rectangle(xRegler - Px(4), y - Px(2), largeurRegler + Px(8), hauteurNormale + Px(4)), () => form.ShowQuotaMenu(quotaGlobal));
			base.DrawText(regler, Fonts.Petite, Palette2.Bleu, xRegler, yPetit, largeurRegler + 4, false);
			// part stays 0 without a quota. Used 4 of 5 gives 0.8 and orange; 6 of 5 gives 1.2,
			// red, with the bar clamped to full.
			double part = quota > 0 ? utilise / quota : 0;
			string resume = quota > 0 ? string.Format(Translator.Translate(StringResources.bof()), ClaudeUsage.FormatNumber(utilise), ClaudeUsage.FormatNumber(quota), part * 100) : string.Format(Translator.Translate(StringResources.boF()), ClaudeUsage.FormatNumber(utilise));
			DrawRightAligned(resume, Fonts.PetiteGras, quota <= 0 ? Palette2.TexteDiscret : part > 1 ? Palette2.Rouge : part >= 0.8 ? Palette2.Orange : Palette2.TexteDiscret, x + largeur, yPetit);
			y += hauteurNormale + Px(6);
			if (quota > 0)
			{
				int hauteurBarre = Px(8);
				A(new Rectangle(x, y, largeur, hauteurBarre), Color.FromArgb(24, 24, 26), Px(4), null);
				int rempli = (int)Math.Round(Math.Min(1, part) * largeur);
				// The fill is drawn only when at least 4 px wide.
				if (rempli >= Px(4)) A(new Rectangle(x, y, rempli, hauteurBarre), ClaudeUsage.ColorForUsage(part), Px(4), null);
				y += hauteurBarre;
			}
			return y - debut;
		}

		/// <summary>Part du plafond tenue par chaque projet.</summary>
		private int DrawProjectShares(int x, int y, int largeur)
		{
			// Computed on first use and kept on the form; SetQuota clears it after a project quota
			// change so the next draw recomputes it.
			form.parProjet ??= ClaudeUsage.RankProjectsByCost(AllProjects(), form.config);
			// An empty ranking adds no height.
			if (form.parProjet.Count == 0) return 0;
			int debut = y;
			y += Px(12);
			int pas = PanelBase.LineHeight(Fonts.Petite) + Px(6);
			foreach ((Project p, double utilise, double quota) in form.parProjet.Take(5))
			{
				int taille = Px(8);
				// Dot coloured by used over quota, grey when the project has no quota.
				base.DessinerBulle(new Rectangle(x, y + ((pas - taille) / 2), taille, taille), quota > 0 ? ClaudeUsage.ColorForUsage(utilise / quota) : Palette2.Gris, false);
				base.DrawText(TextFormatter.Truncate(p.Nom, 36), Fonts.Petite, Palette2.Texte, x + Px(16), y + Px(3), largeur * 3 / 5, false);
				string montant = quota > 0 ? ClaudeUsage.FormatNumber(utilise) + StringResources.ED() + ClaudeUsage.FormatNumber(quota) : ClaudeUsage.FormatNumber(utilise);
				DrawRightAligned(montant, Fonts.PetiteGras, Palette2.TexteDiscret, x + largeur, y + Px(3));
				y += pas;
			}
			return y - debut;
		}

		private int DrawCalculation(int x, int y, int largeur, double dollars)
		{
			int debut = y;
			y += Px(10);
			// The prefix marks whether the formula is expanded or collapsed.
			string bascule = (form.calculDeplie ? StringResources.bOQ() : StringResources.bOp()) + Translator.Translate(StringResources.bOq());
			int hauteur = PanelBase.LineHeight(Fonts.Petite);
			ZoneClic(new Rectangle(x - Px(4), y - Px(2), PanelBase.MeasureWidth(bascule, Fonts.Petite) + Px(12), hauteur + Px(4)), ToggleCalculation);
			base.DrawText(bascule, Fonts.Petite, Palette2.Bleu, x, y, PanelBase.MeasureWidth(bascule, Fonts.Petite) + 4, false);
			y += hauteur;
			// Collapsed: only the toggle line counts toward the height.
			if (!form.calculDeplie) return y - debut;
			y += Px(6);
			int retrait = Px(14);
			foreach (string ligne in FormulaLines(dollars, Autonomy.PickFormula(form.config).Nom))
			{
				base.DrawText(StringResources.ayt(), Fonts.Petite, Palette2.TexteDiscret, x, y, retrait, false);
				y += base.DrawText(ligne, Fonts.Petite, Color.FromArgb(190, 194, 200), x + retrait, y, largeur - retrait, false) + Px(4);
			}
			return y - debut;
		}

		private int DrawSessionGauge(double fraction, int x, int y, int largeur)
		{
			int debut = y;
			bool sousUne = fraction < 0.995;
			// Below 0.995 the value shows as a percent of a session, with one of three units
			// chosen at 0.995 and 1.95; above it, as a session count.
			string valeur = fraction < 0.995 ? (fraction * 100).ToString(StringResources.GetString236()) + StringResources.dj() : ClaudeUsage.FormatNumber(fraction);
			string unite = Translator.Translate(sousUne ? StringResources.bOr() : fraction < 1.95 ? StringResources.Bzk() : StringResources.bOR());
			int hauteurGeante = PanelBase.LineHeight(Fonts.Geante);
			base.DrawText(valeur, Fonts.Geante, Color.White, x, y, PanelBase.MeasureWidth(valeur, Fonts.Geante) + 4, false);
			base.DrawText(unite, Fonts.Normale, Palette2.TexteDiscret, x + PanelBase.MeasureWidth(valeur, Fonts.Geante) + Px(8), y + hauteurGeante - PanelBase.LineHeight(Fonts.Normale) - Px(3), PanelBase.MeasureWidth(unite, Fonts.Normale) + 4, false);
			// Distinct tasks in the period; the badge uses a singular label below 2.
			int taches = form.montres.Select(r => r.Tache).Distinct().Count();
			DrawBadge(string.Format(Translator.Translate(taches < 2 ? StringResources.bOs() : StringResources.bOS()), taches), Palette2.TexteDiscret, x + largeur, y + (hauteurGeante - HauteurPuce) / 2, true, null);
			y += hauteurGeante + Px(12);
			double semaines = UsageStatistics.GetWeeklySessions();
			string formule = Autonomy.PickFormula(form.config).Nom;
			// Today and 7-day tabs get a weekly bar; the all-time tab gets a sentence with the
			// earliest record date.
			if (form.periode < 2)
			{
				double partSemaine = ClaudeUsage.ToSessionFraction(fraction);
				string libelle = ClaudeUsage.FormatSessionFraction(fraction, false);
				string detail = string.Format(Translator.Translate(StringResources.bOT()), ClaudeUsage.FormatNumber(fraction), semaines.ToString(StringResources.GetString236()));
				int hauteurNormale = PanelBase.LineHeight(Fonts.Normale);
				base.DrawText(libelle, Fonts.Gras, partSemaine >= 0.8 ? ClaudeUsage.ColorForUsage(partSemaine) : Palette2.Texte, x, y, PanelBase.MeasureWidth(libelle, Fonts.Gras) + 4, false);
				DrawRightAligned(detail, Fonts.PetiteGras, Palette2.TexteDiscret, x + largeur, y + (hauteurNormale - PanelBase.LineHeight(Fonts.PetiteGras)) / 2);
				y += hauteurNormale + Px(6);
				DrawBar(x, y, largeur, Px(8), partSemaine, ClaudeUsage.ColorForUsage(partSemaine));
				y += Px(8) + Px(6);
				y += base.DrawText(string.Format(Translator.Translate(StringResources.bOt()), formule, semaines.ToString(StringResources.GetString236())), Fonts.Petite, Palette2.TexteDiscret, x, y, largeur, false);
			}
			else
			{
				// Reached only from the branch where the total is above zero, so montres is not
				// empty here and Min has a value.
				string depuis = form.montres.Min(r => r.Le).LocalDateTime.ToString(StringResources.FC(), Translator.Culture);
				y += base.DrawText(string.Format(Translator.Translate(StringResources.bOU()), ClaudeUsage.FormatSessionFraction(fraction, true), depuis, semaines.ToString(StringResources.GetString236()), formule), Fonts.Petite, Palette2.TexteDiscret, x, y, largeur, false);
			}
			return y - debut + Px(16);
		}

		private int DrawSectionTitle(string texte, int x, int y, int largeur)
		{
			base.DrawText(texte, Fonts.PetiteGras, Palette2.TexteDiscret, x, y, largeur, false);
			// Title height plus 4 px of spacing.
			return PanelBase.LineHeight(Fonts.PetiteGras) + Px(4);
		}

		private void DrawBar(int x, int y, int largeur, int hauteur, double part, Color couleur)
		{
			A(new Rectangle(x, y, largeur, hauteur), Color.FromArgb(24, 24, 26), hauteur / 2, null);
			if (part <= 0) return;
			// The fill is at least as wide as the bar is tall and at most full width: width 200,
			// height 8 and part 0.01 give 2 px, raised to 8.
			int rempli = Math.Max(hauteur, (int)Math.Round(Math.Min(1, part) * largeur));
			A(new Rectangle(x, y, rempli, hauteur), couleur, hauteur / 2, null);
		}

		private static string Capitalize(string texte)
		{
			// An empty string is returned unchanged; otherwise the first character is upper-cased
			// with Translator.Culture.
			if (texte.Length != 0)
			{
				char premier = char.ToUpper(texte[0], Translator.Culture);
				return premier + texte.Substring(1);
			}
			return texte;
		}

		private string QuoteFitting(string texte, Font police, int largeur)
		{
			string complet = StringResources.uW() + texte + StringResources.fV();
			// When the quoted text fits, it is returned whole.
			if (PanelBase.MeasureWidth(complet, police) <= largeur) return complet;
			int longueur = texte.Length;
			// Cuts about a twelfth of the current length per step, at least 1, until the shortened
			// text with its ending marker fits. It stops at 4 characters even if still too wide;
			// 120 characters go to 110, then 101.
			while (longueur > 4 && PanelBase.MeasureWidth(StringResources.uW() + texte.Substring(0, longueur).TrimEnd() + StringResources.bOu(), police) > largeur)
				longueur -= Math.Max(1, longueur / 12);
			return StringResources.uW() + texte.Substring(0, longueur).TrimEnd() + StringResources.bOu();
		}

		private void ToggleCalculation()
		{
			form.calculDeplie = !form.calculDeplie;
			// Redraws so the toggle label and the formula lines follow the new state.
			RefreshContent();
		}

		private void ApplyHeight()
		{
			// Checked because the BeginInvoke call can run after the form has closed.
			if (!form.IsDisposed) form.FitHeight(HauteurVoulue);
		}
	}
}
