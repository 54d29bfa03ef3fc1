/*
 * Connects the app to a chat service that speaks the OpenAI-style protocol, using the address, key
 * and model held in AppSettings. Addresses pass through NormalizeEndpoint everywhere, so
 * FindDeparture and the chat path that SendChatAsync appends all see the same form.
 * ListModelsAsync fetches the served model names. TestModelAsync then sends two small chat
 * requests through SendChatAsync and reports success, tool support and timing as an EssaiTonIa,
 * which FormatTrialLog can turn into text. GetStatus reads the stored trial text in EssaiPerso to
 * report readiness. All HTTP goes through one shared HttpClient with no global timeout, and each
 * call carries its own linked cancellation deadline.
 */
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Domain;

/// <summary>
/// Pont vers une IA au « protocole OpenAI », servie par un serveur local ou distant à clé. Le correspondant sert
/// ses modèles, on en choisit un, on le teste, PUIS on s'en sert — jamais un choix à l'aveugle.
/// </summary>
internal static class ClaudeProbe
{
    public const string CleVide = "crew-workbench";

    /// <summary>
    /// Falls back to the wc() resource when NomPerso is null or empty.
    /// </summary>
    public static string ResolveName(AppSettings r) => string.IsNullOrEmpty(r.NomPerso) ? StringResources.wc() : r.NomPerso;

    /// <summary>
    /// The stored address is returned normalized, so it has the same shape callers get from the
    /// other methods here.
    /// </summary>
    public static string ResolveAddress(AppSettings r) => NormalizeEndpoint(r.AdressePerso);

    /// <summary>
    /// Trims whitespace and trailing slashes, then removes a trailing bBW() suffix and a trailing
    /// bBw() suffix, ignoring case. A whitespace-only input ends as an empty string, which
    /// ListModelsAsync and TestModelAsync treat as having no address. r must not be null, since
    /// Trim is called on it.
    /// </summary>
    public static string NormalizeEndpoint(string r)
    {
        string s = r.Trim().TrimEnd('/');

        // Un collage du terminal peut apporter l'adresse avec son chemin : il se retire, puisque le pont le reporte à chaque appel.
        if (s.EndsWith(StringResources.bBW(), System.StringComparison.OrdinalIgnoreCase))
        {
            s = s[..^StringResources.bBW().Length];
        }
        // This runs after the first suffix is removed, so a value ending in bBw() followed by
        // bBW() loses both.
        if (s.EndsWith(StringResources.bBw(), System.StringComparison.OrdinalIgnoreCase))
        {
            s = s[..^StringResources.bBw().Length];
        }

        // A non-empty value without bBX() gets a prefix: bBY() when it starts with BSa() (ignoring
        // case) or with bBx(), and aZV() otherwise.
        if (s != "" && !s.Contains(StringResources.bBX(), System.StringComparison.Ordinal))
        {
            s = (s.StartsWith(StringResources.BSa(), System.StringComparison.OrdinalIgnoreCase) || s.StartsWith(StringResources.bBx(), System.StringComparison.Ordinal) ? StringResources.bBY() : StringResources.aZV()) + s;
        }
        return s;
    }

    public static bool UsesOpenRouter(AppSettings r) => IsOpenRouterAddress(r.AdressePerso);

