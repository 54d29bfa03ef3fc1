/*
 * Handles one submitted chat message and a follow-up research run for the chat panel.
 * SubmitTextAsync first waits for any reply still in flight. It then tries short-cut branches:
 * send the pending question, drop it, close the conversation or abandon a running search. Only if
 * none applies does it ask VoiceAssistant.ReplyAsync for a reply. Each submission takes a new turn
 * number from tours, and results from an older turn are dropped once a newer one has started.
 * Per-call values on ClaudeClient and VoiceAssistant are set just before a request and cleared in
 * finally, and RunSearchAsync stores its reply in reponsePrete for DeliverReadyReply.
 */
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Serialization;
using AiSelection;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
namespace Animation;

sealed partial class ChatPanel : Panel
{
    /// <summary>
    /// Panel phases kept in etape; this code itself only sets Pret and Reflexion.
    /// </summary>
    private enum ChatState
    {
        Pret,
        Ecoute,
        Reflexion,
        Reponse
    }

    private async Task SubmitTextAsync( string message )
    {
        HideCard();
        // When WriteGate.AucuneIa is set no request is made: the state returns to Pret, the
        // provisional line is cleared and the gate's text is shown instead.
        if ( WriteGate.AucuneIa )
        {
            etape= ChatState.Pret;
            fil.Provisoire = null;
            AddMessage( Resources.StringResources.gt(), WriteGate.TexteFerme );
        }
        else
        {
        StopRestWatch();
        veilleSeule = false;
        CollapseInstruction();
        CancelClosing( false );
        // A reply from the previous submission may still be running, and waiting for it keeps two
        // replies from interleaving. Its listed failures are swallowed here because that turn's
        // own catch blocks handle them, and attendAvant marks the wait.
        if ( enRoute is { IsCompleted : false } attente )
        {
            etape = ChatState.Reflexion;
            fil.Reflechit = true;
            attendAvant = true;
            try { await attente; }
            catch ( Exception ex ) when ( ex is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException or JsonException ) { }
            finally { attendAvant = false; }
            // Yield gives the earlier turn's own continuation a chance to run before this one
            // reads shared state; the panel may also have been disposed meanwhile.
            await Task.Yield();
            if ( IsDisposed ) { return; }

            etape = ChatState.Pret;
        }

        // Incrementing tours supersedes every older turn: later checks compare the captured
        // numeroTour with tours and drop the result when they differ.
        var numeroTour = ++tours;
        voixCoupee = false;
        resteCoupe = null;
        lectureTour = null;
        // Attachments are copied before the input's paths are cleared; every short-cut branch
        // below applies only when there are none.
        var pieces = saisie.Pieces.Chemins.ToList();
        saisie.Pieces.ClearPaths();
        // attenteCourante is the Texte of the newest Gt() line that carried a non-empty Consigne,
        // or null when there is none.
        var dernier = memoire.Lignes.LastOrDefault( c => c.Qui == Resources.StringResources.Gt() && c.Consigne is { Length: > 0 } );
        string? attenteCourante = dernier is { Qui: var i } && i == Resources.StringResources.Gt() ? dernier.Texte : null;

        // With a question pending in EnAttente and lancer set, a send command, or a plain
        // statement while questionEnvoi is on, sends that question as is without asking for a
        // reply.
        if ( pieces.Count == 0 && EnAttente is { } enAttente && lancer is not null
            && ( ( questionEnvoi && VoiceAssistant.IsStatementWithoutQuestion( message ) ) || VoiceAssistant.IsSendCommand( message, attenteCourante ) ) )
        {
            saisie.Clear();
            AddMessage( Resources.StringResources.gs(), message );
            etape = ChatState.Pret;
            SendQuestion( enAttente );
            return;
        }

        // A negative answer to a pending question goes to SubmitPrompt instead of a reply.
        if ( pieces.Count == 0 && EnAttente is not null && VoiceAssistant.IsNegativeAnswer( message ) )
        {
            saisie.Clear();
            AddMessage( Resources.StringResources.gs(), message );
            etape = ChatState.Pret;
            SubmitPrompt();
            return;
        }

        var derniere = memoire.Lignes.LastOrDefault( c => c.Qui == Resources.StringResources.Gt() && !string.IsNullOrEmpty( c.Texte ) );
        string? texteDernier = derniere is { Qui: var id } && id == Resources.StringResources.Gt() ? derniere.Texte : null;
        AppSettings reglages = AppSettings.LoadSettings();
        // A closing message only counts when one of the two conversation-end settings is on.
        if ( pieces.Count == 0 && ( reglages.ConversationFinAuto || reglages.ConversationFermerFin )
                && VoiceAssistant.IsClosingMessage( message, texteDernier ) )
        {
            saisie.Clear();
            AddMessage( Resources.StringResources.gs(), message );
            etape = ChatState.Pret;
            ApplyVoiceSettings( reglages );
            UpdateCloseAfter( reglages, message );
            // CancelSearch always runs here. The first trio of texts is used when it cancelled a
            // search or a reply waits in reponsePrete, the second otherwise. Within a trio
            // veilleSeule outranks fermerApres.
            string fermeHote = CancelSearch() || reponsePrete is not null
                ? ( veilleSeule ? Translator.Translate( Resources.StringResources.bfE() ) : fermerApres ? Translator.Translate( Resources.StringResources.bfd() ) : Translator.Translate( Resources.StringResources.bfD() ) )
                : ( veilleSeule ? Translator.Translate( Resources.StringResources.bfc() ) : fermerApres ? Translator.Translate( Resources.StringResources.bfC() ) : Translator.Translate( Resources.StringResources.bfb() ) );
            reponsePrete = null;
            AddMessage( Resources.StringResources.Gt(), fermeHote );
            StartReading( fermeHote, AppSettings.LoadSettings() );
            return;
        }

        // While a search is running, a send request abandons it and reads out the abandon notice
        // instead of starting a new reply.
        if ( pieces.Count == 0 && rechercheEnCours is not null && VoiceAssistant.IsSendRequest( message ) )
        {
            saisie.Clear();
            AddMessage( Resources.StringResources.gs(), message );
            CancelSearch();
            etape = ChatState.Pret;
            string abandon = Translator.Translate( Resources.StringResources.Hv() );
            AddMessage( Resources.StringResources.Gt(), abandon );
            StartReading( abandon, AppSettings.LoadSettings() );
            return;
        }

        etape = ChatState.Reflexion;
        recherche = false;
        consigneEnRoute = false;
        fil.Reflechit = true;
        saisie.Clear();
        RefreshHeaderLabel();

        var echanges = GetPairs();
        // Read before this message is added, so dernierIa is the newest non-empty Gt() line
        // preceding it; IsAnswerToLastQuestion uses it later.
        var dernierIa = memoire.Lignes.LastOrDefault( l => l.Qui == Resources.StringResources.Gt() && !string.IsNullOrEmpty( l.Texte ) )?.Texte;
        AddEntry( new ChatMessage { Qui = Resources.StringResources.gs(), Texte = message, Pieces = ( pieces.Count > 0 ? pieces : null ) } );
        Dictation.Jalon?.Invoke( Resources.StringResources.bfe() );
        var (ia, modele) = contexte();
        var reglages2 = AppSettings.LoadSettings();
        // EnAttente is captured now so the reply is handled against the pending question as it was
        // when the request left.
        var attenteCourante2 = EnAttente;
        var cancellation = new CancellationTokenSource();
        // arretReflexion exposes this turn's token to other code. Finally clears it only if no
        // newer turn has replaced it.
        arretReflexion = cancellation;
        reflexionDepuis = DateTime.Now;
        RecordTurnSignal( numeroTour );
        VoiceAssistant.Reponse reponse;
        // Any failure of a cancelled or superseded turn is dropped without a message; that filter
        // comes before the other handlers.
        try
        {
            // The callbacks carry numeroTour so their handlers know which turn a fragment or
            // activity signal belongs to.
            ClaudeClient.Partiel.Value = fragment => ShowPrompt( numeroTour, fragment );
            ClaudeClient.Activite.Value = () => RecordTurnSignal( numeroTour );
            ClaudeClient.Arret.Value = cancellation.Token;
            VoiceAssistant.MisesDeCote.Value = memoire.DeCote.ToList();
            VoiceAssistant.Suivi.Value = memoire.GetTracking();
            VoiceAssistant.Envoyees.Value = memoire.GetRecentContext();
            var tache = VoiceAssistant.ReplyAsync( reglages2, ia, modele, echanges, message, attenteCourante2, () => MarkSearching( numeroTour ), pieces, true );
            // Storing the task in enRoute lets the next submission wait for it.
            enRoute = tache;
            reponse = await tache;
        }
        catch (Exception) when ( cancellation.IsCancellationRequested || numeroTour != tours ) { return; }
        catch ( VoiceAssistant.ConversationBlockedException ex )
        {
            // A blocked conversation is not reported as an error. Its message is shown as a GV()
            // line and read aloud, and etape is left alone when voixCoupee is set.
            if ( IsDisposed ) { return; }
            if ( !voixCoupee ) { etape = ChatState.Pret; }
            fil.Reflechit = false;
            fil.SetCurrentLine( null );
            ApplyVoiceSettings( reglages2 );
            AddMessage( Resources.StringResources.GV(), ex.Message );
            StartReading( ex.Message, reglages2 );
            return;
        }
        catch ( Exception ex ) when ( ex is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException or JsonException )
        {
            // Transport and parsing failures are reported and replaced by a translated notice.
            ErrorReporter.Report( ex, true );
            if ( IsDisposed ) { return; }
            if ( !voixCoupee ) { etape = ChatState.Pret; }
            fil.Reflechit = false;
            fil.SetCurrentLine( null );
            lectureTour?.Complete();
            AddMessage( Resources.StringResources.gt(), Translator.Translate( Resources.StringResources.HD() ) );
            return;
        }
        finally
        {
            // Cleared on every outcome so the next request does not see this turn's callbacks,
            // token or context.
            ClaudeClient.Partiel.Value = null;
            ClaudeClient.Activite.Value = null;
            ClaudeClient.Arret.Value = CancellationToken.None;
            VoiceAssistant.MisesDeCote.Value = null;
            VoiceAssistant.Suivi.Value = null;
            VoiceAssistant.Envoyees.Value = null;
            if ( ReferenceEquals( arretReflexion, cancellation ) ) { arretReflexion = null; }
            cancellation.Dispose();
        }

        // A result arriving after disposal or after a newer turn started is discarded.
        if ( IsDisposed || numeroTour != tours ) { return; }

        // When voixCoupee was set during the wait, the reply is shown but not read aloud, and a
        // send decision fills the proposition box instead of sending.
        if ( voixCoupee )
        {
            fil.Reflechit = false;
            if ( etape == ChatState.Reflexion ) { etape = ChatState.Pret; }
            if ( reponse.Envoyer && ( reponse.Proposition ?? attenteCourante2 ) is { } complement )
            {
                var avant = EnAttente;
                proposition.Text = complement.ReplaceLineEndings( Resources.StringResources.Fp() );
                // SetLastUpdate runs only when the trimmed text differs from the previous pending
                // question.
                if ( complement.Trim() != ( avant ?? Resources.StringResources.GetString138() ) ) { SetLastUpdate( consigneReduite && avant is not null ); }
                SetProposed( true );
            }
            else { ApplyAnswer( reponse, attenteCourante2 ); }
            questionEnvoi = propose;
            AddMessage( Resources.StringResources.Gt(), reponse.Texte, reponse.Proposition );
            if ( reponse.Recherche is { } sujet ) { BeginSearch( sujet, reponse.Texte ); }
            return;
        }

        etape = ChatState.Pret;
        fil.Reflechit = false;
        // A send decision with a pending question sends the reply's rewording, or else the pending
        // question unchanged, together with the reply text.
        if ( reponse.Envoyer && attenteCourante2 is not null && lancer is not null )
        {
            SendQuestion( reponse.Proposition ?? attenteCourante2, reponse.Texte );
            return;
        }
        // With nothing pending, a proposal is sent at once if the message answers the last Gt()
        // line (dernierIa).
        if ( attenteCourante2 is null && lancer is not null
            && reponse.Proposition is { } proposeDirect && VoiceAssistant.IsAnswerToLastQuestion( message, dernierIa ) )
        {
            SendQuestion( proposeDirect );
            return;
        }

        ApplyAnswer( reponse, attenteCourante2 );
        // questionEnvoi is on for the next message only when propose is set and the reply text is
        // a send question.
        questionEnvoi = propose && VoiceAssistant.IsSendQuestion( reponse.Texte );
        if ( reponse.Ends && ( reglages2.ConversationFinAuto || reglages2.ConversationFermerFin ) )
        {
            ApplyVoiceSettings( reglages2 );
            UpdateCloseAfter( reglages2, message );
        }
        AddMessage( Resources.StringResources.Gt(), reponse.Texte, reponse.Proposition );
        StartReading( reponse.Texte, reglages2 );
        // With no search started and the panel hidden, DeliverReadyReply is called directly.
        if ( reponse.Recherche is { } sujet2 ) { BeginSearch( sujet2, reponse.Texte ); }
        else if ( !Visible ) { DeliverReadyReply(); }
        }
    }

