using System.IO;
using System.Text.Json;
using App.Drawing;
using App.Planning;
using SuiviClaude;
using Resources;

namespace AiSelection;

/// <summary>
/// Les bureaux de base, et la reprise d'un fichier de bureaux enregistré par une série antérieure.
/// </summary>
internal static class DeskPresets {
	/// <summary>
	/// Resolved once, so a change to AppPaths.Donnees after this class is first touched is not seen
	/// here.
	/// </summary>
	private static readonly string Fichier = Path.Combine(AppPaths.Donnees, StringResources.Bsx());
	private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

	private const string DescriptionAccueil =
		"Tout suivre d'un coup d'œil : tes projets et toutes leurs tâches à gauche, l'historique " +
		"des activités à droite, le quota au-dessus, l'assistant en bas.";

	public const string VueEnsemble = "Vue d'ensemble";

	/// <summary>La série des bureaux de base que cette version connaît.</summary>
	private const int Serie = 7;

	public const string BureauConsommation = "Consommation";
	public const string DispositionConsommation = "V(quota,credits*1.8)";

	private const string DescriptionConsommation =
		"Le bureau Consommation : le quota en haut, et le suivi des crédits (qui a pris tes crédits, " +
		"et quand) en grand. Créé s'il n'existe pas ; le bureau affiché ne change pas.";

	private const string DescriptionConsommationAvant =
		"Ce que prend Claude : le quota en haut, et le suivi des crédits " +
		"(qui a pris tes crédits, et quand) en grand.";

	/// <summary>Les bureaux de base que la série 7 recompose, sauf s'ils portent leurs propres bureaux.</summary>
	private static readonly string[] RefaitsSerie6 =
		[StringResources.BsY(), StringResources.aqL(), StringResources.aqH(), StringResources.aqJ(), StringResources.aqI(), StringResources.aOJ(), StringResources.BoJ(), StringResources.BsR(), StringResources.Bss(), StringResources.aII()];

	/// <summary>Les noms de bureaux intégrés des anciennes séries.</summary>
	private static readonly string[] NomsDeBase =
		[StringResources.BsY(), StringResources.Bsy(), StringResources.BsZ(), StringResources.aOJ(), StringResources.Bsz(), StringResources.aqI(), StringResources.aqJ(), StringResources.BoJ(), StringResources.BTA(), StringResources.BTa(), StringResources.BTB()];

	/// <summary>Les bureaux apparus à la série 3.</summary>
	private static readonly string[] NomsSerie3 = [StringResources.aII(), StringResources.BsR(), StringResources.Bss()];

	/// <summary>
	/// Taken once from the registry; ModulesSauf filters this list, so every desk built by
	/// DefaultPresets gets the registry's order.
	/// </summary>
	private static readonly string[] Tous = ModuleRegistry.Integres.Select(m => m.Cle).ToArray();

	public static readonly string[] JamaisCoupesParLesAnciens = [StringResources.EV(), StringResources.aqQ()];

	/// <summary>Les bureaux de la série 4 que l'on remplace par leur version de base.</summary>
	private static readonly string[] RefaitsSerie4 = [StringResources.BsY(), StringResources.aqJ()];

	/// <summary>Les bureaux de la série 4 que l'on ne reprend pas.</summary>
	private static readonly string[] RetiresSerie4 = [StringResources.BTb(), StringResources.Bsv()];

	/// <summary>Tous les modules intégrés, sauf ceux qu'on coupe.</summary>
	private static List<string> ModulesSauf(params string[] coupes) =>
		Tous.Except(coupes).ToList();