    /// <summary>
    /// This is a plain substring test that ignores case, so an address with bBy() anywhere in it
    /// counts.
    /// </summary>
    private static bool IsOpenRouterAddress(string r) => r.Contains(StringResources.bBy(), System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// OpenRouter addresses always take OpenRouterCle, even when it is empty. Other addresses use
    /// ClePerso, or the azM() resource when ClePerso is empty.
    /// </summary>
    public static string ResolveKey(AppSettings r) => UsesOpenRouter(r) ? r.OpenRouterCle : (string.IsNullOrEmpty(r.ClePerso) ? StringResources.azM() : r.ClePerso);

    /// <summary>
    /// Order matters elsewhere. FindDeparture falls back to the last entry, whose address is empty,
    /// and picks the entry keyed mv() for OpenRouter. DescribeFailure compares against the names of
    /// the first two entries.
    /// </summary>
    public static readonly DepartTonIa[] Departs =
    [
        new(StringResources.azj(), StringResources.bbE(), StringResources.bbM(), false, StringResources.bbm(), StringResources.bbN(), StringResources.bbn()),
        new DepartTonIa(StringResources.azK(), StringResources.bbe(), StringResources.bbO(), false, StringResources.bbo(), "", StringResources.bbP()),
        new DepartTonIa(StringResources.bbp(), StringResources.Bxl(), StringResources.bbQ(), true, StringResources.bbq(), StringResources.bbR(), StringResources.bbr()),
        new DepartTonIa(StringResources.mv(), StringResources.aMC(), StringResources.BEF(), false, StringResources.bbS(), "", StringResources.bbs()),
        new DepartTonIa(StringResources.pD(), StringResources.Bbz(), "", true, "", "", StringResources.bbT()),
    ];

    public static ModeleIa? BuildModel(AppSettings r)
    {
        string s = r.ModelePerso;
        // Every text field of the model gets the configured model name; the result is null when no
        // name is set.
        return string.IsNullOrEmpty(s) ? null : new ModeleIa(s, s, s, StringResources.bBZ(), s, 0, 0);
    }

    public static DepartTonIa FindDeparture(string r)
    {
        // Both sides are normalized and compared ignoring case, and entries with an empty address
        // never match, so an empty input falls through to the fallbacks.
        string s = NormalizeEndpoint(r);
        // Without a match, an OpenRouter address maps to the mv() entry and anything else to the
        // last entry. First cannot throw, because Departs holds that key.
        return Departs.FirstOrDefault(z => z.Adresse != "" && NormalizeEndpoint(z.Adresse).Equals(s, System.StringComparison.OrdinalIgnoreCase)) ?? (IsOpenRouterAddress(s) ? Departs.First(x => x.Cle == StringResources.mv()) : Departs[^1]);
    }

    public static EtatIa GetStatus(AppSettings r)
    {
        // The checks run in a fixed order and the first missing piece decides the message:
        // address, then model, then the OpenRouter key.
        if (r.AdressePerso == "")
            return new(true, false, null, StringResources.bBz());
        if (r.ModelePerso == "")
            return new(true, false, null, StringResources.bbA());
        if (UsesOpenRouter(r) && r.OpenRouterCle == "")
            return new(true, false, null, StringResources.bba());

        // EssaiPerso needs at least three '|'-separated fields with a non-empty first one. An
        // empty string or a two-field value gives the bbB() message.
        string[] s = r.EssaiPerso.Split('|');
        if (s.Length < 3 || s[0] == "")
            return new(true, false, null, StringResources.bbB());

        // A third field equal to bbb(), the marker FormatTrialLog writes for a tool-capable trial,
        // means tool support. Otherwise a translated bbC() note follows the model name.
        bool u = s[2] == StringResources.bbb();
        return new(true, true, r.ModelePerso + (u ? "" : StringResources.GetString314() + Translator.Translate(StringResources.bbC())), null);
    }

    /// <summary>
    /// Joins the date, the duration and the tool marker with GetString296(). The duration uses the
    /// pl() format under the invariant culture, so its decimal separator is always a point.
    /// </summary>
    public static string FormatTrialLog(EssaiTonIa r) => $"{System.DateTime.Now.ToString(StringResources.BRV())}{StringResources.GetString296()}{r.Duree.TotalSeconds.ToString(StringResources.pl(), System.Globalization.CultureInfo.InvariantCulture)}{StringResources.GetString296()}{(r.Outils ? StringResources.bbb() : StringResources.LW())}";

    // -- Appel du protocole OpenAI --------------------------------------------

    private static readonly HttpClient client = new()
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan, // le délai est porté par chaque appel
    };