    /// <summary>A search started by this turn's reply counts as a sign of life for the watchdog.</summary>
    private void MarkSearching( int tour )
    {
        // Calls from an older turn are ignored.
        if ( tour == tours ) { recherche = true; }
    }

    /// <summary>
    /// Yields the message's own line, then, if it has attachments, a second discreet line with the
    /// translated label and their joined file names.
    /// </summary>
    private IEnumerable<TranscriptView.Ligne> LinesOf( ChatMessage ligne )
    {
        yield return ToLine( ligne );
        if ( ligne.Pieces is { Count: > 0 } pieces )
        {
            yield return new TranscriptView.Ligne( Resources.StringResources.GV(),
                Translator.Translate( Resources.StringResources.bfF() ) + Resources.StringResources.GetString197() + AttachmentHelper.JoinFileNames( pieces ),
                null, Palette2.TexteDiscret );
        }
    }

    /// <summary>
    /// Runs research on quoi and turns the result into a reply. The method takes ownership of arret
    /// and disposes it at the end. Every outcome except cancellation ends in reponsePrete and
    /// DeliverReadyReply.
    /// </summary>
    private async Task RunSearchAsync( string quoi, string? preliminaire, CancellationTokenSource arret, ProgressEstimator progression )
    {
        var (ia, modele) = contexte();
        var enCours = AppSettings.LoadSettings();
        // The serialized run for this model is attached to the result as Tache through the with
        // expression below.
        string? exemples = ResearchCache.SerializeRun( modele );
        SuiviClaude.ResultatRecherche? resultat = null;
        VoiceAssistant.Reponse reponse;
        try
        {
            // The research agent gets the pairs without the newest 16, e.g. 20 pairs give it 4,
            // and 16 or fewer give none. The reply afterwards gets all of them.
            var echanges = GetPairs().SkipLast( 16 ).ToList();
            resultat = ( await ResearchAgent.RunResearchAsync( enCours, ia, quoi, echanges, progression,
                arret.Token ) ) with
            { Tache = exemples };
            progression.AdvanceTo( AnalysisStage.Reponse, DateTime.Now );
            VoiceAssistant.MisesDeCote.Value = memoire.DeCote.ToList();
            VoiceAssistant.Suivi.Value = memoire.GetTracking();
            VoiceAssistant.Envoyees.Value = memoire.GetRecentContext();
            reponse = await VoiceAssistant.PreliminaryReplyAsync( enCours, ia, modele, GetPairs(), quoi, preliminaire, resultat, EnAttente );
            // Checked after the reply so a run cancelled meanwhile neither caches its result nor
            // saves durations; only cancellation of arret drops the run without any reply.
            arret.Token.ThrowIfCancellationRequested();
            // Results flagged Rien are not cached.
            if ( !resultat.Rien ) { ResearchCache.Store( ResearchCache.GetProjectName( ia ), resultat ); }
            ResearchCache.SaveDurations( progression.Finish( DateTime.Now ) );
            resultat = null;
        }
        catch ( OperationCanceledException ) when ( arret.IsCancellationRequested ) { progression.Abandon(); return; }
        catch ( VoiceAssistant.ConversationBlockedException ex )
        {
            progression.Abandon();
            // Blocked and failed runs still produce a reply text, so the waiting reply always
            // explains why the search ended.
            reponse = new VoiceAssistant.Reponse( ex.Message, null, false, false, false, null, null, false, false );
        }
        catch ( Exception ex ) when ( ex is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException or JsonException )
        {
            ErrorReporter.Report( ex, true );
            progression.Abandon(); reponse = new VoiceAssistant.Reponse( Translator.Translate( Resources.StringResources.bff() ), null, false, false, false, null, null, false, false );
        }
        finally
        {
            VoiceAssistant.MisesDeCote.Value = null;
            VoiceAssistant.Suivi.Value = null;
            VoiceAssistant.Envoyees.Value = null;
            // A newer search may have replaced rechercheEnCours; only this run's own source is
            // cleared.
            if ( ReferenceEquals( rechercheEnCours, arret ) ) { rechercheEnCours = null; }
            arret.Dispose();
        }

        if ( IsDisposed ) { return; }
        reponsePrete = reponse;
        DeliverReadyReply();
    }
}
