/*
 * Signs a desktop user in with the OAuth 2.0 authorization-code flow with PKCE and returns the
 * resulting tokens. AuthorizeAsync makes a random state and verifier and opens a loopback
 * TcpListener on a port the system picks. It hands the consent URL from BuildAuthorizationUrl to
 * OuvrirNavigateur and waits in ReceiveRedirectAsync for the browser to call back. ParseQuery
 * splits that callback's query, which is checked for an error, a matching state and a code before
 * PostTokenAsync trades the code and verifier at the Jeton address. RefreshAsync reuses
 * PostTokenAsync with a refresh token. The public fields must be set before either call, and every
 * instance shares the static HttpClient.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using IdeaBoard2;
using Resources;

namespace ClaudeRunner
{
    /// <summary>Jeton renvoye par AuthorizeAsync et RefreshAsync : un jeton d'acces et un de renouvellement.</summary>
    internal sealed class TokenInfo
    {
        /// <summary>Jeton a presenter dans l'en-tete Authorization des appels au fournisseur.</summary>
        public string Acces = StringResources.GetString138();
        /// <summary>Jeton a presenter a RefreshAsync pour obtenir un nouveau jeton d'acces.</summary>
        public string Renouvellement = StringResources.GetString138();
        /// <summary>Instant, en temps UTC, au-dela duquel le jeton d'acces n'est plus valable.</summary>
        public DateTimeOffset Expire;
        /// <summary>Liste des portees accordees, telle que renvoyee par le fournisseur, ou null si le fournisseur ne la renvoie pas.</summary>
        public string? Portees;
    }

    /// <summary>
    /// Authentification OAuth 2.0 par code d'autorisation avec PKCE (RFC 7636) pour les
    /// applications bureau. Le navigateur systeme est ouvert sur la page de consentement,
    /// puis une ecoute locale sur la boucle locale capte le code d'autorisation
    /// renvoye par le fournisseur, avant son echange contre un jeton d'acces et de
    /// renouvellement.
    /// </summary>
    internal sealed class OAuthAuthorizer
    {
        /// <summary>Ouvre la page de consentement du fournisseur dans le navigateur par defaut et renvoie true si le systeme accepte de le faire.</summary>
        internal static Func<string, bool> OuvrirNavigateur = url =>
        {
            // UseShellExecute lets the operating system pick the handler for the URL. Only
            // Win32Exception and InvalidOperationException become false; any other exception
            // reaches AuthorizeAsync. The field is a writable static, so replacing it changes how
            // every instance opens the page.
            try
            {
                // The returned Process object, which may be null, is only disposed. The browser
                // keeps running on its own.
                using var systeme = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                return false;
            }
        };

        /// <summary>Delai au-dela duquel l'attente du retour de l'utilisateur est abandonnee (cinq minutes).</summary>
        internal static TimeSpan Attente = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The 40-second timeout surfaces as a TaskCanceledException, which PostTokenAsync reports
        /// as a network error when the caller has not cancelled.
        /// </summary>
        internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(40) };

        /// <summary>
        /// Autorisation is the prefix of the consent URL built in BuildAuthorizationUrl, and Jeton
        /// is the address PostTokenAsync posts to.
        /// </summary>
        public string Autorisation = StringResources.GetString138();
        public string Jeton = StringResources.GetString138();
        public string ClientId = StringResources.GetString138();
        /// <summary>
        /// The secret is added to token requests only when it differs from the GetString138 value.
        /// </summary>
        public string ClientSecret = StringResources.GetString138();
        public string Portees = StringResources.GetString138();
        /// <summary>
        /// Merged after the standard parameters in BuildAuthorizationUrl, so an entry with the same
        /// key replaces the standard value.
        /// </summary>
        public Dictionary<string, string> EnPlus = new();
        public string NomFournisseur = StringResources.GetString138();

        /// <summary>Encode des octets en Base64Url, sans remplissage.</summary>
        internal static string EncodeBase64Url(byte[] octets)
            => Convert.ToBase64String(octets).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>Derive un code de verification PKCE, SHA-256 puis Base64Url.</summary>
        internal static string ComputeCodeChallenge(string verifieur)
            => EncodeBase64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifieur)));

        /// <summary>Construit l'adresse de la page de consentement du fournisseur, avec le challenge PKCE embarque.</summary>
        internal string BuildAuthorizationUrl(string adresseDeRetour, string etat, string challenge)
        {
            // The PKCE challenge sent here is later matched by the provider against the verifier
            // posted in the token exchange.
            var parametres = new Dictionary<string, string>
            {
                [StringResources.aAH()] = ClientId,
                [StringResources.aAh()] = adresseDeRetour,
                [StringResources.aAI()] = StringResources.GetString110(),
                [StringResources.aAi()] = Portees,
                [StringResources.aAJ()] = etat,
                [StringResources.aAj()] = challenge,
                [StringResources.aAK()] = StringResources.aAk()
            };
            foreach (var (cle, valeur) in EnPlus)
            {
                parametres[cle] = valeur;
            }
            // Each key and value is escaped with Uri.EscapeDataString, so spaces in Portees become
            // %20 rather than plus signs.
            return Autorisation + StringResources.KF()
                + string.Join(StringResources.aAL(), parametres.Select(p => Uri.EscapeDataString(p.Key) + StringResources.baR() + Uri.EscapeDataString(p.Value)));
        }

        public async Task<TokenInfo> AuthorizeAsync(CancellationToken annulation)
        {
            // 18 random bytes give a 24-character Base64Url state with no padding. The 48 verifier
            // bytes give 64 characters, inside the 43 to 128 range RFC 7636 allows. The challenge
            // is a 32-byte SHA-256 digest, which becomes 43 characters once its single '=' is
            // trimmed.
            var etat = EncodeBase64Url(RandomNumberGenerator.GetBytes(18));
            var verifieur = EncodeBase64Url(RandomNumberGenerator.GetBytes(48));
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            try
            {
                var adresseDeRetour = $"{StringResources.aZW()}{((IPEndPoint)ecoute.LocalEndpoint!).Port}{StringResources.IH()}";

                // The browser is opened only after the listener has started, so a fast callback
                // still finds the port open.
                if (!OuvrirNavigateur(BuildAuthorizationUrl(adresseDeRetour, etat, ComputeCodeChallenge(verifieur))))
                {
                    throw new ProviderException(ErrorKind.Autre, Translator.Translate(StringResources.bkU()));
                }

                // The linked source ends the wait on either the caller's cancellation or the
                // five-minute Attente limit.
                using var limite = CancellationTokenSource.CreateLinkedTokenSource(annulation);
                limite.CancelAfter(Attente);

                Dictionary<string, string> retour;
                try
                {
                    retour = await ReceiveRedirectAsync(ecoute, limite.Token);
                }
                catch (OperationCanceledException) when (!annulation.IsCancellationRequested)
                {
                    throw new ProviderException(ErrorKind.Autre,
                        Translator.Translate(string.Concat(StringResources.bku(), NomFournisseur, StringResources.bkV())));
                }

                // An error parameter is checked before the state, so a refusal is reported even
                // when the provider omits the state.
                if (retour.TryGetValue(StringResources.aDa(), out var erreur))
                {
                    throw new ProviderException(ErrorKind.Refus, erreur == StringResources.bkv()
                        ? Translator.Translate(string.Concat(StringResources.bkw(), NomFournisseur, StringResources.bkX()))
                        : Translator.Translate(string.Concat(NomFournisseur, StringResources.bkW(), erreur, StringResources.kC())));
                }
                // The callback is rejected when the state is missing or differs from the one
                // generated above.
                if (!retour.TryGetValue(StringResources.aAJ(), out var etatRecu) || etatRecu != etat)
                {
                    throw new ProviderException(ErrorKind.Refus, Translator.Translate(StringResources.bkx()));
                }
                if (!retour.TryGetValue(StringResources.GetString110(), out var code) || code == StringResources.GetString138())
                {
                    throw new ProviderException(ErrorKind.Autre,
                        Translator.Translate(string.Concat(NomFournisseur, StringResources.bkY())));
                }

                // The exchange runs on the caller's token, not the five-minute one, so only
                // HttpClient's 40-second timeout bounds it. The same adresseDeRetour and the
                // verifier must be sent for the provider to accept the code.
                return await PostTokenAsync(new Dictionary<string, string>
                {
                    [StringResources.aAQ()] = StringResources.bky(),
                    [StringResources.GetString110()] = code,
                    [StringResources.aAh()] = adresseDeRetour,
                    [StringResources.bkZ()] = verifieur
                }, annulation);
            }
            finally
            {
                // The listener is not disposable here; stopping it frees the port on every path.
                ecoute.Stop();
            }
        }

        /// <summary>Attend une connexion du navigateur portant le code ou l'erreur sur l'adresse de retour et renvoie les parametres de la requete.</summary>
        private async Task<Dictionary<string, string>> ReceiveRedirectAsync(TcpListener ecoute, CancellationToken annulation)
        {
            // Loops over connections until one carries a code or an error parameter. Other
            // requests get an answer without a page, and the loop waits for the next connection.
            while (true)
            {
                // AcceptTcpClientAsync takes no token here, so WaitAsync stops the wait on
                // cancellation. The listener is stopped later in AuthorizeAsync's finally block.
                using var connexion = await ecoute.AcceptTcpClientAsync().WaitAsync(annulation);
                using var flux = connexion.GetStream();

                // At most 16 KiB of the request are read. Reading ends on a full buffer, on end of
                // stream, or once the text read so far contains the sought marker.
                var octets = new byte[16 * 1024];
                int lus = 0;
                using (var limite = CancellationTokenSource.CreateLinkedTokenSource(annulation))
                {
                    // Each connection gets ten seconds to send its request. When that limit alone
                    // expires, the catch below moves on to the next connection, and the using
                    // disposes this one.
                    limite.CancelAfter(TimeSpan.FromSeconds(10));
                    try
                    {
                        while (lus < octets.Length)
                        {
                            var n = await flux.ReadAsync(octets.AsMemory(lus), limite.Token);
                            if (n == 0) break;
                            lus += n;
                            if (Encoding.ASCII.GetString(octets, 0, lus).Contains(StringResources.SQ())) break;
                        }
                    }
                    catch (OperationCanceledException) when (!annulation.IsCancellationRequested)
                    {
                        // Connexion muette : on attend la suivante.
                        continue;
                    }
                }

                // The part before the first separator is split on spaces, and the second field is
                // taken as the request target. When there are fewer than two fields, the default
                // target is used instead.
                var requete = Encoding.ASCII.GetString(octets, 0, lus).Split(StringResources.Fp())[0];
                var destination = requete.Split(' ');
                var cible = destination.Length >= 2 ? destination[1] : StringResources.IH();
                var parametres = ParseQuery(cible);

                // The success page is shown only when no error parameter is present. A callback
                // carrying both a code and an error still ends the loop, and AuthorizeAsync then
                // reports the error.
                var reussite = parametres.ContainsKey(StringResources.GetString110()) || parametres.ContainsKey(StringResources.aDa());
                var corps = reussite ? BuildResponsePage(!parametres.ContainsKey(StringResources.aDa())) : StringResources.GetString138();
                var octetsCorps = Encoding.UTF8.GetBytes(corps);
                // Content-Length counts UTF-8 bytes, not characters, so an accented letter counts
                // as two.
                var entete = Encoding.ASCII.GetBytes(
                    $"{StringResources.bkr()}{(reussite ? StringResources.bks() : StringResources.bkS())}" +
                    $"{StringResources.bkT()}{octetsCorps.Length}{StringResources.bkt()}");
                // A failed write does not stop the flow, because the parameters were already read.
                try
                {
                    await flux.WriteAsync(entete, annulation);
                    await flux.WriteAsync(octetsCorps, annulation);
                }
                catch (IOException)
                {
                    // Le navigateur a peut-etre deja ferme la connexion.
                }

                if (reussite)
                {
                    return parametres;
                }
            }
        }

        /// <summary>
        /// For "/cb?code=a%2Bb&amp;state=x+y&amp;flag", the result maps code to "a+b", state to "x
        /// y", and flag to the GetString138 value. Plus signs are turned into spaces before
        /// unescaping, so an encoded %2B stays a plus. A target without '?' gives an empty
        /// dictionary, empty pieces between '&amp;' are skipped, and a repeated key keeps its last
        /// value.
        /// </summary>
        internal static Dictionary<string, string> ParseQuery(string cible)
        {
            var parametres = new Dictionary<string, string>();
            int reponse = cible.IndexOf('?');
            if (reponse < 0) return parametres;
            foreach (var morceau in cible.Substring(reponse + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int egal = morceau.IndexOf('=');
                var cle = Uri.UnescapeDataString((egal < 0 ? morceau : morceau.Substring(0, egal)).Replace('+', ' '));
                parametres[cle] = egal < 0 ? StringResources.GetString138() : Uri.UnescapeDataString(morceau.Substring(egal + 1).Replace('+', ' '));
            }
            return parametres;
        }

        /// <summary>Page HTML renvoyee au navigateur une fois l'autorisation traitee.</summary>
        private string BuildResponsePage(bool succes)
        {
            // The translated texts, including the provider name, pass through HtmlEncode before
            // they go into the page.
            return string.Concat(
                StringResources.aAl(),
                succes
                    ? StringResources.aAM() + StringResources.kT() + StringResources.aAm() + WebUtility.HtmlEncode(Translator.Translate(StringResources.aAn() + NomFournisseur)) + StringResources.aAO()
                    : StringResources.aAM() + StringResources.kS() + StringResources.aAm() + WebUtility.HtmlEncode(Translator.Translate(StringResources.aAN())) + StringResources.aAO(),
                StringResources.aAo(),
                WebUtility.HtmlEncode(Translator.Translate(StringResources.aAP())),
                StringResources.aAp());
        }

        /// <summary>Demande un nouveau jeton d'acces a partir du jeton de renouvellement.</summary>
        public Task<TokenInfo> RefreshAsync(string renouvellement, CancellationToken annulation)
            => PostTokenAsync(new Dictionary<string, string>
            {
                [StringResources.aAQ()] = StringResources.aAq(),
                [StringResources.aAq()] = renouvellement
            }, annulation, renouvellement);

        /// <summary>
        /// The caller's dictionary is changed in place by adding the client id and, when set, the
        /// secret. RefreshAsync passes its current token so it can be kept when the response has no
        /// new one.
        /// </summary>
        private async Task<TokenInfo> PostTokenAsync(Dictionary<string, string> formulaire,
            CancellationToken annulation, string? renouvellementActuel = null)
        {
            formulaire[StringResources.aAH()] = ClientId;
            if (ClientSecret != StringResources.GetString138())
            {
                formulaire[StringResources.bkm()] = ClientSecret;
            }
            using var corps = new FormUrlEncodedContent(formulaire);
            HttpResponseMessage reponse;
            string texte;
            // HttpRequestException, and a TaskCanceledException the caller did not cause (the
            // HttpClient timeout), become network errors. The caller's own cancellation
            // propagates.
            try
            {
                reponse = await Http.PostAsync(Jeton, corps, annulation);
                texte = await reponse.Content.ReadAsStringAsync(annulation);
            }
            catch (Exception ex) when (ex is HttpRequestException
                || ex is TaskCanceledException && !annulation.IsCancellationRequested)
            {
                throw new ProviderException(ErrorKind.Reseau, Translator.Translate(NomFournisseur + StringResources.bkz()));
            }

            using (reponse)
            {
                JsonNode? reponseJson = null;
                // A body that is not JSON leaves reponseJson null, so the lookups below yield null
                // and the status code becomes the description.
                try { reponseJson = JsonNode.Parse(texte); } catch (System.Text.Json.JsonException) { }
                if (reponse.IsSuccessStatusCode)
                {
                    // Success needs both a 2xx status and a non-empty access token. A 2xx response
                    // without a token falls through to the error handling below.
                    var acces = (string?)reponseJson?[StringResources.bLA()];
                    if (!string.IsNullOrEmpty(acces))
                    {
                        var dureeJson = reponseJson?[StringResources.bLd()] as JsonValue;
                        // A duration that is missing or not readable as an int falls back to 3600
                        // seconds. A value of 1800 makes Expire half an hour after now in UTC.
                        var duree = dureeJson != null && dureeJson.TryGetValue<int>(out var secondes) ? secondes : 3600;
                        return new TokenInfo
                        {
                            Acces = acces,
                            Renouvellement = (string?)reponseJson?[StringResources.aAq()] is { Length: > 0 } renouv
                                ? renouv
                                : renouvellementActuel ?? StringResources.GetString138(),
                            Expire = DateTimeOffset.UtcNow.AddSeconds(duree),
                            Portees = (string?)reponseJson?[StringResources.aAi()]
                        };
                    }
                }
                // Le détail diagnostique du fournisseur reste confiné au journal ;
                // le code, lui, remonte vers l'interface pour guider l'utilisateur
                // vers la cause.
                var description = (string?)reponseJson?[StringResources.aDa()] ?? ((int)reponse.StatusCode).ToString(CultureInfo.InvariantCulture);
                AccountService.Log(NomFournisseur + StringResources.bLa() + description + StringResources.di(),
                    AccountService.Redact((string?)reponseJson?[StringResources.bLB()] ?? StringResources.GetString138()),
                    null);
                // Two specific descriptions are mapped to account and refusal kinds. Any other
                // description becomes ErrorKind.Autre with the description embedded in the
                // message.
                if (description == StringResources.aFF())
                {
                    throw new ProviderException(ErrorKind.Compte,
                        Translator.Translate(StringResources.bku() + NomFournisseur + StringResources.bLb()));
                }
                if (description == StringResources.bLC() || description == StringResources.bLc())
                {
                    throw new ProviderException(ErrorKind.Refus, Translator.Translate(NomFournisseur + StringResources.bLD()));
                }
                throw new ProviderException(ErrorKind.Autre,
                    Translator.Translate(NomFournisseur + StringResources.bkW() + description + StringResources.kC()));
            }
        }
    }
}