    /// <summary>
    /// Builds one request for the shared client from a method, URL, key and optional body.
    /// </summary>
    private static HttpRequestMessage BuildRequest(HttpMethod r, string s, string u, object? corps = null)
    {
        HttpRequestMessage v = new(r, s);
        if (u != "")
        {
            // An empty key sends no Authorization header at all.
            v.Headers.Authorization = new AuthenticationHeaderValue(StringResources.BEO(), u);
        }
        // bbc() is added to every request without header validation.
        v.Headers.TryAddWithoutValidation(StringResources.bbc(), StringResources.bbD());
        if (corps != null)
        {
            // Anonymous objects serialize with their property names as written, so fields such as
            // max_tokens reach the server spelled exactly that way.
            v.Content = new StringContent(JsonSerializer.Serialize(corps), Encoding.UTF8, StringResources.aaA());
        }
        return v;
    }

    /// <summary>Les modèles servis au correspondant ; liste vide s'il ne sert rien ou qu'il refuse.</summary>
    public static async System.Threading.Tasks.Task<List<string>> ListModelsAsync(string adresse, string cle, System.Threading.CancellationToken jeton = default)
    {
        string adr = NormalizeEndpoint(adresse);
        if (adr == "")
        {
            return new List<string>();
        }

        // OpenRouter is asked at the single bsv() URL, whatever the stored address. Other servers
        // are tried at two paths under the address, in this order, and the first path that yields
        // names wins.
        string[] cout = IsOpenRouterAddress(adr) ? new[] { StringResources.bsv() } : new[] { adr + StringResources.Cdj(), adr + StringResources.CdK() };

        foreach (string url in cout)
        {
            try
            {
                using System.Threading.CancellationTokenSource jetonjauge = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(jeton);
                // Each attempt gets its own 8-second deadline linked to the caller's token, so a
                // slow first path still leaves time for the second.
                jetonjauge.CancelAfter(System.TimeSpan.FromSeconds(8));

                using HttpResponseMessage rep = await client.SendAsync(BuildRequest(HttpMethod.Get, url, cle), jetonjauge.Token).ConfigureAwait(false);
                // An error status moves on to the next candidate URL.
                if (!rep.IsSuccessStatusCode)
                {
                    continue;
                }

                string texte = await rep.Content.ReadAsStringAsync(jetonjauge.Token).ConfigureAwait(false);
                using JsonDocument document = JsonDocument.Parse(texte);
                JsonElement racine = document.RootElement;

                // Selon le serveur, la liste est rangée sous l'une ou l'autre clé : on prend la première qu'on trouve.
                if ((racine.TryGetProperty(StringResources.Jo(), out JsonElement elements) && elements.ValueKind == JsonValueKind.Array) || (racine.TryGetProperty(StringResources.aec(), out elements) && elements.ValueKind == JsonValueKind.Array))
                {
                    // Each entry takes its name from jw(), or else from St(). Null or empty names
                    // are dropped and duplicates removed. A non-object entry or a non-string value
                    // throws InvalidOperationException, which is caught below and abandons this
                    // URL.
                    List<string> modeles = elements.EnumerateArray().Select(x => x.TryGetProperty(StringResources.jw(), out JsonElement m) ? m.GetString() : x.TryGetProperty(StringResources.St(), out JsonElement modele) ? modele.GetString() : null).OfType<string>().Where(m => m != "").Distinct().ToList();
                    if (modeles.Count > 0)
                    {
                        // OpenRouter names keep the server's order, and others are sorted ignoring
                        // case. A list left empty after filtering falls through to the next URL.
                        return IsOpenRouterAddress(adr) ? modeles : modeles.OrderBy(m => m, System.StringComparer.OrdinalIgnoreCase).ToList();
                    }
                }
            }
            catch (System.Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or System.InvalidOperationException or System.UriFormatException)
            {
                // Only the caller's own cancellation escapes, as OperationCanceledException. The
                // 8-second deadline and the listed errors are swallowed, and the next URL is
                // tried.
                if (jeton.IsCancellationRequested) { throw new System.OperationCanceledException(jeton); }
            }
        }
        return new List<string>();
    }

