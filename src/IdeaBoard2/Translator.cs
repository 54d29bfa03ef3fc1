using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Planning;
using Resources;

namespace IdeaBoard2;

/// <summary>Journal des anomalies : garde le fichier sous 1 Mo en mettant l'ancien de côté.</summary>
internal static class ErrorLog
{
    private const long TailleMax = 1000 * 1000;
    private const string Retrait = "                     ";

    public static string Chemin => Path.Combine(AppPaths.Dossier, StringResources.Xw());

    /// <summary>JOURNALISATION : journal unique et bloc d'en-tête détaillé à chaque lancement.</summary>
    public static void ReportBuildInfo()
    {
        AppendToLog(Translator.Translate($"Crew Workbench v{Application.ProductVersion}  —  {Translator.Code}\r\nWindows {Environment.OSVersion.Version}  —  dossier des réglages : {AppPaths.Dossier}\r\n\r\n"));
    }

    private static readonly object Verrou = new();

    /// <summary>JOURNALISATION : une fiche, avec repère rapide puis détail en dessous.</summary>
    public static void WriteLog(string quoi, string? aa = null, string? ab = null)
    {
        string ac = quoi + "" + aa;
        lock (Verrou)
        {
            // The same message and detail are logged at most once per 10 minutes. The key joins
            // them with no separator, so "ab"+"c" and "a"+"bc" collide.
            if (Deja.TryGetValue(ac, out var ag) && DateTime.Now - ag < TimeSpan.FromMinutes(10)) return;
            Deja[ac] = DateTime.Now;

            // The map is cleared outright past 500 keys, which can let a recent duplicate through
            // again.
            if (Deja.Count > 500) Deja.Clear();
        }

        var ad = new StringBuilder($"{DateTime.Now:HH:mm:ss}    {Translator.Translate(quoi)}");

        if (!string.IsNullOrWhiteSpace(aa)) ad.Append($"{Environment.NewLine}{Retrait}{Translator.Translate("Détail")} {Translator.Translate(Shorten(aa))}");

        if (!string.IsNullOrWhiteSpace(ab)) ad.Append($"{Environment.NewLine}{Retrait}{Translator.Translate("Conseil")} {Translator.Translate(ab)}");
        AppendToLog(ad.ToString());
    }

    /// <summary>JOURNALISATION : une exception (racine la plus parlante, jamais de trace complète).</summary>
    public static void ReportException(Exception aa)
    {
        var (ab, ac) = DescribeException(aa);
        WriteLog(FindFailingMethod(aa) is { } ad ? $"Une fonction ({ad}) n'a pas pu aboutir." : "Une fonction n'a pas pu aboutir.", ab, ac);
    }

    /// <summary>Le premier élément de la pile de l'appli : la méthode où l'anomalie a vraiment eu lieu.</summary>
    private static string? FindFailingMethod(Exception aa)
    {
        var ab = typeof(ErrorLog).Assembly;
        foreach (var ak in new StackTrace(aa).GetFrames() ?? [])
        {
            var ae = ak.GetMethod();
            if (ae?.DeclaringType is not { } af || af.Assembly != ab) continue;

            // Les fonctions anonymes et « iterator methods » sont rangées dans une classe fantôme
            // comme « <A>d__70 ». Le nom voulu est écrit dans son créateur : la classe conteneur.
            var ag = af;
            while (ag.Name.StartsWith('<') && ag.DeclaringType is { } ai) ag = ai;
            // For a compiler-made name like "<A>b__0" the name between the brackets is used.
            // IndexOf > 1 requires at least one character inside them.
            var ah = af.Name.StartsWith('<') && af.Name.IndexOf('>') > 1 ? ReadableName(af.Name) : ReadableName(ae.Name);
            return ag.Name + "." + ah;
        }
        return null;
    }

