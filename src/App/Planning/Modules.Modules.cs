/*
 * ModuleRegistry holds the built-in module list and the user's choice of which modules are
 * switched off, and it answers name and permission lookups by key. ApplyConfig copies the cut set
 * and the optimise flag from AppSettings. It bumps Version and raises Change only when one of them
 * actually differs. IsModuleAllowed reads that state. BuildModuleList compares the built-ins
 * against the user's recorded list of known modules and saves the updated lists through
 * AppSettings.SaveOverrides.
 */
using App.Drawing;
using ClaudeRunner;
using Resources;
using Module = SuiviClaude.Module;

namespace App.Planning;

internal static class ModuleRegistry
{
   public const string Assistant = "assistant";
   public const string Idees = "idees";
   public const string Retours = "retours";
   public const string Resumes = "resumes";
   public const string Suggestions = "suggestions";
   public const string Automatique = "automatique";
   public const string Amelioration = "amelioration";
   public const string Dessin = "dessin";
   public const string Generation = "generation";
   public const string Animations = "animations";
   public const string ClaudeAi = "claude_ai";
   public const string Correcteur = "correcteur";
   public const string Traduction = "traduction";
   public const string Credits = "credits";
   public const string PrefixePerso = "perso.";

   /// <summary>
   /// Fourteen built-in modules, each built from three resource strings; BuildModuleList returns
   /// new ones in this order.
   /// </summary>
   public static readonly Module[] Integres =
   {
      new Module(StringResources.arK(), StringResources.ard(), StringResources.BJH()),
      new Module(StringResources.aqi(), StringResources.arD(), StringResources.BJh()),
      new Module(StringResources.Bhi(), StringResources.aok(), StringResources.BJI()),
      new Module(StringResources.BJi(), StringResources.BJJ(), StringResources.BJj()),
      new Module(StringResources.BJK(), StringResources.BJk(), StringResources.BJL()),
      new Module(StringResources.EV(), StringResources.BJl(), StringResources.BJM()),
      new Module(StringResources.aHh(), StringResources.aHI(), StringResources.BJm()),
      new Module(StringResources.aqp(), StringResources.BJN(), StringResources.BJn()),
      new Module(StringResources.BJO(), StringResources.BJo(), StringResources.BJP()),
      new Module(StringResources.Fa(), StringResources.BJp(), StringResources.BJQ()),
      new Module(StringResources.Jp(), StringResources.aqJ(), StringResources.BJq()),
      new Module(StringResources.BJR(), StringResources.BJr(), StringResources.BJS()),
      new Module(StringResources.BJs(), StringResources.BJT(), StringResources.BJt()),
      new Module(StringResources.aqQ(), StringResources.are(), StringResources.BJU()),
   };

   public static event Action Change;
   /// <summary>
   /// ApplyConfig can raise this twice in one call: once for cut animations and once for the module
   /// set or flag.
   /// </summary>
   public static int Version { get; private set; }         // bumpe quand la config bascule

   /// <summary>
   /// Case-insensitive, so a key stored with other casing still counts as cut. ApplyConfig replaces
   /// the whole set with a fresh copy rather than editing it.
   /// </summary>
   private static ISet<string> coupes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   public static bool Optimise { get; private set; }

   /// <summary>
   /// NotifyToggle always passes true; when unset, the call does nothing.
   /// </summary>
   public static Action<string, bool> Regleur { get; set; }

   /// <summary>
   /// Lookup order is built-in name, then the user module read from disk, then the raw key as a
   /// last resort.
   /// </summary>
   public static string GetModuleName(string cle) =>
      Integres.FirstOrDefault(m => m.Cle == cle)?.Nom ?? ModuleStore.FindModule(cle)?.Name ?? cle;

   /// <summary>
   /// One particular key is refused while Optimise is on; keys in the cut set are refused whatever
   /// the flag.
   /// </summary>
   public static bool IsModuleAllowed(string cle) => (cle != StringResources.Fa() || !Optimise) && !coupes.Contains(cle);

   public static void NotifyToggle(string cle) => Regleur?.Invoke(cle, true);

   public static void ApplyConfig(AppSettings m)
   {
      // Runs before the early return, so an animation change still bumps Version even when the
      // modules are unchanged, though Change is not raised then.
      if (EffectCatalog.UpdateCutAnimations(m)) Version++;
      if (coupes.SetEquals(m.ModulesCoupes) && Optimise == m.ModeOptimise) return;
      Optimise = m.ModeOptimise; coupes = m.ModulesCoupes.ToHashSet(StringComparer.OrdinalIgnoreCase);
      Version++;
      Change?.Invoke();
   }

   /// <summary>
   /// Returns the built-ins missing from ModulesConnus, each paired with ModulesNouveauxActifs.
   /// Example: known [a,b] and built-ins a,b,c give [(c, flag)], and a,b,c is saved as known. When
   /// ModulesConnus is null, the list is empty but all built-in keys are saved as known.
   /// </summary>
   public static List<(Module m, bool actif)> BuildModuleList(AppSettings config)
   {
      var chips = new List<(Module m, bool actif)>();
      var connus = config.ModulesConnus;
      var q = new Dictionary<string, string>
      {
         [StringResources.NP()] = string.Join(StringResources.dB(), Integres.Select(v => v.Cle).Union(connus?.AsEnumerable() ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase))
      };
      if (connus != null)
      {
         var nouveaux = Integres.Where(m => !connus.Contains(m.Cle)).ToList();
         // With nothing new, it returns before SaveOverrides, so settings are not rewritten.
         if (nouveaux.Count == 0) return chips;
         if (!config.ModulesNouveauxActifs)
            q[StringResources.NR()] = string.Join(StringResources.dB(), config.ModulesCoupes.Union(from m in nouveaux select m.Cle, StringComparer.OrdinalIgnoreCase));
         chips.AddRange(from m in nouveaux select (m, config.ModulesNouveauxActifs));
      }
      AppSettings.SaveOverrides(q);
      return chips;
   }
}