    /// <summary>Une demande minuscule : elle éprouve la route de bout en bout — le modèle chargé, le
    /// correspondant joignable, le temps de réponse —, puis une seconde demande vérifie si le modèle
    /// sait appeler un outil.</summary>
    public static async System.Threading.Tasks.Task<EssaiTonIa> TestModelAsync(string adresse, string cle, string modele, System.Threading.CancellationToken jeton = default)
    {
        string adr = NormalizeEndpoint(adresse);
        // The name is looked up before validation. An empty address still resolves to the last
        // departure, so this lookup cannot fail.
        string nom = FindDeparture(adr).Nom;

        // These input checks return a failed result with zero duration before any network call.
        if (adr == "")
            return new(false, false, System.TimeSpan.Zero, StringResources.Cdb());
        if (!System.Uri.TryCreate(adr, System.UriKind.Absolute, out _))
            return new(false, false, System.TimeSpan.Zero, StringResources.CdC());
        if (modele.Trim() == "")
            return new(false, false, System.TimeSpan.Zero, StringResources.Cdc());

        // Only the first request is timed; the tool probe that follows is not part of the reported
        // duration.
        System.Diagnostics.Stopwatch chrono = System.Diagnostics.Stopwatch.StartNew();

        (System.Net.HttpStatusCode code, string? texte, string corps) = await SendChatAsync(adr, cle, new
        {
            model = modele.Trim(),
            max_tokens = 64,
            messages = new[] { new { role = StringResources.bdA(), content = StringResources.brp() } },
        }, jeton).ConfigureAwait(false);

        TimeSpan duree = chrono.Elapsed;
        // SendChatAsync reports every success status as OK. Anything else here is an HTTP error, a
        // timeout (RequestTimeout) or a transport failure (0).
        if (code != System.Net.HttpStatusCode.OK)
        {
            string explication = DescribeFailure(code, corps, adr, modele.Trim(), nom);
            // The log gets the numeric code and the body on one line, cut to 600 characters.
            ErrorLog.WriteLog(StringResources.CdD() + adr + StringResources.Cdd(), TextFormatter.Truncate($"{(int)code}{StringResources.GetString197()}{corps}".ReplaceLineEndings(StringResources.GetString197()), 600), explication);
            return new(false, false, duree, explication);
        }
        // A success reply that lacks the expected shape or fails to parse gives null and a failed
        // trial. An empty string, from an array with no matching entries, still passes.
        if (texte == null)
        {
            ErrorLog.WriteLog(StringResources.CdE() + adr, TextFormatter.Truncate(corps.ReplaceLineEndings(StringResources.GetString197()), 600), null);
            return new(false, false, duree, StringResources.Cde());
        }

        (System.Net.HttpStatusCode codeOutils, string? _, string corpsOutils) = await SendChatAsync(adr, cle, new
        {
            model = modele.Trim(),
            max_tokens = 200,
            tools = new[]
            {
                new
                {
                    name = StringResources.CdF(),
                    description = StringResources.Cdf(),
                    parameters = new
                    {
                        type = StringResources.acL(),
                        properties = new { argument = new { type = StringResources.aco(), description = StringResources.CdG() } },
                        required = new[] { StringResources.aBX() },
                    },
                },
            },
            messages = new[] { new { role = StringResources.bdA(), content = StringResources.Cdg() } },
        }, jeton).ConfigureAwait(false);

        // Tool support depends only on the second reply being OK and its raw body containing CdH()
        // (ordinal match). That reply is not parsed, and its failure does not fail the trial.
        bool outils = codeOutils == System.Net.HttpStatusCode.OK && corpsOutils.Contains(StringResources.CdH(), System.StringComparison.Ordinal);
        // Unlike FormatTrialLog, the duration shown here uses the translator's culture.
        string duree_s = duree.TotalSeconds.ToString(StringResources.pl(), Translator.Culture);
        return new(true, outils, duree, outils ? string.Concat(StringResources.Cdi(), duree_s, StringResources.CdJ()) : string.Concat(StringResources.Cdh(), duree_s, StringResources.CdI()));
    }

