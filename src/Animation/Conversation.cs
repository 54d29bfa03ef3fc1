/*
 * Keeps a chat's transcript and the state around a proposed question: the current Proposition, a
 * first-in-first-out queue of set-aside instructions in DeCote, and counters of replies since the
 * last question. ApplyReply folds one VoiceAssistant reply into that state. GetTracking and
 * GetRecentContext build the snapshots the panel hands to VoiceAssistant before each request.
 */
using App.Drawing;

namespace Animation;

sealed class Conversation
{
    public List<ChatMessage> Lignes { get; set; } = new();

    public string? Proposition { get; set; }
    public bool QuestionEnvoi { get; set; }
    public string? Ia { get; set; }
    public string? Modele { get; set; }
    public List<string> DeCote { get; set; } = new();

    /// <summary>
    /// RappelDu is read before anything resets it. A reply with a Proposition replaces the current
    /// one. The counter restarts if nothing was pending or the pending text was set aside;
    /// otherwise the reply counts as new when the trimmed texts differ. A refusal of a pending
    /// instruction clears it and returns whether an aside was promoted; every other path returns
    /// false.
    /// </summary>
    public bool ApplyReply( VoiceAssistant.Reponse reponse, string? attente )
    {
        var rappelDu = attente is not null && GetTracking().RappelDu;
        if ( attente is not null && reponse.DeCote ) { KeepAside( attente ); }
        if ( reponse.Proposition is { } proposition )
        {
            Proposition = proposition;
            if ( attente is null || reponse.DeCote ) { ResetTracking(); }
            else { CountReply( reponse.Texte, proposition.Trim() != attente.Trim(), rappelDu ); }
            return false;
        }
        if ( !reponse.Refus || attente is null )
        {
            if ( attente is not null ) { CountReply( reponse.Texte, false, rappelDu ); }
            return false;
        }

        Proposition = null;
        ResetTracking();
        return PromoteNextAside();
    }

    public int ReponsesSansQuestion { get; set; }
    public bool RappelFait { get; set; }
    public VoiceAssistant.SuiviEnvoi GetTracking() => new( ReponsesSansQuestion, RappelFait );

    public List<string> GetRecentContext()
    {
        var lignes = Lignes.Where( ligne => ligne.Qui == Resources.StringResources.gs() || ligne.Qui == Resources.StringResources.Gt()
            || ligne.Qui == Resources.StringResources.gT() || ligne.Qui == Resources.StringResources.GU() ).ToList();
        var debut = 0;
        for ( int i = 1; i < lignes.Count; i++ )
        {
            if ( ConversationHelper.IsNewTimestamp( lignes[ i - 1 ].Le, lignes[ i ].Le ) ) { debut = i; }
        }
        // At most the last six non-empty Consigne values of gT() lines are returned.
        return lignes.Skip( debut )
            .Where( ligne => ligne.Qui == Resources.StringResources.gT() && ligne.Consigne is { Length: > 0 } )
            .Select( ligne => ligne.Consigne! ).TakeLast( 6 ).ToList();
    }

    private void ResetTracking()
    {
        ReponsesSansQuestion = 0;
        RappelFait = false;
    }

    private void CountReply( string texte, bool nouvelle, bool rappel )
    {
        // A new proposal or a send-question text restarts the count at 0; anything else adds one.
        // Once set, RappelFait stays until ResetTracking.
        ReponsesSansQuestion = nouvelle || VoiceAssistant.IsSendQuestion( texte ) ? 0 : ReponsesSansQuestion + 1;
        if ( rappel ) { RappelFait = true; }
    }

    public void KeepAside( string consigne )
    {
        string texte = consigne.Trim();
        // Duplicates are compared after trimming, so the queue holds each text once.
        if ( texte == Resources.StringResources.GetString138() || DeCote.Any( cm => cm.Trim() == texte ) ) { return; }

        DeCote.Add( texte );
    }

    public bool PromoteNextAside()
    {
        // Takes the oldest aside as Proposition and turns QuestionEnvoi on; an empty queue changes
        // nothing.
        if ( DeCote.Count == 0 ) { return false; }

        Proposition = DeCote[ 0 ];
        DeCote.RemoveAt( 0 );
        QuestionEnvoi = true;
        ResetTracking();
        return true;
    }

    /// <summary>
    /// Swaps the head of DeCote in as Proposition and queues consigne at the tail, unless it trims
    /// to GetString138. For example, [A, B] with C gives Proposition A and [B, C]. Unlike
    /// PromoteNextAside, this turns QuestionEnvoi off.
    /// </summary>
    public bool PromoteAside( string? consigne )
    {
        if ( DeCote.Count == 0 ) { return false; }

        var suivante = DeCote[ 0 ];
        DeCote.RemoveAt( 0 );
        if ( consigne is { } actuelle && actuelle.Trim() != Resources.StringResources.GetString138() ) { KeepAside( actuelle ); }
        Proposition = suivante;
        QuestionEnvoi = false;
        ResetTracking();
        return true;
    }
}
