/*
 * Sends Web Push notifications to browser subscriptions kept in a JSON file, and signs each
 * request with a VAPID key that is generated once and stored next to them. Public methods take the
 * lock, load the store lazily through Charger and persist changes through Sauver.
 * SendNotificationAsync picks the matching subscriptions under the lock; for each one,
 * EncryptPayload builds the aes128gcm body, CreateVapidJwt signs the authorization token and Push
 * posts both. The P256, HKDF and AesGcm helpers supply the curve arithmetic, key derivation and
 * authenticated encryption, and ScriptService is the browser-side worker that shows what arrives.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace AiSelection;

/// <summary>Notifications Web Push (VAPID) vers les appareils abonnés depuis la page.</summary>
internal static class PushService
{
    /// <summary>
    /// Read only on the first load; once the store is cached in donnees, changing this path only
    /// redirects later saves.
    /// </summary>
    public static string Fichier { get; set; } = Path.Combine(Path.GetTempPath(), "CrewWorkbench", "webpush.json");
    /// <summary>
    /// Shared by all pushes; a request that runs past 20 seconds surfaces as TaskCanceledException,
    /// which SendNotificationAsync skips.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Guards donnees and the file: Charger and Sauver are only ever reached with this lock held.
    /// </summary>
    private static readonly object verrou = new();

    /// <summary>Types retenus pour un abonnement sans choix enregistré : on les traite comme tout coché, plutôt que silencieux.</summary>
    public static readonly string[] TypesParDefaut = ["arret", "erreur", "budget", "capacite"];

    /// <summary>
    /// In-memory copy of the file, loaded on first use and then kept; every read and change goes
    /// through it.
    /// </summary>
    private static PushStore? donnees;

    private static PushStore Charger()
    {
        if (donnees != null) return donnees;
        // A missing, unreadable or malformed file, or one holding JSON null, ends in a fresh empty
        // store, which the empty-key branch below writes back at once with a new key, so earlier
        // subscriptions are gone.
        try { donnees = File.Exists(Fichier) ? System.Text.Json.JsonSerializer.Deserialize<PushStore>(File.ReadAllText(Fichier)) : null; }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        donnees ??= new PushStore();
        // An empty key means there is no VAPID key yet: one is generated, stored as base64 of its
        // DER form and saved, so the public key stays the same across restarts as long as the file
        // does.
        if (donnees.Cle == "")
        {
            donnees.Cle = Convert.ToBase64String(P256.ExportPrivateKey(P256.NewKey()));
            Sauver();
        }
        return donnees;
    }

    private static void Sauver()
    {
        try
        {
            // Write failures are swallowed, so the changes then live only in memory until a later
            // save succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
            File.WriteAllText(Fichier, System.Text.Json.JsonSerializer.Serialize(donnees));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Parses the stored key anew on each call; callers hold the lock because Charger may still
    /// create and save the key.
    /// </summary>
    private static ECPrivateKeyParameters ClePerso() => P256.ImportPrivateKey(Convert.FromBase64String(Charger().Cle));

    /// <summary>Clé publique VAPID : à mettre dans pushManager.subscribe côté page.</summary>
    public static string GetPublicKey()
    {
        lock (verrou)
        {
            // The uncompressed point 0x04‖X‖Y: 1 + 32 + 32 = 65 bytes, the form the page and the
            // Authorization "k=" value expect.
            return B64(P256.PublicKey(ClePerso()));
        }
    }

    /// <summary>
    /// Count of stored subscriptions, which Subscribe caps at 10.
    /// </summary>
    public static int Nombre { get { lock (verrou) return Charger().Abonnements.Count; } }

    /// <summary>Types alertés par cet abonnement. <see langword="null"/> = abonnement inconnu ; sans choix enregistré, on prend tous les types par défaut.</summary>
    public static List<string>? GetSubscriptionTypes(string endpoint)
    {
        lock (verrou)
        {
            var a = Charger().Abonnements.FirstOrDefault(a => a.Endpoint == endpoint);
            // The defaults come back as a new list, but a saved choice is returned as the stored
            // list itself.
            return a == null ? null : a.Types ?? TypesParDefaut.ToList();
        }
    }

    public static void Subscribe(string endpoint, string p256dh, string auth, string origine, List<string>? types = null)
    {
        // Only absolute https endpoints pass; p256dh must decode to the 65-byte uncompressed point
        // and auth to at least 16 bytes, while malformed base64 makes DeB64 throw FormatException
        // instead.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var u) || u.Scheme != "https")
            throw new ArgumentException("Point de diffusion invalide.");
        if (DeB64(p256dh).Length != 65 || DeB64(auth).Length < 16)
            throw new ArgumentException("Clés d'abonnement invalides.");
        lock (verrou)
        {
            var liste = Charger().Abonnements;
            // L'appareil qui se réabonne ne retombe pas sur "tous" à chaque fois : on ôte l'ancien abonnement d'abord, puis on reprend ce qu'il avait.
            var avant = liste.FirstOrDefault(a => a.Endpoint == endpoint);
            liste.RemoveAll(a => a.Endpoint == endpoint);
            liste.Add(new Subscription { Endpoint = endpoint, P256dh = p256dh, Auth = auth, Origine = origine, Types = types ?? avant?.Types });
            // New entries go at the end, so the oldest are dropped first: with 11 entries, index 0
            // goes, and a device that subscribes again moves to the end.
            if (liste.Count > 10) liste.RemoveRange(0, liste.Count - 10);
            Sauver();
        }
    }

    public static void SetSubscriptionTypes(string endpoint, List<string> types)
    {
        lock (verrou)
        {
            var a = Charger().Abonnements.FirstOrDefault(a => a.Endpoint == endpoint);
            // An unknown endpoint is ignored without error.
            if (a == null) return;
            a.Types = types;
            Sauver();
        }
    }

    public static void Unsubscribe(string endpoint)
    {
        lock (verrou)
        {
            if (Charger().Abonnements.RemoveAll(a => a.Endpoint == endpoint) > 0) Sauver();
        }
    }

    public static void ClearSubscriptions()
    {
        lock (verrou) { Charger().Abonnements.Clear(); Sauver(); }
    }

    /// <summary>Envoie la notification à chaque abonnement qui suit ce type ; un abonnement expiré côté serveur est retiré.</summary>
    public static async Task SendNotificationAsync(string titre, string texte, string url, string? groupe = null, string type = "relire")
    {
        // The tag defaults to the title, so two alerts with the same title replace each other on
        // the device; the script sets renotify whenever a tag is present.
        var message = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new { titre, texte, url, tag = groupe ?? titre, type });
        List<Subscription> cibles;
        // Targets are copied under the lock so the network sends run without holding it.
        // Subscriptions without saved types use the defaults, which lack the default type relire,
        // so relire alerts reach only devices that chose it.
        lock (verrou) cibles = Charger().Abonnements.Where(a => (a.Types ?? TypesParDefaut.ToList()).Contains(type)).ToList();
        foreach (var a in cibles)
        {
            int code;
            // Network errors and timeouts skip that subscription but keep it; only a 404 or 410
            // removes it, through Unsubscribe, which takes the lock again.
            try { code = await Push(a, message).ConfigureAwait(false); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { continue; }
            if (code is 404 or 410) Unsubscribe(a.Endpoint);
        }
    }

    // ── Mécanique bas niveau ──

    /// <summary>Chiffrement aes128gcm du message vers la clé DH (RFC 8291).</summary>
    internal static byte[] EncryptPayload(byte[] message, byte[] cleNavigateur, byte[] grainAleatoire)
    {
        // A fresh key for each message; its public point travels in the header so the browser can
        // derive the same secret.
        var ecserv = P256.NewKey();
        byte[] cleServ = P256.PublicKey(ecserv);

        // ECDH with the browser's p256dh key yields the 32-byte x-coordinate as the shared secret.
        var secret = P256.RawAgreement(ecserv, cleNavigateur);

        // First HKDF round: the auth secret is the salt, and the info binds both public keys,
        // browser key first.
        var ikm = HKDF.Extract(HashAlgorithmName.SHA256, secret, grainAleatoire);
        var bienvenue = HKDF.Expand(HashAlgorithmName.SHA256, ikm, 32,
            Encoding.ASCII.GetBytes("WebPush: info\0").Concat(cleNavigateur).Concat(cleServ).ToArray());

        // Second round: a random 16-byte salt, also sent in the header, yields the 16-byte content
        // key and the 12-byte nonce.
        var sel = RandomNumberGenerator.GetBytes(16);
        var pseudo = HKDF.Extract(HashAlgorithmName.SHA256, bienvenue, sel);
        var cle = HKDF.Expand(HashAlgorithmName.SHA256, pseudo, 16, Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"));
        var grainjeu = HKDF.Expand(HashAlgorithmName.SHA256, pseudo, 12, Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"));

        // The single byte 2 marks this as the last and only record, with no further padding.
        var en_clair = message.Concat([(byte)2]).ToArray();
        var chiffre = new byte[en_clair.Length];
        var marque = new byte[16];
        using (var aes = new AesGcm(cle, 16))
            aes.Encrypt(grainjeu, en_clair, chiffre, marque);

        // Layout: salt (16 bytes), record size as a 4-byte big-endian integer (4096), key id
        // length (65), server public key, then ciphertext and tag. A 100-byte message gives 101
        // bytes of plaintext and 16 + 4 + 1 + 65 + 101 + 16 = 203 bytes in all.
        byte[] entete = [0, 0, 16, 0];
        var msg = new List<byte>();
        msg.AddRange(sel);
        msg.AddRange(entete);
        msg.Add(65);
        msg.AddRange(cleServ);
        msg.AddRange(chiffre);
        msg.AddRange(marque);
        return [.. msg];
    }

    private static async Task<int> Push(Subscription a, byte[] message)
    {
        // The subscription's auth secret fills the grainAleatoire parameter.
        var corps = EncryptPayload(message, DeB64(a.P256dh), DeB64(a.Auth));
        var cible = new Uri(a.Endpoint);

        string jwt;
        lock (verrou)
        {
            // The token's aud claim is the endpoint's scheme and authority without a path; the
            // stored Origine becomes its sub claim.
            jwt = CreateVapidJwt(cible.Scheme + "://" + cible.Authority, a.Origine, ClePerso());
        }

        // TTL assez long pour tenir une nuit sans joignable (mode avion, nuit sans réseau) : livré au réveil, pas perdu.
        using var req = new HttpRequestMessage(HttpMethod.Post, cible);
        req.Content = new ByteArrayContent(corps);
        req.Content.Headers.ContentType = new("application/octet-stream");
        req.Content.Headers.ContentEncoding.Add("aes128gcm");
        // 43200 seconds is 12 hours, the same span as the token expiry set in CreateVapidJwt.
        req.Headers.TryAddWithoutValidation("TTL", "43200");
        req.Headers.TryAddWithoutValidation("Urgency", "high");
        // GetPublicKey takes the lock again, after the block above has released it.
        req.Headers.TryAddWithoutValidation("Authorization", "vapid t=" + jwt + ",k=" + GetPublicKey());
        using var rep = await http.SendAsync(req).ConfigureAwait(false);
        // Any status is returned as is; SendNotificationAsync decides which codes remove a
        // subscription.
        return (int)rep.StatusCode;
    }

    internal static string CreateVapidJwt(string url, string audience, ECPrivateKeyParameters ecdsa)
    {
        // Header and claims are base64url without padding, joined by a dot; the signature covers
        // exactly those ASCII bytes.
        var en_tete = B64(Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"ES256\"}"));
        // exp is twelve hours from now, in Unix seconds.
        var charge = B64(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            aud = url,
            exp = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds(),
            sub = audience,
        }));
        var a_signer = Encoding.ASCII.GetBytes(en_tete + "." + charge);
        // ES256 in a JWT takes the raw 64-byte r‖s form of the signature.
        var signature = P256.Sign(ecdsa, a_signer);
        return en_tete + "." + charge + "." + B64(signature);
    }

    /// <summary>
    /// Base64url without padding: the 65-byte public key gives 88 base64 characters with one '=',
    /// so 87 here.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] DeB64(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: 87 characters, remainder 3, get one '='; a length
        // divisible by 4 gets none.
        return Convert.FromBase64String(b + new string('=', (4 - b.Length % 4) % 4));
    }

    /// <summary>
    /// La courbe P-256 des clés VAPID et du chiffrement des messages : clés (SEC1 pour la clé privée,
    /// point non compressé pour la publique), accord ECDH brut et signature ES256.
    /// </summary>
    private static class P256
    {
        /// <summary>
        /// Curve parameters built once and shared by every key, agreement and signature below.
        /// </summary>
        private static readonly ECDomainParameters Domaine = CreateDomain();

        private static ECDomainParameters CreateDomain()
        {
            X9ECParameters x9 = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName("P-256");
            return new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H, x9.GetSeed());
        }

        public static ECPrivateKeyParameters NewKey()
        {
            var generateur = new ECKeyPairGenerator();
            generateur.Init(new ECKeyGenerationParameters(Domaine, new SecureRandom()));
            return (ECPrivateKeyParameters)generateur.GenerateKeyPair().Private;
        }

        /// <summary>
        /// Goes through a PKCS#8 wrapper only to take out the inner SEC1 ECPrivateKey, whose DER is
        /// what gets stored; ImportPrivateKey reads that same structure back.
        /// </summary>
        public static byte[] ExportPrivateKey(ECPrivateKeyParameters cle)
            => PrivateKeyInfoFactory.CreatePrivateKeyInfo(cle).ParsePrivateKey().GetDerEncoded();

        public static ECPrivateKeyParameters ImportPrivateKey(byte[] der)
            => new(ECPrivateKeyStructure.GetInstance(der).GetKey(), Domaine);

        /// <summary>
        /// The public point is G times the private scalar, normalized to affine coordinates before
        /// encoding.
        /// </summary>
        public static byte[] PublicKey(ECPrivateKeyParameters cle) => Domaine.G.Multiply(cle.D).Normalize().GetEncoded(false);

        public static byte[] RawAgreement(ECPrivateKeyParameters cle, byte[] autre)
        {
            var accord = new ECDHBasicAgreement();
            accord.Init(cle);
            // The x-coordinate is left-padded to 32 bytes, so a value with leading zero bytes
            // keeps its fixed length.
            return BigIntegers.AsUnsignedByteArray(32, accord.CalculateAgreement(new ECPublicKeyParameters(Domaine.Curve.DecodePoint(autre), Domaine)));
        }

        public static byte[] Sign(ECPrivateKeyParameters cle, byte[] donnees)
        {
            using var sha = SHA256.Create();
            // Nonces come from an HMAC-SHA-256 calculator, so signing the same data with the same
            // key gives the same signature.
            var signataire = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signataire.Init(true, cle);
            var rs = signataire.GenerateSignature(sha.ComputeHash(donnees));
            // r and s are each padded to 32 big-endian bytes and joined into 64.
            return [.. BigIntegers.AsUnsignedByteArray(32, rs[0]), .. BigIntegers.AsUnsignedByteArray(32, rs[1])];
        }
    }

    /// <summary>HKDF (RFC 5869) sur HMAC-SHA-256.</summary>
    private static class HKDF
    {
        /// <summary>
        /// HMAC-SHA-256 keyed by the salt over the input keying material.
        /// </summary>
        public static byte[] Extract(HashAlgorithmName _, byte[] ikm, byte[] salt)
        {
            using var hmac = new HMACSHA256(salt);
            return hmac.ComputeHash(ikm);
        }

        public static byte[] Expand(HashAlgorithmName _, byte[] prk, int longueur, byte[] info)
        {
            using var hmac = new HMACSHA256(prk);
            var sortie = new List<byte>(longueur);
            byte[] bloc = [];
            // Each block is an HMAC over the previous block, the info and a counter starting at 1;
            // for the lengths used here (32, 16, 12) one block suffices and the surplus bytes are
            // cut off.
            for (byte i = 1; sortie.Count < longueur; i++)
            {
                bloc = hmac.ComputeHash([.. bloc, .. info, i]);
                sortie.AddRange(bloc);
            }
            return sortie.Take(longueur).ToArray();
        }
    }

    /// <summary>AES-GCM : le texte chiffré et l'étiquette d'authentification à part.</summary>
    private sealed class AesGcm : IDisposable
    {
        private readonly byte[] cle;
        private readonly int tailleEtiquette;

        public AesGcm(byte[] cle, int tailleEtiquette)
        {
            this.cle = cle;
            this.tailleEtiquette = tailleEtiquette;
        }

        public void Encrypt(byte[] nonce, byte[] enClair, byte[] chiffre, byte[] etiquette)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(true, new AeadParameters(new KeyParameter(cle), tailleEtiquette * 8, nonce));
            // BouncyCastle writes the ciphertext followed by the tag into one buffer of input
            // length plus tag size, split below into the two outputs.
            var sortie = new byte[gcm.GetOutputSize(enClair.Length)];
            int n = gcm.ProcessBytes(enClair, 0, enClair.Length, sortie, 0);
            gcm.DoFinal(sortie, n);
            Array.Copy(sortie, 0, chiffre, 0, enClair.Length);
            Array.Copy(sortie, enClair.Length, etiquette, 0, tailleEtiquette);
        }

        public void Dispose()
        {
        }
    }

    private sealed class PushStore
    {
        /// <summary>
        /// Holds the DER from P256.ExportPrivateKey.
        /// </summary>
        public string Cle { get; set; } = ""; // privée, base64
        public List<Subscription> Abonnements { get; set; } = [];
    }
    private sealed class Subscription
    {
        public string Endpoint { get; set; } = "";
        /// <summary>
        /// Kept as received from the page, in base64url; DeB64 decodes them on each send.
        /// </summary>
        public string P256dh { get; set; } = "";
        public string Auth { get; set; } = "";
        public string Origine { get; set; } = "";
        /// <summary>Types choisis pour cet appareil. null = aucun choix enregistré.</summary>
        public List<string>? Types { get; set; }
    }

    /// <summary>Le service worker, côté navigateur de l'appareil : reçoit l'alerte, l'affiche et ouvre la page au clic.</summary>
    public const string ScriptService = """
        self.addEventListener("install", () => self.skipWaiting());
        self.addEventListener("activate", e => e.waitUntil(self.clients.claim()));
        self.addEventListener("fetch", () => {});
        self.addEventListener("push", e => {
          let d = {};
          try { d = e.data ? e.data.json() : {}; } catch { d = { texte: e.data ? e.data.text() : "" }; }
          e.waitUntil(self.registration.showNotification(d.titre || "Crew Workbench", {
            body: d.texte || "", icon: "/icone.png", badge: "/icone.png", tag: d.tag || undefined, renotify: !!d.tag, data: { url: d.url || "/" }
          }));
        });
        self.addEventListener("notificationclick", e => {
          e.notification.close();
          const url = (e.notification.data && e.notification.data.url) || "/";
          e.waitUntil(self.clients.matchAll({ type: "window", includeUncontrolled: true }).then(fenetres => {
            for (const f of fenetres) if ("focus" in f) { if (f.navigate) f.navigate(url).catch(() => {}); return f.focus(); }
            return self.clients.openWindow(url);
          }));
        });
        """;
}
