/*
 * Builds a scrolling activity panel in two parts. The first is a time-ordered feed that merges
 * closed project tasks, chat messages and recorded events, with a day separator drawn whenever the
 * local date changes. Below the feed come cards for running tasks, running verifications and
 * project creations in progress, then an optional count of suspended tasks and a relaunch
 * indicator. LireEmpreinte folds every value the layout reads into one string, so a change in any
 * of them changes that string. PoserContenu draws from top to bottom with a running y cursor that
 * each helper returns, and the clickable cards raise the public events.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard2;

/// <summary>
/// La vue d'ensemble, rendue nativement : où en est le travail dans les projets,
/// et la fenêtre ouverte sur Claude — ce qu'il a reçu, le rythme auquel il
/// reprend ; le rafraîchissement discret les anime.
/// </summary>
internal sealed partial class ActivityTimeline : PanelBase
{
    // Les messages attachés sont des pavés d'envoi ; on les résume dans la
    // bulle — l'important est ce qu'on a demandé à Claude.
    private const int LongueurMax = 600;

    /// <summary>
    /// The constructor keeps the list reference it is given, and the list is read again on every
    /// layout and signature, so later changes to it appear on the next pass.
    /// </summary>
    private readonly IReadOnlyList<Project> projets;

    private readonly IReadOnlyList<SuiviClaude.MessageChat> messages;
    private readonly TaskOrchestrator orchestrateur;
    private readonly IReadOnlyList<(DateTime Le, string Evenement)> evenements;
    /// <summary>
    /// These three callbacks are invoked on each layout and each signature, so they always report
    /// the current block reason, relaunch state and running verifications.
    /// </summary>
    private readonly Func<string> blocage;
    private readonly Func<bool> reflechit;
    private readonly Func<IEnumerable<ProjectRun>> verifications;

    /// <summary>
    /// Built on first use and cached in a static field shared by all instances; events whose text
    /// matches any of these phrases are left out of the feed.
    /// </summary>
    private static Regex? filsDeClaudeCache;
    private static Regex FilsDeClaude() => filsDeClaudeCache ??= new Regex("« .* » terminée|échec de «|mise en pause|tâche de suite proposée|tâche ajoutée à la file");

    /// <summary>
    /// Raised by a click on a closed-task bubble in the feed or on a running-task card, with that
    /// task and its project.
    /// </summary>
    public event Action<Project, Config2>? OuvertureDemandee;
    /// <summary>
    /// Raised by a click on a verification card, with the verified project.
    /// </summary>
    public event Action<Project>? CommunauteDemandee;
    /// <summary>
    /// Raised by the "tout voir" link on a cut-off message, with a title (speaker and local time)
    /// and the full raw message text.
    /// </summary>
    public event Action<string, string>? LectureDemandee;

    public ActivityTimeline(IReadOnlyList<Project> projets, IReadOnlyList<SuiviClaude.MessageChat> messages, TaskOrchestrator orchestrateur,
        IReadOnlyList<(DateTime Le, string Evenement)> evenements, Func<string> blocage, Func<bool> reflechit,
        Func<IEnumerable<ProjectRun>> verifications)
    {
        this.projets = projets;
        this.messages = messages;
        this.orchestrateur = orchestrateur;
        this.evenements = evenements;
        this.blocage = blocage;
        this.reflechit = reflechit;
        this.verifications = verifications;
        SuivreLeBas = true;
    }

    /// <summary>
    /// Running tasks of every project, in project order; the sequence is evaluated again each time
    /// it is enumerated.
    /// </summary>
    private IEnumerable<(Project Projet, Config2 Tache)> Taches()
        => projets.SelectMany(TachesEnCours);

    /// <summary>
    /// Builds one string from everything the layout depends on. Each group gets its own separator
    /// character (';', '#', '&amp;', '$', '%') so that values from adjacent groups do not run
    /// together.
    /// </summary>
    protected override string LireEmpreinte()
    {
        // Includes the current HH:mm, so the string changes at least once a minute and
        // time-relative labels such as "Aujourd'hui" are refreshed.
        StringBuilder signature = new($"{messages.Count}/{messages.LastOrDefault()?.Le}/{reflechit()}/{DateTime.Now:HH:mm}/{evenements.Count}/{blocage()}");

        // Closed tasks contribute their id, status and the length of their summary, so a summary
        // that grows changes the signature even when its status stays the same.
        foreach (Config2 tache in projets.SelectMany(projet => projet.Taches).Where(Attend))
        {
            signature.Append(';').Append(tache.Id).Append(tache.Statut).Append(tache.Bilan?.Length);
        }

        foreach ((_, Config2 tache) in Taches())
        {
            ProgressEstimator2? recit = orchestrateur.GetProgress(tache);

            if (recit is not null)
            {
                signature.Append('#').Append(tache.Id).Append(recit.Valeur.ToString(StringResources.GetString1207())).Append(recit.Libelle).Append(recit.DerniereAction);
            }

            // Only the presence of a deadline is recorded, not its value.
            if (TaskDeadline.GetDeadline(tache) is DateTimeOffset)
            {
                signature.Append('#').Append(tache.Id).Append(StringResources.GetString1742());
            }
        }

        foreach (ProjectRun verification in verifications())
        {
            signature.Append('&').Append(verification.Projet.Nom).Append(verification.Valeur.ToString(StringResources.GetString1207())).Append(verification.Etape).Append(verification.EndedAt);
        }

        foreach (ProgressWindow creation in CreationService.EnCours)
        {
            // Elapsed seconds are cast to int and then divided by 10, so the signature moves every
            // ten seconds: 47 s gives 4 and 53 s gives 5.
            signature.Append('$').Append(creation.Titre).Append(creation.Etape).Append((int)(DateTime.Now - creation.Debut).TotalSeconds / 10);
        }

        foreach ((_, Config2 tache) in Taches())
        {
            // Formatted with "0", so the usage share only changes the signature when it crosses a
            // whole unit.
            signature.Append('%').Append(UsageTracker.TaskSessionShare(tache).ToString("0"));
        }

        return signature.ToString();
    }

    /// <summary>
    /// Returns the total content height. Each helper draws at y and returns the y just below what
    /// it drew.
    /// </summary>
    protected override int PoserContenu(int largeurTotale)
    {
        const int marge = 12;
        // Leaves 12 px on each side of the total width.
        int largeur = largeurTotale - 24;
        int y = 10;

        // Le fil récent que Claude tient, message par message... plus ce qu'il
        // ne dit pas en prose : les tâches qu'il propose et les changements des
        // projets. Sinon ces moments-là n'ont aucune trace ni ne font défiler
        // le fil — on reste sur sa dernière parole, date comprise.
        List<Entree> fil = projets
            .SelectMany(projet => projet.Taches
                .Where(Attend).Select(tache => new Entree(tache.FinLe!.Value, projet, tache, null, null)))
            .Concat(messages
                .Where(message => !(message.Role == StringResources.GetText4544() && message.Texte.TrimEnd().EndsWith('…') && message.Texte.Length < 160))
                .Select(message => new Entree(message.Le, null, null, message, null)))
            .Concat(evenements
                .Where(e => !FilsDeClaude().IsMatch(e.Evenement))
                .Select(e => new Entree(e.Le, null, null, null, e.Evenement)))
            .OrderBy(entree => entree.Le)
            .TakeLast(80)
            .ToList();

        // The feed merged above keeps only the 80 most recent entries. It leaves out assistant
        // messages shorter than 160 characters that end with an ellipsis, and any event matched by
        // FilsDeClaude. When nothing remains, a hint is drawn instead.
        if (fil.Count == 0)
        {
            y += DrawText("Rien dans le fil pour l'instant : les demandes à Claude et ses réponses s'y retrouvent.", Fonts.Normale, Palette2.TexteDiscret, 12, y,
                      largeur, true) + 10;
        }

        // Remembers the local day of the previous entry, so a separator is drawn before the first
        // entry and again at every change of date.
        DateTime? jourVu = null;

        foreach (Entree entree in fil)
        {
            DateTime jour = entree.Le.ToLocalTime().Date;

            if (jourVu is null || jour != jourVu.Value)
            {
                jourVu = jour;
                y = Separateur(jour, 12, y, largeur);
            }

            // An entry carries exactly one of task, message or event. The patterns are tried in
            // that order, and the final arm assumes the event is set.
            y = entree switch
            {
                { Tache: { } tache } => Demande(entree.Projet!, tache, 12, y, largeur),
                { Message: { } message } => Prose(message, 12, y, largeur),
                _ => Trace(entree.Le, entree.Evenement!, 12, y, largeur)
            } + 10;
        }

        // Après le fil, ce que les projets ont en cours : tâches, contrôles
        // et créations.
        List<(Project Projet, Config2 Tache)> enCours = Taches().ToList();

        // Running-task cards follow the feed, one per task, each followed by a 10 px gap.
        foreach ((Project projet, Config2 tache) in enCours)
        {
            y = Travail(projet, tache, 12, y, largeur) + 10;
        }

        foreach (ProjectRun verification in verifications())
        {
            y = Verification(verification, 12, y, largeur) + 10;
        }

        // Enumerates a copy of the creation list taken at this point.
        foreach (ProgressWindow creation in CreationService.EnCours.ToList())
        {
            y = Creation(creation, 12, y, largeur) + 10;
        }

        // Counts tasks in every project whose status is the default value or AttenteReset.
        int suspendus = projets.Sum(projet => projet.Taches.Count(tache => tache.Statut == default || tache.Statut == JobState.AttenteReset));

        // The suspended-count line appears only when no task is running. The block reason is
        // appended when the callback returns a non-null value.
        if (enCours.Count == 0 && suspendus > 0)
        {
            y += DrawText(TextFormatter.FormatCount(suspendus, StringResources.GetText4099()) + " dans les projets"
                      + (blocage() is { } motif ? $" — {motif}" + StringResources.GetString381() : "") + ", elles repartiront à leur heure.",
                      Fonts.Petite, Palette2.Orange, marge + ZoomState.ScaleValue(60), y, largeur - ZoomState.ScaleValue(60), true) + 10;
        }

        // While a relaunch is under way, a label is drawn above a bar of at most 220 px held at a
        // fixed 0.9.
        if (reflechit())
        {
            y += DrawText("Relance…", Fonts.PetiteGras, Palette2.Vert, marge + ZoomState.ScaleValue(60), y, largeur - ZoomState.ScaleValue(60), true) + 4;
            DrawProgress(new Rectangle(marge + ZoomState.ScaleValue(60), y, Math.Min(largeur - ZoomState.ScaleValue(60), 220), 6),
                  StringResources.GetString825(), 0.9, Palette2.Vert);
            y += 16;
        }

        // Adds 6 px of bottom padding to the reported height.
        return y + 6;
    }

    /// <summary>
    /// Draws the day label in upper case ("Aujourd'hui", "Hier", or the full French date), centred
    /// between two rules. With largeur 400 and a label 100 wide, each rule is 142 px, the label
    /// starts at marge+150 and the right rule starts at marge+258.
    /// </summary>
    private int Separateur(DateTime jour, int marge, int y, int largeur)
    {
        string libelle = (jour == DateTime.Today ? "Aujourd'hui"
            : jour == DateTime.Today.AddDays(-1) ? "Hier"
            : jour.ToString("dddd d MMMM yyyy", TextFormatter.Fr)).ToUpperInvariant();

        int libelleLargeur = PanelBase.MeasureWidth(libelle, Fonts.Section) + 6;
        TracerLigne(marge, y + ZoomState.ScaleValue(7), (largeur - libelleLargeur) / 2 - 8, Palette2.Piste);
        DrawText(libelle, Fonts.Section, Palette2.TexteDiscret, marge + (largeur - libelleLargeur) / 2, y, libelleLargeur + 8, true);
        TracerLigne(marge + (largeur + libelleLargeur) / 2 + 8, y + ZoomState.ScaleValue(7), (largeur - libelleLargeur) / 2 - 8, Palette2.Piste);

        return y + ZoomState.ScaleValue(22);
    }

    /// <summary>
    /// Draws a closed task in the feed. Its colour and state word come from its status, and any
    /// other status falls back to the discreet colour.
    /// </summary>
    private int Demande(Project projet, Config2 tache, int marge, int y, int largeur)
    {
        int debut = y;

        (Color couleur, string etat) = tache.Statut switch
        {
            JobState.Terminee => (Palette2.Orange, StringResources.GetText10900()),
            JobState.Appliquee => (Palette2.Vert, "appliquée"),
            JobState.Echec => (Palette2.Rouge, StringResources.GetText6996()),
            _ => (Palette2.TexteDiscret, StringResources.GetText10865())
        };

        int contenu = marge + ZoomState.ScaleValue(60);
        int largeurUtile = largeur - ZoomState.ScaleValue(60);

        // À gauche : l'heure et le point de couleur.
        DrawText(tache.FinLe!.Value.ToLocalTime().ToString("HH:mm"), Fonts.Petite, Palette2.TexteDiscret, marge, y + 1, ZoomState.ScaleValue(44), true);
        // The coloured dot sits right after the 44 px time column, and the content starts at 60
        // px.
        DessinerBulle(new Rectangle(marge + ZoomState.ScaleValue(44), y + ZoomState.ScaleValue(5), 9, 9), couleur, false);

        y += DrawText(projet.Nom + (tache.VersionLivree is null ? "" : " · " + tache.VersionLivree) + " · " + etat,
                   Fonts.Gras, couleur, contenu, y, largeurUtile, true) + 1;

        y += DrawText(tache.Titre, Fonts.Petite, Palette2.TexteDiscret, contenu, y, largeurUtile, true) + 2;

        // A failed task shows its error and any other task shows its summary; nothing is drawn
        // when the chosen text is null.
        if ((tache.Statut == JobState.Echec ? tache.Erreur : tache.Bilan) is string reponse)
        {
            y += DrawText(reponse.ReplaceLineEndings("\n"), Fonts.Normale, Palette2.Texte, contenu, y, largeurUtile, true);
        }

        // La bulle entière ouvre la demande.
        ZoneClic(new Rectangle(marge - 6, debut - 3, largeur + 12, y - debut + 6),
                         () => OuvertureDemandee?.Invoke(projet, tache));
        return y;
    }

    /// <summary>
    /// Draws a chat message. The speaker counts as "Toi" when the role equals the resource string;
    /// such messages are 10 px narrower and get a tinted backdrop.
    /// </summary>
    private int Prose(SuiviClaude.MessageChat message, int marge, int y, int largeur)
    {
        int debut = y;
        bool toi = message.Role == StringResources.GetString713();

        int contenu = marge + ZoomState.ScaleValue(60);
        int largeurUtile = largeur - ZoomState.ScaleValue(60) - (toi ? 10 : 0);
        string texte = Propre(message.Texte);
        // Length is measured after markdown cleanup. A 750-character text is cut to its first 600
        // characters, trimmed and followed by " [...]"; the link still passes the raw, uncleaned
        // original.
        bool allongee = texte.Length > LongueurMax;

        DrawText(message.Le.ToLocalTime().ToString("HH:mm"), Fonts.Petite, Palette2.TexteDiscret, marge, y + 1, ZoomState.ScaleValue(44), true);
        y += DrawText(toi ? "Toi" : "Claude", Fonts.PetiteGras, toi ? Palette2.Bleu : Palette2.Vert, contenu, y, largeurUtile, true) + 1;
        y += DrawText(allongee ? texte[..LongueurMax].TrimEnd() + " [...]" : texte, Fonts.Normale, Palette2.Texte, contenu, y, largeurUtile, true);
        if (message.Pieces is { Count: > 0 } pieces)
        {
            // Attachments start 4 px below the text and move y to wherever they end.
            y = Pieces(pieces, contenu, y + 4, largeurUtile);
        }
        if (allongee)
        {
            y += 4;
            DrawLinkButton("tout voir dans la fenêtre", contenu + largeurUtile, y, () => LectureDemandee?.Invoke($"{(toi ? "Toi" : "Claude")} · {message.Le.ToLocalTime():g}", message.Texte));
            y += ZoomState.ScaleValue(18);
        }
        if (toi)
        {
            // Painted only after the content, because the backdrop's height (4 px above the start
            // to 4 px below the end) is known only then; alpha 34 keeps the blue faint.
            Remplir(new Rectangle(contenu - 8, debut - 4, largeurUtile + 16, y - debut + 8), Color.FromArgb(34, Palette2.Bleu), 6);
        }
        return y + (toi ? 4 : 0);
    }

    /// <summary>Les pièces jointes d'un échange : les images en vignettes, le reste par son nom.</summary>
    private int Pieces(List<string> pieces, int marge, int y, int largeur)
    {
        // A row of thumbnails takes 58 px (54 for the image plus a margin), whatever the number
        // drawn.
        int limite = y + 58;
        int x = marge;
        List<string> autres = [];

        foreach (string piece in pieces)
        {
            Rectangle vignette = new(x, y, 72, 54);

            // A thumbnail is drawn only for an image that still fits the width and that
            // DrawThumbnail succeeds on. With width 200, the third image would need 232 px and is
            // listed by name instead.
            if (AttachmentHelper.IsImageFile(piece) && x + 72 <= marge + largeur && DrawThumbnail(vignette, piece))
            {
                ZoneClic(vignette, () => Apercu(piece), null, null);
                x += 80;
            }
            else
            {
                // Attachments that were not drawn as thumbnails are listed by file name without
                // their timestamp prefix.
                autres.Add(AttachmentHelper.StripTimestampPrefix(piece));
            }
        }

        // y moves past the thumbnail row only if at least one thumbnail was placed.
        if (x > marge)
        {
            y = limite;
        }
        if (autres.Count > 0)
        {
            y += DrawText("Aussi joint : " + string.Join(" · ", autres), Fonts.Petite, Palette2.TexteDiscret, marge, y, largeur, true);
        }
        return y;
    }

    private static void Apercu(string chemin)
    {
        // Opens the file with the shell's default handler, and does nothing when the path no
        // longer exists.
        if (File.Exists(chemin))
        {
            Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true });
        }
    }

    /// <summary>Une ligne du fil : ce que Claude a décidé de ne pas dire en prose.</summary>
    private int Trace(DateTimeOffset le, string evenement, int marge, int y, int largeur)
    {
        // Events starting with "Erreur" are red and those starting with "Pause" orange, both with
        // an 8 px dot and bold text; any other event gets a 5 px grey dot and plain small text.
        Color? couleur = evenement.StartsWith("Erreur", StringComparison.Ordinal) ? Palette2.Rouge
            : evenement.StartsWith("Pause", StringComparison.Ordinal) ? Palette2.Orange : null;

        DrawText(le.ToLocalTime().ToString("HH:mm"), Fonts.Petite, Palette2.TexteDiscret, marge, y, ZoomState.ScaleValue(44), true);
        DessinerBulle(new Rectangle(marge + ZoomState.ScaleValue(46), y + ZoomState.ScaleValue(5), couleur is null ? 5 : 8, couleur is null ? 5 : 8), couleur ?? Palette2.Gris, false);

        return y + DrawText(evenement, couleur is null ? Fonts.Petite : Fonts.PetiteGras, couleur ?? PanelBase.TexteDetail,
                         marge + ZoomState.ScaleValue(60), y, largeur - ZoomState.ScaleValue(60), true);
    }

    /// <summary>
    /// Une tâche en cours : où en est Claude, depuis combien de temps, la part
    /// d'utilisation qu'elle consomme et sa dernière action.
    /// </summary>
    private int Travail(Project projet, Config2 tache, int marge, int y, int largeur)
    {
        // Draws a running task as a 12 px inset card: duration and usage on the right, then title,
        // progress bar, current step and last action.
        int debut = y;
        ProgressEstimator2? recit = orchestrateur.GetProgress(tache);
        DateTimeOffset? transfert = TaskDeadline.GetDeadline(tache);
        int contenu = marge + 12;
        int largeurUtile = largeur - 24;
        y += 10;

        // Without a deadline, shows the percentage (0.42 gives "42") followed by the estimator's
        // elapsed-and-remaining text, or by the total work time with a suffix when there is no
        // estimate. With a deadline, shows "Réponse reçue".
        string temps = transfert is null
            ? $"{(recit?.Valeur ?? 0) * 100:0}{StringResources.GetText5046()}{recit?.PasseEtReste ?? TextFormatter.FormatDuration(TaskEstimator.GetTotalWorkTime(tache)) + StringResources.GetText6984()}"
            : "Réponse reçue";
        int dureeLargeur = PanelBase.MeasureWidth(temps, Fonts.PetiteGras) + 4;
        DrawText(temps, Fonts.PetiteGras, Palette2.Bleu, contenu + largeurUtile - dureeLargeur, y + 1, dureeLargeur, true);

        double usage = UsageTracker.TaskSessionShare(tache);

        // The session share is shown only from 1 upward, one line below the duration. It is orange
        // from 30 and red from 60.
        if (usage >= 1)
        {
            string part = $"{usage:0}{StringResources.GetText4769()}";
            int partLargeur = PanelBase.MeasureWidth(Translator.Translate(part), Fonts.PetiteGras) + 4;
            DrawText(part, Fonts.PetiteGras, usage >= 60 ? Palette2.Rouge : usage >= 30 ? Palette2.Orange : Palette2.TexteDiscret,
              contenu + largeurUtile - partLargeur, y + 1 + PanelBase.LineHeight(Fonts.PetiteGras), partLargeur, true);
        }

        y += DrawText(projet.Nom + " · " + (transfert is null ? StringResources.GetString369() : StringResources.GetText10903()),
               Fonts.Gras, Palette2.Bleu, contenu, y, largeurUtile - dureeLargeur - 10, true) + 1;
        y += DrawText(StringResources.GetString2176() + tache.Titre + StringResources.GetString614(), Fonts.Normale, Palette2.Texte, contenu, y, largeurUtile, true) + 6;

        // With no estimate, the bar shows a sliver at 0.02 rather than an empty track. The
        // deadline is passed along with the start time.
        DrawProgress(new Rectangle(contenu, y, largeurUtile, PanelBase.HauteurTransfert), tache.Id, recit?.Valeur ?? 0.02, Palette2.Bleu,
          tache.DebutLe, null, transfert);
        y += PanelBase.HauteurTransfert + 6;

        y += DrawText(transfert is null ? recit?.Libelle ?? StringResources.GetString988() : StringResources.GetText9051(),
               Fonts.PetiteGras, PanelBase.TexteDetail, contenu, y, largeurUtile, true) + 1;

        // The last action is described and then cut to 140 characters.
        if (recit?.DerniereAction is string action)
        {
            y += DrawText(TextFormatter.Truncate(JournalParser.DescribeCommand(action).ReplaceLineEndings("\n"), 140), Fonts.Petite, Palette2.TexteDiscret, contenu, y, largeurUtile, true);
        }

        y += 10;
        // Background and click zone cover the whole card, from its start to the final y including
        // the 10 px padding.
        Remplir(new Rectangle(marge, debut, largeur, y - debut), Palette2.Fond, 8);
        ZoneClic(new Rectangle(marge, debut, largeur, y - debut), () => OuvertureDemandee?.Invoke(projet, tache));
        return y;
    }

    /// <summary>
    /// La réponse de Claude sur la vérification en cours. Reste sur place tant
    /// qu'elle dure.
    /// </summary>
    private int Verification(ProjectRun verification, int marge, int y, int largeur)
    {
        int debut = y;
        int contenu = marge + 12;
        int largeurUtile = largeur - 24;
        y += 10;

        // A verification that has not ended shows its percentage and the time since it started;
        // once EndedAt is set, it shows "Réponse reçue".
        string temps = verification.EndedAt is null ? $"{verification.Valeur * 100:0}{StringResources.GetText9594()}{TextFormatter.FormatDuration(DateTimeOffset.Now - verification.Debut)}"
            : "Réponse reçue";
        int dureeLargeur = PanelBase.MeasureWidth(temps, Fonts.PetiteGras) + 4;
        DrawText(temps, Fonts.PetiteGras, Palette2.Vert, contenu + largeurUtile - dureeLargeur, y + 1, dureeLargeur, true);

        y += DrawText($"{verification.Projet.Nom} · {Feedback.ProjectSiteName(verification.Projet)}",
                   Fonts.Gras, Palette2.Vert, contenu, y, largeurUtile - dureeLargeur - 10, true) + 6;

        // The bar is keyed by "verif-" plus the project name and drawn in green inks.
        DrawProgress(new Rectangle(contenu, y, largeurUtile, PanelBase.HauteurTransfert), "verif-" + verification.Projet.Nom,
                   verification.Valeur, Palette2.Vert, verification.Debut, PanelBase.EncresVertes, verification.EndedAt);
        y += PanelBase.HauteurTransfert + 6;

        y += DrawText(verification.Etape, Fonts.PetiteGras, PanelBase.TexteDetail, contenu, y, largeurUtile, true) + 1;

        y += 10;
        Remplir(new Rectangle(marge, debut, largeur, y - debut), Palette2.Fond, 8);
        // A click raises CommunauteDemandee rather than OuvertureDemandee.
        ZoneClic(new Rectangle(marge, debut, largeur, y - debut), () => CommunauteDemandee?.Invoke(verification.Projet));
        return y;
    }

    /// <summary>
    /// Le projet qui naît : le rédacteur ne répond pas tout de suite, cette
    /// ligne montre qu'il travaille.
    /// </summary>
    private int Creation(ProgressWindow creation, int marge, int y, int largeur)
    {
        int debut = y;
        int contenu = marge + 12;
        int largeurUtile = largeur - 24;
        y += 10;

        TimeSpan dure = DateTime.Now - creation.Debut;
        // Under a minute the wait shows in whole seconds (42 s); from 60 s on, the formatted
        // duration is used.
        string temps = "Réponse en cours · " + (dure.TotalSeconds < 60 ? $"{(int)dure.TotalSeconds} s" : TextFormatter.FormatDuration(dure));
        int dureeLargeur = PanelBase.MeasureWidth(Translator.Translate(temps), Fonts.PetiteGras) + 4;
        DrawText(temps, Fonts.PetiteGras, Palette2.Orange, contenu + largeurUtile - dureeLargeur, y + 1, dureeLargeur, true);

        y += DrawText(StringResources.GetText10006() + creation.Genre + StringResources.GetText6071(), Fonts.Gras, Palette2.Orange, contenu, y, largeurUtile - dureeLargeur - 10, true) + 1;
        y += DrawText(StringResources.GetString2176() + creation.Titre + StringResources.GetString614(), Fonts.Normale, Palette2.Texte, contenu, y, largeurUtile, true) + 6;

        // Une barre franchement indéterminée, comme pour les autres attentes de
        // l'aire : on ne sait pas combien de secondes il lui faudra.
        double pseudo = Math.Min(0.95, 1 - Math.Exp(-dure.TotalSeconds / 65));
        // The pseudo value is min(0.95, 1 − e^(−t/65)): about 0.63 at 65 s and 0.86 at 130 s,
        // reaching the 0.95 cap near 195 s. The bar key uses the start ticks, so each creation
        // keeps its own key.
        DrawProgress(new Rectangle(contenu, y, largeurUtile, PanelBase.HauteurTransfert), "creation-" + creation.Debut.Ticks, pseudo,
                   Palette2.Orange, new DateTimeOffset(creation.Debut), PanelBase.EncresOranges, null);
        y += PanelBase.HauteurTransfert + 6;

        // The step line is skipped while the step text is empty, and is otherwise cut to 140
        // characters.
        if (creation.Etape != "")
        {
            y += DrawText(TextFormatter.Truncate(creation.Etape.ReplaceLineEndings("\n"), 140), Fonts.Petite, Palette2.TexteDiscret, contenu, y, largeurUtile, true);
        }

        y += 10;
        Remplir(new Rectangle(marge, debut, largeur, y - debut), Palette2.Fond, 8);
        ZoneClic(new Rectangle(marge, debut, largeur, y - debut), () =>
        {
            // A click brings the creation's window forward, but only while it exists and has not
            // been disposed.
            Form? fenetre = creation.Fenetre;
            if (fenetre is not null && !fenetre.IsDisposed)
            {
                fenetre.Activate();
            }
        });
        return y;
    }

    /// <summary>
    /// Les réponses s'affichent retours à la ligne compris : Claude écrit le
    /// plus souvent en markdown brut, dont on retire les marqueurs de titre,
    /// de gras et de code.
    /// </summary>
    private static string Propre(string texte)
    {
        // Lines whose trimmed start is '#' lose their leading hashes and surrounding spaces ("##
        // Plan" becomes "Plan"). "**", "__" and backticks are removed everywhere, including inside
        // words.
        IEnumerable<string> lignes = texte.Trim().ReplaceLineEndings("\n").Split('\n')
            .Select(ligne => ligne.TrimStart().StartsWith('#') ? ligne.TrimStart().TrimStart('#').Trim() : ligne)
            .Select(ligne => ligne.Replace("**", "").Replace("__", "").Replace("`", ""));

        return Regex.Replace(string.Join("\n", lignes), @"(?<=https?://)\S+", StringResources.GetString274());
    }

    private IEnumerable<(Project Projet, Config2 Tache)> TachesEnCours(Project projet)
    {
        // Pairs each running task of one project with that project, for use in SelectMany.
        return projet.Taches.Where(EnCours).Select(tache => (Projet: projet, Tache: tache));
    }

    /// <summary>Une demande close, qui a sa place dans le fil : elle a une fin et n'a pas été retirée.</summary>
    private static bool Attend(Config2 tache) => tache.FinLe is not null && !tache.Retiree;

    /// <summary>Une tâche que l'orchestrateur fait tourner en ce moment.</summary>
    private bool EnCours(Config2 tache) => orchestrateur.IsRunning(tache);

    /// <summary>
    /// One feed row. Only one of Tache, Message and Evenement is set, Projet accompanies Tache, and
    /// Le is the sort key.
    /// </summary>
    private sealed record Entree(DateTimeOffset Le, Project? Projet, Config2? Tache, SuiviClaude.MessageChat? Message, string? Evenement);
}
