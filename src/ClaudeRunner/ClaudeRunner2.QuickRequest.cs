/*
 * Sends one prompt to an external agent and returns its reply text, or throws. The argument list
 * is a fixed base plus an optional model pair and an optional thinking pair. Images are written to
 * a temporary folder and named in the prompt. The run happens under a linked timeout, then success
 * is judged from the reported status or the exit code. On failure the errors are logged, the
 * Gemini quota may be marked, and the exception message depends on which sign list matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AiSelection;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace ClaudeRunner;

internal static partial class ClaudeRunner2
{
    internal static async Task<string> SendQuickRequestAsync(string chemin, string consigne, string contenu, TimeSpan delai, CancellationToken jeton, DemandeRapide demande)
    {
        // The thinking budget goes through ChooseEffortForBudget with no effort and may come back
        // null, which leaves the thinking flag off.
        string? reflexion = ChooseEffortForBudget(demande.Reflexion, null);
        string modele = demande.Modele ?? "";
        if (modele != "")
        {
            // The model name is resolved only when one was given; with no chosen effort, a
            // resource default is passed in its place.
            modele = await ModelRouter.ResolveGeminiModelAsync(AppSettings.LoadSettings(), modele, reflexion ?? StringResources.GetString446()).ConfigureAwait(false);
        }

        var arguments = new List<string>(6)
        {
            StringResources.GetString7800(),
            StringResources.GetString5978(),
            StringResources.GetString5977(),
            StringResources.GetString5978(),
            StringResources.GetString9345(),
            StringResources.GetString9466(),
        };
        if (modele != "")
        {
            arguments.AddRange([StringResources.GetString5842(), modele]);
        }
        // The thinking pair is added only when an effort was chosen and IsMatchIgnoreCase returns
        // false for the resolved model name.
        if (reflexion != null && !IsMatchIgnoreCase(modele))
        {
            arguments.AddRange([StringResources.GetString5843(), reflexion]);
        }

        // A new Guid gives each call with images its own folder; calls without images share one
        // fixed temp path.
        string dossier = demande.Images is { Count: > 0 }
            ? AppPaths.BuildTempPath(new[] { StringResources.GetString9467(), Guid.NewGuid().ToString(StringResources.GetString2765()) })
            : AppPaths.BuildTempPath(new[] { StringResources.GetString1211() });

        // Because of using var, nettoyage is disposed at method exit on every path, including the
        // throws below.
        using var nettoyage = new ActionDisposable(new ImageFolderContext { demande = demande, dossier = dossier }.CreateImageFolderIfNeeded);

        // Only bare file names go into the prompt, since dossier is also handed to the agent run.
        List<string> pieces = demande.Images is { Count: > 0 }
            ? WriteAttachments(demande.Images, dossier).Select(f => Path.GetFileName(f)).ToList()
            : new List<string>();

        string annonce;
        if (pieces.Count != 0)
        {
            // With two images the suffix is inserted twice, and both names are joined by one
            // separator; with one image the suffix is empty.
            string pluriel = pieces.Count > 1 ? StringResources.GetString527() : "";
            annonce = StringResources.GetString9468() + pluriel
                + StringResources.GetString5236() + pluriel
                + StringResources.GetString9469() + string.Join(StringResources.GetString366(), pieces)
                + StringResources.GetString240()
                + StringResources.GetString9470();
        }
        else
        {
            annonce = StringResources.GetString9471();
        }

        // The content block and its separator are left out entirely when contenu is blank.
        string requete = consigne.Trim() + StringResources.GetString274() + annonce
            + (string.IsNullOrWhiteSpace(contenu) ? "" : StringResources.GetString274() + contenu);

        // The linked source fires on the caller's token or after delai, whichever comes first.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        limite.CancelAfter(delai);

        var resultat = await RunStreamingAgent(chemin, dossier, arguments, requete, null, null, null, null, limite.Token, false, demande.Partiel).ConfigureAwait(false);
        // Any cancellation discards the result, even one that finished as the timer fired; the
        // caller's own token is reported when it was the cause.
        if (limite.IsCancellationRequested)
        {
            throw new OperationCanceledException(jeton.IsCancellationRequested ? jeton : limite.Token);
        }

        string texte = resultat.Texte != "" ? resultat.Texte : resultat.DernierMessage ?? "";
        // This is checked before success, so it throws even when text came back.
        if (resultat.PasConnecte)
        {
            throw new InvalidOperationException(StringResources.GetString9472());
        }
        // When a result was seen, its status decides and the exit code is ignored; a null status
        // counts as success.
        bool reussi = resultat.ResultatVu
            ? resultat.Statut == null || resultat.Statut.Equals(StringResources.GetString9354(), StringComparison.OrdinalIgnoreCase)
            : resultat.Code == 0;
        // A successful run with empty text still falls through to the error path.
        if (reussi && texte != "")
        {
            return texte;
        }

        string erreurs = string.Join(StringResources.GetString314(),
            new[] { resultat.Erreur, NormalizeLines(resultat.GetErrorsText()) }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // When both error sources are blank, details falls back to the status (or a default) and
        // the exit code.
        string details = erreurs != ""
            ? erreurs
            : StringResources.GetString9474() + (resultat.Statut ?? StringResources.GetString382()) + StringResources.GetString9357() + resultat.Code;
        ErrorLog.WriteLog(StringResources.GetString9473(), TextFormatter.Truncate(details, 600), null);

        // The quota is marked only when limit signs match and connection signs do not.
        if (!MatchesAnySign(erreurs, SignesConnexionGemini) && MatchesAnySign(erreurs, SignesLimiteGemini))
        {
            QuotaService.MarkLimitReached(AiProvider.Gemini, ParseResetTime(erreurs));
        }
        // Precedence is connection, then limit, then network, then a generic message.
        throw new InvalidOperationException(
            MatchesAnySign(erreurs, SignesConnexionGemini) ? StringResources.GetString9478()
            : MatchesAnySign(erreurs, SignesLimiteGemini) ? StringResources.GetString9477()
            : MatchesAnySign(erreurs, SignesReseauGemini) ? StringResources.GetString9476()
            : StringResources.GetString9475());
    }
}
