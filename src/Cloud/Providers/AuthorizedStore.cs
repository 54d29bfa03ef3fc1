/*
 * Shared base for OAuth providers: subclasses supply the token client and the file operations, and
 * send each HTTP call through SendAuthorized. SendAuthorized asks GetAccessToken for a token, sets
 * it as the Authorization header, and after a first 401 asks for a forced refresh and sends once
 * more. GetAccessToken first reloads the saved account, so this instance sees tokens saved
 * elsewhere. It then refreshes under a semaphore and writes the new tokens both to the field and
 * to AccountStore. Every instance shares the one static HttpClient, whose timeout is 90 seconds.
 */
namespace Cloud.Providers;

using ClaudeRunner;
using IdeaBoard2;
using Resources;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Socle commun des fournisseurs en jetons OAuth : session persistee,
/// renouvellement cache, requetes re-tentees sur un jeton expire.
/// </summary>
internal abstract class AuthorizedStore : IAccountService
{
    /// <summary>
    /// Working copy of the account: replaced by the saved version at each GetAccessToken call and
    /// updated in place after a refresh.
    /// </summary>
    protected ProviderAccount compte;
    /// <summary>
    /// One slot, so only one refresh runs at a time within this instance; the field is not static,
    /// so other instances do not wait on it.
    /// </summary>
    private readonly SemaphoreSlim renouvellement = new(1, 1);

    public abstract string RacineId { get; }

    /// <summary>Nom du fournisseur, repris dans les messages d'erreur.</summary>
    protected abstract string NomFournisseur { get; }

    /// <summary>
    /// Called anew for each refresh; its only use here is RefreshAsync.
    /// </summary>
    protected abstract OAuthAuthorizer CreateTokenClient();

    public abstract Task<List<FileEntry>> GetItem(string dossierId, CancellationToken annulation);

    public abstract Task<List<FileEntry>> SearchItems(IReadOnlyList<string> termes, bool inclureContenu, int maximum, CancellationToken annulation);

    public abstract Task<FileEntry?> GetFolder(string id, CancellationToken annulation);

    public abstract Task<ExportedFile> ExportItem(FileEntry element, string? format, CancellationToken annulation);

    public abstract Task<FileEntry> UploadFile(string? idVersElement, string nom, byte[] contenu, string mime, CancellationToken annulation);

    public abstract Task<FileEntry> CreateFolder(string dossier, string nom, CancellationToken annulation);

    public abstract Task<FileEntry> UploadFileContent(string id, byte[] contenu, string mime, CancellationToken annulation);

    public abstract Task<FileEntry> MoveItem(string id, string versDossierId, CancellationToken annulation);

    public abstract Task<FileEntry> RenameItem(string id, string nom, CancellationToken annulation);

    public abstract Task DeleteItem(string id, CancellationToken annulation);

    protected AuthorizedStore(ProviderAccount compte)
    {
        this.compte = compte;
    }

    public ProviderAccount Compte => this.compte;

    // Le jeton est utilise autant qu'il est valide ; perimé il est renouvelle
    // de maniere cachee. Renouvellement echoue : la session expire proprement,
    // rebrancher le compte.
    protected async Task<string> GetAccessToken(bool forcer, CancellationToken annulation)
    {
        // If the account is not found in storage, the current field is kept as it is.
        ProviderAccount? persiste = AccountService.FindAccount(this.compte.AccountId);
        if (persiste != null)
        {
            this.compte = persiste;
        }

        // A refresh is needed when it is forced, when the access value equals GetString138(), or
        // when expiry is less than 60 seconds away; an expiry 30 seconds ahead gives 30 < 60, so
        // the token is refreshed.
        bool perime = forcer || this.compte.Acces == StringResources.GetString138() || this.compte.Expire <= DateTimeOffset.UtcNow.AddSeconds(60);
        if (!perime)
        {
            return this.compte.Acces;
        }

        // WaitAsync sits outside the try, so cancelling during the wait throws without reaching
        // the Release in finally.
        await this.renouvellement.WaitAsync(annulation);
        try
        {
            // Without a refresh value, the account is flagged in error and a Compte error is
            // thrown before any network call.
            if (this.compte.Renouvellement == StringResources.GetString138())
            {
                AccountStore.UpdateAccount(this.compte.AccountId, (ProviderAccount x) => x.Erreur = StringResources.zv());
                throw new ProviderException(ErrorKind.Compte, Translator.Translate(StringResources.bku() + this.NomFournisseur + StringResources.Cgp()));
            }

            TokenInfo jetons;
            try
            {
                // Failures of any other kind propagate without flagging the account.
                jetons = await this.CreateTokenClient().RefreshAsync(this.compte.Renouvellement, annulation);
            }
            catch (ProviderException ex) when (ex.Genre == ErrorKind.Compte)
            {
                AccountStore.UpdateAccount(this.compte.AccountId, (ProviderAccount x) => x.Erreur = StringResources.zv());
                throw;
            }

            // Field and stored account receive the same values and a cleared error; the field
            // serves the return value and later calls.
            this.compte.Acces = jetons.Acces;
            this.compte.Renouvellement = jetons.Renouvellement;
            this.compte.Expire = jetons.Expire;
            this.compte.Erreur = StringResources.GetString138();
            AccountStore.UpdateAccount(this.compte.AccountId, (ProviderAccount x) =>
            {
                x.Acces = jetons.Acces;
                x.Renouvellement = jetons.Renouvellement;
                x.Expire = jetons.Expire;
                x.Erreur = StringResources.GetString138();
            });
            return this.compte.Acces;
        }
        finally
        {
            // Runs on success and on every throw after the wait succeeded.
            this.renouvellement.Release();
        }
    }

    // Envoi authentifie ; le acces expire de maniere inattendue est
    // renouvelle puis renvoye une fois.
    protected async Task<HttpResponseMessage> SendAuthorized(Func<HttpRequestMessage> requete, CancellationToken annulation)
    {
        // No exit condition: leaves by return or throw. Attempt 0 uses the current token, attempt
        // 1 forces a refresh.
        for (int essai = 0; ; essai++)
        {
            string? jeton = await this.GetAccessToken(essai > 0, annulation);
            using HttpRequestMessage msg = requete();
            msg.Headers.Authorization = new AuthenticationHeaderValue(StringResources.BEO(), jeton);
            HttpResponseMessage rep;
            try
            {
                rep = await AuthorizedStore.Http.SendAsync(msg, annulation);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !annulation.IsCancellationRequested)
            {
                throw new ProviderException(ErrorKind.Reseau, Translator.Translate(this.NomFournisseur + StringResources.bkz()));
            }

            // Only the first 401 is retried; a 401 on the second attempt is returned to the
            // caller.
            if (rep.StatusCode == HttpStatusCode.Unauthorized && essai == 0)
            {
                rep.Dispose();
                continue;
            }

            return rep;
        }
    }

    protected static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
}