    /// <summary>
    /// Order matters: FileNotFound and DirectoryNotFound derive from IOException and must come
    /// before it, and TaskCanceledException must come before InvalidOperationException's general
    /// cases.
    /// </summary>
    private static (string, string) DescribeException(Exception aa) => aa switch
    {
        HttpRequestException => ("Le poste n'a pas joint le serveur : " + aa.Message + ".", "Cela revient aussitôt tout seul, ou une fois OpenVPN relié."),
        TaskCanceledException or TimeoutException => ("Le délai d'attente a expiré pour joindre le serveur.", "Cela est revenu tout seul : on devait attendre la réponse du SERVEUR."),
        UnauthorizedAccessException   => ("Windows a refusé d'accéder à un dossier : " + aa.Message + ".", "Le programme tournait en « super administrateur » : ne jamais l'exiger, le programme doit faire avec les droits normaux de l'utilisateur."),
        FileNotFoundException or DirectoryNotFoundException => ("Un fichier ou un dossier était introuvable : " + aa.Message + ".", "Le programme avait été déplacé ou nettoyé pendant son utilisation."),
        IOException => ("Une écriture sur le disque a échoué : " + aa.Message + ".", "Le disque ou le dossier ne permettait pas l'écriture au même moment."),
        System.Text.Json.JsonException => ("Une réponse du serveur n'a pas été lue correctement : " + aa.Message + ".", "Le format de réponse du serveur n'était pas celui attendu."),
        System.ComponentModel.Win32Exception => ("Un outil interne n'a pas pu se lancer : " + aa.Message + ".", "L'outil associé au type de fichier manquait ou refusait de démarrer."),
        InvalidOperationException    => (aa.Message, null),
        _ => (aa.GetType().Name + " : " + aa.Message, StringResources.Bef())
    };

    /// <summary>Pour une fonction du coffre à listings : le message français + la consigne en plus.</summary>
    public static (string Quoi, string Quoi2) ClassifyError(string? aa)
    {
        var t = aa ?? "";
        bool MatchesAny(params string[] mots) => mots.Any(ContainsWord);
        bool ContainsWord(string mot) => t.Contains(mot, StringComparison.OrdinalIgnoreCase);

        if (MatchesAny("HTTP2_PROTOCOL", "HTTP2_STREAM", "HTTP2_NO_ERROR"))
            return ("L'internet a coupé en plein téléchargement du listing.", "Cela revient aussitôt tout seul.");
        if (MatchesAny(StringResources.zJ(), StringResources.zj(), StringResources.zK(), StringResources.Bei(), StringResources.BeJ(), StringResources.zk()))
            return (StringResources.arz(), StringResources.Bej());
        if (MatchesAny(StringResources.BeK(), StringResources.Bek(), StringResources.BeL()))
            return (StringResources.Bel(), StringResources.BeM());
        if (MatchesAny(StringResources.zG(), StringResources.pr(), StringResources.zg(), StringResources.zH()))
            return (StringResources.Bem(), StringResources.BeN());
        if (MatchesAny(StringResources.Ben(), StringResources.adt(), StringResources.BeO(), StringResources.Beo()))
            return (StringResources.BeP() + Shorten(t) + ".", StringResources.Bep());
        // Text that is empty or only whitespace gets a generic interruption message instead of an
        // empty detail.
        return (t.Trim() == "" ? "L'internet s'est interrompu en plein téléchargement." : "Le téléchargement du listing s'est mal passé : " + Shorten(t), "Cela revient aussitôt tout seul.");
    }

    /// <summary>
    /// Cuts to 400 characters on one line so a huge server message cannot bloat the log.
    /// </summary>
    private static string Shorten(string aa) => TextFormatter.Truncate(aa.ReplaceLineEndings(" ").Trim(), 400);

