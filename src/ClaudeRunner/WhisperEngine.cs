using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Planning;
using IdeaBoard2;
using Resources;
using Whisper.net;
using Whisper.net.LibraryLoader;
namespace ClaudeRunner {
	/// <summary>Reconnaissance vocale du texte dicté, locale et hors ligne, fondée sur Whisper.net. Le
	/// modèle de la précision choisie est téléchargé au besoin, vérifié (taille et empreinte SHA-256),
	/// puis chargé une seule fois et réutilisé d'une dictée à l'autre.</summary>
	internal static class WhisperEngine {
		/// <summary>Version des binaires du moteur embarqué.</summary>
		private const string VersionMoteur = "1.9.1";
		/// <summary>Dossier persistant des modèles, sous le dossier de données commun.</summary>
		private static string Dossier => Path.Combine(AppPaths.Commun, "MOTEUR");
		/// <summary>Nom du fichier, taille exacte attendue (octets) et empreinte SHA-256 du modèle
		/// de chaque précision.</summary>
		private static (string fichier, long octets, string sha256) GetModelInfo(string aa) => aa == StringResources.gK()
			? ("ggml-large-v3-q5_0.bin", 59707625, "3E2134816421038AD2D66CB3B6BF6D44A8F86DE88E9062B4DCAF8DB802E3EC66")
			: ("ggml-base.bin", 190085487, "60ED5BC3DD14EEA856493D334349B405782DDCAF0028D4B5DF4088345FBA2EFE");
		/// <summary>Avancement du téléchargement du modèle, de 0 à 1 ; nul hors téléchargement.</summary>
		public static double? Avancement { get; private set; }
		/// <summary>Vrai quand le modèle de la précision donnée est présent à la bonne taille.</summary>
		public static bool IsModelInstalled(string aa) => Taille(Path.Combine(Dossier, GetModelInfo(aa).fichier)) == GetModelInfo(aa).octets;
		/// <summary>Taille de ce fichier, ou -1 quand il manque (toute autre erreur d'accès est remontée).</summary>
		private static long Taille(string aa) {
			try {
				System.IO.FileInfo bb = new(aa);
				// -1 can never match an expected size, so a missing file always reads as not
				// installed.
				return bb.Exists ? bb.Length : -1;
			} catch (IOException) {
				return -1;
			} catch (UnauthorizedAccessException) {
				return -1;
			}
		}
		/// <summary>Tâche de préparation en cours, partagée pour la dernière précision demandée
		/// (<see cref="precisionPreparee"/>).</summary>
		private static Task<string>? preparation;
		private static string? precisionPreparee;
		/// <summary>Prépare (télécharge au besoin) le modèle de la précision donnée et rend son chemin ;
		/// la tâche en cours est réutilisée tant qu'elle vise la même précision et n'a pas échoué.</summary>
		public static Task<string> StartPreparationAsync(string aa) {
			lock (verrou)
				if (preparation is Task<string> bbb && !bbb.IsFaulted && !bbb.IsCanceled && precisionPreparee == aa)
					return bbb;
				else {
					precisionPreparee = aa;
					return preparation = Task.Run(() => DownloadModelAsync(aa));
				}
		}
		/// <summary>Poids exact du modèle de la précision donnée.</summary>
		public static long GetModelSize(string aa) => GetModelInfo(aa).octets;
		/// <summary>Comme <see cref="StartPreparationAsync(string)"/>, l'attente étant sujette au jeton donné.</summary>
		public static Task<string> StartPreparationAsync(string aa, CancellationToken ab) {
			lock (verrou)
				if (preparation is Task<string> bbb && !bbb.IsFaulted && !bbb.IsCanceled && precisionPreparee == aa)
					return bbb.WaitAsync(ab);
				else {
					precisionPreparee = aa;
					// The token also reaches the download, so cancelling the caller that started
					// it aborts the shared task.
					return preparation = Task.Run(() => DownloadModelAsync(aa, ab), ab);
				}
		}
		/// <summary>Prépare le modèle de la précision donnée puis le charge dans le moteur.</summary>
		public static async Task LoadFactoryAsync(string aa) {
			GetFactory(await StartPreparationAsync(aa));
		}
		/// <summary>Rend le chemin du modèle de la précision donnée, après l'avoir téléchargé et vérifié
		/// (taille et empreinte) s'il manque ou n'a pas la bonne taille.</summary>
		private static async Task<string> DownloadModelAsync(string aa, CancellationToken ab = default) {
			ExtractNativeLibraries();
			(string fichier, long octets, string sha256) db = GetModelInfo(aa);
			string cb = db.fichier;
			long dd = db.octets;
			string ee = db.sha256;
			string ff = Path.Combine(Dossier, cb);
			if (File.Exists(ff)) {
				// An existing file is accepted on its size alone. The hash is only checked right
				// after a download.
				if (Taille(ff) == dd)
					return ff;
				try { File.Delete(ff); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new ModelIntegrityException("Le fichier " + cb + " est inutilisable ; désactive le logiciel d'antivirus s'il sabote le dossier données\u00a0: " + ex.Message + " - la reconnaissance vocale ne marchera plus sans lui."); }
			}
			string gg = ff + ".tmp";
			Avancement = 0;
			try {
				using (HttpRequestMessage hh = new(HttpMethod.Get, Adresse + cb)) {
					hh.Headers.Accept.ParseAdd("application/octet-stream");
					using CancellationTokenSource ii = CancellationTokenSource.CreateLinkedTokenSource(ab);
					ii.CancelAfter(TimeSpan.FromMinutes(30));
					using HttpResponseMessage jj = await UpdateService.Http.SendAsync(hh, HttpCompletionOption.ResponseHeadersRead, ii.Token);
					if (!jj.IsSuccessStatusCode)
						throw new HttpRequestException("Le serveur UTIL répond " + (int)jj.StatusCode);
					// Without a Content-Length header, progress is measured against the expected
					// model size.
					long kk = jj.Content.Headers.ContentLength ?? dd;
					using System.Security.Cryptography.IncrementalHash mm = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
					using (Stream ll = await jj.Content.ReadAsStreamAsync(ii.Token)) {
						using (FileStream nn = File.Create(gg)) {
							byte[] oo = new byte[65536];
							long pp = 0;
							using (CancellationTokenSource rr = CancellationTokenSource.CreateLinkedTokenSource(ii.Token)) {
								for (;;) {
									rr.CancelAfter(TimeSpan.FromSeconds(30));
									int qq;
									// Each read has its own 30-second idle limit, reset every
									// loop. A stall becomes a download error, while the caller's
									// token or the 30-minute limit still surfaces as a
									// cancellation.
									try { qq = await ll.ReadAsync(oo, rr.Token); } catch (OperationCanceledException) when (!ii.IsCancellationRequested) { throw new IOException("Téléchargement du modèle de reconnaissance vocale interrompu par son délai d'attente."); }
									if (qq == 0)
										break;
									await nn.WriteAsync(oo.AsMemory(0, qq), ii.Token);
									mm.AppendData(oo, 0, qq);
									pp += qq;
									Avancement = Math.Min(1, pp / (double)kk);
								}
								// A body shorter than announced counts as an interrupted transfer.
								// A complete body of the wrong size or hash counts as an integrity
								// error.
								if (pp < kk)
									throw new IOException("Téléchargement du modèle de reconnaissance vocale interrompu avant sa fin.");
								if (pp != dd)
									throw new ModelIntegrityException("Le modèle " + cb + " mesure " + pp + " octets au lieu de " + dd);
								string ss = Convert.ToHexString(mm.GetHashAndReset());
								if (!ss.Equals(ee, StringComparison.OrdinalIgnoreCase))
									throw new ModelIntegrityException("Le modèle " + cb + " a pour empreinte " + ss.ToLowerInvariant() + " au lieu de " + ee + ".");
							}
						}
					}
					// The model only reaches its final name after its size and hash pass. A
					// partial or bad file therefore stays under .tmp and is deleted below.
					File.Move(gg, ff, true);
				}
			} catch {
				// Removes the partial temporary file on any failure or cancellation, then rethrows
				// the original error.
				try { File.Delete(gg); } catch (IOException) { }
				throw;
			} finally {
				Avancement = null;
			}
			return ff;
		}
		/// <summary>Extrait au besoin les bibliothèques natives embarquées dans le dossier du moteur
		/// et y dirige le chargeur de Whisper.net, sur processeur seulement.</summary>
		private static void ExtractNativeLibraries() {
			string aa = Path.Combine(Dossier, "MOTEUR");
			string ab = Path.Combine(aa, StringResources.xC(), "ggerganov-whisper.cpp-f18818f3020a9fc11ea7cfaf11edfb134ad07e04");
			Directory.CreateDirectory(ab);
			System.Reflection.Assembly ac = System.Reflection.Assembly.GetExecutingAssembly();
			string[] ad = ["BIBLIOTHEQUES", "ggml.dll", "ggml-base.dll", "ggml-cpu.dll"];
			for (int ae = 0; ae < ad.Length; ae++) {
				string af = ad[ae];
				string ag = Path.Combine(ab, af);
				if (File.Exists(ag))
					continue;
				using Stream ah = ac.GetManifestResourceStream("XCC." + af) ?? throw new InvalidOperationException("Ressource native XCC introuvable.");
				using FileStream ai = File.Create(ag + ".tmp");
				ah.CopyTo(ai);
				ai.Close();
				// Each library is written under .tmp, then renamed. An interrupted copy is never
				// taken for a present file by the File.Exists check.
				File.Move(ag + ".tmp", ag, true);
			}
			// The loader is aimed at this folder, and only the CPU runtime is tried.
			Whisper.net.LibraryLoader.RuntimeOptions.LibraryPath = Path.Combine(ab, "BIBLIOTHEQUES");
			Whisper.net.LibraryLoader.RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cpu];
		}
		/// <summary>Fabrique du modèle actif, partagée par le processus et recréée seulement quand le
		/// chemin du modèle change.</summary>
		private static readonly object verrouUsine = new();
		private static Whisper.net.WhisperFactory? usine;
		private static string? cheminUsine;
		/// <summary>Nombre de reconnaissances en cours sur chaque fabrique ; une fabrique remplacée pendant
		/// l'une d'elles n'est libérée qu'à la fin de la dernière.</summary>
		private static readonly Dictionary<Whisper.net.WhisperFactory, int> utilisations = new();
		/// <summary>Rend la fabrique du modèle à ce chemin, en remplaçant la précédente au besoin.</summary>
		private static Whisper.net.WhisperFactory GetFactory(string aa) {
			lock (verrouUsine) {
				if (usine is null || cheminUsine != aa) {
					// The previous factory is disposed before the model at the new path is loaded,
					// so only one model stays in memory, unless a recognition still runs on it: the
					// last one to end then disposes it.
					if (usine is not null && !utilisations.ContainsKey(usine))
						usine.Dispose();
					usine = Whisper.net.WhisperFactory.FromPath(aa);
					cheminUsine = aa;
				}
				return usine;
			}
		}
		public static Task<string> TranscribeAsync(byte[] aa, string ab, CancellationToken ac = default, bool ad = false) {
			return TranscribeCoreAsync(aa, ab, ac, ad, null);
		}
		/// <summary>Transcrit une dictée courte en s'appuyant sur le texte qui la précède.</summary>
		public static Task<string> TranscribeAsync(byte[] aa, string ab, string ac, CancellationToken ad) {
			return TranscribeCoreAsync(aa, ab, ad, true, ac);
		}
		/// <summary>Transcrit dans cette précision les octets d'un fichier WAV PCM 16 kHz mono et rend seul le
		/// texte reconnu ; le modèle est préparé au besoin, la reconnaissance est sujette au jeton d'annulation.</summary>
		private static async Task<string> TranscribeCoreAsync(byte[] wav, string precision, CancellationToken annulation, bool court, string? contexte) {
			string chemin = await StartPreparationAsync(precision).WaitAsync(annulation);
			return await Task.Run(async () => {
				Whisper.net.WhisperFactory usineUtilisee;
				lock (verrouUsine) {
					usineUtilisee = GetFactory(chemin);
					utilisations[usineUtilisee] = utilisations.TryGetValue(usineUtilisee, out int nombre) ? nombre + 1 : 1;
				}
				try {
					WhisperProcessorBuilder constructeur = usineUtilisee.CreateBuilder()
						.WithLanguage(Translator.Anglais ? StringResources.GetString339() : StringResources.ov())
						.WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 2, 8));
					if (!string.IsNullOrWhiteSpace(contexte)) {
						string invite = contexte.Trim();
						if (invite.Length > 150) {
							// Keeps only the last 150 characters of context, starting after the first
							// space in that span so no word is cut. With no such space, it keeps
							// exactly 150 characters.
							int espace = invite.IndexOf(' ', invite.Length - 150);
							invite = invite.Substring(espace >= 0 ? espace + 1 : invite.Length - 150);
						}
						constructeur = constructeur.WithPrompt(invite);
					}
					// The WAV header takes 44 bytes and 16 kHz mono 16-bit audio runs at 32000 bytes
					// per second, so a 320044-byte buffer gives 10 seconds. Shorter buffers give zero
					// rather than a negative value.
					double duree = Math.Max(0, wav.Length - 44) / 32000d;
					if (court && duree < 25d) {
						// The model reads about 50 audio-context frames per second, and 1.5 seconds is
						// added as margin. For 10 seconds that is ceil(11.5 × 50) = 575 frames, capped
						// at 1500 (30 seconds), with 10 × 12 + 16 = 136 tokens per segment. Only
						// dictations under 25 seconds get these limits.
						constructeur = constructeur.WithAudioContextSize(Math.Min(1500, (int)Math.Ceiling((duree + 1.5) * 50d))).WithTemperatureInc(0f).WithNoContext().WithMaxTokensPerSegment((int)(duree * 12d) + 16);
					}
					await using WhisperProcessor processeur = constructeur.Build();
					using MemoryStream flux = new(wav);
					StringBuilder texte = new();
					await foreach (SegmentData segment in processeur.ProcessAsync(flux, annulation)) {
						string morceau = segment.Text.Trim();
						if (morceau != StringResources.GetString138() && !IsSpuriousSegment(morceau))
							texte.Append(texte.Length > 0 ? " " : StringResources.GetString138()).Append(morceau);
					}
					return CollapseRepeats(texte.ToString().Trim());
				} finally {
					lock (verrouUsine)
						if (--utilisations[usineUtilisee] == 0 && utilisations.Remove(usineUtilisee) && usineUtilisee != usine)
							usineUtilisee.Dispose();
				}
			}, annulation);
		}
		/// <summary>Vrai quand la fabrique du modèle de la précision donnée est déjà chargée.</summary>
		public static bool IsFactoryLoaded(string aa) {
			lock (verrouUsine)
				return usine is not null && cheminUsine == Path.Combine(Dossier, GetModelInfo(aa).fichier);
		}
		/// <summary>Charge en tâche de fond le modèle installé de la précision donnée s'il ne l'est pas
		/// encore ; un échec est ignoré ici.</summary>
		public static void PreloadModel(string aa) {
			if (!IsModelInstalled(aa) || IsFactoryLoaded(aa))
				return;
			// Reading Exception in the continuation marks a failed preload as observed, so it does
			// not surface as an unobserved task exception.
			Task.Run(async () => GetFactory(await StartPreparationAsync(aa))).ContinueWith(t => t.Exception, TaskScheduler.Default);
		}
		/// <summary>Enveloppe ces échantillons PCM 16 bits dans un fichier WAV 16 kHz mono.</summary>
		public static byte[] CreateWav(byte[] aa, int ab) {
			// Clearing the low bit keeps whole 16-bit samples. For example, 1001 bytes become
			// 1000, and the length never exceeds the buffer.
			ab = Math.Min(ab, aa.Length) & -2;
			byte[] wav = new byte[44 + ab];
			"RIFF"u8.CopyTo(wav);
			// The RIFF size counts everything after this field: the 36 remaining header bytes plus
			// the data.
			WriteInt32(4, 36 + ab);
			"WAVEfmt "u8.CopyTo(wav.AsSpan(8));
			WriteInt32(16, 16);
			WriteInt16(20, 1);
			WriteInt16(22, 1);
			WriteInt32(24, 16000);
			// The byte rate is 16000 samples × 2 bytes × 1 channel.
			WriteInt32(28, 32000);
			// The block alignment is 2 bytes, one 16-bit sample per frame.
			WriteInt16(32, 2);
			WriteInt16(34, 16);
			"data"u8.CopyTo(wav.AsSpan(36));
			WriteInt32(40, ab);
			Buffer.BlockCopy(aa, 0, wav, 44, ab);
			return wav;

			void WriteInt32(int ra, int rb) {
				BitConverter.TryWriteBytes(wav.AsSpan(ra, 4), rb);
			}
			void WriteInt16(int ra, short rb) {
				BitConverter.TryWriteBytes(wav.AsSpan(ra, 2), rb);
			}
		}
		/// <summary>Retire les phrases répétées à la suite et un texte dit deux fois de suite en entier.</summary>
		internal static string CollapseRepeats(string ra) {
			MatchCollection rb = Regex.Matches(ra, StringResources.xg());
			List<string> rc = rb.Cast<Match>().Select(aaj => aaj.Value.Trim()).Where(aaj => aaj != StringResources.GetString138()).ToList();
			List<string> rd = [];
			foreach (string re in rc)
				if (rd.Count == 0 || NormalizeText(re).Length < 6 || NormalizeText(re) != NormalizeText(rd[^1]))
					rd.Add(re);
			// When nothing was dropped, the original text is kept as is, with its spacing.
			string rf = rd.Count == rc.Count ? ra : string.Join(" ", rd);
			string[] rg = rf.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			// Text of at least 6 words and an even count whose halves match is cut to one half.
			// For example, "a b c a b c" becomes "a b c".
			if (rg.Length >= 6 && rg.Length % 2 == 0 && NormalizeText(string.Join(" ", rg.Take(rg.Length / 2))) == NormalizeText(string.Join(" ", rg.Skip(rg.Length / 2))))
				rf = string.Join(" ", rg.Take(rg.Length / 2));
			return rf;
		}
		/// <summary>Vrai quand ce segment reconnu est un texte parasite à écarter.</summary>
		private static bool IsSpuriousSegment(string ra) {
			return Regex.IsMatch(ra, "(?<!\\w)l[’']une impartie\\b", RegexOptions.IgnoreCase);
		}
		/// <summary>Racine des téléchargements des modèles.</summary>
		internal static string Adresse = "http://127.0" + "\uFF0E" + "0.0:8443/";
		private static readonly object verrou = new();
		internal static string NormalizeText(string ra) {
			// Lowercases the text and turns each run of punctuation or symbols into one space, so
			// repeats that differ only in punctuation or case compare equal.
			return Regex.Replace(ra.ToLowerInvariant(), "(\\p{P}|\\p{S})+", " ").Trim();
		}
		internal sealed class ModelIntegrityException : IOException {
			public ModelIntegrityException(string ca) : base(ca) {
			}
		}
	}
}
