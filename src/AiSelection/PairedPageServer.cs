/*
 * Runs a loopback-only HTTP server on a TcpListener that serves a phone page, its service worker
 * and manifest, and a JSON API backed by the ITelephoneService given to the constructor. Each
 * accepted connection carries one request: ReadRequestAsync parses it within 20 s, DispatchAsync
 * routes it by method and path, WriteResponseAsync writes the answer, and the connection is then
 * closed. A shared version counter and a swappable TaskCompletionSource let the view route
 * long-poll; NotifyChanged, hooked to the service's and TextBuffer's Change events, bumps the
 * version and completes the current signal. A six-digit single-use pairing code, under its own
 * lock, is how a client gets the token without already holding it.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Resources;
using SuiviClaude;

namespace AiSelection;

/// <summary>Serveur d'écoute local du mode téléphone : sert la page mobile et son API
/// (long-poll borné à 25 s), protégé par jeton.</summary>
internal sealed partial class PairedPageServer : IDisposable
{
    /// <summary>
    /// Port offered to callers; the constructor binds whatever port it is given.
    /// </summary>
    public const int PortParDefaut = 47800;
    /// <summary>
    /// Longest a view long-poll waits for a change before it answers with the current state anyway.
    /// </summary>
    private static readonly TimeSpan AttenteMax = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Size of the single header buffer: headers that do not reach the blank line within 16,384
    /// bytes make ReadRequestAsync return null, which becomes a 400.
    /// </summary>
    private const int TailleEntetesMax = 16 * 1024;
    /// <summary>
    /// Largest declared body length accepted, 62,914,560 bytes; a larger or negative value makes
    /// ReadRequestAsync return null.
    /// </summary>
    private const int TailleCorpsMax = 60 * 1024 * 1024;

    private readonly ITelephoneService source;
    /// <summary>
    /// UTF-8 bytes of the token. IsAuthorized and CheckPageToken compare against these bytes in
    /// fixed time, and WriteTokenField hands them out after a good pairing code.
    /// </summary>
    private readonly byte[] jeton;
    private readonly System.Net.Sockets.TcpListener ecouteur;
    private readonly CancellationTokenSource arret = new();
    /// <summary>
    /// Starts at 1, so a client that sends 0 or no version is answered at once and learns the
    /// current value.
    /// </summary>
    private long version = 1;
    /// <summary>
    /// Replaced on every NotifyChanged; pollers capture the current instance and await it.
    /// RunContinuationsAsynchronously keeps their continuations from running inline on the thread
    /// that raised the Change event.
    /// </summary>
    private TaskCompletionSource signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// One stored delegate, so Dispose removes exactly the handler the constructor added to both
    /// events.
    /// </summary>
    private readonly Action signaler;

    // Code de jumelage 6 chiffres : vivant 10 min, ≤5 tentatives puis expire.
    private readonly object verrouCode = new();
    /// <summary>
    /// Null means there is no usable code; it is set to null after a successful use.
    /// </summary>
    private string? code;
    /// <summary>
    /// UTC expiry of the current code.
    /// </summary>
    private DateTime codeJusqua;
    /// <summary>
    /// Failed attempts against the current code; reset only when a new code is issued.
    /// </summary>
    private int essaisCode;

    public int Port { get; }

    /// <summary>
    /// Binding to IPAddress.Loopback keeps the listener off other interfaces. Start runs here, so a
    /// port already in use fails the constructor before any event is hooked.
    /// </summary>
    public PairedPageServer(ITelephoneService service, int port, string token)
    {
        this.source = service;
        this.jeton = Encoding.UTF8.GetBytes(token);
        this.Port = port;
        this.ecouteur = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
        this.ecouteur.Start();
        this.signaler = NotifyChanged;
        service.Change += this.signaler;
        TextBuffer.Change += this.signaler;
        // The accept loop runs for the server's lifetime; its task is discarded and it ends
        // through Dispose.
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>Jeton 256 bits, base64url sans padding.</summary>
    public static string GenerateUrlSafeToken()
    {
        // 32 random bytes give 44 base64 characters ending in one '='; trimming it leaves 43, and
        // mapping '+' and '/' to '-' and '_' lets the token go into a URL query unescaped.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Code 6 chiffres + expiration ; en génère un neuf s'il est expiré/usé.</summary>
    public (string code, DateTime jusqua) GetPairingCode()
    {
        lock (this.verrouCode)
        {
            // A live code is returned unchanged, so repeated calls show the same code. A new one
            // is drawn once the old one has been used (null), has expired or has taken 5 failures,
            // and the attempt count restarts at 0.
            if (this.code == null || DateTime.UtcNow >= this.codeJusqua || this.essaisCode >= 5)
            {
                // GetInt32's upper bound is exclusive, giving 0 to 999,999; "D6" pads, so 4217
                // becomes "004217" and the code always has six digits.
                this.code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                this.codeJusqua = DateTime.UtcNow + DureeCode;
                this.essaisCode = 0;
            }
            return (this.code, this.codeJusqua);
        }
    }

    /// <summary>Consomme le code (usage unique) si l'essai est bon ; sinon
    /// compte l'échec (5 max).</summary>
    private bool TryConsumeCode(string? saisie)
    {
        // Every character that is not an ASCII digit is removed, so "123 456" and "123-456" both
        // become "123456". Null input falls back to StringResources.GetString138() before
        // filtering.
        saisie = new string((saisie ?? StringResources.GetString138()).Where(char.IsAsciiDigit).ToArray());
        lock (this.verrouCode)
        {
            // After expiry or 5 failures every attempt fails without being counted until
            // GetPairingCode issues a new code, so a sixth guess never reaches the comparison.
            if (this.code == null || DateTime.UtcNow >= this.codeJusqua || this.essaisCode >= 5)
            {
                return false;
            }
            // Input that is not exactly six digits never reaches the fixed-time comparison and
            // counts as a failure below.
            if (saisie.Length == 6 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(saisie), Encoding.ASCII.GetBytes(this.code)))
            {
                // Clearing the code makes it single use; the next TryConsumeCode fails until
                // GetPairingCode draws a new one.
                this.code = null;
                return true;
            }
            // Any failing input uses up one of the five attempts, including input with no digits
            // at all.
            this.essaisCode++;
            return false;
        }
    }

    /// <summary>
    /// Called from the Change events and after every phone command. Pollers compare against the
    /// version number, and the signal only wakes them.
    /// </summary>
    public void NotifyChanged()
    {
        // The version is incremented before the swap, so a poller woken by the old signal already
        // sees the higher value.
        Interlocked.Increment(ref version);
        // Exchange installs a fresh pending source and completes the one it replaced. A poller
        // that captured the old source wakes; one that reads the field after the swap re-checks
        // the version before waiting.
        Interlocked.Exchange(ref signal, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
    }

    public void Dispose()
    {
        // Unhooking first stops new notifications from arriving while the server shuts down.
        this.source.Change -= this.signaler;
        TextBuffer.Change -= this.signaler;
        // Cancelling before Stop lets the accept loop's while condition end it even if the pending
        // accept fails with a SocketException.
        this.arret.Cancel();
        try
        {
            // A SocketException from Stop is ignored so the rest of Dispose still runs.
            this.ecouteur.Stop();
        }
        catch (System.Net.Sockets.SocketException)
        {
        }
        // Completes the current signal so any poller awaiting it wakes; with arret cancelled, its
        // wait then ends through cancellation.
        Volatile.Read(ref signal).TrySetResult();
    }

    private async Task AcceptLoopAsync()
    {
        while (!arret.IsCancellationRequested)
        {
            System.Net.Sockets.TcpClient client;
            try
            {
                client = await ecouteur.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException or InvalidOperationException)
            {
                // These exceptions end the loop for good.
                break;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // A SocketException from a single failed accept skips that connection; the while
                // condition decides whether to keep accepting.
                continue;
            }
            // Each client runs on its own task, so a 25 s long-poll does not hold up accepting the
            // next connection.
            _ = Task.Run(() => this.HandleClientAsync(client));
        }
    }

    private async Task HandleClientAsync(System.Net.Sockets.TcpClient connexion)
    {
        using System.Net.Sockets.TcpClient client = connexion;
        // The using declaration closes the connection after one response, so every request needs a
        // new connection.
        try
        {
            client.NoDelay = true;
            System.Net.Sockets.NetworkStream flux = client.GetStream();
            Requete? requete;
            using (CancellationTokenSource annulation = CancellationTokenSource.CreateLinkedTokenSource(arret.Token))
            {
                // The 20 s limit covers only reading the request. Its token source is disposed
                // before dispatch, so a long-poll is bounded by AttenteMax instead.
                annulation.CancelAfter(TimeSpan.FromSeconds(20));
                requete = await ReadRequestAsync(flux, annulation.Token).ConfigureAwait(false);
            }
            // Incomplete or malformed requests get a 400 without reaching the router.
            Reponse reponse = requete == null ? TextResponse(400, "Requête incomplète.") : await this.DispatchAsync(requete).ConfigureAwait(false);
            // For HEAD the headers, including the real body length, are written without the body.
            await WriteResponseAsync(flux, reponse, requete?.Methode == "HEAD").ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or System.Net.Sockets.SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// L'aiguillage d'une requête : la page et son manifeste, le jumelage par code, puis l'API
    /// protégée par le jeton (vue en long-poll, commandes, fichier joué, abonnements Web Push).
    /// </summary>
    private async Task<Reponse> DispatchAsync(Requete requete)
    {
        // Routes checked before IsAuthorized need no header token: the page, worker, manifest,
        // file and pairing routes. The file route checks a token passed in the query instead.
        string chemin = requete.Chemin;
        bool lecture = requete.Methode is "GET" or "HEAD";
        if (lecture && chemin == StringResources.PhonePageRoute())
            return ResourceResponse(StringResources.PhonePageResource(), StringResources.PhonePageType(), page: true);
        if (lecture && chemin == StringResources.PhoneWorkerRoute())
            return new Reponse(200, StringResources.PhoneWorkerType(), Encoding.UTF8.GetBytes(PushService.ScriptService));
        if (lecture && chemin == StringResources.PhoneManifestRoute())
            return new Reponse(200, StringResources.BSD(), BuildPageManifest(CheckPageToken(requete.Parametre(StringResources.aWI()))));
        // Only the presence of the parameter counts, not its value; it chooses which path
        // GetStatusLabel returns.
        if (lecture && chemin == StringResources.PhoneFileRoute())
            return OriginalFileResponse(requete, requete.Parametre(StringResources.PhoneOriginalParameter()) != null);
        if (requete.Methode == "POST" && chemin == StringResources.PhonePairRoute())
        {
            // The one-use code is the only way in without the token; a good code hands the token over.
            string? code = ReadJsonString(requete.Corps, "code");
            return TryConsumeCode(code)
                ? JsonResponse(200, WriteTokenField)
                : JsonResponse(401, w => w.WriteString(StringResources.gt(), StringResources.BSd()));
        }

        // Every route below requires the token in a request header.
        if (!IsAuthorized(requete))
            return TextResponse(401, StringResources.BSd());
        if (lecture && chemin == StringResources.PhoneViewRoute())
            return await LongPollViewAsync(requete).ConfigureAwait(false);
        if (requete.Methode == "POST" && chemin == StringResources.PhoneCommandRoute())
            return await PhoneCommandAsync(requete).ConfigureAwait(false);
        if (lecture && chemin == StringResources.PhonePushKeyRoute())
            return JsonResponse(200, w => w.WriteString("key", PushService.GetPublicKey()));
        if (requete.Methode == "POST" && chemin == StringResources.PhonePushSubscribeRoute())
            return PushSubscription(requete, true);
        if (requete.Methode == "POST" && chemin == StringResources.PhonePushUnsubscribeRoute())
            return PushSubscription(requete, false);
        // An unknown path, or a known path with the wrong method, ends here.
        return TextResponse(404, StringResources.BSE());
    }

    /// <summary>
    /// Un abonnement Web Push tel que le navigateur le donne (endpoint, keys.p256dh, keys.auth, et
    /// les types d'alerte choisis) : ajouté, ou retiré.
    /// </summary>
    private static Reponse PushSubscription(Requete requete, bool abonner)
    {
        // A missing property makes GetProperty throw KeyNotFoundException; it is caught below
        // along with malformed JSON and reported as a 400.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(requete.Corps);
            JsonElement racine = doc.RootElement;
            string endpoint = racine.GetProperty("endpoint").GetString() ?? StringResources.GetString138();
            // Unsubscribing needs only the endpoint; keys and types are not read.
            if (!abonner)
            {
                PushService.Unsubscribe(endpoint);
                return JsonResponse(200, w => w.WriteBoolean(StringResources.Se(), true));
            }
            JsonElement cles = racine.GetProperty("keys");
            // A missing or non-array "types" gives null; non-string items in the array are
            // dropped.
            List<string>? types = racine.TryGetProperty("types", out JsonElement liste) && liste.ValueKind == JsonValueKind.Array
                ? liste.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
                : null;
            PushService.Subscribe(endpoint, cles.GetProperty("p256dh").GetString() ?? StringResources.GetString138(),
                cles.GetProperty("auth").GetString() ?? StringResources.GetString138(),
                requete.Entetes.GetValueOrDefault("Origin") ?? StringResources.GetString138(), types);
            return JsonResponse(200, w => w.WriteBoolean(StringResources.Se(), true));
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            // The exception's message goes back to the client in the error field.
            return JsonResponse(400, w => w.WriteString(StringResources.gt(), e.Message));
        }
    }

    /// <summary>Une propriété texte d'un corps JSON, ou <c>null</c> si le corps ou la propriété manque.</summary>
    private static string? ReadJsonString(byte[] corps, string nom)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(corps);
            // Only a string property on an object root is returned; a number, a nested value or an
            // array root gives null.
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(nom, out JsonElement valeur)
                && valeur.ValueKind == JsonValueKind.String ? valeur.GetString() : null;
        }
        catch (JsonException)
        {
            // An empty or malformed body throws JsonException, which is mapped to null, so the
            // pairing route sees it as a wrong code.
            return null;
        }
    }

    private static async Task<Requete?> ReadRequestAsync(System.Net.Sockets.NetworkStream flux, CancellationToken annulation)
    {
        // Reads go into a fixed 16 KiB buffer that also holds the first bytes of the body received
        // with the headers.
        byte[] source = new byte[TailleEntetesMax];
        int size = 0;
        int finEntetes = -1;
        while (finEntetes < 0)
        {
            // A full buffer with no blank line means the headers are too large.
            if (size == source.Length)
            {
                return null;
            }
            int r = await flux.ReadAsync(source.AsMemory(size), annulation).ConfigureAwait(false);
            if (r == 0)
            {
                // A read of 0 means the peer closed before finishing its headers.
                return null;
            }
            size += r;
            // The whole received prefix is searched again after each read, so a terminator split
            // across two reads is still found.
            finEntetes = source.AsSpan(0, size).IndexOf("\r\n\r\n"u8);
        }
        // Only the bytes before the blank line are decoded as header text, split on
        // StringResources.Fp().
        string[] lignes = Encoding.UTF8.GetString(source, 0, finEntetes).Split(StringResources.Fp());
        string[] premiere = lignes[0].Split(' ');
        // The request line must have at least method, target and version.
        if (premiere.Length < 3)
        {
            return null;
        }
        Dictionary<string, string> entetes = new(StringComparer.OrdinalIgnoreCase);
        foreach (string ligne in lignes.Skip(1))
        {
            int colon = ligne.IndexOf(':');
            if (colon > 0)
            {
                // Names are case-insensitive; a repeated header keeps its last value, and lines
                // with no colon or a leading colon are skipped.
                entetes[ligne[..colon].Trim()] = ligne[(colon + 1)..].Trim();
            }
        }
        // A missing or unparsable length header means no body.
        int taille = entetes.TryGetValue(StringResources.CBU(), out string? header) && int.TryParse(header, out int l) ? l : 0;
        if (taille < 0 || taille > TailleCorpsMax)
        {
            return null;
        }
        byte[] corps = new byte[taille];
        // Body bytes already in the buffer sit after the 4-byte CRLFCRLF. Example: size 300,
        // finEntetes 200, length 50 gives deja 50 and no further read; length 500 gives deja 96
        // and reads the other 404.
        int deja = Math.Min(taille, size - finEntetes - 4);
        Array.Copy(source, finEntetes + 4, corps, 0, deja);
        if (deja < taille)
        {
            // ReadExactlyAsync throws EndOfStreamException, an IOException, if the peer closes
            // early; HandleClientAsync catches it.
            await flux.ReadExactlyAsync(corps.AsMemory(deja), annulation).ConfigureAwait(false);
        }
        string target = premiere[1];
        int index = target.IndexOf('?');
        // The path is kept without URL decoding; only query names and values are decoded.
        string chemin = index < 0 ? target : target[..index];
        Dictionary<string, string> parametres = new(StringComparer.Ordinal);
        if (index >= 0)
        {
            foreach (string pair in target[(index + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int egal = pair.IndexOf('=');
                // A parameter with no '=' gets the StringResources.GetString138() value; a
                // repeated name keeps its last value.
                string name = egal < 0 ? pair : pair[..egal];
                string text = egal < 0 ? StringResources.GetString138() : pair[(egal + 1)..];
                parametres[UrlDecode(name)] = UrlDecode(text);
            }
        }
        // Uppercasing the method lets "get" match the "GET" checks in DispatchAsync.
        return new Requete(premiere[0].ToUpperInvariant(), chemin, parametres, entetes, corps);
    }

    internal static string UrlDecode(string texte)
    {
        try
        {
            // '+' becomes a space before unescaping, as in form encoding; if unescaping throws
            // UriFormatException, the text is returned unchanged.
            return Uri.UnescapeDataString(texte.Replace('+', ' '));
        }
        catch (UriFormatException)
        {
            return texte;
        }
    }

    private bool IsAuthorized(Requete requete)
    {
        string? header;
        // The header must begin with the StringResources.BSc() prefix, matched case-sensitively; a
        // missing header fails.
        if (!requete.Entetes.TryGetValue(StringResources.BSC(), out header) || !header.StartsWith(StringResources.BSc(), StringComparison.Ordinal))
        {
            return false;
        }
        // The rest of the header, trimmed, must equal the token byte for byte.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(header[StringResources.BSc().Length..].Trim()), this.jeton);
    }

    private async Task<Reponse> LongPollViewAsync(Requete requete)
    {
        long valeur;
        // A missing or unparsable version leaves valeur at 0, which skips the wait.
        long.TryParse(requete.Parametre(StringResources.BiN()), out valeur);
        // The client sends the last version it saw. Example: it sends 7 and the server is at 7, so
        // it waits; a NotifyChanged raises the version to 8 and ends the loop.
        if (valeur > 0 && Interlocked.Read(ref version) <= valeur)
        {
            using CancellationTokenSource src = CancellationTokenSource.CreateLinkedTokenSource(arret.Token);
            src.CancelAfter(AttenteMax);
            try
            {
                while (Interlocked.Read(ref version) <= valeur)
                {
                    TaskCompletionSource sig = Volatile.Read(ref signal);
                    // The check after capturing covers a NotifyChanged that ran between the while
                    // test and the read; that swap installed a signal that will not fire, but the
                    // version has already moved.
                    if (Interlocked.Read(ref version) > valeur)
                    {
                        break;
                    }
                    src.Token.ThrowIfCancellationRequested();
                    await sig.Task.WaitAsync(src.Token).ConfigureAwait(false);
                }
                // After a change, the short delay gives changes that follow within 120 ms a chance
                // to appear in the same answer.
                await Task.Delay(120, arret.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!arret.IsCancellationRequested)
            {
            }
        }
        // Blank text parameters become null, and Entier turns missing or non-positive numbers into
        // 0.
        VueTelephone vt = new(NullIfBlank(requete.Parametre(StringResources.bLF())), NullIfBlank(requete.Parametre(StringResources.bLf())), requete.Entier(StringResources.aED()), requete.Parametre(StringResources.bkf()), requete.Entier(StringResources.CBl()), requete.Entier(StringResources.CBM()), NullIfBlank(requete.Parametre(StringResources.BDe())));
        // The version is read before rendering, so a change made during RenderView leaves the
        // server ahead of the returned number and the next poll answers at once.
        long actuelle = Interlocked.Read(ref version);
        byte[] payload = await this.source.RenderView(vt).ConfigureAwait(false);
        return JsonResponse(200, delegate (Utf8JsonWriter w)
        {
            w.WriteNumber(StringResources.BiN(), actuelle);
            w.WritePropertyName(StringResources.GetString328());
            // The bytes from RenderView are inserted as the JSON value exactly as given.
            w.WriteRawValue(payload, skipInputValidation: true);
        });
    }

    private async Task<Reponse> PhoneCommandAsync(Requete requete)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(requete.Corps);
        }
        catch (JsonException)
        {
            // A malformed body is refused before any command is sent.
            return JsonResponse(400, w => w.WriteString(StringResources.gt(), StringResources.CBA()));
        }
        using (doc)
        {
            JsonElement element = doc.RootElement;
            // A non-object root or a missing property gives the StringResources.GetString138()
            // fallback as the command name.
            string jeton = element.ValueKind == JsonValueKind.Object && element.TryGetProperty(StringResources.BtF(), out var texte) ? (texte.GetString() ?? StringResources.GetString138()) : StringResources.GetString138();
            ReponseTelephone reponse = await this.source.SendCommand(jeton, element).ConfigureAwait(false);
            // Pollers are woken after every command, whether it succeeded or failed.
            this.NotifyChanged();
            // A failed command is answered with 409, and its message is still included.
            return JsonResponse(reponse.Ok ? 200 : 409, delegate (Utf8JsonWriter w)
            {
                w.WriteBoolean(StringResources.Se(), reponse.Ok);
                w.WriteString(StringResources.KA(), reponse.Message);
                if (reponse.Id != null)
                {
                    w.WriteString(StringResources.jw(), reponse.Id);
                }
                if (reponse.Donnees != null)
                {
                    w.WritePropertyName(StringResources.XW());
                    w.WriteRawValue(reponse.Donnees, skipInputValidation: true);
                }
            });
        }
    }

    private string? CheckPageToken(string? valeur)
    {
        // A missing or empty value fails, and so does any value that does not match the token byte
        // for byte.
        if (valeur == null || valeur.Length <= 0 || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(valeur), jeton))
        {
            return null;
        }
        return valeur;
    }

    private static byte[] BuildPageManifest(string? jetonPage)
    {
        return WriteJson(delegate (Utf8JsonWriter w)
        {
            w.WriteString(StringResources.jw(), StringResources.IH());
            w.WriteString(StringResources.St(), StringResources.GetString161());
            w.WriteString(StringResources.CBC(), StringResources.CBc());
            w.WriteString(StringResources.acK(), StringResources.CBD());
            // This is the only value that depends on the input: with a valid token it is a prefix
            // plus the escaped token, otherwise the same value as the other IH() fields.
            w.WriteString(StringResources.CBd(), jetonPage == null ? StringResources.IH() : StringResources.CBE() + Uri.EscapeDataString(jetonPage));
            w.WriteString(StringResources.aAi(), StringResources.IH());
            w.WriteString(StringResources.CBe(), StringResources.CBF());
            w.WriteString(StringResources.CBf(), StringResources.CBG());
            w.WriteString(StringResources.CBg(), StringResources.CBH());
            w.WriteString(StringResources.CBh(), StringResources.CBH());
            w.WriteString(StringResources.CBI(), StringResources.ov());
            w.WriteStartArray(StringResources.CBi());
            // Writes two icon entries that differ only in the field set from item.
            foreach (string item in new string[2] { StringResources.CBJ(), StringResources.CBj() })
            {
                w.WriteStartObject();
                w.WriteString(StringResources.CBK(), StringResources.CBk());
                w.WriteString(StringResources.CBL(), item);
                w.WriteString(StringResources.jx(), StringResources.bRa());
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    private Reponse OriginalFileResponse(Requete requete, bool original)
    {
        // This route runs before the header check, so the token must come in the query.
        if (CheckPageToken(requete.Parametre(StringResources.aWI())) == null)
        {
            return TextResponse(401, StringResources.BSd());
        }
        string? path = source.GetStatusLabel(original);
        // A null path or a file that no longer exists gives 404.
        if (path == null || !File.Exists(path))
        {
            return TextResponse(404, StringResources.BSE());
        }
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        long total = fs.Length;
        long start = 0L;
        // With no range, the first 2 MiB (2,097,152 bytes), inclusive end: a 5,000,000-byte file
        // gives 0..2,097,151, and a 1,000-byte file gives 0..999.
        long end = Math.Min(total, 2097152L) - 1;
        string? header = requete.Entetes.GetValueOrDefault(StringResources.BSe());
        if (header != null)
        {
            // Group 1 is the start and group 2 the end of the requested range.
            Match match = Regex.Match(header, StringResources.BSF());
            if (match != null && match.Success)
            {
                string text = match.Groups[1].Value;
                string text2 = match.Groups[2].Value;
                // An empty start means a suffix, the last N bytes: total 1,000 and N 300 give
                // start 700.
                start = text == StringResources.GetString138() ? Math.Max(0L, total - long.Parse(text2)) : long.Parse(text);
                if (text != StringResources.GetString138() && text2 != StringResources.GetString138())
                {
                    // With both bounds the end is capped at the last byte; an open-ended or suffix
                    // range runs to the end of the file.
                    end = Math.Min(long.Parse(text2), total - 1);
                }
                else
                {
                    end = total - 1;
                }
                if (start >= total || end < start)
                {
                    // An unsatisfiable range returns 416 with the total size in the extra header.
                    return new Reponse(416, StringResources.aac(), Array.Empty<byte>(), Page: false, $"{StringResources.BSf()}{total}{StringResources.Fp()}");
                }
            }
        }
        // Every answer is capped at 2 MiB: start 0 and end 9,999,999 give end 2,097,151.
        end = Math.Min(end, start + 2097152 - 1);
        byte[] payload = new byte[end - start + 1];
        fs.Seek(start, SeekOrigin.Begin);
        fs.ReadExactly(payload);
        // Answers are always 206 with a content range, even when no range was requested.
        return new Reponse(206, StringResources.BSG(), payload, Page: false, $"{StringResources.BSg()}{start}{StringResources.BaA()}{end}{StringResources.IH()}{total}{StringResources.Fp()}");
    }

    private static Reponse TextResponse(int code, string texte)
    {
        return new Reponse(code, StringResources.BSH(), Encoding.UTF8.GetBytes(texte));
    }

    private static Reponse ResourceResponse(string nom, string type, bool page = false)
    {
        using Stream? resourceStream = typeof(PairedPageServer).Assembly.GetManifestResourceStream(nom);
        if (resourceStream == null)
        {
            // A missing embedded resource gives 404, with the resource name in the body.
            return TextResponse(404, StringResources.BSh() + nom);
        }
        using MemoryStream source = new();
        resourceStream.CopyTo(source);
        return new Reponse(200, type, source.ToArray(), page);
    }

    private static async Task WriteResponseAsync(System.Net.Sockets.NetworkStream flux, Reponse reponse, bool sansCorps)
    {
        // Each status code gets its own reason phrase; codes not listed share a default one.
        string value = reponse.Code switch
        {
            200 => StringResources.PY(),
            206 => StringResources.CBm(),
            400 => StringResources.CBN(),
            401 => StringResources.CBn(),
            404 => StringResources.CBO(),
            409 => StringResources.CBo(),
            503 => StringResources.CBP(),
            _ => StringResources.CBp(),
        };
        // The status line, content type and body length are always written; the length is the real
        // body size even for HEAD.
        StringBuilder enTetesHttp = new StringBuilder().Append(StringResources.bkr()).Append(reponse.Code).Append(' ').Append(value)
            .Append(StringResources.Fp())
            .Append(StringResources.CBQ())
            .Append(reponse.Type)
            .Append(StringResources.Fp())
            .Append(StringResources.CBq())
            .Append(reponse.Corps.Length)
            .Append(StringResources.Fp())
            .Append(StringResources.CBR())
            .Append(StringResources.CBr())
            .Append(StringResources.CBS());
        // Page responses get two extra headers that other responses do not.
        if (reponse.Page)
        {
            enTetesHttp.Append(StringResources.CBs()).Append(StringResources.CBT());
        }
        // Extra headers are appended as-is; callers end them with StringResources.Fp() themselves.
        string? enTetes = reponse.EnTetes;
        if (enTetes != null)
        {
            enTetesHttp.Append(enTetes);
        }
        // The final terminator closes the header block before any body.
        enTetesHttp.Append(StringResources.CBt());
        // Header text is encoded as ASCII; the body is written separately as raw bytes.
        await flux.WriteAsync(Encoding.ASCII.GetBytes(enTetesHttp.ToString())).ConfigureAwait(continueOnCapturedContext: false);
        if (!sansCorps)
        {
            await flux.WriteAsync(reponse.Corps).ConfigureAwait(continueOnCapturedContext: false);
        }
        await flux.FlushAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// The callback writes properties only; WriteJson supplies the enclosing object.
    /// </summary>
    private static Reponse JsonResponse(int code, Action<Utf8JsonWriter> ecrire)
    {
        return new Reponse(code, StringResources.BSD(), WriteJson(ecrire));
    }

    private void WriteTokenField(Utf8JsonWriter writer)
    {
        // Sends the token back as a string after a good pairing code.
        writer.WriteString(StringResources.BSI(), Encoding.UTF8.GetString(jeton));
    }

    public static byte[] WriteJson(Action<Utf8JsonWriter> action)
    {
        using MemoryStream memoryStream = new();
        // The inner using disposes the writer, which flushes it before ToArray reads the stream.
        using (Utf8JsonWriter utf8JsonWriter = new(memoryStream, OptionsJson))
        {
            // Callbacks write properties only, so every result is a single JSON object.
            utf8JsonWriter.WriteStartObject();
            action(utf8JsonWriter);
            utf8JsonWriter.WriteEndObject();
        }
        return memoryStream.ToArray();
    }

    private static readonly JsonWriterOptions OptionsJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// How long a pairing code stays valid after GetPairingCode draws it.
    /// </summary>
    private static readonly TimeSpan DureeCode = TimeSpan.FromMinutes(10);

    internal static string? NullIfBlank(string? texte)
    {
        // Empty and whitespace-only text both become null.
        if (!string.IsNullOrWhiteSpace(texte))
        {
            return texte;
        }
        return null;
    }

    /// <summary>
    /// One parsed request; Parametres holds decoded query values and Entetes the case-insensitive
    /// headers.
    /// </summary>
    private sealed record Requete
    {
        private readonly string methode;
        private readonly string chemin;
        private readonly Dictionary<string, string> parametres;
        private readonly Dictionary<string, string> entetes;
        private readonly byte[] corps;
        public string Methode
        {
            get
            {
                return methode;
            }
            init
            {
                methode = value;
            }
        }
        public string Chemin
        {
            get
            {
                return chemin;
            }
            init
            {
                chemin = value;
            }
        }
        public Dictionary<string, string> Parametres
        {
            get
            {
                return parametres;
            }
            init
            {
                parametres = value;
            }
        }
        public Dictionary<string, string> Entetes
        {
            get
            {
                return entetes;
            }
            init
            {
                entetes = value;
            }
        }
        public byte[] Corps
        {
            get
            {
                return corps;
            }
            init
            {
                corps = value;
            }
        }
        public Requete(string Methode, string Chemin, Dictionary<string, string> Parametres, Dictionary<string, string> Entetes, byte[] Corps)
        {
            this.methode = Methode;
            this.chemin = Chemin;
            this.parametres = Parametres;
            this.entetes = Entetes;
            this.corps = Corps;
        }
        public string? Parametre(string nom)
        {
            return this.Parametres.GetValueOrDefault(nom);
        }
        /// <summary>
        /// Missing, unparsable, zero and negative values all become 0.
        /// </summary>
        public int Entier(string nom)
        {
            if (!int.TryParse(this.Parametre(nom), out int result) || result <= 0)
            {
                return 0;
            }
            return result;
        }
    }

    /// <summary>
    /// One response ready to write; Page adds the extra page headers, and EnTetes carries extra
    /// header lines already terminated.
    /// </summary>
    private sealed record Reponse
    {
        private readonly int code;
        private readonly string type;
        private readonly byte[] corps;
        private readonly bool page;
        private readonly string? enTetes;
        public int Code
        {
            get
            {
                return code;
            }
            init
            {
                code = value;
            }
        }
        public string Type
        {
            get
            {
                return type;
            }
            init
            {
                type = value;
            }
        }
        public byte[] Corps
        {
            get
            {
                return corps;
            }
            init
            {
                corps = value;
            }
        }
        public bool Page
        {
            get
            {
                return page;
            }
            init
            {
                page = value;
            }
        }
        public string? EnTetes
        {
            get
            {
                return enTetes;
            }
            init
            {
                enTetes = value;
            }
        }
        public Reponse(int Code, string Type, byte[] Corps, bool Page = false, string? EnTetes = null)
        {
            this.code = Code;
            this.type = Type;
            this.corps = Corps;
            this.page = Page;
            this.enTetes = EnTetes;
        }
    }
}