    private static void AppendToLog(string aa)
    {
        // Shares Verrou with the duplicate filter so that rotation and append from several threads
        // do not interleave.
        lock (Verrou)
        {
            try
            {
                var ad = Path.Combine(AppPaths.Dossier, "Crew.Workbench.avis.txt"); // l'ancien nom du journal
                if (!File.Exists(Chemin) && File.Exists(ad))                 // on le reprend à la suite
                    File.Move(ad, Chemin);

                var ae = new FileInfo(Chemin);
                // Past 1,000,000 bytes the log is moved over the single previous copy, so disk use
                // stays near 2 MB in all.
                if (ae.Exists && ae.Length > TailleMax)
                    File.Move(Chemin, Path.Combine(AppPaths.Dossier, "Journal.ancien.txt"), overwrite: true); // l'ancien repart au lieu d'être effacé
                // A fresh file is always started with a header, whether after rotation or on first
                // run.
                if (!File.Exists(Chemin))
                    File.WriteAllText(Chemin, Translator.Translate("Journal de CrewPreferences  —  le plus récent en bas") + Environment.NewLine + Translator.Translate("Le temps est l'heure locale du poste.") + Environment.NewLine + Environment.NewLine, Encoding.UTF8);
                // Write failures are swallowed on purpose because logging must never raise a
                // second error.
                File.AppendAllText(Chemin, aa + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ab) when (ab is IOException or UnauthorizedAccessException) { }
        }
    }

    private static readonly Dictionary<string, DateTime> Deja = new();

    /// <summary>Le plus parlant des noms : pour un nom compilé comme <c>&lt;A&gt;b__0</c>, le nom
    /// écrit entre les chevrons.</summary>
    internal static string ReadableName(string aa)
    {
        // "<A>b__0" gives "A". A name with no closing bracket, or with nothing inside, is returned
        // as is.
        if (aa.StartsWith('<') && aa.TrimStart('<') is var ab && ab.IndexOf('>') is var ac and > 0)
            return ab[..ac];
        return aa;
    }
}

/// <summary>La langue de l'interface : le FRANÇAIS lu dans le code source reste la langue DE
/// RÉFÉRENCE (clé de traduction et repli ultime) ; la table embarquée <c>traduction.word.tsv</c>
/// le remplace à l'affichage.</summary>
internal static class Translator
{
    public static string Code { get; private set; } = "fr-FR";

    public static bool Anglais => Code == "en-US";

    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Anglais ? "en-US" : "fr-FR");