	/// <summary>Les bureaux de base, dans leur disposition actuelle.</summary>
	public static List<WorkspaceSettings> DefaultPresets() => [
		new() {
			// Index zero is the home desk.
			Nom = StringResources.aqH(),
			Description = DescriptionAccueil,
			Actifs = ModulesSauf(),
			Disposition = StringResources.aqh()
		},
		new() {
			Nom = StringResources.aqI(),
			Description = "Les activités à gauche, les projets à droite.",
			Actifs = ModulesSauf(),
			Disposition = StringResources.BsO()
		},
		new() {
			Nom = StringResources.aqJ(),
			Description = "Ton assistant et le journal de ce qu'il a fait.",
			Actifs = ModulesSauf(StringResources.aqi()),
			Disposition = StringResources.BsP()
		},
		new() {
			Nom = StringResources.aOJ(),
			Description = "Ton quota et ta consommation de crédits. Les tâches se lisent sur le TCDH, " +
				"et le bureau d'assistant vit dans le bureau d'Assistant.",
			Actifs = ModulesSauf(StringResources.aqi(), StringResources.Bhi(), StringResources.BJK(), StringResources.aHh()),
			Disposition = StringResources.aqp()
		},
		new() {
			Nom = StringResources.aII(),
			Description = "Un événement par ligne : un calendrier, un rendez-vous, une notification, " +
				"du son qui ne soit pas du TTS, et un PC qui s'allume. Il vit du canal « Heures » " +
				"(s'il a toutes ses lignes) ou du nuage.",
			Actifs = ModulesSauf(),
			Disposition = StringResources.atp(),
			Bureau = StringResources.aII()
		},
		new() {
			Nom = StringResources.BoJ(),
			Description = "Ce que prend Claude : le quota en haut, et le suivi des crédits " +
				"(qui a pris tes crédits, et quand) en grand.",
			Actifs = ModulesSauf(StringResources.aqi(), StringResources.Bhi()),
			Disposition = StringResources.aqj(),
			PourProjets = true
		},
		new() {
			Nom = StringResources.BsR(),
			Description = "Sept jours de scorecard — les graphiques, repliés ou pliés par jour.",
			Actifs = ModulesSauf(StringResources.aqi(), StringResources.Bhi()),
			Disposition = StringResources.BsS(),
			PourProjets = true
		},
		new() {
			Nom = StringResources.Bss(),
			Description = "Le dernier espoir d'un projet : la fraîcheur de son suivi.",
			Actifs = ModulesSauf(StringResources.aqi(), StringResources.Bhi()),
			Disposition = StringResources.Bst(),
			PourProjets = true
		}
	];

