/*
 * Draws the lower part of a task's detail view and wires up its click targets. Each Dessiner
 * method takes a running y, draws its section with DrawText, DrawLinkButton and AddClickZone, and
 * returns the y just below what it drew, so callers can chain sections top to bottom.
 * DessinerDossier picks a root folder and asks ChargerProduits for the files produced since the
 * task's reference date, reusing a cached result for 30 seconds. It then lays out the action
 * buttons and the propositions. Every listed path opens through OuvrirChemin, which first tries
 * TenterOuvrirAutreVersion; RedimensionnerScene and ReinitialiserHauteur share the static scene
 * height.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace App.Planning2;

internal sealed partial class TaskTimelinePanel : PanelBase
{
	/// <summary>
	/// Raised with the proposition text after its leading stars and spaces are removed, when the
	/// user clicks that proposition.
	/// </summary>
	public event Action<string>? PropositionChoisie;

	/// <summary>
	/// Raised with the task when its unblock button is clicked.
	/// </summary>
	public event Action<Config2?>? DebloquageDemande;

	/// <summary>
	/// Reads the settings only on the first access and stores the value in the static field; after
	/// that, RedimensionnerScene writes the field directly, so the settings are not read again.
	/// </summary>
	private static int HauteurScene => hauteurScene ?? (hauteurScene = AppSettings.LoadSettings().HauteurSceneTaches).Value;

	/// <summary>
	/// Draws nothing and returns y unchanged when the task is not being improved and has no
	/// versions. Otherwise it draws a status block for the improving or finished state, then one
	/// entry per version.
	/// </summary>
	private int DessinerVersions(Config2 tache, Improvement amelioration, int x, int y, int largeur)
	{
		if (!tache.EnAmelioration && amelioration.Versions.Count == 0)
		{
			return y;
		}
		y += 12;
		y += DrawText(StringResources.GetString9007(), Fonts.Section, Palette2.TexteDiscret, x, y, largeur, true) + 4;
		if (tache.EnAmelioration)
		{
			// Upper-cases the first character of TexteTour and joins it with the score and the
			// threshold in a single bold line.
			y += DrawText($"{char.ToUpper(amelioration.TexteTour[0]) + amelioration.TexteTour.Substring(1)}{StringResources.GetString6968()}{amelioration.TexteScore}{StringResources.GetString9008()}{amelioration.Seuil}{StringResources.GetString8236()}", Fonts.Gras, Palette2.Bleu, x, y, largeur, true) + 4;
			string budget;
			// Shows the formatted amount only for a positive budget; a budget of zero or below
			// gets the fixed text instead.
			if (amelioration.Budget > 0.0)
			{
				budget = StringResources.GetString9010() + amelioration.Budget.ToString(StringResources.GetString236()) + StringResources.GetString9011();
			}
			else
			{
				budget = StringResources.GetString9009();
			}
			y += DrawText(budget, Fonts.Petite, Palette2.TexteDiscret, x, y, largeur, true) + 4;
			string pause = amelioration.Pause;
			// The checks run in a fixed order: Stop wins over Pause, Pause wins over a default
			// Etape, and only a non-default Etape lists the corrections in progress.
			if (amelioration.Stop)
			{
				y += DrawText(StringResources.GetString9012(), Fonts.Normale, Palette2.Orange, x, y, largeur, true) + 2;
			}
			else if (pause != null)
			{
				y += DrawText($"{StringResources.GetString9013()}{pause}{StringResources.GetString9014()}", Fonts.Normale, Palette2.Orange, x, y, largeur, true) + 2;
			}
			else if (amelioration.Etape == default)
			{
				// Shows the number of the last version, or 0 when the list is empty.
				y += DrawText($"{StringResources.GetString9015()}{amelioration.Versions.LastOrDefault()?.Numero ?? 0}{StringResources.GetString9016()}", Fonts.Normale, Palette2.Texte, x, y, largeur, true) + 2;
			}
			else
			{
				y += DrawText(StringResources.GetString9017(), Fonts.Normale, Palette2.Texte, x, y, largeur, true) + 2;
				// Corrections are numbered from 1 and indented 14 px, and their width shrinks by
				// the same amount.
				for (int i = 0; i < amelioration.EnCorrection.Count; i++)
				{
					y += DrawText($"{i + 1}{StringResources.GetString240()}{amelioration.EnCorrection[i]}", Fonts.Normale, PanelBase.TexteDetail, x + 14, y, largeur - 14, true) + 2;
				}
			}
		}
		else
		{
			// In the finished state, looks up the version whose Numero equals Active. This can be
			// null, and the two suffixes below handle that case.
			Attempt meilleure = amelioration.Versions.FirstOrDefault((Attempt version) => version.Numero == amelioration.Active);
			y += DrawText(StringResources.GetString9018() + amelioration.Fin + StringResources.GetString232(), Fonts.Gras, Palette2.Vert, x, y, largeur, true) + 2;
			// The score suffix appears only when that version exists and has a score. The mark is
			// added only when the active version is also the one held in Meilleure.
			string score = (meilleure?.Score).HasValue ? $"{StringResources.GetString262()}{meilleure.Score}{StringResources.GetString6606()}" : StringResources.GetString138();
			string marque = (meilleure != null && meilleure == amelioration.Meilleure) ? StringResources.GetString9020() : StringResources.GetString138();
			y += DrawText($"{StringResources.GetString9019()}{amelioration.Active}{score}{marque}{StringResources.GetString232()}", Fonts.Normale, Palette2.Texte, x, y, largeur, true) + 2;
		}
		y += 10;
		y += DrawText(StringResources.GetString9021(), Fonts.Section, Palette2.TexteDiscret, x, y, largeur, true) + 4;
		Attempt meilleure2 = amelioration.Meilleure;
		// Here estMeilleure means the version is the active one. The separate meilleure2
		// comparison adds a second mark for the version held in Meilleure.
		foreach (Attempt version in amelioration.Versions)
		{
			bool estMeilleure = version.Numero == amelioration.Active;
			// Only finished tasks offer a switch button, and never for the active version.
			// Clicking it sets Active and asks for the return to that version.
			int largeurBouton = ((!estMeilleure && !tache.EnAmelioration) ? DrawLinkButton(StringResources.GetString9022(), x + largeur, y, delegate
			{
				amelioration.Active = version.Numero;
				RetourVersionDemande?.Invoke(tache, version);
			}) + 12 : 0);
			// Unscored versions get a fixed label instead of the score, features and design
			// breakdown.
			string text = ((version.Score.HasValue ? $"{version.Score}{StringResources.GetString9024()}{version.Fonctionnalites}{StringResources.GetString9025()}{version.Design}{StringResources.GetString9026()}" : StringResources.GetString9023()) + (estMeilleure ? StringResources.GetString9027() : StringResources.GetString138()) + ((version == meilleure2) ? StringResources.GetString9028() : StringResources.GetString138()));
			// The text width is reduced by the button width plus 12, so the wrapped text stays
			// clear of the button drawn at the right edge.
			y += DrawText(StringResources.GetString6318() + version.Numero + StringResources.GetString314() + text, Fonts.Gras, estMeilleure ? Palette2.Vert : Palette2.Texte, x, y, largeur - largeurBouton, true) + 1;
			y += DrawText(version.Changements, Fonts.Petite, PanelBase.TexteDetail, x + 14, y, largeur - 14, true) + 6;
		}
		return y;
	}

	/// <summary>
	/// Draws the folder section, the produced files, the action buttons and the propositions, in
	/// that order.
	/// </summary>
	private int DessinerDossier(Config2 tache, int x, int y, int largeur)
	{
		bool estAppliquee = tache.Statut == JobState.Appliquee;
		string espace = tache.Espace;
		// Uses the project folder when the task is applied or its workspace is null or missing on
		// disk; otherwise it uses the workspace. Listed paths are shown relative to this root.
		string racine = ((estAppliquee || !(espace != null) || !Directory.Exists(espace)) ? projet.Dossier : espace);
		string GetRelativePath(string fichier) => Path.GetRelativePath(racine, fichier);
		y += 12;
		y += DrawText(StringResources.GetString9029(), Fonts.Section, Palette2.TexteDiscret, x, y, largeur, true) + 4;
		string dossier = projet.Dossier;
		// This button always opens the project folder, even when the files are listed from the
		// workspace.
		int largeurOuvrir = DrawLinkButton(StringResources.GetString5641(), x + largeur, y, delegate
		{
			OuvrirChemin(dossier);
		}, Palette2.Vert) + 12;
		y += DrawText((estAppliquee ? StringResources.GetString9031() : StringResources.GetString9030()) + dossier, Fonts.Normale, Palette2.Texte, x, y, largeur - largeurOuvrir, true) + 2;
		// The workspace note appears only when the files really come from a workspace.
		if (!estAppliquee && racine != projet.Dossier)
		{
			y += DrawText(StringResources.GetString9032(), Fonts.Petite, Palette2.TexteDiscret, x, y, largeur, true) + 2;
		}
		var (fichiers, enCours) = ChargerProduits(tache, racine);
		foreach (string fichier in fichiers)
		{
			// Files ending with this suffix get a different button and label.
			// TenterOuvrirAutreVersion checks the same suffix when they are opened.
			bool isToolResult = fichier.EndsWith(StringResources.GetString6125(), StringComparison.OrdinalIgnoreCase);
			int largeurFichier = DrawLinkButton(isToolResult ? StringResources.GetString9033() : StringResources.GetString981(), x + largeur, y + 4, delegate
			{
				OuvrirChemin(fichier);
			}, Palette2.Vert) + 12;
			y += 4 + DrawText((isToolResult ? StringResources.GetString9035() : StringResources.GetString9034()) + GetRelativePath(fichier), Fonts.Gras, Palette2.Texte, x, y + 4, largeur - largeurFichier, true);
		}
		if (enCours.Count > 0)
		{
			y += 6;
			// The key is built per task and kept in deplies, so the expanded or collapsed state
			// survives redraws.
			string key = StringResources.GetString9036() + tache.Id;
			// The state is read once at draw time. A click only toggles the set and redraws, and
			// that redraw then draws or hides the list.
			bool flag = deplies.Contains(key);
			string text = ((flag ? StringResources.GetString640() : StringResources.GetString8962()) + StringResources.GetString197() + Translator.Translate(StringResources.GetString9037()) + StringResources.GetString262() + enCours.Count + StringResources.GetString381());
			int hauteurTitre = DrawText(text, Fonts.Petite, Palette2.TexteDiscret, x, y, largeur, false);
			AddClickZone(new Rectangle(x - 4, y - 2, largeur + 8, hauteurTitre + 4), delegate
			{
				if (deplies.Contains(key))
				{
					deplies.Remove(key);
				}
				else
				{
					deplies.Add(key);
				}
				RedrawCurrent();
			});
			y += hauteurTitre + 1;
			if (flag)
			{
				foreach (string fichier2 in enCours)
				{
					int largeurFichier2 = DrawLinkButton(StringResources.GetString981(), x + largeur, y, delegate
					{
						OuvrirChemin(fichier2);
					}) + 12;
					y += DrawText(StringResources.GetString6289() + GetRelativePath(fichier2), Fonts.Petite, PanelBase.TexteDetail, x + 8, y, largeur - 8 - largeurFichier2, true) + 1;
				}
			}
		}
		// Parses each stored button. Entries that Lire returns as null are dropped by OfType, and
		// one button type is left out.
		List<BoutonClaude> boutons = tache.Boutons.Select(BoutonClaude.Lire).OfType<BoutonClaude>().Where((BoutonClaude bouton) => bouton.Type != StringResources.GetString586())
			.ToList();
		// The unblock button appears only after a security refusal, while the task is not running,
		// and when the permission setting differs from one particular value.
		bool flag2 = tache.RefusSecurite && !orchestrateur.IsRunning(tache) && AppSettings.LoadSettings().PermissionsTaches != StringResources.GetString4413();
		if (boutons.Count > 0 || flag2)
		{
			y += 12;
			y += DrawText(StringResources.GetString8957(), Fonts.Section, Palette2.TexteDiscret, x, y, largeur, true) + 6;
			int xBouton = x;
			int hauteurBouton = PanelBase.LineHeight(Fonts.Gras) + 14;
			if (flag2)
			{
				int count = tache.Refus.Count;
				// The label has one form for a single refusal, another for none, and for two or
				// more it puts the count first.
				string text2 = count switch
				{
					1 => StringResources.GetString9039(), 
					0 => StringResources.GetString9040(), 
					_ => $"{count}{StringResources.GetString9038()}", 
				};
				string text3 = text2;
				// Shows at most the first three distinct first lines of the refusals.
				string text4 = string.Join(StringResources.GetString366(), tache.Refus.Select(DelegateCache.Instance.FirstLineOf).Distinct().Take(3));
				y += DrawText(StringResources.GetString9041() + text3 + ((text4 == StringResources.GetString138()) ? StringResources.GetString138() : (StringResources.GetString262() + text4 + StringResources.GetString381())) + StringResources.GetString9042(), Fonts.Petite, Palette2.Orange, x, y, largeur, true) + 6;
				string text5 = ((count > 1) ? $"{StringResources.GetString9043()}{count}{StringResources.GetString9044()}" : StringResources.GetString9045());
				// The width is the text width plus 28, capped at the available width. The same
				// rule is used in DessinerBoutons.
				int largeurDebloquer = Math.Min(largeur, PanelBase.MeasureWidth(text5, Fonts.Gras) + 28);
				Rectangle rectangle = new Rectangle(xBouton, y, largeurDebloquer, hauteurBouton);
				FillRounded(rectangle, Color.FromArgb(62, 46, 22), 10);
				base.DrawRoundedBorder(rectangle, Palette2.Orange, 1.5f, 10);
				DrawText(text5, Fonts.Gras, Palette2.Texte, xBouton + 14, y + 7, largeurDebloquer - 20, false);
				AddClickZone(rectangle, delegate
				{
					this.DebloquageDemande?.Invoke(tache);
				});
				// The other buttons continue on the same row, 8 px after the unblock button.
				xBouton += largeurDebloquer + 8;
			}
			y = DessinerBoutons(boutons, x, xBouton, y, largeur);
		}
		if (tache.Propositions.Count > 0)
		{
			y += 12;
			y += DrawText(StringResources.GetString9046(), Fonts.Section, Palette2.TexteDiscret, x, y, largeur, true) + 6;
			foreach (string p in tache.Propositions)
			{
				// A leading ★ marks the chosen proposition. All leading stars and spaces are
				// removed before the text is shown and passed to the event.
				bool estChoisie = p.StartsWith('★');
				string texte = p.TrimStart('★', ' ');
				// The height is measured at the same width, largeur - 44, that the text is drawn
				// with, so the box fits the wrapped text.
				int hauteurProposition = PanelBase.MeasureText(texte, Fonts.Normale, largeur - 44, false).Height + 14;
				Rectangle rectangle2 = new Rectangle(x, y, largeur, hauteurProposition);
				FillRounded(rectangle2, estChoisie ? Color.FromArgb(32, 56, 38) : Color.FromArgb(44, 44, 50), 10);
				base.DrawRoundedBorder(rectangle2, estChoisie ? Palette2.Vert : Color.FromArgb(70, 70, 78), estChoisie ? 1.5f : 1f, 10);
				DrawText(estChoisie ? StringResources.GetString5279() : StringResources.GetString533(), Fonts.Gras, estChoisie ? Palette2.Vert : Palette2.TexteDiscret, x + 12, y + 6, 20, true);
				DrawText(texte, Fonts.Normale, Palette2.Texte, x + 32, y + 7, largeur - 44, false);
				AddClickZone(rectangle2, delegate
				{
					this.PropositionChoisie?.Invoke(texte);
				});
				y += hauteurProposition + 6;
			}
			if (tache.Propositions.Any((string P) => P.StartsWith('★')))
			{
				y += DrawText(StringResources.GetString9047(), Fonts.Petite, Palette2.TexteDiscret, x, y, largeur, true) + 2;
			}
		}
		return y;
	}

	/// <summary>
	/// Lays out buttons left to right from x, wrapping back to marge. It first records each
	/// button's key in boutonsDessines.
	/// </summary>
	private int DessinerBoutons(List<BoutonClaude> boutons, int marge, int x, int y, int largeur)
	{
		foreach (BoutonClaude item in boutons)
		{
			boutonsDessines.Add(RunSelector.BuildButtonKey(item));
		}
		int hauteur = PanelBase.LineHeight(Fonts.Gras) + 14;
		foreach (BoutonClaude bouton in boutons)
		{
			string text = TextFormatter.Truncate(bouton.Texte, 48);
			int largeurBouton = Math.Min(largeur, PanelBase.MeasureWidth(text, Fonts.Gras) + 28);
			// Wraps only when the button is not at the margin and would pass the right edge. A
			// button at the margin never wraps, because its width is capped at largeur. Example:
			// with marge 10, largeur 300, x 250 and a width of 80, 330 > 310, so the button moves
			// to the next row.
			if (x > marge && x + largeurBouton > marge + largeur)
			{
				x = marge;
				y += hauteur + 6;
			}
			Rectangle rectangle = new Rectangle(x, y, largeurBouton, hauteur);
			Color color;
			Color color2;
			string type = bouton.Type;
			// The background and border colours depend on the button type, with a grey default for
			// any other type.
			if (type == StringResources.GetString582())
			{
				(color, color2) = (Color.FromArgb(32, 56, 38), Palette2.Vert);
			}
			else if (type == StringResources.GetString581() || type == StringResources.GetString586())
			{
				(color, color2) = (Color.FromArgb(30, 50, 86), Palette2.Bleu);
			}
			else
			{
				(color, color2) = (Color.FromArgb(44, 44, 50), Color.FromArgb(90, 90, 98));
			}
			FillRounded(rectangle, color, 10);
			base.DrawRoundedBorder(rectangle, color2, 1f, 10);
			DrawText(text, Fonts.Gras, Palette2.Texte, x + 14, y + 7, largeurBouton - 20, false);
			AddClickZone(rectangle, delegate
			{
				// Each click builds a fresh context holding the button and this panel, then runs
				// the button's action.
				new BoutonContexte { button = bouton, owner = this }.RunButtonAction();
			});
			x += largeurBouton + 8;
		}
		// Moves y below the last row, including a row that started but has no buttons.
		y += hauteur + 4;
		return y;
	}

	/// <summary>
	/// Does nothing until the panel has a parent. The search box is created once, added to the
	/// parent's controls and hooked to this panel's size and location changes, and is then shown
	/// with the given key.
	/// </summary>
	public void AfficherRecherche(string? cle = null, bool ouvrir = false)
	{
		if (base.Parent == null)
		{
			return;
		}
		if (barreRecherche == null)
		{
			barreRecherche = new SearchBox(this);
			base.Parent.Controls.Add(barreRecherche);
			base.SizeChanged += new EventHandler(OnSearchBarResize);
			base.LocationChanged += new EventHandler(OnParentLayoutChanged);
			PositionSearchBar();
		}
		barreRecherche.Show(cle, ouvrir);
	}

	/// <summary>
	/// Returns true only after handing the path to OuvrirAutreCopie. The path must have the checked
	/// suffix, exist, not be the running program, not start with either excluded name prefix, and
	/// share the running program's non-empty product name and file major version.
	/// </summary>
	internal static bool TenterOuvrirAutreVersion(string chemin)
	{
		if (OuvrirAutreCopie == null || Environment.ProcessPath == null)
		{
			return false;
		}
		try
		{
			if (!chemin.EndsWith(StringResources.GetString6125(), StringComparison.OrdinalIgnoreCase) || !File.Exists(chemin))
			{
				return false;
			}
			if (string.Equals(Path.GetFullPath(chemin), Path.GetFullPath(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(chemin);
			if (fileNameWithoutExtension.StartsWith(StringResources.GetString9048(), StringComparison.OrdinalIgnoreCase) || fileNameWithoutExtension.StartsWith(StringResources.GetString9049(), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(chemin);
			FileVersionInfo versionInfo2 = FileVersionInfo.GetVersionInfo(Environment.ProcessPath);
			if (string.IsNullOrEmpty(versionInfo2.ProductName) || versionInfo.ProductName != versionInfo2.ProductName || versionInfo.FileMajorPart != versionInfo2.FileMajorPart)
			{
				return false;
			}
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
		{
			// Any I/O, access or argument error while checking the file counts as "not another
			// version", so OuvrirChemin falls back to the shell.
			return false;
		}
		// Called outside the try, so any exception from the callback is not caught here.
		OuvrirAutreCopie(chemin);
		return true;
	}

	internal static void OuvrirChemin(string chemin)
	{
		if (TenterOuvrirAutreVersion(chemin))
		{
			return;
		}
		try
		{
			string workingDirectory;
			// The working directory is the file's folder for a file, or the folder itself for a
			// directory; otherwise a fixed resource string is used.
			if (!File.Exists(chemin))
			{
				workingDirectory = Directory.Exists(chemin) ? chemin : StringResources.GetString138();
			}
			else
			{
				workingDirectory = Path.GetDirectoryName(chemin) ?? StringResources.GetString138();
			}
			// Shell execution lets the system open the path with its associated program or the
			// file explorer.
			Process.Start(new ProcessStartInfo(chemin)
			{
				UseShellExecute = true,
				WorkingDirectory = workingDirectory
			});
		}
		catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is FileNotFoundException)
		{
			// Launch failures are reported rather than rethrown, so a bad path does not interrupt
			// drawing or the click handler.
			ErrorReporter.Report(ex, true);
		}
	}

	private static Regex? expressionEditionCache;
	/// <summary>
	/// Built once and reused. It matches log lines such as "[12:03:45] Edit src/a.cs", and group 1
	/// captures the path, "src/a.cs".
	/// </summary>
	private static Regex ExpressionEdition() => expressionEditionCache ??= new Regex("^\\[\\d{2}:\\d{2}:\\d{2}\\] (?:Write|Edit|MultiEdit|NotebookEdit) (.+)$");

	/// <summary>
	/// Pairs each retained product with an unused exchange that has the same normalized message.
	/// The search starts after the previous match, then wraps to the start, and a null is added
	/// where no match exists. Example: messages [A, B, A] and products [A, A, B] give indexes 0,
	/// then 2, then 1.
	/// </summary>
	private static List<Exchange2> AppariserEchanges(List<string> produitsRetenus, List<Exchange2> echanges)
	{
		HashSet<Exchange2> hashSet = new HashSet<Exchange2>();
		List<Exchange2> list = new List<Exchange2>();
		int debut = 0;
		foreach (string item in produitsRetenus)
		{
			string needle = NormalizeText(item);
			int trouve = -1;
			for (int i = debut; i < echanges.Count && trouve < 0; i++)
			{
				if (!hashSet.Contains(echanges[i]) && NormalizeText(echanges[i].Message) == needle)
				{
					trouve = i;
				}
			}
			for (int j = 0; j < debut && trouve < 0; j++)
			{
				if (!hashSet.Contains(echanges[j]) && NormalizeText(echanges[j].Message) == needle)
				{
					trouve = j;
				}
			}
			if (trouve < 0)
			{
				list.Add(null);
				continue;
			}
			hashSet.Add(echanges[trouve]);
			list.Add(echanges[trouve]);
			debut = trouve + 1;
		}
		return list;
	}

	/// <summary>
	/// Returns the count minus the trailing run of automatic or mid-work exchanges. Example: with 5
	/// exchanges whose last two are automatic, the result is 3; if every exchange is trailing, the
	/// result is 0.
	/// </summary>
	private static int IndexFinEchanges(List<Exchange2> echanges)
	{
		int fin = echanges.Count;
		while (fin > 0 && (echanges[fin - 1].Auto || echanges[fin - 1].PendantTravail))
		{
			fin--;
		}
		return fin;
	}

	/// <summary>
	/// Only exchanges from one sender count. With none, or no trailing automatic ones, the result
	/// is DebutLe. If every one is trailing, it is CreeeLe. Otherwise it is the send time of the
	/// last non-trailing exchange, or its Timestamp when that is missing.
	/// </summary>
	private static DateTimeOffset? DateReference(Config2 tache)
	{
		List<Exchange2> list = tache.Echanges.Where((Exchange2 echange) => echange.Emetteur == StringResources.GetString2060()).ToList();
		int fin = IndexFinEchanges(list);
		if (fin >= list.Count)
		{
			return tache.DebutLe;
		}
		return fin > 0 ? (list[fin - 1].EnvoyeLe ?? list[fin - 1].Timestamp) : tache.CreeeLe;
	}

	/// <summary>
	/// Returns empty lists when there is no reference date or the root does not exist. The cache
	/// key combines the task id and the root, so switching between workspace and project folder
	/// does not reuse the wrong list.
	/// </summary>
	private (List<string> Produits, List<string> EnCours) ChargerProduits(Config2 tache, string racine)
	{
		DateTimeOffset? dateTimeOffset = DateReference(tache);
		if (!dateTimeOffset.HasValue || !Directory.Exists(racine))
		{
			return (Produits: new List<string>(), EnCours: new List<string>());
		}
		DateTimeOffset value = dateTimeOffset.Value;
		string key = tache.Id + StringResources.GetString296() + racine;
		// Results less than 30 seconds old are reused. This avoids rescanning the disk on every
		// redraw.
		if (produits.TryGetValue(key, out (DateTime, (List<string>, List<string>)) value2) && DateTime.Now - value2.Item1 < TimeSpan.FromSeconds(30.0))
		{
			return value2.Item2;
		}
		// Collects, without regard to case, the paths named in the task's edit log lines, for
		// LoadProductNames to use.
		HashSet<string> toolResults = GetFileLines(tache).Select((string ligne) => ExpressionEdition().Match(ligne)).Where((Match M) => M.Success)
			.Select((Match M) => M.Groups[1].Value)
			.ToHashSet<string>(StringComparer.OrdinalIgnoreCase);
		return LoadProductNames(key, racine, value, toolResults);
	}

	/// <summary>
	/// decalage is an offset from the height at the start of the drag; a zero hauteurAuDepart marks
	/// the start of a new drag. Example: a start of 180 and decalage +100 gives 280, which is
	/// clamped to 260; the layout is rebuilt only when the height actually changes.
	/// </summary>
	private void RedimensionnerScene(int decalage)
	{
		if (hauteurAuDepart == 0)
		{
			hauteurAuDepart = HauteurScene;
		}
		int hauteur = Math.Clamp(hauteurAuDepart + decalage, PanelBase.HauteurTransfert, 260);
		if (hauteur == HauteurScene)
		{
			return;
		}
		hauteurScene = hauteur;
		base.RecomputeLayout();
		base.Repaint();
	}

	/// <summary>
	/// Ends a drag by clearing the start height, so the next drag captures the current height. It
	/// then saves that height as a settings override.
	/// </summary>
	private void ReinitialiserHauteur()
	{
		hauteurAuDepart = 0;
		AppSettings.SaveOverrides(new Dictionary<string, string>
		{
			[StringResources.GetString1420()] = HauteurScene.ToString()
		});
	}
}
