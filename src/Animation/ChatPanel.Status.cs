/*
 * Drives the chat panel's turn flow and its status display. UpdateStatusView moves the
 * conversation between the Ecoute, Reflexion, Reponse and Pret steps based on dictation and
 * speech-player flags, pushes changed settings into speech and dictation, and then renders the
 * status label, microphone button, orb and action buttons. The search methods share one
 * CancellationTokenSource in rechercheEnCours and a ProgressEstimator tracked by jauge. A watchdog
 * compares a turn-signal timestamp against BlocageMax. SendQuestion speaks an acknowledgement
 * first and then runs the request through RunRequest. StartReading reuses or opens a speech
 * session and marshals its completion back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Animation;

internal sealed partial class ChatPanel : Panel
{

	private static readonly TimeSpan DelaiRetrait = TimeSpan.FromSeconds(8.0);

	private static readonly TimeSpan DureeMaj = TimeSpan.FromSeconds(4.0);

	/// <summary>
	/// Stall limit while thinking: CheckWatchdog calls HandleReflectionTimeout once no turn signal
	/// has been recorded for longer than this. Search progress counts as liveness only if it
	/// advanced within this same span.
	/// </summary>
	internal static TimeSpan BlocageMax = TimeSpan.FromSeconds(60.0);

	/// <summary>
	/// Only its seconds appear here, written into the timeout report raised when playback is
	/// stopped at the Reponse step.
	/// </summary>
	internal static TimeSpan SilenceMax = TimeSpan.FromSeconds(15.0);

	/// <summary>
	/// Grace period after the request task completes before the Reflexion step is forced back to
	/// Pret.
	/// </summary>
	internal static TimeSpan ReflexionMax = TimeSpan.FromSeconds(3.0);

	internal static TimeSpan FermetureAnnonce = TimeSpan.FromSeconds(1.4);

	/// <summary>
	/// Per-channel blend of two thirds red and one third discreet text colour. For example, red
	/// R=240 and text R=150 give (480+150)/3 = 210.
	/// </summary>
	private static readonly Color CouleurVeille = Color.FromArgb((Palette2.Rouge.R * 2 + Palette2.TexteDiscret.R) / 3, (Palette2.Rouge.G * 2 + Palette2.TexteDiscret.G) / 3, (Palette2.Rouge.B * 2 + Palette2.TexteDiscret.B) / 3);

	/// <summary>
	/// Advances the step state machine and redraws every status element from the current state.
	/// OnReadingFinished calls it again when a speech session ends.
	/// </summary>
	private void UpdateStatusView()
	{
		// When hidden or disposed, it only stops the rest watch, so nothing is advanced or drawn.
		if (base.IsDisposed || !base.Visible)
		{
			StopRestWatch();
			return;
		}
		RefreshHeaderLabel();
		CheckWatchdog();
		// Reads enRoute once so the completion check and the exception read use the same task.
		Task task = enRoute;
		if (etape == ChatState.Reflexion && task != null && task.IsCompleted)
		{
			// The first pass after completion stamps the time. Only after ReflexionMax has elapsed
			// is the step forced to Pret, the current line closed, the reading session completed,
			// and any fault reported with an error message added.
			routeFinieLe ??= DateTime.Now;
			if (DateTime.Now - routeFinieLe > ReflexionMax)
			{
				routeFinieLe = null;
				etape = ChatState.Pret;
				fil.SetCurrentLine(null);
				lectureTour?.Complete();
				Exception ex = task.Exception?.GetBaseException();
				if (ex != null)
				{
					ErrorReporter.Report(ex, true);
					AddMessage(StringResources.GetString715(), Translator.Translate(StringResources.GetString734()), null);
				}
			}
		}
		else
		{
			// Any other state clears the stamp, so a later completion starts a fresh window.
			routeFinieLe = null;
		}
		fil.Reflechit = etape == ChatState.Reflexion;
		// Dot count cycles 0 to 3 every 350 ms. At tick 1750, 1750/350 = 5 and 5 % 4 = 1 dot.
		string points = new string('.', (int)(Environment.TickCount64 / 350 % 4));
		switch (etape)
		{
		case ChatState.Ecoute:
			// ecouteVue records that dictation actually ran, so the step returns to Pret only
			// after recording or processing stops, not before it has started.
			if (Dictation.EnEnregistrement || Dictation.EnTraitement)
			{
				ecouteVue = true;
			}
			else if (ecouteVue)
			{
				etape = ChatState.Pret;
				if (Dictation.TraitementAnnule)
				{
					resteCoupe = null;
					fil.Provisoire = null;
					avis = Translator.Translate(StringResources.GetString735());
					avisLe = DateTime.Now;
				}
				else
				{
					List<string> reste = resteCoupe;
					resteCoupe = null;
					// Leftover reading text is resumed when dictation was discarded, cut with no
					// voice, or left the input empty. The list is taken and cleared first, so it
					// is used at most once.
					if (reste != null && reste.Count > 0 && (Dictation.DernierEcarte != null || Dictation.CoupeSansVoix || saisie.Text.Trim() == StringResources.GetString138()))
					{
						fil.Provisoire = null;
						voixCoupee = false;
						StartReading(string.Join(StringResources.GetString197(), reste), AppSettings.LoadSettings());
					}
					else if (Dictation.HesitationEcartee)
					{
						fil.Provisoire = null;
						avis = Translator.Translate(StringResources.GetString736());
						avisLe = DateTime.Now;
						// In instant mode, a discarded hesitation restarts listening straight
						// away.
						if (instantanee.Checked && !coupe)
						{
							ProcessVoiceAsync(null);
						}
					}
					else if (Dictation.DernierEcarte != null || Dictation.CoupeSansVoix)
					{
						fil.Provisoire = null;
						bool surveille = ShouldWatchRest(AppSettings.LoadSettings());
						// Four notices, chosen by whether the cut had no voice and whether the
						// rest watch applies under current settings.
						avis = (Dictation.CoupeSansVoix ? (surveille ? Translator.Translate(StringResources.GetString740()) : Translator.Translate(StringResources.GetString739())) : (surveille ? Translator.Translate(StringResources.GetString738()) : Translator.Translate(StringResources.GetString737())));
						avisLe = DateTime.Now;
					}
					else
					{
						// In instant mode, typed text is submitted directly. The break leaves the
						// switch, skipping the refocus below.
						if (instantanee.Checked && !coupe)
						{
							string saisi = saisie.Text.Trim();
							if (saisi != null && saisi.Length > 0)
							{
								SubmitTextAsync(saisi);
								break;
							}
						}
						fil.Provisoire = null;
						saisie.Focus();
					}
				}
			}
			break;
		case ChatState.Reponse:
			// verifieEuh keeps the step treated as speaking even when the player reports nothing.
			if (verifieEuh || (SpeechPlayer.EnLecture && !IsReadingSilent()))
			{
				lectureVue = true;
			}
			else
			{
				// Still playing but judged silent, so a non-fatal timeout is reported and speech
				// is stopped before falling through to Pret.
				if (SpeechPlayer.EnLecture)
				{
					string message = StringResources.GetString741() + SilenceMax.TotalSeconds.ToString(StringResources.GetString236()) + StringResources.GetString742();
					ErrorReporter.Report(new TimeoutException(message), false);
					SpeechPlayer.StopSpeech();
				}
				else if (!lectureVue)
				{
					SpeechPlayer.SpeechSession session = lectureTour;
					if (session != null && session.Active && DateTime.Now - lectureDemandee < TimeSpan.FromSeconds(20.0))
					{
						break;
					}
				}
				StopVoiceWatch();
				etape = ChatState.Pret;
				// With a close requested and no reply pending, CheckClosing runs and instant
				// relistening is skipped.
				if (fermerApres && reponsePrete == null)
				{
					CheckClosing();
					break;
				}
				fermerApres = false;
				// Instant mode either signals Dictation.Jalon when a session is active or starts
				// listening again.
				if (instantanee.Checked && !coupe && !veilleSeule && reponsePrete == null)
				{
					if (IsActiveSession())
					{
						Dictation.Jalon?.Invoke(StringResources.GetString743());
					}
					else
					{
						ProcessVoiceAsync(null);
					}
				}
			}
			break;
		}
		if (reponsePrete != null)
		{
			// To deliver a pending reply, an idle recording (no voice yet, empty input) is stopped
			// so the step can reach Pret.
			if (etape == ChatState.Ecoute && Dictation.EnEnregistrement && !Dictation.VoixEnCours && saisie.Text.Trim() == StringResources.GetString138())
			{
				Dictation.StopRecording2();
				etape = ChatState.Pret;
			}
			if (etape == ChatState.Pret)
			{
				DeliverReadyReply();
			}
		}
		// Settings are reloaded every pass. Speed, delay and volume are pushed only when they
		// differ from the last value applied, and volume is deferred while the settings slider is
		// being dragged.
		AppSettings reglages = AppSettings.LoadSettings();
		if (etape == ChatState.Pret)
		{
			bool instant = reglages.ConversationInstantanee;
			if (instantanee.Checked != instant)
			{
				instantanee.Checked = instant;
			}
		}
		if (reglages.ConversationVitesse != vitesseVue)
		{
			vitesseVue = reglages.ConversationVitesse;
			SpeechPlayer.SetVoice(reglages.ConversationVitesse);
		}
		if (reglages.ConversationDelai != delaiVu)
		{
			delaiVu = reglages.ConversationDelai;
			Dictation.SetConversationDelay(reglages.ConversationDelai);
		}
		if (reglages.ConversationVolume != volumeVu)
		{
			SettingsPanel panneau = panneauReglages;
			if (panneau == null || !panneau.Glisser)
			{
				volumeVu = reglages.ConversationVolume;
				SpeechPlayer.SetVolume(reglages.ConversationVolume);
			}
		}
		UpdateTooltips(reglages);
		panneauReglages?.LoadSettings(reglages, instantanee.Checked);
		UpdateRestWatch(reglages);
		// Notices stay visible for 5 s, and only at Pret.
		bool avisRecent = etape == ChatState.Pret && DateTime.Now - avisLe < TimeSpan.FromSeconds(5.0);
		bool veilleActive = reglages.ConversationVeille && reglages.DicteeMoteur != StringResources.GetString670();
		bool coupeEnVeille = etape == ChatState.Pret && coupe && (instantanee.Checked || veilleActive);
		SpeechRecorder repos = veilleRepos;
		// A low-voice mark from the rest recorder counts for 4000 ms after it was set.
		bool voixFaible = repos != null && repos.FaibleLe > 0 && Environment.TickCount64 - repos.FaibleLe < 4000;
		string suffixeVeille = ((!veilleActive) ? StringResources.GetString138() : (StringResources.GetString314() + Translator.Translate((veilleVoix != null) ? StringResources.GetString745() : StringResources.GetString744())));
		// The cleared-conversation notice lasts 6 s, after which effacee is dropped.
		bool effaceeRecente = effacee != null && DateTime.Now - effaceeLe < TimeSpan.FromSeconds(6.0);
		if (!effaceeRecente)
		{
			effacee = null;
		}
		// The hesitation label shows for 2.5 s after either the dictation mark or the matching
		// notice.
		bool hesitation = DateTime.Now - Dictation.HesitationLe < TimeSpan.FromSeconds(2.5) || (DateTime.Now - avisLe < TimeSpan.FromSeconds(2.5) && avis == Translator.Translate(StringResources.GetString736()));
		bool enPause = IsReadingPaused();
		bool transcription = etape == ChatState.Ecoute && Dictation.EnTraitement;
		if (!transcription)
		{
			transcriptionVue = null;
		}
		else
		{
			transcriptionVue ??= DateTime.Now;
		}
		bool reflexion = etape == ChatState.Reflexion && !enPause;
		TimeSpan duree = (reflexion ? (DateTime.Now - reflexionDepuis) : (transcription ? (DateTime.Now - transcriptionVue.Value) : TimeSpan.Zero));
		// Elapsed time is shown after 0 s when thinking with a search, 3 s when thinking without
		// one, and 2 s when transcribing. For example, 4.2 s of thinking without a search shows
		// the duration.
		bool longue = duree > TimeSpan.FromSeconds((reflexion ? (recherche ? 0 : 3) : 2L));
		bool attente = IsWaitingForUser();
		string dureeTexte = ((!longue) ? StringResources.GetString138() : (StringResources.GetString197() + duree.TotalSeconds.ToString(StringResources.GetString236()) + StringResources.GetString746() + Translator.Translate(reflexion ? StringResources.GetString748() : StringResources.GetString747())));
		string suffixeMode = ((veilleRepos != null) ? (StringResources.GetString314() + Translator.Translate(StringResources.GetString731())) : (instantanee.Checked && !coupe) ? (StringResources.GetString314() + Translator.Translate(StringResources.GetString749())) : StringResources.GetString138());
		(string Texte, Color Couleur)? statut = null;
		switch (etape)
		{
		case ChatState.Ecoute:
			if (Dictation.EnTraitement && WhisperEngine.Avancement is double avancement)
			{
				statut = (Translator.Translate(StringResources.GetString750()) + StringResources.GetString197() + avancement.ToString(StringResources.GetString751()) + (longue ? (StringResources.GetString314() + Translator.Translate(StringResources.GetString747())) : StringResources.GetString138()), Palette2.Bleu);
			}
			else if (Dictation.EnTraitement)
			{
				statut = (Translator.Translate(StringResources.GetString752()) + points + dureeTexte, Palette2.Bleu);
			}
			else if (Dictation.EnEnregistrement && hesitation)
			{
				statut = (Translator.Translate(StringResources.GetString753()), Palette2.Rouge);
			}
			else if (Dictation.EnEnregistrement)
			{
				statut = (Translator.Translate(StringResources.GetString754()), Palette2.Rouge);
			}
			break;
		case ChatState.Reflexion:
			if (enPause)
			{
				statut = (Translator.Translate(StringResources.GetString755()) + suffixeVeille, Palette2.Vert);
			}
			else if (recherche)
			{
				statut = (Translator.Translate(StringResources.GetString756()) + points + dureeTexte + suffixeMode, Palette2.Bleu);
			}
			else
			{
				statut = (Translator.Translate(StringResources.GetString757()) + points + dureeTexte + suffixeMode, Palette2.Bleu);
			}
			break;
		case ChatState.Reponse:
			statut = (Translator.Translate(StringResources.GetString755()) + suffixeVeille, Palette2.Vert);
			break;
		}
		if (statut == null)
		{
			if (fermetureLe.HasValue)
			{
				statut = (Translator.Translate(StringResources.GetString758()), Palette2.Bleu);
			}
			else if (effaceeRecente)
			{
				statut = (Translator.Translate(StringResources.GetString759()), Palette2.Orange);
			}
			else if (avisRecent)
			{
				statut = (avis, Palette2.Orange);
			}
			else if (attente)
			{
				statut = (Translator.Translate(StringResources.GetString760()) + StringResources.GetString314() + (DateTime.Now - rechercheDepuis).TotalSeconds.ToString(StringResources.GetString236()) + StringResources.GetString746() + Translator.Translate(StringResources.GetString748()) + suffixeMode, Palette2.Bleu);
			}
			else if (voixFaible)
			{
				statut = (Translator.Translate(StringResources.GetString761()), CouleurVeille);
			}
			else if (veilleRepos != null && saisie.Text.Trim() != StringResources.GetString138() && !instantanee.Checked)
			{
				statut = (Translator.Translate(StringResources.GetString762()), CouleurVeille);
			}
			else if (veilleRepos != null)
			{
				statut = (Translator.Translate(StringResources.GetString763()), CouleurVeille);
			}
			else if (coupeEnVeille && saisie.Text.Trim() != StringResources.GetString138())
			{
				statut = (Translator.Translate(StringResources.GetString764()), Palette2.TexteDiscret);
			}
			else if (coupeEnVeille)
			{
				statut = (Translator.Translate(StringResources.GetString765()), Palette2.TexteDiscret);
			}
			else if (saisie.Text.Trim() != StringResources.GetString138() && !instantanee.Checked)
			{
				statut = (Translator.Translate(StringResources.GetString766()), Palette2.TexteDiscret);
			}
			else if (veilleActive && EnAttente != null)
			{
				statut = (Translator.Translate(StringResources.GetString767()), Palette2.TexteDiscret);
			}
			else
			{
				statut = ((AppSettings.LoadSettings().DicteeMoteur == StringResources.GetString670()) ? Translator.Translate(StringResources.GetString769()) : Translator.Translate(StringResources.GetString768()), Palette2.TexteDiscret);
			}
		}
		var (libelle, couleur) = statut.Value;
		// Text is assigned only on change to avoid needless relayout. The hand cursor marks the
		// states whose label reacts to a click.
		if (etat.Text != libelle)
		{
			etat.Text = libelle;
		}
		etat.ForeColor = couleur;
		etat.Cursor = (effaceeRecente | reflexion | transcription | attente) ? Cursors.Hand : Cursors.Default;
		Color fond;
		// The button background is a third of red while recording, a third of green while
		// speaking, and the block background otherwise.
		if (etape == ChatState.Ecoute && Dictation.EnEnregistrement)
		{
			fond = Color.FromArgb(Palette2.Rouge.R / 3, Palette2.Rouge.G / 3, Palette2.Rouge.B / 3);
		}
		else if (etape == ChatState.Reponse || (etape == ChatState.Reflexion && enPause))
		{
			fond = Color.FromArgb(Palette2.Vert.R / 3, Palette2.Vert.G / 3, Palette2.Vert.B / 3);
		}
		else
		{
			fond = Palette2.FondBloc;
		}
		if (micro.BackColor != fond)
		{
			micro.BackColor = fond;
		}
		bool parle = etape == ChatState.Reponse || (etape == ChatState.Reflexion && enPause);
		// The button text switches whenever something is in progress, so the same button can stop
		// it.
		string texteMicro = ((parle || etape == ChatState.Reflexion || (etape == ChatState.Ecoute && (Dictation.EnEnregistrement || Dictation.EnTraitement))) ? StringResources.GetString770() : StringResources.GetString649());
		if (micro.Text != texteMicro)
		{
			micro.Text = texteMicro;
		}
		if (!micro.Enabled)
		{
			micro.Enabled = true;
		}
		string aide = GetStatusText();
		if (aide != aideMicro)
		{
			aideMicro = aide;
			bulles.SetToolTip(micro, aide);
		}
		// The voice watch is stopped when playback has ended, except during Ecoute or Reponse,
		// while verifieEuh holds, or while closing.
		bool arreterVeille = !SpeechPlayer.EnLecture && veilleVoix != null;
		if (arreterVeille && (etape == ChatState.Ecoute || etape == ChatState.Reponse))
		{
			arreterVeille = false;
		}
		if (arreterVeille && !verifieEuh && !fermetureLe.HasValue)
		{
			StopVoiceWatch();
		}
		CheckVoiceTimeout();
		AssistantOrb.OrbState orb;
		// Orb priority: transcription, recording, speaking, rest watch, thinking, then background
		// search or rest.
		if (etape == ChatState.Ecoute && Dictation.EnTraitement)
		{
			orb = AssistantOrb.OrbState.Reflexion;
		}
		else if (etape == ChatState.Ecoute && Dictation.EnEnregistrement)
		{
			orb = AssistantOrb.OrbState.Ecoute;
		}
		else if (parle)
		{
			orb = AssistantOrb.OrbState.Parole;
		}
		else if (veilleRepos != null)
		{
			orb = AssistantOrb.OrbState.Veille;
		}
		else if (etape == ChatState.Reflexion)
		{
			orb = AssistantOrb.OrbState.Reflexion;
		}
		else
		{
			orb = IsSearchRunning() ? AssistantOrb.OrbState.Reflexion : AssistantOrb.OrbState.Repos;
		}
		temoin.EtatActuel = orb;
		// Clearing, task and send buttons are disabled only while a request is in flight.
		bool libre = etape != ChatState.Reflexion;
		effacer.Enabled = libre;
		refuserTache.Enabled = libre;
		lancerTache.Enabled = libre;
		envoyer.Enabled = libre;
	}

	/// <summary>
	/// Cancels any earlier search, stores the new token source before starting, and seeds the
	/// estimator with cached average durations. RunSearchAsync is started without being awaited.
	/// </summary>
	private void BeginSearch(string quoi, string preliminaire)
	{
		CancelSearch();
		CancellationTokenSource arret = (rechercheEnCours = new CancellationTokenSource());
		rechercheDepuis = DateTime.Now;
		ProgressEstimator progression = new ProgressEstimator(ResearchCache.LoadAverageDurations(), rechercheDepuis);
		jauge.Track(progression);
		fil.ScrollToBottom();
		RunSearchAsync(quoi, preliminaire, arret, progression);
	}

	/// <summary>
	/// Clears the field before cancelling, so IsSearchRunning already reads false. Returns whether
	/// a search was actually running.
	/// </summary>
	private bool CancelSearch()
	{
		CancellationTokenSource arret = rechercheEnCours;
		if (arret == null)
		{
			return false;
		}
		rechercheEnCours = null;
		jauge.Suivie?.Abandon();
		arret.Cancel();
		return true;
	}

	private void CancelAndReport()
	{
		// Reports and speaks the cancellation only if something was cancelled. It is spoken only
		// at Pret, so an ongoing turn is not interrupted.
		if (CancelSearch())
		{
			string texte = Translator.Translate(StringResources.GetString771());
			AddMessage(StringResources.GetString662(), texte, null);
			if (etape == ChatState.Pret)
			{
				StartReading(texte, AppSettings.LoadSettings());
			}
		}
	}

	/// <summary>
	/// Running means a token source exists and the tracked estimator is neither finished nor
	/// abandoned.
	/// </summary>
	private bool IsSearchRunning()
	{
		if (rechercheEnCours != null)
		{
			ProgressEstimator suivie = jauge.Suivie;
			if (suivie != null && !suivie.Finie)
			{
				return !suivie.Abandonnee;
			}
		}
		return false;
	}

	/// <summary>
	/// True when idle at Pret with a search running, empty input and no close pending.
	/// UpdateStatusView then shows the search wait label.
	/// </summary>
	private bool IsWaitingForUser()
	{
		if (etape == ChatState.Pret && IsSearchRunning() && saisie.Text.Trim() == StringResources.GetString138())
		{
			DateTime? dateTime = fermetureLe;
			return !dateTime.HasValue;
		}
		return false;
	}

	/// <summary>
	/// Stamps the signal only for the current turn number, so a late signal from a superseded turn
	/// cannot keep the watchdog alive. The volatile access makes a stamp written on another thread
	/// visible to the watchdog read.
	/// </summary>
	private void RecordTurnSignal(int tour)
	{
		if (tour == Volatile.Read(ref tours))
		{
			Volatile.Write(ref signeLe, Environment.TickCount64);
		}
	}

	/// <summary>
	/// Runs only while thinking with a live, unfinished request. A paused reading, a search flag,
	/// or search progress within BlocageMax refreshes the stamp. For example, 61 s without a stamp
	/// and BlocageMax of 60 s triggers HandleReflectionTimeout.
	/// </summary>
	private void CheckWatchdog()
	{
		if (etape != ChatState.Reflexion || arretReflexion == null)
		{
			return;
		}
		Task task = enRoute;
		if (task == null || task.IsCompleted)
		{
			return;
		}
		if (IsReadingPaused() || recherche || (IsSearchRunning() && DateTime.Now - jauge.Suivie.Avancee < BlocageMax))
		{
			RecordTurnSignal(tours);
		}
		if (Environment.TickCount64 - Volatile.Read(ref signeLe) > BlocageMax.TotalMilliseconds)
		{
			HandleReflectionTimeout();
		}
	}

	private void DeliverReadyReply()
	{
		// Delivers while hidden or at Pret. The field is cleared before applying so a re-entrant
		// status pass cannot deliver the same reply twice.
		VoiceAssistant.Reponse reponse = reponsePrete;
		if (reponse != null && !base.IsDisposed && (!base.Visible || etape == ChatState.Pret))
		{
			reponsePrete = null;
			ApplyAnswer(reponse, EnAttente);
			questionEnvoi = propose && VoiceAssistant.IsSendQuestion(reponse.Texte);
			AddMessage(StringResources.GetString662(), reponse.Texte, reponse.Proposition);
			StartReading(reponse.Texte, AppSettings.LoadSettings());
		}
	}

	/// <summary>
	/// Ignored while thinking. Speech or recording is stopped and the step reset to Pret before the
	/// instruction is composed with the current attachments.
	/// </summary>
	private void SendQuestion(string consigne, string? dit = null)
	{
		if (consigne == null || lancer == null || etape == ChatState.Reflexion)
		{
			return;
		}
		if (etape == ChatState.Reponse)
		{
			SpeechPlayer.StopSpeech();
		}
		if (etape == ChatState.Ecoute)
		{
			Dictation.StopRecording2();
		}
		etape = ChatState.Pret;
		List<string> enZone = saisie.Pieces.Chemins.ToList();
		string aEnvoyer = ConversationHelper.ComposeInstruction(memoire, consigne, enZone);
		// With set-aside items queued, the request runs immediately, the next item is promoted and
		// shown, and a follow-up is read. A failed launch returns before anything changes.
		if (memoire.DeCote.Count > 0)
		{
			Config2 lancee = RunRequest(aEnvoyer, enZone, consigne, null);
			if (lancee == null)
			{
				return;
			}
			memoire.Proposition = null;
			memoire.PromoteNextAside();
			string suivante = memoire.Proposition;
			ShowProposition(suivante);
			string reponse = VoiceAssistant.AddFollowUpQuestion(ValueOrPlaceholder(dit, TaskHelper.HasActivity(lancee)), suivante);
			AddMessage(StringResources.GetString714(), FormatReplyTitle(lancee), consigne);
			AddMessage(StringResources.GetString662(), reponse, suivante);
			StartReading(reponse, AppSettings.LoadSettings());
			return;
		}
		memoire.Proposition = null;
		ShowProposition(null);
		(Project projet, Config2 tache) = contexte();
		string texte = ValueOrPlaceholder(dit, projet != null && TaskHelper.IsCurrentTaskOpen(projet, tache));
		AppSettings reglages = AppSettings.LoadSettings();
		// Appends a follow-up prompt only when the text does not already end with a question mark.
		if (reglages.ConversationAutreChose && !texte.TrimEnd().EndsWith('?'))
		{
			texte = texte.TrimEnd() + StringResources.GetString197() + Translator.Translate(StringResources.GetString772());
		}
		AddMessage(StringResources.GetString662(), texte, null);
		StartReading(texte, reglages);
		// The acknowledgement starts reading first. The request is then posted to the message
		// loop, carrying the session it belongs to so a failure stops only that reading.
		SpeechPlayer.SpeechSession lue = lectureTour;
		void Lancer() => RunRequest(aEnvoyer, enZone, consigne, lue);
		WindowsFormsSynchronizationContext contexteUi = SynchronizationContext.Current as WindowsFormsSynchronizationContext;
		if (contexteUi != null)
		{
			contexteUi.Post(_ => Lancer(), null);
		}
		else if (IsHandleCreated)
		{
			BeginInvoke(new Action(Lancer));
		}
		else
		{
			Lancer();
		}
	}

	/// <summary>
	/// On success, attachments are cleared. On InvalidOperationException or IOException it reports
	/// the error, stops its own reading, adds an error message, and puts the instruction back as a
	/// proposal unless one is already shown. Other exceptions propagate.
	/// </summary>
	private Config2 RunRequest(string aEnvoyer, List<string> enZone, string consigne, SpeechPlayer.SpeechSession lue)
	{
		try
		{
			Config2 result = lancer(aEnvoyer);
			if (enZone.Count > 0 && !base.IsDisposed)
			{
				saisie.Pieces.ClearPaths();
			}
			return result;
		}
		catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
		{
			ErrorReporter.Report(ex, true);
			if (base.IsDisposed)
			{
				return null;
			}
			if (lue != null && lectureTour == lue)
			{
				SpeechPlayer.StopSpeech();
				if (etape == ChatState.Reponse)
				{
					etape = ChatState.Pret;
				}
			}
			fil.SetCurrentLine(null);
			AddMessage(StringResources.GetString715(), Translator.Translate(StringResources.GetString773()), null);
			if (!propose)
			{
				proposition.Text = consigne.ReplaceLineEndings(StringResources.GetString551());
				SetProposed(true);
				RefreshPendingBadge();
				Save();
			}
			return null;
		}
	}

	/// <summary>
	/// A non-null text stamps revenueLe and marks the update. Null clears the proposal field and
	/// the proposed state.
	/// </summary>
	private void ShowProposition(string texte)
	{
		if (texte != null)
		{
			revenueLe = DateTime.Now;
		}
		questionEnvoi = texte != null;
		proposition.Text = (texte ?? StringResources.GetString138()).ReplaceLineEndings(StringResources.GetString551());
		if (texte != null)
		{
			SetLastUpdate(false);
		}
		SetProposed(texte != null);
		RefreshPendingBadge();
	}

	/// <summary>
	/// Null or empty input becomes one of two placeholders depending on whether something is
	/// active.
	/// </summary>
	private static string ValueOrPlaceholder(string dit, bool actif)
	{
		if (dit == null || dit.Length <= 0)
		{
			if (!actif)
			{
				return Translator.Translate(StringResources.GetString774());
			}
			return Translator.Translate(StringResources.GetString775());
		}
		return dit;
	}

	private static string FormatReplyTitle(Config2 tache)
	{
		return (TaskHelper.HasActivity(tache) ? Translator.Translate(StringResources.GetString777()) : Translator.Translate(StringResources.GetString776())) + StringResources.GetString676() + tache.Titre + StringResources.GetString614();
	}

	/// <summary>
	/// Does nothing when hidden or while the closing animation runs. An unfinished session gets the
	/// text appended; otherwise a new session is started.
	/// </summary>
	private void StartReading(string texte, AppSettings reglages)
	{
		if (base.Visible)
		{
			BubbleAnimation animation = mouvement;
			if (animation == null || !animation.Fermeture)
			{
				StopRestWatch();
				etape = ChatState.Reponse;
				lectureVue = false;
				lectureDemandee = DateTime.Now;
				fil.Update();
				if (lectureTour != null && !lectureTour.Terminee)
				{
					lectureTour.Feed(texte);
				}
				else
				{
					lectureTour = SpeechPlayer.StartSession(reglages);
					lectureTour.Feed(texte);
				}
				StartInterruptWatch();
				SpeechPlayer.SpeechSession lue = lectureTour;
				// Completion is observed on the thread pool and marshalled back with BeginInvoke.
				// InvalidOperationException is swallowed for a handle destroyed between the check
				// and the call.
				lue.Finished.ContinueWith(_ =>
				{
					if (IsHandleCreated && !IsDisposed)
					{
						try { BeginInvoke(new Action(() => OnReadingFinished(lue))); }
						catch (InvalidOperationException) { }
					}
				}, TaskScheduler.Default);
			}
		}
	}

	/// <summary>
	/// Finishes from superseded sessions, or after the step has moved on, are ignored.
	/// </summary>
	private void OnReadingFinished(SpeechPlayer.SpeechSession session)
	{
		if (!base.IsDisposed && base.Visible && lectureTour == session && etape == ChatState.Reponse)
		{
			UpdateStatusView();
		}
	}

	private void OnPaint2(object sender, PaintEventArgs e)
	{
		PaintHeader(e.Graphics);
	}

	private void OnModelMouseMove(object sender, MouseEventArgs e)
	{
		SetModelHover(zoneModele.Contains(e.Location));
	}

	private void OnModelMouseLeave(object sender, EventArgs e)
	{
		SetModelHover(false);
	}

	/// <summary>
	/// Opens the menu on a left click inside zoneModele.
	/// </summary>
	private void OnModelRightClick(object sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left && zoneModele.Contains(e.Location))
		{
			ShowMenu();
		}
	}

	private void OnResetRequested2(object sender, EventArgs e)
	{
		ResetConversation();
	}

	private void OnLinkedButtonClick(object sender, EventArgs e)
	{
		ShowAt(boutonLie);
	}

	private void OnHelpRequested(object sender, EventArgs e)
	{
		RestoreLastProposition();
	}

	private void OnClearClicked(object sender, EventArgs e)
	{
		Save();
	}
}