    public static void SetLanguage(string? aa)
    {
        // Only the two supported codes are kept. Any other value, including null, falls back to
        // French when the Windows UI language is French and to English otherwise.
        Code = aa switch { "fr-FR" => "fr-FR", "en-US" => "en-US", _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr-FR" : "en-US" };
    }

    /// <summary>La mention-clé ajoutée à la fin de la consigne envoyée à l'IA dans l'autre langue.</summary>
    public static string ConsigneIA => Anglais
        ? "\r\n\r\nThis prompt was written in French: answer entirely in English, and keep French airline names (Air France, KLM, Cityhopper) as they are."
        : null;

    // ---- traduction embarquée ----

    private static bool charge;
    private static readonly Dictionary<string, string> Exacts = new(StringComparer.Ordinal);
    private static readonly List<(Regex Regex, string Gabarit, int Longueur, int Lettres)> Modeles = new();
    private static readonly List<(string French, string English)> Fragments = new();
    private static readonly Dictionary<string, string> Cache = new(StringComparer.Ordinal);
    // Partie masquée d'un texte (zone de dates, numéro de vol) : « {V1} », « {V2} »…
    private static readonly Regex Trou = new(@"(?:\{|\\\{)(V\d+)(?:\}|\\\})");

    private static void LoadTable()
    {
        charge = true;

        try
        {
            using var flux = typeof(Translator).Assembly.GetManifestResourceStream("traduction.word.tsv");
            if (flux is null) return;
            using var lecteur2 = new StreamReader(flux, Encoding.UTF8);
            while (lecteur2.ReadLine() is { } ligne)
            {
                var c = ligne.Split('\t');
                if (c.Length < 2 || c[0] == "" || c[1] == "") continue;
                var fr2 = UnescapeLineBreaks(c[0]); var en2 = UnescapeLineBreaks(c[1]);
                if (!Trou.IsMatch(fr2))
                {
                    // The same substitutions are applied to keys here and to the literal parts of
                    // patterns at 209 and 213, so that lookups and matches see identical text.
                    var f = fr2.Replace("3X", "7A").Replace(StringResources.BeV(), StringResources.Bev()); var e = en2.Replace("3X", "7A").Replace(StringResources.BeV(), StringResources.Bev());
                    Exacts.TryAdd(f, e);
                    // Only entries of 12 characters or more, after trimming, become fragments, so
                    // short words are not replaced inside unrelated text.
                    if (f.Trim().Length >= 12) Fragments.Add((f, e));
                    continue;
                }

                // Chaque trou ({V1}, {V2}) devient un groupe nommé.
                var gab = new System.Text.StringBuilder("^");
                int fin = 0;
                foreach (Match t in Trou.Matches(fr2))
                {
                    gab.Append(Regex.Escape(fr2.Substring(fin, t.Index - fin).Replace("3X", "7A").Replace(StringResources.BeV(), StringResources.Bev())));
                    // The group is lazy (.+?), and the ^…$ anchors still force the whole text to
                    // match, so with two holes the first takes as little as possible.
                    gab.Append(@"(?<V").Append(t.Groups[1].Value).Append(@">.+?)");
                    fin = t.Index + t.Length;
                }
                gab.Append(Regex.Escape(fr2.Substring(fin).Replace("3X", "7A").Replace(StringResources.BeV(), StringResources.Bev()))).Append('$');

                int longueur = Trou.Replace(fr2, "").Length;
                // A pattern with fewer than two literal characters besides its holes would match
                // almost anything, so it is dropped.
                if (longueur >= 2)
                    Modeles.Add((new Regex(gab.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                                 en2, longueur, Trou.Replace(fr2, "").Count(char.IsLetter)));
            }
            Modeles.Sort((a, b) => b.Longueur.CompareTo(a.Longueur));
            Fragments.Sort((a, b) => b.French.Length.CompareTo(a.French.Length));   // le fragment le plus long d'abord
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { ErrorReporter.Report(ex, true); }
    }

    /// <summary>Le retour à la ligne écrit dans la table (« \n » ou « /n ») devient un vrai retour à la ligne.</summary>
    private static string UnescapeLineBreaks(string aa) => aa.Replace("\\n", "\n").Replace("/n", "\n");

    /// <summary>Le texte français du programme, dans la langue affichée.</summary>
    public static string Translate(string? texte)
    {
        if (texte is null) return "";
        if (!Anglais || texte.Length == 0) return texte;

        // The table loads once, lazily, on the first English request. charge is set before
        // reading, so a missing or failing resource is never retried.
        if (!charge) LoadTable();
        if (Cache.TryGetValue(texte, out var memo)) return memo;

        string resultat = TranslateCore(texte, 0);

        // S'il reste du français, on applique les fragments au texte d'origine et on ne garde
        // ce remplacement que s'il en laisse moins.
        if (AirFrancais.IsMatch(resultat))
        {
            var avec = texte;
            foreach (var (fr, en) in Fragments)
                if (avec.Contains(fr, StringComparison.Ordinal))
                    avec = avec.Replace(fr, en);

            if (AirFrancais.Matches(avec).Count < AirFrancais.Matches(resultat).Count)
                resultat = avec;
        }

        // The cache is emptied rather than trimmed once it holds more than 20000 entries, which
        // bounds memory for texts carrying changing dates or numbers.
        if (Cache.Count > 20000) Cache.Clear();
        Cache[texte] = resultat;
        // An unchanged text is passed on to RecordMissing(), which records it only if it looks like a sentence
        // and is at most 300 characters.
        if (resultat == texte) RecordMissing(texte);
        return resultat;
    }

    private static readonly Regex AirFrancais = new(@"\b(the|a|an|is|are|was|were|am|for|to|in|on|of|and|or|but|not|no|with|without|from|by|at|if|its|this|that|these|those|have|has|had|will|can|must|expired|unavailable|available)\b", RegexOptions.IgnoreCase);
    private static readonly HashSet<string> Manques = new();

    /// <summary>Note une seule fois chaque texte resté en français, pour compléter la table.</summary>
    private static void RecordMissing(string aa)
    {
        if (aa.Length > 300 || !AirFrancais.IsMatch(aa)) return;
        // Manques lives only for the process, so each missing text is appended once per run, but
        // it can come back in a later run.
        if (!Manques.Add(aa)) return;
        try { File.AppendAllText(Path.Combine(AppPaths.Donnees, "traduction.mots.txt"), aa.ReplaceLineEndings(" / ") + Environment.NewLine); }
        catch (IOException) { }
    }

    private static string TranslateCore(string aa, int profondeur)
    {
        // Recursion stops past depth 4, and blank text comes back unchanged, so splitting and case
        // retries cannot loop forever.
        if (profondeur > 4 || aa.Trim().Length == 0) return aa;
        if (Exacts.TryGetValue(aa, out var direct)) return direct;

        // Un texte d'interface se contente d'avoir un début ou une fin connus : « Dates sur 30 jours ? »
        string coupe = aa.Trim();
        // Only the matched core is replaced, so the surrounding spaces survive: "  Fin  " becomes
        // "  End  " if "Fin" is in the table.
        if (coupe.Length != aa.Length && Exacts.TryGetValue(coupe, out var direct2)) return aa.Replace(coupe, direct2);
        string epure = coupe.Trim(new[] { '·', ':', ',', ';', ' ' });                       // « Début : * », « Fin : */* »
        if (epure.Length > 0 && epure != coupe && Exacts.TryGetValue(epure, out var direct3)) return aa.Replace(epure, direct3);

        // The whole-text model is tried before splitting on newlines, "·" or spaces, because a
        // split would break a template such as "Du {V1} au {V2}" into untranslatable words.
        if (MatchModel(aa, profondeur, vulgaire: true) is { } vite) return vite;   // d'abord le modèle entier (avec ses dates)

        // Une majuscule initiale : on cherche la forme en minuscule.
        if (coupe.Length > 1 && char.IsUpper(coupe[0]) && coupe == aa)
        {
            string votre = char.ToLowerInvariant(coupe[0]) + coupe[1..];
            string ton = Exacts.TryGetValue(votre, out var direct4) ? direct4 : MatchModel(votre, profondeur, true);
            if (ton is { Length: > 0 })
                return char.ToUpperInvariant(ton[0]) + ton[1..];
        }

        foreach (var sep in new[] { "\n", "·", " " })
            if (aa.Contains(sep))
            {
                var morceaux = aa.Split(sep);
                var une = morceaux.Select(ry => TranslateCore(ry, profondeur + 1)).ToArray();
                // A split is kept only when at least one piece changed; otherwise the next
                // separator is tried, then the models of fewer than three letters.
                if (!une.SequenceEqual(morceaux)) return string.Join(sep, une);
            }

        if (MatchModel(aa, profondeur, vulgaire: false) is { } plus) return plus;

        // The text is all-caps-excluded here so "HAUTE" goes to the upper-case branch below
        // instead.
        if (coupe.Length > 1 && char.IsUpper(coupe[0]) && coupe != coupe.ToUpperInvariant())
        {
            string votre = char.ToLowerInvariant(coupe[0]) + coupe[1..];
            string ton = TranslateCore(votre, profondeur + 1);
            if (ton != votre && ton is { Length: > 0 })
                return aa.Replace(coupe, char.ToUpperInvariant(ton[0]) + ton[1..]);
        }

        // Une étiquette en majuscules (« HAUTE », « MARCHÉ », « SERVICE »).
        if (coupe.Length > 1 && coupe == coupe.ToUpperInvariant() && coupe.Any(char.IsLetter))
        {
            // "MARCHÉ" is looked up as "Marché" and the result is raised back to capitals.
            string votre = char.ToUpperInvariant(coupe[0]) + coupe[1..].ToLowerInvariant();
            string ton = TranslateCore(votre, profondeur + 1);
            if (ton != votre)
                return aa.Replace(coupe, ton.ToUpperInvariant());
        }

        // Fragments are applied longest first (sorted in LoadTable()), so a long phrase is replaced before
        // a shorter phrase it contains.
        string u = aa;
        foreach (var (fr, en) in Fragments)
            if (u.Contains(fr, StringComparison.Ordinal))
                u = u.Replace(fr, en);
        return u;
    }

    /// <summary>
    /// Le premier modèle qui reconnaît le texte ; ses trous sont traduits à leur tour.
    /// </summary>
    private static string? MatchModel(string aa, int profondeur, bool vulgaire)
    {
        foreach (var (modele, gabarit, _, lettres) in Modeles)
        {
            // Models with at least three literal letters are tried in the first pass (vulgaire
            // true) and the rest only after splitting has failed, so a loose pattern like "{V1} :
            // {V2}" cannot swallow a text that a split would translate better.
            if ((lettres >= 3) != vulgaire) continue;
            var m = modele.Match(aa);
            if (m.Success)
                return Trou.Replace(gabarit, t =>
                {
                    var g = m.Groups["V" + t.Groups[1].Value];
                    // A hole that is missing from the regex or did not capture keeps its "{Vn}"
                    // marker in the output rather than throwing.
                    return g is not null && g.Success ? TranslateCore(g.Value, profondeur + 1) : t.Value;
                });
        }
        // Returns null, not the input, when no model matches, so callers can fall through to their
        // next strategy; a match returns the English template with each captured hole translated
        // one level deeper.
        return null;
    }

    /// <summary>
    /// Traduit le texte d'un contrôle et le suit : chaque nouveau texte est traduit à son tour.
    /// Les zones de saisie et les listes gardent leur contenu ; seul l'indice d'une zone de texte
    /// est traduit.
    /// </summary>
    public static void TranslateControl(System.Windows.Forms.Control aa)
    {
        if (!Anglais) return;                                   // pas la peine de lier quoi que ce soit
        // Each control is hooked once; it leaves the set when disposed, so the set keeps no
        // references to dead controls.
        if (!Suivis.Add(aa)) return;
        aa.Disposed += delegate { Suivis.Remove(aa); };
        if (aa is System.Windows.Forms.TextBoxBase or System.Windows.Forms.ComboBox or System.Windows.Forms.ListBox
                  or System.Windows.Forms.NumericUpDown or System.Windows.Forms.WebBrowser)
        {
            if (aa is System.Windows.Forms.TextBox t && t.PlaceholderText is { Length: > 0 })
                t.PlaceholderText = Translate(t.PlaceholderText);
            return;
        }

        TranslateText(aa);
        // Re-translating on TextChanged does not loop, because TranslateText(Control) writes only when the
        // translation differs, and a translated text normally maps to itself.
        aa.TextChanged += delegate { TranslateText(aa); };
    }

    /// <summary>Toutes les étiquettes d'un formulaire et de ses contrôles enfants.</summary>
    public static void TranslateControlTree(System.Windows.Forms.Control aa)
    {
        TranslateControl(aa);
        foreach (System.Windows.Forms.Control bb in aa.Controls)
            TranslateControlTree(bb);
    }

    private static void TranslateText(System.Windows.Forms.Control aa)
    {
        string pta = aa.Text;
        if (pta.Length == 0) return;
        string fra = Translate(pta);
        if (fra != pta) aa.Text = fra;
    }

    private static readonly System.Collections.Generic.HashSet<System.Windows.Forms.Control> Suivis = new();
}

/// <summary>
/// Les boîtes de message du programme, traduites. Un rappel peut y répondre à la place de
/// l'utilisateur ; quand les fenêtres surgissantes du programme sont actives, la boîte du
/// programme remplace la boîte native.
/// </summary>
internal static class MessageDialog
{
    /// <summary>
    /// Rappel qui répond à la place de l'affichage réel ; <see langword="null"/> pour afficher la boîte.
    /// </summary>
    internal static Func<string, DialogResult>? Reponse { get; set; }

    /// <summary>Boîte sans fenêtre parente.</summary>
    public static DialogResult Ask(string message)
    {
        // When a test callback is set it receives the untranslated French message and no box is
        // shown.
        return Reponse?.Invoke(message) ?? MessageBox.Show(Translator.Translate(message));
    }

    /// <summary>Boîte rattachée à une fenêtre parente.</summary>
    public static DialogResult Ask(System.Windows.Forms.IWin32Window proprietaire, string message)
        => Reponse is not null ? Reponse(message) : MessageBox.Show(proprietaire, Translator.Translate(message));

    /// <summary>Boîte rattachée avec légende.</summary>
    public static DialogResult Ask(System.Windows.Forms.IWin32Window proprietaire, string message, string title)
        => Reponse is not null ? Reponse(message) : MessageBox.Show(proprietaire, Translator.Translate(message), Translator.Translate(title));

    /// <summary>Boîte rattachée avec légende et boutons.</summary>
    public static DialogResult Ask(System.Windows.Forms.IWin32Window proprietaire, string message, string title, MessageBoxButtons buttons)
        => Reponse is not null ? Reponse(message) : PopupHelpers.EstActif ? PopupHelpers.ShowMessage(proprietaire, Translator.Translate(message), title, buttons, MessageBoxIcon.Question) : MessageBox.Show(proprietaire, Translator.Translate(message), Translator.Translate(title), buttons);

    /// <summary>Boîte rattachée complète (légende, boutons et icône).</summary>
    public static DialogResult Ask(System.Windows.Forms.IWin32Window proprietaire, string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        => Reponse is not null ? Reponse(message) : PopupHelpers.EstActif ? PopupHelpers.ShowMessage(proprietaire, Translator.Translate(message), title, buttons, icon) : MessageBox.Show(proprietaire, Translator.Translate(message), Translator.Translate(title), buttons, icon);

    /// <summary>Boîte sans fenêtre parente, avec légende, boutons et icône.</summary>
    public static DialogResult Ask(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        => Reponse is not null ? Reponse(message) : MessageBox.Show(Translator.Translate(message), Translator.Translate(title), buttons, icon);
}
