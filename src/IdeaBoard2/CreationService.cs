/*
 * Runs assistant-driven creations, each in its own folder. CreateWorkFolder makes that folder, and
 * RunWithRetriesAsync picks an assistant and calls RunCreationAsync. RunCreationAsync asks the
 * agent through AskAgentAsync, renders preview images of the source files with a browser started
 * without a window, and can then send the main preview back to the same conversation for review.
 * The WorkspaceState carries the folder, the provider key and the session id between these calls,
 * so a retry or a review continues the matching conversation. Failures that may lead to another
 * assistant are raised as GenerationException, while cancellation through the caller's token
 * passes through unchanged. A static list of running creations and two events let the interface
 * follow each run through StartRun, SetStep and EndRun.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using Resources;
using SuiviClaude;

namespace IdeaBoard2;

/// <summary>
/// Fabrique de créations : génère des fichiers (image, animation, page web, document) par
/// l'assistant installé.
/// </summary>
internal static partial class CreationService {
  /// <summary>
  /// Consigne envoyée à l'assistant pour une création : il écrit les fichiers dans le dossier courant,
  /// et l'application en fait l'aperçu PNG.
  /// </summary>
  private const string Consigne =
      "Tu es dans l'application Crew Workbench : l'utilisateur te demande de CRÉER quelque chose. Le dossier courant est réservé à cette création : travailles-y uniquement, n'écris nulle part ailleurs.\r\n" +
      "L'application fait elle-même l'aperçu PNG de chaque .svg et .html (resultat.png) et te le montre ensuite pour que tu le vérifies : ne lance pas de navigateur, et ne dis jamais que tu n'as pas vu ou pas vérifié le rendu.\r\n" +
      "- Image, illustration, logo, icône, schéma : un fichier resultat.svg autonome (aucune ressource externe ; polices Segoe UI, Arial ou Consolas), avec width et height égaux à la taille demandée et un viewBox. Soigne la composition, les couleurs, les contrastes et la lisibilité des textes.\r\n" +
      "- Animation ou vidéo : resultat.html autonome, à la taille demandée, qui joue l'animation tout seul et en boucle (CSS, SVG ou canvas, sans Internet). Ensuite, vérifie par une commande si ffmpeg ou Python avec Pillow est installé (python -c \"import PIL\") : avec Pillow, fais AUSSI resultat.gif (la même animation dessinée image par image, 12 à 20 images par seconde, en boucle, 800 px de large au plus) ; avec ffmpeg, tu peux faire resultat.mp4. N'installe rien.\r\n" +
      "- Page web, maquette d'interface : resultat.html autonome (CSS et JavaScript dans le fichier).\r\n" +
      "- Document : Markdown par défaut (resultat.md), ou le format demandé (Word, PDF, Excel, PowerPoint) seulement si un outil pour l'écrire est déjà installé ; sinon un resultat.html prêt à imprimer.\r\n" +
      "- Autre : le format le plus utile, avec un fichier principal nommé resultat.<extension>.\r\n" +
      "- Images de référence (chemins donnés) : lis-les avec l'outil Read. Un croquis de l'utilisateur est un plan à suivre (disposition, idées), pas un dessin à recopier trait pour trait.\r\n" +
      "- Retouche : modifie les fichiers existants (mêmes noms) au lieu d'en créer d'autres.\r\n" +
      "- Ne pose aucune question : si un détail manque, choisis toi-même ce qui rend le mieux.\r\n" +
      "- Tu ne peux pas faire de photo réaliste ni de vidéo filmée : si on te le demande, fais la meilleure version dessinée ou animée et dis-le en une phrase.\r\n" +
      "Termine par 1 à 3 phrases simples : ce que tu as créé et le nom du fichier principal.";

  /// <summary>
  /// Relecture automatique après la génération : l'assistant regarde l'aperçu et corrige les
  /// fichiers s'il le faut, sans tout refaire.
  /// </summary>
  private const string ConsigneVerification =
      "L'application a fait l'aperçu de ta création : {0}. Regarde-le avec l'outil Read. S'il y a un défaut visible (texte coupé ou qui déborde, éléments qui se chevauchent, contraste trop faible, quelque chose de la demande qui manque), corrige les fichiers ; sinon ne change rien. Réponds en une ou deux phrases : ce que tu as corrigé, ou « Rien à corriger ».";

  /// <summary>Le nettoyage du dossier temporaire du navigateur n'est fait qu'une fois par lancement.</summary>
  private static bool ancienProfilRetire;

  /// <summary>Créations en cours.</summary>
  public static readonly List<ProgressWindow> EnCours = new();

  /// <summary>
  /// Six pairs, each holding a display name and a hint text, both read from StringResources.
  /// </summary>
  public static readonly (string Nom, string Indication)[] Genres = {
    (StringResources.Bbu(), StringResources.BbV()),
    (StringResources.Bbv(), StringResources.BbW()),
    (StringResources.Bbw(), StringResources.BbX()),
    (StringResources.Bbx(), StringResources.BbY()),
    (StringResources.Bby(), StringResources.BbZ()),
    (StringResources.Bbz(), StringResources.BCA()),
  };

  /// <summary>
  /// Labelled target sizes in pixels: 1920x1080 is 16:9 landscape, 1080x1920 is its portrait
  /// mirror, 1500x500 is a 3:1 strip, and 1024 and 512 are squares.
  /// </summary>
  public static readonly (string, Size)[] Formats = {
    (StringResources.BCa(), new Size(1920, 1080)),
    (StringResources.BCB(), new Size(1024, 1024)),
    (StringResources.BCb(), new Size(1080, 1920)),
    (StringResources.BCC(), new Size(1500, 500)),
    (StringResources.BCc(), new Size(512, 512)),
  };

  /// <summary>Extensions dans l'ordre où les fichiers sont montrés.</summary>
  private static readonly string[] Priorite = {
    StringResources.aEN(), StringResources.aEl(), StringResources.aEL(), StringResources.BCD(),
    StringResources.aEM(), StringResources.BCd(), StringResources.BCE(), StringResources.qk(),
    StringResources.aAy(), StringResources.BCe(), StringResources.aaf(), StringResources.abO(),
    StringResources.abo(), StringResources.abP(), StringResources.jf(), StringResources.qG(),
  };

  /// <summary>
  /// Raised after every change to EnCours or to a creation's step, so listeners can redraw the
  /// list.
  /// </summary>
  public static event Action? Change;
  /// <summary>
  /// Raised only by EndRun, and only when it receives a non-null message; the message is the
  /// argument.
  /// </summary>
  public static event Action<string>? Finie;

  /// <summary>Ajoute la création à la liste de celles en cours.</summary>
  public static void StartRun(ProgressWindow creation) {
    EnCours.Add(creation);
    // Listeners are notified after the add, so they see the new entry.
    Change?.Invoke();
  }

  /// <summary>Ce que la création fait en ce moment.</summary>
  public static void SetStep(ProgressWindow creation, string etape) {
    creation.Etape = etape;
    // Step text is stored on the creation first, so a Change listener reads the new value.
    Change?.Invoke();
  }

  /// <summary>
  /// Retire la création de la liste de celles en cours : elle est finie, réussie ou non. Le
  /// message, s'il y en a un, est annoncé.
  /// </summary>
  public static void EndRun(ProgressWindow creation, string? message) {
    // Remove is a no-op if the creation was never added, but both events are still raised.
    EnCours.Remove(creation);
    // A null message ends the run silently: Change fires but Finie does not.
    if (message is not null)
      Finie?.Invoke(message);
    Change?.Invoke();
  }

  /// <summary>Largeur et hauteur en pixels de la racine d'un document SVG.</summary>
  private static Regex? svgSizeRegexCache;
  /// <summary>
  /// Built on first use and kept in the static field. It only matches when width comes before
  /// height inside the svg tag, both in double quotes, as whole numbers with an optional px suffix.
  /// For example, &lt;svg width="800px" height="600"&gt; gives groups "800" and "600". If the
  /// attributes are in the other order, or use percentages or decimals, there is no match and the
  /// requested size is kept.
  /// </summary>
  private static Regex SvgSizeRegex() => svgSizeRegexCache ??= new Regex(@"<svg\b[^>]*?\bwidth\s*=\s*""(\d+)(?:px)?""[^>]*?\bheight\s*=\s*""(\d+)(?:px)?""", RegexOptions.IgnoreCase);

  /// <summary>
  /// Crée le dossier de la création : la date suivie du début de la demande.
  /// </summary>
  public static WorkspaceState CreateWorkFolder(string demande) {
    // Les quatre premiers mots de la demande ; tout ce qui n'est ni lettre, ni chiffre, ni « _ »
    // devient « _ ».
    string titre = string.Concat(string.Join(StringResources.jQ(), demande.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(4)).Select(static lettre => char.IsLetterOrDigit(lettre) || lettre == '_' ? lettre : '_'));
    // The folder name is the current time formatted by Bbs(), then jQ(), then the title cut to 40
    // characters by Truncate, with any trailing '…' trimmed. For a request "mon logo!", the title
    // part ends in "_" because '!' is replaced.
    string dossier = Path.Combine(AppPaths.Donnees, StringResources.BbS(), $"{DateTime.Now.ToString(StringResources.Bbs())}{StringResources.jQ()}{TextFormatter.Truncate(titre, 40).TrimEnd('…')}");
    // CreateDirectory does not fail if a folder with the same name already exists; that folder is
    // then reused.
    Directory.CreateDirectory(dossier);
    return new WorkspaceState { Dossier = dossier };
  }

  /// <summary>
  /// Fichiers visibles du dossier, les formats les plus utiles en premier.
  /// </summary>
  public static List<string> ListDeliverables(WorkspaceState creation) {
    // A deleted or never-created folder yields an empty list rather than an exception.
    if (!Directory.Exists(creation.Dossier))
      return new();
    // Files whose names end with xG() and files with the Hidden attribute are left out. The rest
    // are sorted by three keys: extension rank, then names starting with brq() first, then full
    // path compared case-insensitively.
    return Directory.EnumerateFiles(creation.Dossier)
        .Where(static fichier => !fichier.EndsWith(StringResources.xG(), StringComparison.OrdinalIgnoreCase) && (File.GetAttributes(fichier) & FileAttributes.Hidden) == 0)
        .OrderBy(static fichier => {
          // The extension is lowered because Priorite is searched with exact comparison. An
          // unknown extension gets rank Priorite.Length (16), so it sorts after every listed one.
          int rang = Array.IndexOf(Priorite, Path.GetExtension(fichier).ToLowerInvariant());
          return rang < 0 ? Priorite.Length : rang;
        })
        .ThenBy(static fichier => Path.GetFileName(fichier).StartsWith(StringResources.brq(), StringComparison.OrdinalIgnoreCase) ? 0 : 1)
        .ThenBy(static fichier => fichier, StringComparer.OrdinalIgnoreCase)
        .ToList();
  }

  /// <summary>
  /// Produit une création dans le dossier, à la taille demandée, en fait l'aperçu et, si demandé,
  /// fait relire l'aperçu par l'assistant.
  /// </summary>
  public static async Task RunCreationAsync(AppSettings config, WorkspaceState creation, string demande, Size taille, bool verifier, Action<string> etape, CancellationToken arret, string? consigne = null, string apercuPrincipal = "resultat.png") {
    // With no consigne given, the rules text comes from brX(); the review pass reuses the same
    // rules.
    consigne ??= StringResources.brX();
    // A GenerationException here propagates to the caller, where RunWithRetriesAsync may switch
    // assistants.
    string reponse = await AskAgentAsync(config, creation, consigne, demande, etape, arret);

    etape(StringResources.brx());
    // Previews are made before looking up the main preview, because the agent's files have only
    // just been written.
    await RenderPreviewsAsync(creation, taille);
    // The preview is found by exact file name, ignoring case. If the agent produced no source that
    // maps to that name, the review is skipped.
    string? apercu = ListDeliverables(creation).FirstOrDefault(fichier => Path.GetFileName(fichier).Equals(apercuPrincipal, StringComparison.OrdinalIgnoreCase));

    // Review needs a session id so that the follow-up prompt continues the same conversation;
    // AskAgentAsync stores that id on the creation.
    if (verifier && apercu is not null && creation.Session is not null) {
      etape(StringResources.brY());
      // The snapshot excludes previews, so only real edits by the agent during the review can move
      // this time forward.
      DateTime avant = LatestOutputTime(creation);
      string correction;
      try {
        correction = await AskAgentAsync(config, creation, consigne, string.Format(StringResources.bry(), apercu), etape, arret);
      } catch (GenerationException e) when (!arret.IsCancellationRequested) {
        ErrorReporter.Report(e, false);
        creation.Message = reponse + StringResources.GetString274() + Translator.Translate(StringResources.brZ()) + Translator.Translate(e.Message);
        return;
      }
      // Newer source files mean the agent changed something. Previews are then rebuilt and its
      // correction text is appended. Otherwise only a provider-named note from bSA() is added.
      if (LatestOutputTime(creation) > avant) {
        etape(StringResources.brx());
        await RenderPreviewsAsync(creation, taille);
        reponse = reponse + StringResources.GetString274() + Translator.Translate(StringResources.brz()) + StringResources.GetString197() + correction;
      } else {
        reponse = reponse + StringResources.GetString274() + Translator.Translate(ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(config)) + StringResources.bSA());
      }
    }
    creation.Message = reponse;
  }

  /// <summary>
  /// Assistant à utiliser : celui qui a déjà une conversation avec cette création s'il est
  /// disponible, sinon le meilleur pour le projet affiché.
  /// </summary>
  public static ContextResolver.Choix? PickChoice(AppSettings config, WorkspaceState? creation) {
    // The displayed project is read first, because both branches pass it on to ContextResolver.
    Project? projet = ContextResolver.ProjetAffiche?.Invoke();
    if (creation is not null) {
      string? ia = creation.Ia;
      // An existing conversation is reused only when the creation records both a provider and a
      // session, and that provider currently reports no unavailability status (null).
      if (ia is not null && creation.Session is not null) {
        AiProvider provider = ModelRouter.ProviderFromName(ia);
        if (ContextResolver.GetStatus(config, provider) is null)
          return new ContextResolver.Choix(ContextResolver.ResolveConfig(config, projet, provider), provider, null);
      }
    }
    // With no reusable conversation, ContextResolver picks the best assistant for the project;
    // this can be null when none is available.
    return ContextResolver.ChooseBest(config, projet);
  }

  /// <summary>
  /// Lance la création ; si l'assistant échoue, réessaie une fois avec un autre assistant disponible.
  /// </summary>
  public static async Task RunWithRetriesAsync(AppSettings config, WorkspaceState creation, string demande, Size taille, bool verifier, Action<string> etape, Action<ContextResolver.Choix> changeIa, CancellationToken arret) {
    // With no assistant at all, an InvalidOperationException is thrown. It is not a
    // GenerationException, so it escapes without any retry.
    ContextResolver.Choix? choix = PickChoice(config, creation);
    if (choix is null)
      throw new InvalidOperationException(ContextResolver.GetFirstStatus(config, ContextResolver.Affiche));
    // Providers already attempted, so the fallback never repeats one.
    List<AiProvider> essayes = new();
    GenerationException? premiereErreur = null;
    // At most two passes. The first provider is added (count 1) and, on failure, a second is
    // picked; if that one also fails (count 2), no further choice is made and the loop ends by
    // throwing.
    while (true) {
      changeIa(choix);
      essayes.Add(choix.Provider);
      string? ia = creation.Ia;
      // A session id belongs to one provider's conversation, so it is dropped when the provider
      // changes.
      if (ia is not null && ia != ModelRouter.ProviderKey(choix.Provider))
        creation.Session = null;
      creation.Ia = ModelRouter.ProviderKey(choix.Provider);
      try {
        // A null consigne lets RunCreationAsync use its default rules; the main preview is looked
        // up under the name returned by bSa().
        await RunCreationAsync(choix.Conf, creation, demande, taille, verifier, etape, arret, null, StringResources.bSa());
        return;
      } catch (GenerationException e) when (!arret.IsCancellationRequested) {
        ErrorReporter.Report(e, false);
        // The first error is the one reported to the caller, even if the retry fails differently.
        premiereErreur ??= e;
        ContextResolver.Choix? suivant = essayes.Count < 2 ? PickFallbackChoice(config, choix.Provider, essayes) : null;
        if (suivant is null)
          throw premiereErreur;
        // When the failed attempt left files in the folder, the text from bSB() is appended to the
        // request given to the next assistant.
        if (ListDeliverables(creation).Count > 0)
          demande += StringResources.bSB();
        choix = suivant;
      }
    }
  }

  /// <summary>Premier assistant disponible qui n'a pas encore été essayé, avec la note qui explique le changement.</summary>
  private static ContextResolver.Choix? PickFallbackChoice(AppSettings config, AiProvider actuel, IReadOnlyCollection<AiProvider> essayes) {
    // Uses ContextResolver.Affiche here, whereas PickChoice uses ProjetAffiche.
    Project? projet = ContextResolver.Affiche;
    // The order of GetChoices decides which untried provider is taken; the first available one
    // wins.
    foreach (AiProvider provider in ContextResolver.GetChoices(config, projet)) {
      if (!essayes.Contains(provider) && ContextResolver.GetStatus(config, provider) is null) {
        // When the current provider is marked as out of quota, the note comes from
        // DescribeRetryWindow. Otherwise it is a plain sentence naming both providers.
        string note = QuotaTracker.GetExhaustionReason(config, actuel) is not null
            ? ModelRouter.DescribeRetryWindow(config, actuel, provider)
            : ModelRouter.ProviderDisplayName(actuel) + StringResources.BbT() + ModelRouter.ProviderDisplayName(provider) + StringResources.GetString255();
        return new ContextResolver.Choix(ContextResolver.ResolveConfig(config, projet, provider), provider, note);
      }
    }
    return null;
  }

  /// <summary>
  /// Envoie la demande à l'assistant dans le dossier de la création et rend sa réponse ; un échec
  /// devient une <see cref="GenerationException"/> au message lisible.
  /// </summary>
  private static async Task<string> AskAgentAsync(AppSettings config, WorkspaceState creation, string regles, string demande, Action<string> etape, CancellationToken arret) {
    // The provider is derived from the settings passed in, so a fallback's resolved settings
    // target that fallback.
    AiProvider provider = ModelRouter.ProviderOf(config);
    string nom = ModelRouter.ProviderDisplayName(provider);
    // The availability check comes before any folder or file work, so an unavailable assistant
    // leaves nothing on disk.
    string? indisponible = ContextResolver.GetStatus(config, provider);
    if (indisponible is not null)
      throw new GenerationException(indisponible);

    // The folder is recreated in case it was removed between calls; the attachments folder is
    // created as well and passed to the agent as an extra directory.
    Directory.CreateDirectory(creation.Dossier);
    Directory.CreateDirectory(AppPaths.Pieces);
    string? consigneIa = Translator.ConsigneIA;
    // The translator's extra instruction, when present, is joined to the rules with the
    // GetString274() separator.
    string consigne = consigneIa is not null ? regles + StringResources.GetString274() + consigneIa : regles;
    // The log file is named after the creation folder with the qH() suffix, inside a temp
    // subfolder that is created if missing.
    string journal = Path.Combine(Directory.CreateDirectory(AppPaths.BuildTempPath(StringResources.BJO())).FullName, Path.GetFileName(creation.Dossier) + StringResources.qH());
    // Progress<T> posts each report to the context captured here. Only non-empty actions become
    // steps: a leading '»' and spaces are trimmed, line breaks are replaced, and the text is cut
    // to 80 characters.
    Progress<Avancement> avancement = new(a => {
      string? action = a.Action;
      if (!string.IsNullOrEmpty(action))
        etape(TextFormatter.Truncate(action.TrimStart('»', ' ').ReplaceLineEndings(StringResources.GetString197()), 80));
    });
    using CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(arret);
    // The agent gets at most 20 minutes; the linked source also cancels when the caller's token
    // does.
    delai.CancelAfter(TimeSpan.FromMinutes(20));

    FinClaude fin;
    try {
      fin = await ClaudeRunner2.RunAgent(config, config.ModeleTaches, StringResources.EQ(), creation.Dossier, demande, creation.Session, consigne, [AppPaths.Pieces], journal, avancement, delai.Token, null, null, null, null);
    } catch (OperationCanceledException) when (!arret.IsCancellationRequested) {
      throw new GenerationException(nom + StringResources.bSb());
    } catch (Win32Exception e) {
      throw new GenerationException(StringResources.bSC() + nom + StringResources.bSc(), e);
    }

    // A caller cancellation that arrives after the run has finished still stops the creation here.
    arret.ThrowIfCancellationRequested();
    string? session = fin.SessionId;
    // The session id is saved even when the run failed, so a later review or retry on the same
    // provider can continue the conversation.
    if (session is not null)
      creation.Session = session;

    // An explicit limit marks the provider exhausted until fin.Reset. An error whose text looks
    // like a quota message marks it with no end time, but only when HasAccessToCurrent is true.
    if (fin.Limite)
      QuotaTracker.MarkExhausted(provider, fin.Reset, StringResources.bSD());
    else if (fin.Erreur && ModelRouter.HasAccessToCurrent(config) && QuotaTracker.IsQuotaMessage(fin.Texte))
      QuotaTracker.MarkExhausted(provider, null, StringResources.bSd());

    // On success, the first part of ExtractFlags' result, trimmed, is the answer.
    if (!fin.Erreur)
      return ClaudeRunner2.ExtractFlags(fin.Texte).Item1.Trim();

    // When the fallback is one of the two providers tested on the next line, the agent's own text
    // is shown as is.
    AiProvider repli = ModelRouter.FallbackProvider(config, provider);
    bool messageDirect = repli is AiProvider.Gemini or AiProvider.ChatGpt;
    string message;
    // Message choice order: the two known cut-off kinds from ado() and adY(), then the raw text
    // (when direct messages apply and the text differs from GetString138()), then a generic
    // message.
    if (!fin.Limite) {
      message = fin.Coupure == StringResources.ado() ? nom + StringResources.bSF()
          : fin.Coupure == StringResources.adY() ? nom + StringResources.bSe()
          : messageDirect && fin.Texte.Trim() != StringResources.GetString138() ? fin.Texte.Trim()
          : nom + StringResources.bSE();
    } else {
      // For a limit, the message tells when the provider can be used again, or uses the
      // GetString232() text when no end time is recorded.
      DateTimeOffset? reprise = QuotaTracker.GetExhaustedUntil(provider);
      string quand = reprise.HasValue
          ? StringResources.bSf() + TextFormatter.FormatTimestamp(reprise.Value) + StringResources.kC()
          : StringResources.GetString232();
      message = nom + StringResources.BXG() + quand;
    }
    // When the raw text is not shown directly, it is kept as an inner InvalidOperationException
    // for the error report.
    throw new GenerationException(message, messageDirect ? null : new InvalidOperationException(fin.Texte));
  }

  /// <summary>Navigateur installé qui sert à faire les aperçus, ou null.</summary>
  public static string? FindBrowserPath() {
    // Four candidate paths are checked in order: Bbt() under both Program Files folders, then
    // BbU() under Program Files and local application data. The first existing file wins.
    return new[] {
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringResources.Bbt()),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringResources.Bbt()),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringResources.BbU()),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringResources.BbU()),
    }.FirstOrDefault(File.Exists);
  }

  /// <summary>Date de la dernière écriture d'un fichier de la création, aperçus PNG exclus.</summary>
  private static DateTime LatestOutputTime(WorkspaceState creation) {
    // UTC write times are compared so that clock changes between the two snapshots cannot reorder
    // them. An empty folder yields DateTime.MinValue, and files with the preview extension aEN()
    // are ignored.
    return Directory.EnumerateFiles(creation.Dossier)
        .Where(static fichier => !fichier.EndsWith(StringResources.aEN(), StringComparison.OrdinalIgnoreCase))
        .Select(static fichier => File.GetLastWriteTimeUtc(fichier))
        .DefaultIfEmpty(DateTime.MinValue)
        .Max();
  }

  /// <summary>
  /// Fait l'aperçu PNG de chaque source du dossier dont l'aperçu manque ou est plus ancien, par le
  /// navigateur sans fenêtre, à la taille demandée (ou à celle écrite dans le SVG).
  /// </summary>
  private static async Task RenderPreviewsAsync(WorkspaceState creation, Size taille) {
    // With no browser found, the method returns silently and no previews are made.
    string? navigateur = FindBrowserPath();
    if (navigateur is null)
      return;

    // The flag is set before the delete, so even a failed delete is not attempted again during
    // this run of the program; the errors are ignored.
    if (!ancienProfilRetire) {
      ancienProfilRetire = true;
      try {
        string ancien = Path.Combine(Path.GetTempPath(), StringResources.aud(), StringResources.brR());
        if (Directory.Exists(ancien))
          Directory.Delete(ancien, true);
      } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
      }
    }

    // Only files with one of three extensions are rendered; the list is materialised before
    // rendering adds new files to the folder.
    List<string> sources = Directory.EnumerateFiles(creation.Dossier).Where(static fichier => {
      string extension = Path.GetExtension(fichier).ToLowerInvariant();
      return extension == StringResources.BCe() || extension == StringResources.qk() || extension == StringResources.aAy();
    }).ToList();

    foreach (string source in sources) {
      string apercu = Path.ChangeExtension(source, StringResources.aEN());
      // A preview written at the same time as its source or later counts as current, so a second
      // call after no edits renders nothing.
      if (File.Exists(apercu) && File.GetLastWriteTimeUtc(apercu) >= File.GetLastWriteTimeUtc(source))
        continue;

      // Each render gets a new browser profile folder named with 12 characters of a GUID, so runs
      // do not share profile state.
      string profil = AppPaths.BuildTempPath(StringResources.brr(), Guid.NewGuid().ToString(StringResources.aae()).Substring(0, 12));
      try {
        // The old preview is removed first so that WaitForFileSettledAsync cannot mistake it for
        // the new output. A failed delete is reported, not fatal.
        File.Delete(apercu);
      } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
        ErrorReporter.Report(e, false);
      }

      // A size read from the SVG replaces the requested one only when both values are between 1
      // and 8000. For example, 9000x600 falls back to the requested size.
      Size format = taille;
      if (source.EndsWith(StringResources.BCe(), StringComparison.OrdinalIgnoreCase)) {
        Match dimensions = SvgSizeRegex().Match(File.ReadAllText(source));
        if (dimensions.Success && int.TryParse(dimensions.Groups[1].Value, out int largeur) && int.TryParse(dimensions.Groups[2].Value, out int hauteur)
            && largeur is > 0 and <= 8000 && hauteur is > 0 and <= 8000)
          format = new Size(largeur, hauteur);
      }

      // No shell and no window: the browser runs as a direct child process.
      ProcessStartInfo demarrage = new(navigateur) {
        UseShellExecute = false,
        CreateNoWindow = true
      };
      string[] arguments = {
        StringResources.brS(),
        StringResources.brs(),
        StringResources.brT(),
        StringResources.brt(),
        StringResources.brU(),
        StringResources.bru(),
        StringResources.brV() + profil,
        StringResources.brv() + apercu,
        $"{StringResources.brW()}{format.Width}{StringResources.PK()}{format.Height}",
        StringResources.brw(),
        new Uri(source).AbsoluteUri,
      };
      // ArgumentList quotes each argument on its own, so paths with spaces stay intact.
      foreach (string argument in arguments)
        demarrage.ArgumentList.Add(argument);

      try {
        using Process? processus = Process.Start(demarrage);
        // When Start returns no process, this source is skipped; the finally block still removes
        // the profile.
        if (processus is null)
          continue;
        using CancellationTokenSource delai = new(TimeSpan.FromSeconds(45));
        try {
          await processus.WaitForExitAsync(delai.Token);
          await WaitForFileSettledAsync(apercu, delai.Token);
        } catch (OperationCanceledException) {
          try {
            processus.Kill(true);
          } catch (Exception e) when (e is InvalidOperationException || e is Win32Exception) {
          }
        }
      } catch (Win32Exception e) {
        // A start failure stops all remaining renders for this call; the finally block still
        // deletes this profile.
        ErrorReporter.Report(e, true);
        return;
      } finally {
        try {
          // The per-render profile is always removed, including after continue or return.
          Directory.Delete(profil, true);
        } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
        }
      }
    }
  }

  /// <summary>Attend que le fichier existe et que sa taille ne change plus entre deux relevés.</summary>
  private static async Task WaitForFileSettledAsync(string chemin, CancellationToken delai) {
    // Starting at -1 forces at least two readings, so a file is accepted only after two equal
    // positive sizes 250 ms apart. For example, the readings -1, 4096, 4096 return on the third
    // check.
    long precedente = -1L;
    while (true) {
      long taille = File.Exists(chemin) ? new FileInfo(chemin).Length : -1L;
      // A zero-length file never counts as settled. When the token fires, Task.Delay throws
      // OperationCanceledException to the caller.
      if (taille > 0 && taille == precedente)
        return;
      precedente = taille;
      await Task.Delay(250, delai);
    }
  }

  /// <summary>
  /// Échec d'une création : <i>message</i> est le texte montré à l'utilisateur, <i>detail</i>
  /// l'erreur technique d'origine.
  /// </summary>
  private sealed class GenerationException : InvalidOperationException {
    /// <summary>
    /// The detail becomes InnerException. RunWithRetriesAsync and the review step in
    /// RunCreationAsync catch this type only, so other exceptions bypass retry.
    /// </summary>
    public GenerationException(string message, Exception? detail = null) : base(message, detail) { }
  }
}
