/*
 * Keeps user modules as folders under Racine, each holding a module.json manifest and its files.
 * GetAllModules rescans the disk on every call, and FindModule, UpdateModule and ImportModule all
 * go through it, so results always reflect the current folders. CreateModule turns a name into a
 * unique folder key and saves the manifest. ExportModule zips the folder, minus excluded parts,
 * together with a rebuilt manifest. ImportModule checks a zip, creates a fresh module through
 * CreateModule, extracts only the entries that land inside its folder, and saves the manifest
 * again.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;
using IdeaBoard2;
using Resources;

namespace App.Planning;

// ==================================================================== Modules
// Un dossier par module : <données>\Modules\<cle>\  contenant  module.json  +  ses fichiers.
internal sealed class ModuleManifest
{
   [System.Text.Json.Serialization.JsonPropertyName("Nom")]
   public string Name { get; set; } = "";
   [System.Text.Json.Serialization.JsonPropertyName("Cle")]
   public string Key { get; set; } = "";        // = nom du dossier
   public string Description { get; set; } = ""; // ce que fait le module
   public string Session { get; set; }
   /// <summary>
   /// TropRecent compares this with ApiActuelle; a manifest saying 2 is flagged while ApiActuelle
   /// is 1.
   /// </summary>
   public int Api { get; set; } = 1;            // écrit dans module.json ; > ApiActuelle = prévu plus tard
   public DateTimeOffset CreeLe { get; set; } = DateTimeOffset.Now;

   /// <summary>
   /// Computed from Key on each access and never written to JSON.
   /// </summary>
   [System.Text.Json.Serialization.JsonIgnore] public string Dossier => Path.Combine(ModuleStore.Racine, Key);
   [System.Text.Json.Serialization.JsonIgnore] public bool TropRecent => Api > ModuleStore.ApiActuelle;
   // Les logiciels fournis avec le fichier, ou ceux que son mode d'emploi nomme.
   public List<SoftwareRequirement> Logiciels { get; set; } = new();
}

internal static class ModuleStore
{
   public const int ApiActuelle = 1;   // version de ce que l'app sait faire
   public const string Categorie = "Modules";
   public static readonly string Racine = Path.Combine(AppPaths.Donnees, "Modules");

   private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

   public delegate Task<object> CommandHandler(ModuleManifest module, string commande, JsonElement[] arguments);

   public static List<ModuleManifest> GetAllModules()
   {
      var liste = new List<ModuleManifest>();
      if (!Directory.Exists(Racine)) return liste;     // premier lancement : aucun module
      foreach (var rep in Directory.GetDirectories(Racine, StringResources.BJu()))
      {
         // Folders whose name contains this resource string are skipped, the same test
         // IsExcludedFolder applies when exporting.
         if (Path.GetFileName(rep).Contains(StringResources.BJV(), StringComparison.OrdinalIgnoreCase)) continue;
         var fichier = Path.Combine(rep, "module.json");
         try
         {
            if (!File.Exists(fichier)) continue;
            var m = JsonSerializer.Deserialize<ModuleManifest>(File.ReadAllText(fichier), Options);
            if (m == null) continue;
            // A manifest copied into another folder therefore takes that folder's key.
            m.Key = Path.GetFileName(rep);             // le dossier fait foi
            // Drops as many leading characters as the user-module prefix has.
            if (string.IsNullOrWhiteSpace(m.Name)) m.Name = m.Key[StringResources.aqq().Length..];
            liste.Add(m);
         }
         catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
         { ErrorReporter.Report(ex, false); }
      }
      // Oldest first, by CreeLe.
      return liste.OrderBy(m => m.CreeLe).ToList();
   }

   public static ModuleManifest FindModule(string cle)
   {
      // Keys without the user-module prefix return null without scanning the disk, so built-in
      // keys never trigger a read.
      if (!cle.StartsWith(StringResources.aqq(), StringComparison.OrdinalIgnoreCase)) return null;
      return GetAllModules().FirstOrDefault(m => m.Key.Equals(cle, StringComparison.OrdinalIgnoreCase));
   }

   public static void SaveModule(ModuleManifest m)
   {
      Directory.CreateDirectory(m.Dossier);
      FileWriter.WriteAtomic(Path.Combine(m.Dossier, "module.json"), JsonSerializer.Serialize(m, Options));
   }

   // Cle dérivée du nom voulu (ou de la description) : minuscules sans accents.
   public static ModuleManifest CreateModule(string nomVoulu, string description)
   {
      // FormD splits accented letters into base letter plus combining mark, and IsSlugChar drops
      // the marks and anything not ASCII letter, digit, space, hyphen or underscore. Trim runs
      // before spaces become hyphens. Example: "Élan vital!" becomes "elan vital", then
      // "elan-vital".
      string baseCle = string.Concat((nomVoulu.Trim() != "" ? nomVoulu : description).ToLowerInvariant()
         .Normalize(System.Text.NormalizationForm.FormD).Where(IsSlugChar)).Trim().Replace(' ', '-');
      // An empty slug takes a resource default. After the 28-character cut, any trailing '…' or
      // '-' is removed.
      baseCle = TextFormatter.Truncate(baseCle == "" ? StringResources.BJW() : baseCle, 28).TrimEnd('…', '-');
      string cle = StringResources.aqq() + baseCle; int i = 2;
      while (Directory.Exists(Path.Combine(Racine, cle))) cle = StringResources.aqq() + baseCle + " " + (i++);
      var m = new ModuleManifest { Key = cle };
      // Without a wanted name, the first 30 characters of the description become the display name.
      m.Name = nomVoulu.Trim() != "" ? nomVoulu.Trim() : TextFormatter.Truncate(description.Trim(), 30);
      m.Description = description.Trim();
      SaveModule(m);
      return m;
   }

   public static ModuleManifest UpdateModule(ModuleManifest m)
   {
      // Re-reads the manifest from disk and falls back to the argument if none is found. From m it
      // takes only Key, plus Session when the disk value is null. It does not save.
      var a = FindModule(m.Key) ?? m;        // l'original relu
      a.Session ??= m.Session;               // (une session déjà choisie, même vide, compte)
      a.Key = m.Key;
      return a;
   }

   public static void DeleteModule(ModuleManifest m)
   {
      // Recursive: removes the manifest and every file of the module.
      if (Directory.Exists(m.Dossier)) Directory.Delete(m.Dossier, true);
   }

   /// <summary>
   /// Ten known packages, each with executable and winget id, that FindMentionedSoftware can add
   /// when their name appears in the text.
   /// </summary>
   private static readonly SoftwareRequirement[] Connus =
   {
      new SoftwareRequirement { DisplayName = "Claude Code", Exe = "claude", Winget = "Anthropic.ClaudeCode", Reason = "Ouvrir une session Claude sur ce projet." },
      new SoftwareRequirement { DisplayName = "GitHub Desktop", Exe = "GitHubDesktop", Winget = "GitHub.GitHubDesktop", Reason = "Voir et publier ce projet sur GitHub." },
      new SoftwareRequirement { DisplayName = "Visual Studio Code", Exe = "Code", Winget = "Microsoft.VisualStudioCode", Reason = "Regarder et modifier les fichiers du projet." },
      new SoftwareRequirement { DisplayName = "Git", Exe = "git", Winget = "Git.Git", Reason = "Utilisé par Claude Code pour gérer le projet." },
      new SoftwareRequirement { DisplayName = "Node.js", Exe = "node", Winget = "OpenJS.NodeJS.LTS", Reason = "Fait tourner les serveur·s du projet." },
      new SoftwareRequirement { DisplayName = "Python", Exe = "python", Winget = "Python.Python.3.12", Reason = "Utilisé par les scripts du projet." },
      new SoftwareRequirement { DisplayName = "FFmpeg", Exe = "ffmpeg", Winget = "Gyan.FFmpeg", Reason = "Manipule des médias du projet." },
      new SoftwareRequirement { DisplayName = "Inkscape", Exe = "inkscape", Winget = "Inkscape.Inkscape", Reason = "Éditer ou produire des vecteurs." },
      new SoftwareRequirement { DisplayName = "LibreOffice", Exe = "soffice", Winget = "TheDocumentFoundation.LibreOffice", Reason = "Éditer ou produire des documents (DOCX/ODT/PDF)." },
      new SoftwareRequirement { DisplayName = "GIMP", Exe = "gimp-3.0", Winget = "GIMP.GIMP.3", Reason = "Éditer ou produire des images (PNG/JPG)." },
   };

   // Logiciels déclarés par le module, ou nommés dans sa description ou son mode d'emploi.
   public static List<SoftwareRequirement> FindMentionedSoftware(ModuleManifest m)
   {
      // Declared entries with a blank name are dropped.
      var liste = m.Logiciels.Where(l => l.DisplayName.Trim() != "").ToList();
      string texte = m.Description;
      // The doc file, when readable, is appended after a separator so both texts are searched
      // together.
      try { string md = Path.Combine(m.Dossier, StringResources.BJw()); if (File.Exists(md)) texte += StringResources.GetString242() + File.ReadAllText(md); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* illisible : on fait sans */ }
      foreach (var connu in Connus)
      {
         // A known package already declared under the same name or executable is skipped, so it is
         // not listed twice.
         if (liste.Any(l => l.DisplayName.Equals(connu.DisplayName, StringComparison.OrdinalIgnoreCase)
            || (l.Exe != null && l.Exe.Equals(connu.Exe, StringComparison.OrdinalIgnoreCase)))) continue;
         // Regex.Escape makes the name literal: "Node.js" becomes "Node\.js", so the dot matches
         // only a dot. The resource pattern wraps it on both sides.
         if (Regex.IsMatch(texte, StringResources.BJX() + Regex.Escape(connu.DisplayName) + StringResources.BJX(), RegexOptions.IgnoreCase)) liste.Add(connu);
      }
      return liste;
   }

   // On emballe le dossier + la fiche (logiciels compris) dans un .zip à envoyer.
   public static void ExportModule(ModuleManifest m, string sortie)
   {
      // Builds the zip at a separate path and moves it over sortie only once complete, so an
      // existing export is replaced only by a finished one.
      string final = sortie + StringResources.xG();
      if (File.Exists(final)) File.Delete(final);
      using (var zip = ZipFile.Open(final, ZipArchiveMode.Create))
      {
         foreach (string fichier in Directory.EnumerateFiles(m.Dossier, "*", SearchOption.AllDirectories))
         {
            string nom = Path.GetRelativePath(m.Dossier, fichier);
            // A file is excluded if any segment of its relative path is an excluded folder.
            if (nom.Split(Path.DirectorySeparatorChar).Any(IsExcludedFolder)) continue;
            if (nom.Equals(StringResources.BJx(), StringComparison.OrdinalIgnoreCase)) continue;
            // The on-disk manifest is left out because a rebuilt one is written below.
            if (nom.Equals("module.json", StringComparison.OrdinalIgnoreCase)) continue;
            ZipFileExtensions.CreateEntryFromFile(zip, fichier, nom.Replace('\\', '/'));
         }
         // Les logiciels partent avec la démarche : celui qui reçoit n'a alors plus rien à nous demander.
         var fiche = new ModuleManifest { Key = m.Key, Name = m.Name, Description = m.Description, Api = m.Api, CreeLe = m.CreeLe, Logiciels = m.Logiciels };
         // The entry stream is disposed at the end of this block, before the archive itself.
         using var flux = zip.CreateEntry("module.json").Open();
         JsonSerializer.Serialize(flux, fiche, Options);
      }
      File.Move(final, sortie, true);
   }

   public static ModuleManifest ImportModule(string zipPath)
   {
      using var zip = ZipFile.OpenRead(zipPath);
      ModuleManifest fiche;
      // The manifest must sit at the zip root under exactly this name, ignoring case.
      using (var flux = (zip.Entries.FirstOrDefault(IsManifestEntry) ?? throw new InvalidDataException(Translator.Translate("zip incomplet : " + "module" + ".json est illisible"))).Open())
         fiche = JsonSerializer.Deserialize<ModuleManifest>(flux, Options) ?? throw new InvalidDataException(Translator.Translate("zip incomplet : " + "module" + ".json est illisible"));
      // The zip must also contain the same doc file that FindMentionedSoftware reads.
      if (!zip.Entries.Any(IsDescriptionEntry)) throw new InvalidDataException(Translator.Translate("zip incomplet : il manque index.html"));

      // Un module du même nom existe déjà : on n’écrase pas en silence.
      string nom = fiche.Name.Trim() != "" ? fiche.Name.Trim() : Path.GetFileNameWithoutExtension(zipPath);
      // Only one suffix is added. The folder key stays unique anyway through the CreateModule
      // loop.
      if (GetAllModules().Any(m => m.Name.Equals(nom, StringComparison.OrdinalIgnoreCase))) nom += " (importé)";
      // CreateModule saves before Api and Logiciels are set; SaveModule at the end writes them.
      var m = CreateModule(nom, fiche.Description); m.Api = fiche.Api; m.Logiciels = fiche.Logiciels;  // CreateModule sauve la fiche

      // The trailing separator stops a sibling folder such as "x 2" from passing the prefix test
      // meant for "x".
      string racine = Path.GetFullPath(m.Dossier) + Path.DirectorySeparatorChar;
      foreach (var entree in zip.Entries)
      {
         // Directory entries are skipped because files create their own folders. The zip's
         // manifest is skipped so the saved one is kept.
         if (entree.FullName.EndsWith('/') || entree.FullName.Equals("module.json", StringComparison.OrdinalIgnoreCase)) continue;
         string cible = Path.GetFullPath(Path.Combine(m.Dossier, entree.FullName));
         // Entries that resolve outside the module folder, such as "../a.txt", are dropped without
         // error.
         if (!cible.StartsWith(racine, StringComparison.OrdinalIgnoreCase)) continue;   // zip Slip
         Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
         entree.ExtractToFile(cible, true);
      }
      SaveModule(m);
      return m;
   }

   /// <summary>
   /// char.IsAsciiLetterOrDigit rejects accented letters and combining marks, which is what strips
   /// accents after FormD.
   /// </summary>
   private static bool IsSlugChar(char c) => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '_';
   private static bool IsExcludedFolder(string segment) =>
      segment.Equals(StringResources.aDw(), StringComparison.OrdinalIgnoreCase) || segment.Contains(StringResources.BJV(), StringComparison.OrdinalIgnoreCase);
   private static bool IsManifestEntry(ZipArchiveEntry e) => e.FullName.Equals("module.json", StringComparison.OrdinalIgnoreCase);
   private static bool IsDescriptionEntry(ZipArchiveEntry e) => e.FullName.Equals(StringResources.BJw(), StringComparison.OrdinalIgnoreCase);

   public static string BuildBrowserUrl(string navigateur) =>
      StringResources.BjA() + (navigateur == null ? StringResources.Bjb() : StringResources.Bja() + navigateur + StringResources.BjB()) + StringResources.BjC();
}
