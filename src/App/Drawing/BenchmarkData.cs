/*
 * Holds the process-wide benchmark data set behind the AI comparator, along with the helpers that
 * read, compare, format and draw it. GetData picks between two copies only once: one parsed from
 * an embedded resource by LoadFromResource, and a cached one from AiBenchmarkSync.LoadCache. It
 * keeps the cached copy only when its Version is higher. SetData later installs a newer set and
 * raises Change. ParseData checks the JSON against the contract and builds a DataSet of provider
 * strengths, domains with per-provider scores, and models. CompareReports turns two such sets into
 * readable change lines, and the drawing helpers paint the tooltip and status dot with GDI+.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;
namespace App.Drawing;
// = Comparateur d'IA - les données de référence embarquées
internal static class BenchmarkData
{
    /// <summary>
    /// Raised by SetData after the new set is stored and the lock is released. The first load
    /// inside GetData never raises it.
    /// </summary>
    public static event Action? Change;
    /// <summary>
    /// The providers in the order BestProvider scans them. When two providers share the top rating,
    /// MaxBy keeps the first one met, so this order breaks ties.
    /// </summary>
    public static readonly AiProvider[] Toutes =
    [
      AiProvider.Claude, AiProvider.ChatGpt, AiProvider.Gemini, AiProvider.Glm, AiProvider.Kimi
    ];
    //
    // = Les données de référence - mises en cache sur le poste et embarquées dans l'exe ;
    //   la copie la plus récente gagne au démarrage
    //
    private static volatile DataSet? donnees;
    /// <summary>
    /// Written only under verrou and only after donnees is assigned. Once true, GetData returns
    /// donnees without locking, even when donnees is null.
    /// </summary>
    private static volatile bool lu;
    /// <summary>
    /// Serialises the first load in GetData with SetData, so a slow first load cannot overwrite a
    /// set that SetData has just installed.
    /// </summary>
    private static readonly object verrou = new();
    //
    // = Les fournisseurs que le fichier DOIT avoir
    //
    private static readonly string[] IdsRequis = [StringResources.lg(), StringResources.lH(), StringResources.lh()];
    //
    // = Les fournisseurs reconnus par l'application
    //
    private static readonly string[] IdsConnus = [.. IdsRequis, StringResources.lI(), StringResources.li()];
    //
    // = Les couleurs
    //
    public static readonly Color FondCarte = Color.FromArgb(36, 37, 42);
    /// <summary>
    /// Font for the first tooltip line; every later line uses PoliceInfo. Both fonts are static and
    /// live for the whole process.
    /// </summary>
    private static readonly Font PoliceInfoTitre = new(StringResources.GetString164(), 9.5f);
    private static readonly Font PoliceInfo = new(StringResources.GetString162(), 9f);
    /// <summary>
    /// The same flags are used for measuring and for drawing, so the measured heights match the
    /// drawn text exactly: wrap at word breaks, show &amp; literally, add no padding.
    /// </summary>
    private const TextFormatFlags Bloc = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    //
    // = Lu une seule fois pour le process
    //
    public static DataSet? GetData()
    {
        // Fast path without the lock. Because lu is written after donnees, a true lu means donnees
        // is already final.
        if (lu)
        {
            return donnees;
        }
        lock (verrou)
        {
            // Checked again under the lock, because another thread may have completed the load
            // while this one waited.
            if (lu)
            {
                return donnees;
            }
            // Both sources are read on the first load. The embedded copy is the fallback whenever
            // the cache is missing or not newer.
            var embarquee = LoadFromResource();
            var collectees = AiBenchmarkSync.LoadCache();
            // The cache wins only when it exists and either there is no embedded set or its
            // Version is strictly higher. Cache 4 against embedded 3 picks the cache. 3 against 3
            // keeps the embedded copy. A null cache falls back to the embedded one, which may
            // itself be null.
            donnees = collectees is not null && (embarquee is null || collectees.Version > embarquee.Version)
              ? collectees
              : embarquee;
            // Set even when both sources failed, so the load is not retried; after that only
            // SetData can supply data.
            lu = true;
        }
        return donnees;
    }
    //
    // = Les données embarquées avec l'application - pas de réseau ; c'est le socle
    //
    public static DataSet? LoadFromResource()
    {
        try
        {
            // If the named resource is absent the stream is null, and the method returns null
            // without reporting anything.
            using var flux = typeof(BenchmarkData).Assembly.GetManifestResourceStream(StringResources.kX());
            if (flux is null)
            {
                return null;
            }
            using var lecteur = new StreamReader(flux);
            // Parse failures do not throw. The reason comes back in erreur, is reported wrapped in
            // an InvalidDataException, and null is still returned.
            var lues = ParseData(lecteur.ReadToEnd(), out var erreur);
            if (lues is null)
            {
                ErrorReporter.Report(new InvalidDataException(StringResources.kx() + erreur), true);
            }
            return lues;
        }
        catch (IOException e)
        {
            // Only an IOException is caught here. It is reported and then treated like a missing
            // resource.
            ErrorReporter.Report(e, true);
            return null;
        }
    }
    //
    // = Une copie plus neuve remplace celle en mémoire
    //
    internal static void SetData(DataSet nouvelles)
    {
        // Locking means a concurrent first load either finishes before this assignment, or
        // afterwards sees lu as true and leaves nouvelles in place.
        lock (verrou)
        {
            donnees = nouvelles;
            // Marks the data as loaded, so a later GetData returns nouvelles instead of reading
            // the embedded or cached copy.
            lu = true;
        }
        // Invoked after the lock is released, so handlers run without holding verrou. The
        // null-conditional call skips it when nothing is subscribed.
        Change?.Invoke();
    }
    //
    // = Lire - vérifier le contrat (entier, listes, valeurs finies/positives) et construire les trois
    //   listes ; tout ce qui contredit le contrat -> null + ce qui a cloché
    //
    public static DataSet? ParseData(string json, out string erreur)
    {
        // erreur must be assigned on every path. It starts as the GetString138 value, and each
        // failure overwrites it with its own message.
        erreur = StringResources.GetString138();
        try
        {
            using var document = JsonDocument.Parse(json);
            var racine = document.RootElement;
            // Local helper over the root element. It parses one date field in the exact format
            // from StringResources, using the invariant culture. A missing or non-matching value
            // yields DateTime.MinValue instead of failing the parse.
            DateTime ParseDate(string cle) =>
                DateTime.TryParseExact(ReadString(racine, cle), StringResources.BRV(), CultureInfo.InvariantCulture,
                  DateTimeStyles.None, out var valeur)
                  ? valeur
                  : DateTime.MinValue;
            // Every check below calls TryGetProperty, which needs an object, so any other root
            // kind is rejected first.
            if (racine.ValueKind != JsonValueKind.Object)
            {
                return Fail(StringResources.kY(), out erreur);
            }
            // The version must be a JSON number that fits an Int32 and is at least 1, so 0 and 2.5
            // both fail. It becomes DataSet.Version, which GetData compares against the other
            // copy.
            if (!racine.TryGetProperty(StringResources.ky(), out var schema) || schema.ValueKind != JsonValueKind.Number ||
              !schema.TryGetInt32(out var version) || version < 1)
            {
                return Fail(StringResources.kZ(), out erreur);
            }
            // Takes the id string of each element in the root provider array. A missing or
            // non-string id gives the ReadString default.
            List<string> ias = [.. ReadArray(racine, StringResources.kz()).Select(element => ReadString(element, StringResources.jw()))];
            // Three rules apply: every required id is present, every id is known, and no id
            // repeats. A list naming one required id twice fails on the Distinct count.
            if (IdsRequis.Any(identifiant => !ias.Contains(identifiant)) || ias.Any(identifiant => !IdsConnus.Contains(identifiant)) ||
              ias.Distinct().Count() != ias.Count)
            {
                return Fail(StringResources.LA(), out erreur);
            }
            //
            // = Les domaines : au moins trois
            //
            var domaines = ReadArray(racine, StringResources.La()).ToList();
            // A missing or non-array property enumerates as empty, so it fails this minimum just
            // like a list of one or two domains.
            if (domaines.Count < 3)
            {
                return Fail(StringResources.LB(), out erreur);
            }
            //
            // = Les identifiants de domaine sont uniques ; chaque domaine a un nom et une unité non vides
            //
            var idsDomaines = new HashSet<string>();
            foreach (var domaine in domaines)
            {
                var id = ReadString(domaine, StringResources.jw());
                // Fails on an id, name or unit equal to the GetString138 default, or on a repeated
                // id (HashSet.Add returns false). The message embeds the offending id.
                if (id == StringResources.GetString138() || !idsDomaines.Add(id) || ReadString(domaine, StringResources.Lb()) == StringResources.GetString138() ||
                  ReadString(domaine, StringResources.LC()) == StringResources.GetString138())
                {
                    return Fail(StringResources.Lc() + id + StringResources.LD(), out erreur);
                }
                //
                // = Les valeurs d'un domaine : fournisseur connu, valeur finie entre 0 et 100000
                //   (au plus 100 pour un pourcentage)
                //
                var valeurs = ReadArray(domaine, StringResources.Ld()).ToList();
                // A domain needs at least one value, and every value must name a known provider. A
                // domain may still leave out some providers, even required ones.
                if (valeurs.Count == 0 || valeurs.Any(valeur => !IdsConnus.Contains(ReadString(valeur, StringResources.Gt()))))
                {
                    return Fail(StringResources.Lc() + id + StringResources.LE(), out erreur);
                }
                // Keeps only values whose score field is a JSON number. A value without a score is
                // allowed as long as some other value in the same domain has one.
                var brutes = valeurs.Select(valeur => ReadNumber(valeur, StringResources.bHA())).OfType<double>().ToList();
                // Because && binds tighter than ||, the 100 cap applies only when the unit matches
                // the BAd resource. The 0 to 100000 range and finiteness apply everywhere. For
                // example, 100.5 fails in such a domain but passes in any other.
                if (brutes.Count == 0 || brutes.Any(valeur => (double.IsNaN(valeur) || double.IsInfinity(valeur)) || valeur < 0 || valeur > 100000 ||
                  ReadString(domaine, StringResources.LC()) == StringResources.BAd() && valeur > 100))
                {
                    return Fail(StringResources.Lc() + id + StringResources.Le(), out erreur);
                }
            }
            //
            // = La liste des modèles : au moins trois, nom non vide, fournisseur connu ; les mesures
            //   si présentes doivent être une valeur finie entre 0 et 100000
            //
            var modeles = ReadArray(racine, StringResources.LF()).ToList();
            // Needs at least three models, each with a name other than the GetString138 default
            // and a known provider.
            if (modeles.Count < 3 || modeles.Any(modele => ReadString(modele, StringResources.Lb()) == StringResources.GetString138() ||
              !IdsConnus.Contains(ReadString(modele, StringResources.Gt()))))
            {
                return Fail(StringResources.Lf(), out erreur);
            }
            // Three measurements per model are checked together. Absent or non-number fields drop
            // out through OfType, so only the numbers actually present must be finite and within
            // range.
            if (modeles.SelectMany(modele => new double?[]
            {
                ReadNumber(modele, StringResources.BNo()), ReadNumber(modele, StringResources.bHa()), ReadNumber(modele, StringResources.gH())
            }).OfType<double>().Any(valeur => (double.IsNaN(valeur) || double.IsInfinity(valeur)) || valeur is < 0 or > 100000))
            {
                return Fail(StringResources.LG(), out erreur);
            }
            // Missing or unparsable dates become DateTime.MinValue rather than an error.
            var date = ParseDate(StringResources.jV());
            // Built only after every check above has passed. The root provider array is enumerated
            // a second time here. MisAJour takes the second date when it parsed, and otherwise
            // copies Date.
            var resultat = new DataSet
            {
                Version = version, Date = date,
                MisAJour = ParseDate(StringResources.Lg()) is var maj && maj > DateTime.MinValue ? maj : date,
                ProviderStrengths = [
                        .. ReadArray(racine, StringResources.kz()).Select(element => new ProviderStrengths
                        {
                                    Fournisseur = ModelRouter.ProviderFromName(ReadString(element, StringResources.jw())),
                                    Fort = ReadString(element, StringResources.Bxx()),
                                    Faible = ReadString(element, StringResources.BxY())
                                })
                    ],
                Domaines = [
                        .. domaines.Select(element => new Domain2
                        {
                                    Id = ReadString(element, StringResources.jw()), Name = ReadString(element, StringResources.Lb()), Test = ReadString(element, StringResources.BTO()),
                                    Unite = ReadString(element, StringResources.LC()), Source = ReadString(element, StringResources.jv()), Explication = ReadString(element, StringResources.bHB()),
                                    Note = ReadString(element, StringResources.GV()) is { Length: > 0 } note ? note : null,
                                    UsesElo = ReadString(element, StringResources.jx()) == StringResources.BxT(),
                                    Independant = element.TryGetProperty(StringResources.bHb(), out var ind) && ind.ValueKind == JsonValueKind.True,
                                    Valeurs = [
                                        .. ReadArray(element, StringResources.Ld()).Select(valeur => new ModelScore
                                        {
                                            Fournisseur = ModelRouter.ProviderFromName(ReadString(valeur, StringResources.Gt())), Modele = ReadString(valeur, StringResources.bHC()),
                                            Brute = ReadNumber(valeur, StringResources.bHA())
                                        })
                                    ]
                                })
                    ],
                Modeles = [
                        .. modeles.Select(element => new ModelEntry
                        {
                                    Fournisseur = ModelRouter.ProviderFromName(ReadString(element, StringResources.Gt())), Name = ReadString(element, StringResources.Lb()), Etage = ReadString(element, StringResources.bHc()),
                                    Entree = ReadNumber(element, StringResources.BNo()), Sortie = ReadNumber(element, StringResources.bHa()), Vitesse = ReadNumber(element, StringResources.gH()),
                                    CoutTache = ReadNumber(element, StringResources.bHD()), Indice = ReadNumber(element, StringResources.bHd()),
                                    Note = ReadString(element, StringResources.GV()) is { Length: > 0 } note ? note : null
                                })
                    ]
            };
            return resultat;
        }
        //
        // = Document mal formé -> null + le message
        //
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or ArgumentException)
        {
            // Only these four exception kinds are caught; any other exception propagates to the
            // caller. The message is a fixed prefix from StringResources followed by the exception
            // text.
            erreur = StringResources.LH() + e.Message;
            return null;
        }
    }
    /// <summary>
    /// Sets erreur and yields null in one expression, so each validation failure is a single return
    /// statement.
    /// </summary>
    private static DataSet? Fail(string message, out string erreur)
    {
        erreur = message;
        return null;
    }
    //
    // = Les changements depuis l'avant : modèles arrivés ou partis, prix, meneur d'un test,
    //   modèle remplacé, écarts de score (les plus grands d'abord), petites variations comptées
    //
    public static List<string> CompareReports(DataSet? avant, DataSet apres)
    {
        // The language is read once, and every line below is built in English or French from this
        // flag.
        var anglais = Translator.Anglais;
        var changements = new List<string>();
        if (avant is null)
        {
            // With no previous set there is nothing to compare, so one fixed message is returned
            // alone.
            return [anglais ? StringResources.LI() : StringResources.Lh()];
        }
        // Models are matched by Name only, so a renamed model shows up as one model added and one
        // removed.
        foreach (var modele in apres.Modeles.Where(modele => !avant.Modeles.Any(ancien => ancien.Name == modele.Name)))
        {
            changements.Add(anglais ? modele.Name + StringResources.LJ() : modele.Name + StringResources.Li());
        }
        foreach (var modele in avant.Modeles.Where(modele => !apres.Modeles.Any(nouveau => nouveau.Name == modele.Name)))
        {
            changements.Add(anglais ? modele.Name + StringResources.LK() : modele.Name + StringResources.Lj());
        }
        var sep = anglais ? StringResources.Lk() : StringResources.GetString235();
        // Changes are gathered into separate buckets and appended at the end in a fixed order: new
        // leaders, prices, replaced models, score moves by weight, then the count of minor
        // changes.
        var meneurs = new List<string>(); var prix = new List<string>(); var remplace = new List<string>();
        var moins = new List<(double poids, string texte)>();
        var mineurs = 0;
        foreach (var modele in apres.Modeles)
        {
            var precedent = avant.Modeles.FirstOrDefault(ancien => ancien.Name == modele.Name);
            // A model enters the price bucket only if it existed before and its input or output
            // price differs. Other measurement changes are looked at only in the final fallback.
            if (precedent is null || modele.Entree == precedent.Entree && modele.Sortie == precedent.Sortie)
            {
                continue;
            }
            prix.Add(anglais
              ? modele.Name + StringResources.LM() + FormatRange(precedent) + StringResources.Ll() + FormatRange(modele)
              : StringResources.LL() + modele.Name + StringResources.GetString235() + FormatRange(precedent) + StringResources.Ll() + FormatRange(modele));
        }
        foreach (var domaine in apres.Domaines)
        {
            // Domains are matched by Id. A new Id adds its own line and skips the score
            // comparison, and a removed domain adds no line at all.
            var precedent = avant.Domaines.FirstOrDefault(ancien => ancien.Id == domaine.Id);
            if (precedent is null)
            {
                changements.Add(anglais ? StringResources.LN() + domaine.Name : StringResources.Lm() + domaine.Name);
                continue;
            }
            // A leader change needs a best provider on both sides. If BestProvider is null on
            // either side, meaning no rating could be computed, this step is skipped.
            if (BestProvider(domaine) is { } premier && BestProvider(precedent) is { } second && premier != second)
            {
                meneurs.Add(anglais
                  ? DomainLabel(domaine) + StringResources.Lk() + ModelRouter.ProviderDisplayName(premier) + StringResources.LO()
                  : DomainLabel(domaine) + StringResources.GetString235() + ModelRouter.ProviderDisplayName(premier) + StringResources.Ln());
            }
            foreach (var valeur in domaine.Valeurs)
            {
                // Looks up the old value by provider; only the first matching entry is used.
                var ancienne = precedent.FindValue(valeur.Fournisseur);
                // Unchanged only when both the score and the model name match. A provider with no
                // old value falls through and is treated as a change.
                if (ancienne is not null && ancienne.Brute == valeur.Brute && ancienne.Modele == valeur.Modele)
                {
                    continue;
                }
                // Shows the formatted new score, or the Jc resource text when there is no score.
                string affichage = valeur.Brute is { } nouvelle ? domaine.FormatValue(nouvelle) : StringResources.Jc();
                // A different model name that is not the default is reported as a replacement, and
                // its score difference is not weighed separately.
                if (ancienne is not null && ancienne.Modele != valeur.Modele && valeur.Modele != StringResources.GetString138())
                {
                    remplace.Add(DomainLabel(domaine) + sep + valeur.Modele + StringResources.GetString262() + affichage + StringResources.di());
                    continue;
                }
                // Missing scores count as 0 here, but the minor test below applies only when both
                // scores are present.
                var difference = Math.Abs((valeur.Brute ?? 0) - (ancienne?.Brute ?? 0));
                // In Elo domains a move under 5 points is minor. Elsewhere a move is minor if it
                // is under 0.5 or under 2 % of the old value. For example, 80 to 81 differs by 1,
                // below 1.6, so it is minor; 80 to 82 differs by 2 and is listed.
                if (ancienne?.Brute is { } ancienneValeur && valeur.Brute is not null &&
                  (domaine.UsesElo ? difference < 5 : difference < 0.5 || difference < Math.Abs(ancienneValeur) * 0.02))
                {
                    mineurs++;
                    continue;
                }
                string precedente = ancienne?.Brute is { } ecart ? domaine.FormatValue(ecart) : StringResources.Jc();
                // Elo differences are divided by 20 so both kinds of domain share one scale for
                // sorting. An Elo move of 40 weighs 2, the same as a 2-point move elsewhere.
                moins.Add((domaine.UsesElo ? difference / 20 : difference, DomainLabel(domaine) + sep +
                  ModelRouter.ProviderDisplayName(valeur.Fournisseur) + StringResources.GetString197() + precedente + StringResources.Ll() + affichage));
            }
        }
        changements.AddRange(meneurs);
        changements.AddRange(prix);
        changements.AddRange(remplace);
        // Largest weights come first. OrderByDescending is stable, so equal weights keep their
        // domain and provider order.
        changements.AddRange(moins.OrderByDescending(s => s.poids).Select(s => s.texte));
        if (mineurs > 0)
        {
            // All minor changes collapse into one summary line, with the Fd suffix added when the
            // count is above one.
            changements.Add(anglais
              ? mineurs + StringResources.LQ() + (mineurs > 1 ? StringResources.Fd() : StringResources.GetString138())
              : mineurs + StringResources.Lo() + (mineurs > 1 ? StringResources.Fd() : StringResources.GetString138()) + StringResources.LP() +
                (mineurs > 1 ? StringResources.Fd() : StringResources.GetString138()) + StringResources.Lp());
        }
        // Runs only when nothing above was found. It counts existing models whose speed, task cost
        // or index changed, then chooses between the fixed no-change message and a message
        // carrying that count.
        if (changements.Count == 0)
        {
            var modifies = apres.Modeles.Count(modele => avant.Modeles.FirstOrDefault(ancien => ancien.Name == modele.Name) is { } anterieur &&
              (anterieur.Vitesse != modele.Vitesse || anterieur.CoutTache != modele.CoutTache || anterieur.Indice != modele.Indice));
            changements.Add(modifies <= 0
              ? anglais
                ? StringResources.LR()
                : StringResources.Lq()
              : anglais
                ? StringResources.Ls() + modifies + StringResources.LT() + (modifies > 1 ? StringResources.Fd() : StringResources.GetString138())
                : StringResources.Lr() + modifies + StringResources.LS() + (modifies > 1 ? StringResources.Fd() : StringResources.GetString138()));
        }
        return changements;
    }
    //
    // = Lire un champ texte / nombre / tableau d'un élément ; absent ou mauvais type -> vide / null
    //
    private static string ReadString(JsonElement element, string cle) =>
        element.TryGetProperty(cle, out var valeur) && valeur.ValueKind == JsonValueKind.String ? valeur.GetString() ?? StringResources.GetString138() : StringResources.GetString138();
    /// <summary>
    /// Only a real JSON number gives a value. A string, even one holding digits, gives null, just
    /// like an absent field.
    /// </summary>
    private static double? ReadNumber(JsonElement element, string cle) =>
        element.TryGetProperty(cle, out var valeur) && valeur.ValueKind == JsonValueKind.Number ? valeur.GetDouble() : null;
    /// <summary>
    /// A missing or non-array property gives a default ArrayEnumerator, which enumerates as empty.
    /// The count checks in ParseData rely on this to treat it like an empty list.
    /// </summary>
    private static IEnumerable<JsonElement> ReadArray(JsonElement element, string cle) =>
        element.TryGetProperty(cle, out var valeur) && valeur.ValueKind == JsonValueKind.Array
          ? valeur.EnumerateArray()
          : default(JsonElement.ArrayEnumerator);
    //
    // = Couleur d'un fournisseur
    //
    public static Color ProviderColor(AiProvider fournisseur) => fournisseur switch
    {
        AiProvider.ChatGpt => Color.FromArgb(37, 169, 125),
        AiProvider.Gemini => Color.FromArgb(93, 140, 240),
        AiProvider.Glm => Color.FromArgb(139, 108, 246),
        AiProvider.Kimi => Color.FromArgb(224, 180, 60),
        _ => Color.FromArgb(220, 116, 68)
    };
    //
    // = Couleur atténuée pour les fonds (barres non gagnantes)
    //
    public static Color BlendWithCard(Color couleur) => Color.FromArgb(FondCarte.R + ((couleur.R - FondCarte.R) * 34 / 100),
      FondCarte.G + ((couleur.G - FondCarte.G) * 34 / 100), FondCarte.B + ((couleur.B - FondCarte.B) * 34 / 100));
    //
    // = Le libellé affiché d'un domaine, traduit
    //
    public static string DomainLabel(Domain2 domaine)
    {
        // Ten specific domain ids get a fixed resource label, and any other id falls back to the
        // domain's own Name. Either way the label goes through Translator.
        var nom = domaine.Id switch
        {
            var id when id == StringResources.GetString110() => StringResources.LY(),
            var id when id == StringResources.fk() => StringResources.Ly(),
            var id when id == StringResources.Lt() => StringResources.Lx(),
            var id when id == StringResources.LU() => StringResources.LZ(),
            var id when id == StringResources.Lu() => StringResources.lb(),
            var id when id == StringResources.Lv() => StringResources.lA(),
            var id when id == StringResources.LW() => StringResources.lB(),
            var id when id == StringResources.LV() => StringResources.Lz(),
            var id when id == StringResources.Lw() => StringResources.la(),
            var id when id == StringResources.LX() => StringResources.lC(),
            _ => domaine.Name
        };
        return Translator.Translate(nom);
    }
    //
    // = Les libellés génériques sont remplacés puis traduits
    //
    public static string LocalizeKey(string nom)
    {
        // Two specific names are swapped for other resource strings before translation; every
        // other name is translated as it stands.
        if (nom == StringResources.lc())
        {
            return Translator.Translate(StringResources.lE());
        }
        return Translator.Translate(nom == StringResources.lD() ? StringResources.le() : nom);
    }
    /// <summary>
    /// Values below 1 use a different format string. A fixed suffix is then appended, and the
    /// number follows Translator.Culture.
    /// </summary>
    public static string FormatNumber(double valeur) => valeur.ToString(valeur < 1 ? StringResources.lf() : StringResources.lF(), Translator.Culture) + StringResources.lG();
    //
    // = Le prix d'entrée et de sortie d'un modèle
    //
    internal static string FormatRange(ModelEntry modele) => modele.Entree is not { } entree || modele.Sortie is not { } sortie
      ? StringResources.KF()
      : FormatNumber(entree) + StringResources.ED() + FormatNumber(sortie);
    //
    // = Ouvrir l'adresse d'une plateforme / d'un bench dans le navigateur par défaut ; une adresse
    //   invalide ne casse rien
    //
    public static void OpenUrl(string adresse)
    {
        // Only absolute http or https addresses get through. Anything else returns without a
        // message.
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out var uri) ||
          (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }
        try
        {
            // UseShellExecute hands the address to the shell so the default browser opens it. Any
            // returned Process is disposed at once because nothing waits on it.
            Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Launch failures are reported with false, unlike load errors, and never reach the
            // caller.
            ErrorReporter.Report(e, false);
        }
    }
    //
    // = L'infobulle : largeur max d'une ligne, fond sombre + cadre + coins arrondis - elle reste
    //   dans l'écran
    //
    public static void DrawTooltip(Graphics graphique, Rectangle ecran, Point point, IReadOnlyList<string> lignes, float k)
    {
        // k scales design pixels to device pixels with rounding. For example, with k = 1.5 the 340
        // width cap becomes 510.
        int ToPixels(float px) => (int)Math.Round(px * k);
        // Returns early on an empty list, which also stops the Max call below from throwing on an
        // empty sequence.
        if (lignes.Count == 0)
        {
            return;
        }
        int largeurMax = ToPixels(340);
        // Measures each line in its own font within largeurMax, so long lines wrap and report
        // their wrapped height. Index 0 is the title.
        Size MeasureText(string texte, int ligne) => TextRenderer.MeasureText(graphique, texte, ligne == 0 ? PoliceInfoTitre : PoliceInfo,
          new Size(largeurMax, 0), Bloc);
        var tailles = lignes.Select(MeasureText).ToList();
        int marge = ToPixels(10);
        // H is the box width: the widest line, capped at largeurMax, plus both margins. h is the
        // height: all line heights, a 3-pixel gap between lines, and both margins. With k = 1 and
        // lines of 200×16 and 120×14, H = 220 and h = 16 + 14 + 3 + 20 = 53.
        int H = Math.Min(largeurMax, tailles.Max(taille => taille.Width)) + (2 * marge), h = tailles.Sum(taille => taille.Height) + ((lignes.Count - 1) * ToPixels(3)) + (2 * marge);
        // Placed to the right of the cursor first. If it would pass the right edge it flips to the
        // left side, and the clamp then keeps it from starting left of the screen.
        int X = point.X + ToPixels(16);
        if (X + H > ecran.Right - ToPixels(4))
        {
            X = point.X - ToPixels(12) - H;
        }
        X = Math.Max(ecran.Left + ToPixels(4), X);
        // The same flip-then-clamp rule applies vertically: below the cursor, else above it, never
        // above the screen's top edge.
        int Y = point.Y + ToPixels(18);
        if (Y + h > ecran.Bottom - ToPixels(4))
        {
            Y = point.Y - ToPixels(10) - h;
        }
        Y = Math.Max(ecran.Top + ToPixels(4), Y);
        var fond = new RectangleF(X, Y, H, h);
        // Saves the caller's smoothing mode before the anti-aliased box is drawn and restores it
        // afterwards, so the text and any later drawing keep the caller's mode.
        var modeLissage = graphique.SmoothingMode;
        graphique.SmoothingMode = SmoothingMode.AntiAlias;
        using (var chemin = ProviderIcons2.CreateRoundedPath(fond, ToPixels(8)))
        using (var pinceau = new SolidBrush(Color.FromArgb(48, 50, 58)))
        {
            graphique.FillPath(pinceau, chemin);
            using (var cadre = new Pen(Color.FromArgb(84, 87, 98)))
            {
                graphique.DrawPath(cadre, chemin);
            }
        }
        graphique.SmoothingMode = modeLissage;
        // Stacks lines from the top margin with the same 3-pixel gap that went into h, so the text
        // exactly fills the measured box.
        int Y2 = Y + marge;
        for (int index = 0; index < lignes.Count; index++)
        {
            var ligne = lignes[index];
            // The title is white, the second line uses Palette2.Texte, and every later line uses
            // the discreet colour.
            TextRenderer.DrawText(graphique, ligne, index == 0 ? PoliceInfoTitre : PoliceInfo,
              new Rectangle(X + marge, Y2, H - (2 * marge), tailles[index].Height),
              index == 0 ? Color.White : index == 1 ? Palette2.Texte : Palette2.TexteDiscret, Bloc);
            Y2 += tailles[index].Height + ToPixels(3);
        }
    }
    //
    // = La pastille : un petit cercle avec une lettre
    //
    public static void DrawStatusDot(Graphics graphique, RectangleF rectangle, bool actif, float k)
    {
        // Anti-aliased fill, blue when actif and dark grey otherwise.
        graphique.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pinceau = new SolidBrush(actif ? Palette2.Bleu : Color.FromArgb(58, 60, 68)))
        {
            graphique.FillEllipse(pinceau, rectangle);
        }
        //
        // = La lettre en chemin : taille et centrage déterministes
        //
        using var lettres = new GraphicsPath();
        // The letter is built as a path at 11.5 times k, so its real outline bounds can be
        // measured. GenericTypographic avoids the extra spacing of the default format.
        lettres.AddString(StringResources.KF(), new FontFamily(StringResources.GetString162()), (int)FontStyle.Bold,
          11.5f * k, PointF.Empty, StringFormat.GenericTypographic);
        var cadre = lettres.GetBounds();
        // A glyph with no visible outline stops here, leaving only the filled circle.
        if (cadre.Width < 1 || cadre.Height < 1)
        {
            return;
        }
        using (var matrice = new Matrix())
        {
            // Shifts the path so its measured bounds, rather than the font's layout box, sit
            // centred in rectangle. Subtracting cadre.X and cadre.Y cancels the glyph's own
            // offset.
            matrice.Translate(rectangle.X + ((rectangle.Width - cadre.Width) / 2) - cadre.X, rectangle.Y + ((rectangle.Height - cadre.Height) / 2) - cadre.Y);
            lettres.Transform(matrice);
        }
        using var pinceauLettre = new SolidBrush(actif ? Color.White : Palette2.TexteDiscret);
        graphique.FillPath(pinceauLettre, lettres);
    }
    //
    // = Le fournisseur avec la meilleure note sur le domaine
    //
    internal static AiProvider? BestProvider(Domain2 domaine) => Toutes.Where(fournisseur => domaine.ComputeRating(fournisseur) is not null)
      .Select(AiProvider? (fournisseur) => fournisseur)
      .MaxBy(fournisseur => domaine.ComputeRating(fournisseur!.Value));
    //
    // = Ce que le fichier dit des points forts et faibles d'un fournisseur
    //
    internal sealed class ProviderStrengths
    {
        /// <summary>
        /// Mapped from the id string by ModelRouter.ProviderFromName during parsing.
        /// </summary>
        public AiProvider Fournisseur { get; init; }
        public string Fort { get; init; } = StringResources.GetString138();
        public string Faible { get; init; } = StringResources.GetString138();
    }
    //
    // = La valeur d'un fournisseur sur un test, et le modèle mesuré
    //
    internal sealed class ModelScore
    {
        public AiProvider Fournisseur { get; init; }
        /// <summary>
        /// Null when the score field was missing or not a number. Such entries stay in Valeurs, but
        /// ComputeRating skips them and CompareReports shows the Jc text in their place.
        /// </summary>
        public double? Brute { get; init; }
        /// <summary>
        /// Name of the model that was measured. A change to it is reported as a replacement in
        /// CompareReports.
        /// </summary>
        public string Modele { get; init; } = StringResources.GetString138();
    }
    //
    // = Un test du comparateur
    //
    internal sealed class Domain2
    {
        /// <summary>
        /// Null rather than the ReadString default when the note is missing or has zero length.
        /// </summary>
        public string? Note { get; init; }
        public string Id { get; init; } = StringResources.GetString138();
        public string Name { get; init; } = StringResources.GetString138();
        public string Test { get; init; } = StringResources.GetString138();
        public string Unite { get; init; } = StringResources.GetString138();
        public string Source { get; init; } = StringResources.GetString138();
        public string Explication { get; init; } = StringResources.GetString138();
        /// <summary>
        /// True when the domain's type field equals the BxT resource. It switches ComputeRating to
        /// the Elo formula and CompareReports to the Elo thresholds and weight.
        /// </summary>
        public bool UsesElo { get; init; }
        /// <summary>
        /// True only for a JSON true literal; any other value, or no value, reads as false.
        /// </summary>
        public bool Independant { get; init; }
        public List<ModelScore> Valeurs { get; init; } = [];
        //
        // = La valeur du fournisseur - null s'il n'a pas publié pour ce test
        //
        public ModelScore? FindValue(AiProvider fournisseur)
        {
            // If a provider has several values in a domain, the first one wins.
            return Valeurs.FirstOrDefault(valeur => valeur.Fournisseur == fournisseur);
        }
        //
        // = La note du fournisseur rapportée au meilleur du test (Elo : probabilité de victoire contre lui)
        //
        public double? ComputeRating(AiProvider fournisseur)
        {
            // The best raw score among present values. With none, DefaultIfEmpty supplies 0, which
            // makes every rating null.
            var mieux = Valeurs.Where(valeur => valeur.Brute is not null).Select(valeur => valeur.Brute!.Value).DefaultIfEmpty(0).Max();
            // The best entry scores 100 either way. For example, with a best of 1300 and a measure
            // of 1200, Elo gives 200 / (1 + 10^0.25) ≈ 72.0. Outside Elo, a best of 80 and a
            // measure of 60 gives 75.
            return FindValue(fournisseur)?.Brute is not { } mesure || mieux <= 0
              ? null
              : UsesElo
                ? 200 / (1 + Math.Pow(10, (mieux - mesure) / 400))
                : (mesure / mieux) * 100;
        }
        //
        // = Le score dans son unité
        //
        public string FormatValue(double mesure)
        {
            // The unit picks the number format and suffix. One unit's text also goes through
            // Translator, and unknown units get the bare number.
            return Unite switch
            {
                var unite when unite == StringResources.BAd() => mesure.ToString(StringResources.dl(), Translator.Culture) + StringResources.dj(),
                var unite when unite == StringResources.bgY() => mesure.ToString(StringResources.GetString236(), Translator.Culture) + StringResources.bgZ(),
                var unite when unite == StringResources.bgy() => Translator.Translate(mesure.ToString(StringResources.dl(), Translator.Culture) + StringResources.bgz()),
                _ => mesure.ToString(StringResources.dl(), Translator.Culture)
            };
        }
    }
    //
    // = Un modèle, son prix et ses mesures
    //
    internal sealed class ModelEntry
    {
        public AiProvider Fournisseur { get; init; }
        public string Name { get; init; } = StringResources.GetString138();
        public string Etage { get; init; } = StringResources.GetString138();
        /// <summary>
        /// Prices are null when absent. FormatRange needs both to show numbers, and CompareReports
        /// compares both.
        /// </summary>
        public double? Entree { get; init; }
        public double? Sortie { get; init; }
        /// <summary>
        /// These three measurements are compared only in the final fallback of CompareReports.
        /// </summary>
        public double? Vitesse { get; init; }
        public double? CoutTache { get; init; }
        public double? Indice { get; init; }
        public string? Note { get; init; }
    }
    //
    // = Le jeu de données complet
    //
    internal sealed class DataSet
    {
        /// <summary>
        /// Schema version read from the file. GetData keeps the cached set only when its version is
        /// higher than the embedded one's.
        /// </summary>
        public int Version { get; init; }
        /// <summary>
        /// Equal to Date when the file has no parsable update date.
        /// </summary>
        public DateTime MisAJour { get; init; }
        public DateTime Date { get; init; }
        public List<ProviderStrengths> ProviderStrengths { get; init; } = [];
        public List<Domain2> Domaines { get; init; } = [];
        public List<ModelEntry> Modeles { get; init; } = [];
        /// <summary>
        /// Returns the first entry for the provider, or null when the file listed no strengths for
        /// it.
        /// </summary>
        public ProviderStrengths? FindProvider(AiProvider fournisseur)
        {
            return ProviderStrengths.FirstOrDefault(ia => ia.Fournisseur == fournisseur);
        }
    }
}