    private static async System.Threading.Tasks.Task<(System.Net.HttpStatusCode code, string? texte, string corps)> SendChatAsync(string adresse, string cle, object corps, System.Threading.CancellationToken jeton)
    {
        using System.Threading.CancellationTokenSource jetonCourt = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(jeton);
        // Caps each chat request at 120 seconds, linked to the caller's token.
        jetonCourt.CancelAfter(System.TimeSpan.FromSeconds(120));
        try
        {
            using HttpResponseMessage rep = await client.SendAsync(BuildRequest(HttpMethod.Post, adresse + StringResources.bBW(), cle, corps), jetonCourt.Token).ConfigureAwait(false);
            // The body is read before the status check so that error replies reach DescribeFailure
            // and the log.
            string texte = await rep.Content.ReadAsStringAsync(jetonCourt.Token).ConfigureAwait(false);
            if (!rep.IsSuccessStatusCode)
            {
                return (rep.StatusCode, null, texte);
            }
            try
            {
                using JsonDocument document = JsonDocument.Parse(texte);
                // The text joins the Sv() property of each SW() array element whose jx() equals
                // Sv(); no array gives null. A matching element without Sv() throws
                // KeyNotFoundException, which is caught as null text.
                string? s = document.RootElement.TryGetProperty(StringResources.SW(), out JsonElement choix) && choix.ValueKind == JsonValueKind.Array ? string.Concat(choix.EnumerateArray().Where(c => c.TryGetProperty(StringResources.jx(), out JsonElement genre) && genre.GetString() == StringResources.Sv()).Select(c => c.GetProperty(StringResources.Sv()).GetString())) : null;
                return (HttpStatusCode.OK, s, texte);
            }
            catch (System.Exception exception) when (exception is JsonException or System.InvalidOperationException or KeyNotFoundException) { return (HttpStatusCode.OK, null, texte); }
        }
        catch (TaskCanceledException) when (!jeton.IsCancellationRequested)
        {
            // A cancellation the caller did not request can only be the 120-second deadline,
            // reported as RequestTimeout. The caller's own cancellation propagates.
            return (HttpStatusCode.RequestTimeout, null, StringResources.CdB());
        }
        catch (HttpRequestException exception)
        {
            // Transport errors become status 0, with the exception message as the body.
            return (0, null, exception.Message);
        }
    }

    /// <summary>
    /// Maps a failed trial to a user message from the status r, reply body s, address u, model v
    /// and departure name x.
    /// </summary>
    private static string DescribeFailure(HttpStatusCode r, string s, string u, string v, string x)
    {
        // z only changes the status-0 wording: with z set, the message names x when x is the name
        // of the first or second departure.
        bool z = u.Contains(StringResources.BSa(), System.StringComparison.OrdinalIgnoreCase) || u.Contains(StringResources.bbd(), System.StringComparison.Ordinal);
        string aa = s.ToLowerInvariant();
        // Arms are tried top to bottom. A 404 whose lowercased body contains ads() gets the
        // model-specific message before the generic 404/405 one. The later ads() arm applies only
        // when no named status matched, so a 401 mentioning ads() still gets bbI().
        return r switch
        {
            0 => z ? string.Concat(StringResources.bbF(), x == StringResources.bbE() || x == StringResources.bbe() ? x + StringResources.bbG() : StringResources.bbf(), StringResources.bbg()) : StringResources.bbH(),
            HttpStatusCode.RequestTimeout => StringResources.bbh(),
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => StringResources.bbI(),
            HttpStatusCode.PaymentRequired => StringResources.bbi(),
            (HttpStatusCode)429 => StringResources.bbJ(),
            HttpStatusCode.NotFound when aa.Contains(StringResources.ads()) => StringResources.adV() + v + StringResources.bbj(),
            HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed => StringResources.bbK(),
            _ when aa.Contains(StringResources.ads()) => StringResources.adV() + v + StringResources.bbk(),
            _ => $"{StringResources.bbL()}{(int)r}{StringResources.bbl()}",
        };
    }
}

/// <summary>Un point de départ proposé pour une IA au protocole OpenAI : sa clé, son nom, son adresse, puis un
/// drapeau et trois textes d'accompagnement (rien dans l'arbre ne lit ces quatre derniers champs).</summary>
internal sealed record DepartTonIa(string Cle, string Nom, string Adresse, bool Indicateur, string Texte1, string Texte2, string Texte3);

/// <summary>Le résultat d'un essai de modèle : réussi ou non, s'il sait appeler un outil, le temps de réponse et le message à montrer.</summary>
internal sealed record EssaiTonIa(bool Reussi, bool Outils, TimeSpan Duree, string Message);