	/// <summary>
	/// Les bureaux enregistrés. Un fichier d'une série antérieure est d'abord copié, puis
	/// recomposé série par série sur les bureaux de base d'aujourd'hui, et réécrit.
	/// </summary>
	public static List<WorkspaceSettings> LoadPresets() {
		// Stays null when the file is absent; only a read or parse failure returns the base desks
		// without saving the series.
		List<WorkspaceSettings>? enregistres = null;
		try {
			if (File.Exists(Fichier))
				enregistres = JsonSerializer.Deserialize<List<WorkspaceSettings>>(File.ReadAllText(Fichier), Options);
		} catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
			// A file that can't be read or parsed leaves the series number as it is, so the next
			// start tries the upgrade again.
			ErrorReporter.Report(ex, false);
			return DefaultPresets();
		}
		// Sur une série reconnue, le fichier est pris tel quel.
		int serie = AppSettings.LoadSettings().PresetsBase;
		// A series at or above this version's series means the file is taken as it is, with no
		// upgrade and no rewrite.
		if (serie >= Serie)
			return enregistres ?? DefaultPresets();
		// With no file, nothing is upgraded, but the series is still saved below, so later starts
		// take the fast path.
		if (enregistres is not null) {
			try {
				// Holds the list as read from disk, so later filters compare against what the file
				// held and not against what they add.
				List<WorkspaceSettings> anciens = enregistres;
				// Below series 2 the whole list is rebuilt: base desks first, then the user's
				// desks minus the old built-in names.
				if (serie < 2) {
					// Each stage first copies the raw file aside under its own name, so the
					// pre-upgrade version can be restored.
					File.Copy(Fichier, Path.Combine(AppPaths.Donnees, StringResources.BsU()), true);
					// Les bureaux de base sont remis, sauf ceux de la série 3 que le fichier portait
					// déjà ; les anciens noms intégrés tombent.
					enregistres = [
						.. DefaultPresets().Where(preset => !NomsSerie3.Contains(preset.Nom) ||
							!anciens.Any(ancien => ancien.Nom.Trim().Equals(preset.Nom, StringComparison.OrdinalIgnoreCase))),
						.. enregistres.Where(complet => !NomsDeBase.Contains(complet.Nom.Trim(), StringComparer.OrdinalIgnoreCase))
					];
				} else {
					// Series 2 only adds the series-3 desks that the file doesn't already carry,
					// matched by trimmed name ignoring case.
					if (serie < 3) {
						File.Copy(Fichier, Path.Combine(AppPaths.Donnees, StringResources.Bsu()), true);
						enregistres = [.. enregistres,
							.. DefaultPresets().Where(preset => NomsSerie3.Contains(preset.Nom) &&
								!anciens.Any(ancien => ancien.Nom.Trim().Equals(preset.Nom, StringComparison.OrdinalIgnoreCase)))];
					}
					// Desks in the series-4 removal list are dropped; those in the refresh list
					// are swapped for their current base version; the others are kept.
					if (serie < 4) {
						File.Copy(Fichier, Path.Combine(AppPaths.Donnees, StringResources.BsV()), true);
						List<WorkspaceSettings> faits = DefaultPresets();
						List<WorkspaceSettings> retires = [];
						// Names are trimmed and case is ignored when matching against the lists,
						// but the Equals checks against aII() compare exactly.
						foreach (WorkspaceSettings ancien in enregistres) {
							string nom = ancien.Nom.Trim();
							if (nom.Equals(StringResources.Bsv(), StringComparison.OrdinalIgnoreCase)) {
								// A desk with the Bsv() name adds the aII() base desk in its
								// place, unless one is already in the output or the input.
								if (!retires.Concat(enregistres).Any(preset => preset.Nom.Trim() == StringResources.aII()))
									retires.Add(faits.First(preset => preset.Nom == StringResources.aII()));
							}
							// Un bureau refait de la série 4 reprend sa version de base.
							if (!RetiresSerie4.Contains(nom, StringComparer.OrdinalIgnoreCase))
								retires.Add(RefaitsSerie4.FirstOrDefault(n => n.Equals(nom, StringComparison.OrdinalIgnoreCase))
									is { } refait
									? faits.FirstOrDefault(preset => preset.Nom == refait) ?? ancien
									: ancien);
						}
						// The aII() base desk is always present after this stage, even when the
						// file never had it.
						if (!retires.Any(preset => preset.Nom.Trim() == StringResources.aII()))
							retires.Add(faits.First(preset => preset.Nom == StringResources.aII()));
						enregistres = retires;
					}
					// Runs for every series from 2 to 6, and also for desks this upgrade just
					// added.
					foreach (WorkspaceSettings ancien in enregistres.Where(ancien => ancien.Nom.Trim() == StringResources.aII() &&
						ancien.Bureaux is null && ancien.Bureau is null)) {
						// An aII() desk with neither Bureaux nor Bureau set is tied to its own
						// name, as the base version is.
						ancien.Bureau = StringResources.aII();
						if (ancien.Description == StringResources.BsW())
							ancien.Description = StringResources.BsQ();
					}
				}
				// Every earlier series ends here; the backup name tells series 6 apart from the
				// older ones.
				if (serie < 7) {
					File.Copy(Fichier, Path.Combine(AppPaths.Donnees, serie < 6 ? StringResources.BsX() : StringResources.Bsw()), true);
					// Les bureaux de base recomposés par la série 7 sont repris dans leur version
					// d'aujourd'hui, sauf ceux qui portent leurs propres bureaux.
					List<WorkspaceSettings> gardes = [.. enregistres.Where(preset =>
						!RefaitsSerie6.Contains(preset.Nom.Trim(), StringComparer.OrdinalIgnoreCase) || preset.Bureaux is not null)];
					// Base desks come first and the user's kept desks follow; a base desk is left
					// out when a kept desk has the same name.
					enregistres = [.. DefaultPresets().Where(preset => !gardes.Any(garde => garde.Nom.Trim().Equals(preset.Nom, StringComparison.OrdinalIgnoreCase))), .. gardes];
				}
				// Saved before the series is raised. If the save fails, the series stays old and
				// the upgrade runs again from the original file.
				SavePresets(enregistres);
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
				// On a copy or save failure the upgraded list is still returned for this session,
				// but the series is not raised.
				ErrorReporter.Report(ex, false);
				return enregistres;
			}
		}
		// Only this key is written as an override, so the other settings keep their values.
		AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.nq()] = Serie.ToString() });
		return enregistres ?? DefaultPresets();
	}

	/// <summary>Enregistre les bureaux.</summary>
	public static void SavePresets(List<WorkspaceSettings> presets) {
		// Indented JSON, written by the same options used to read it.
		App.Planning.FileWriter.WriteAtomic(Fichier, JsonSerializer.Serialize(presets, Options));
	}
}
