/*
 * Manages the chat panel's input area, the proposed-instruction frame, undo of a sent instruction,
 * open/close animation, read-aloud and header painting. Input height flows from FitInputHeight
 * through ComputeInputBarHeight, which asks the edit control for its line count and caps growth so
 * the message list keeps a minimum height. Proposal state lives in propose, consigneReduite,
 * consigneTenue and majLe. SetProposed, SetLastUpdate, CollapseInstruction and HoldInstruction
 * change these flags and then call StartFrameGlide, which either snaps the frame height or runs a
 * timer-driven ease through StepFrameGlide. SubmitPrompt and ApplyAnswer snapshot the flags before
 * they change, so that PushRetraction can store them and RestoreRetraction can put them back
 * within DelaiRetrait.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Animation{
sealed partial class ChatPanel:Panel{
void FitInputHeight(){
 // The ajustement flag blocks re-entry: the resize below can trigger layout events that call back
 // into this method.
 if(ajustement||bottomPanel==null||barreSaisie==null)return;ajustement=true;
 // Attachment height is measured at the panel's width, clamped to at least 1. When the input bar
 // is at its single-line minimum of Scale(44), the panel height is Scale(78) plus the attachments.
 // Extra bar height adds to that one for one. Heights are assigned only when they differ, so there
 // is no redundant layout pass.
 try{int filleuls=saisie.Pieces.Chemins.Count>0?saisie.Pieces.GetPreferredSize(new Size(Math.Max(1,bottomPanel.ClientSize.Width),0)).Height:0;int hBarre=ComputeInputBarHeight(filleuls);int h=Scale(78)+filleuls+hBarre-Scale(44);if(bottomPanel.Height!=h||barreSaisie.Height!=hBarre){bottomPanel.SuspendLayout();bottomPanel.Height=h;barreSaisie.Height=hBarre;bottomPanel.ResumeLayout(true);}ScrollInputToCaret();}finally{ajustement=false;}}
 /// <summary>
 /// The line height is cached and recomputed only when the input's Font reference changes. It is
 /// clamped to at least 1 because it is used as a divisor in ScrollInputToCaret.
 /// </summary>
 static int FilMin=>Scale(90);int HauteurLigne{get{if(policeLigne!=saisie.Font){var police=saisie.Font;var hauteur=Math.Max(1,saisie.Font.Height);policeLigne=police;hauteurLigne=hauteur;}return hauteurLigne;}}
/// <summary>
/// Returns 1 when there is no handle or no text, so an empty box counts as one line. Otherwise it
/// takes the control's reported line count, floored at 1.
/// </summary>
int CountInputLines()=>saisie.IsHandleCreated&&saisie.TextLength>0?Math.Max(1,(int)SendMessage(saisie.Handle,EmLigneCompte,0,0)):1;
/// <summary>
/// Growth stops at 6 lines. Example with Scale as identity, line height 20 and parent padding 8: 3
/// lines give 3*20+2+8=70. The ceiling is the inner height minus header, visible frame, gauge,
/// bottom chrome and FilMin. If that ceiling falls below mini, the result is still mini.
/// </summary>
int ComputeInputBarHeight(int filleuls){int mini=Scale(44);int lignes=Math.Min(CountInputLines(),6);if(lignes<=1)return mini;int texte=lignes*HauteurLigne+Scale(2)+(saisie.Parent?.Padding.Vertical??0);int ch=entete.Height+(cadreProposition.Visible?cadreProposition.Height:0)+(jauge.Visible?jauge.Height:0)+Scale(78)-mini+filleuls;return Math.Max(mini,Math.Min(texte,interieur.ClientSize.Height-ch-FilMin));}
/// <summary>
/// When the text reports a nonzero first visible line but all of its lines fit the visible rows, it
/// scrolls back by that amount so no line stays hidden above. After that it always asks the control
/// to bring the caret into view.
/// </summary>
void ScrollInputToCaret(){if(!saisie.IsHandleCreated||saisie.TextLength==0)return;int ecran=Math.Max(1,saisie.ClientSize.Height/HauteurLigne);int premiere=(int)SendMessage(saisie.Handle,EmPremiereVisible,0,0);if(premiere>0&&CountInputLines()<=ecran)SendMessage(saisie.Handle,EmDefiler,0,-premiere);SendMessage(saisie.Handle,EmCurseurEnVue,0,0);}
void SetProposed(bool proposee){
 // Clearing a proposal resets collapse/hold state and forces the expanded layout, so the next
 // proposal starts fully open. The panel height is recomputed only while it is shown and no
 // open/close movement is running, because the movement drives the height itself.
 propose=proposee;if(!proposee){consigneReduite=consigneTenue=false;majLe=default;glisseCadre.Stop();ApplyInstructionLayout(true);RefreshUpdateState();}cadreProposition.Visible=proposee;if (Visible&&mouvement==null){int h=ComputeListHeight();if(Height!=h)Height=h;}
if(proposee)StartFrameGlide();fil.ScrollToBottom();}
 /// <summary>
 /// Held or focused overrides collapsed. A user typing in the proposal, or one who asked to keep it
 /// open, never sees it shrink.
 /// </summary>
 bool ConsigneDepliee=>!consigneReduite||consigneTenue||proposition.ContainsFocus;
static int HauteurReduite=>Scale(62);int HauteurCadre=>ConsigneDepliee?hauteurConsigne:HauteurReduite;
/// <summary>
/// reduire=true stamps majLe with the current time, and RefreshUpdateState then marks the frame as
/// updated for DureeMaj. Both collapse flags are cleared, so the frame expands.
/// </summary>
void SetLastUpdate(bool reduire){consigneReduite=consigneTenue=false;majLe=reduire?DateTime.Now:default;RefreshUpdateState();StartFrameGlide();}
/// <summary>
/// Does nothing when there is no proposal, when focus is inside it, or when it is already collapsed
/// and not held. Collapsing also releases any hold.
/// </summary>
void CollapseInstruction(){if(!propose||proposition.ContainsFocus||(consigneReduite&&!consigneTenue))return;consigneReduite=true;consigneTenue=false;StartFrameGlide();}
void HoldInstruction(){if(!propose||consigneTenue)return;consigneTenue=true;StartFrameGlide();}
void StartFrameGlide(){
 // When expanding, the full layout is applied before growing, so its contents appear during the
 // glide. When collapsing, the compact layout waits until StepFrameGlide reaches the target.
 if(!propose)return;bool deplie=ConsigneDepliee;int h=deplie?hauteurConsigne:HauteurReduite;cibleDepliee=deplie;
 // It snaps straight to the target height, with no timer, when the panel is hidden, moving,
 // without a handle, already at the target, or when animation is disallowed or paused.
 if(deplie)ApplyInstructionLayout(true);if(!Visible||mouvement!=null||!IsHandleCreated||cadreProposition.Height==h||!EffectCatalog.IsAnimationAllowed(StringResources.Gs())||FreezeMonitor.EnPause){glisseCadre.Stop();if(cadreProposition.Height!=h)cadreProposition.Height=h;ApplyInstructionLayout(deplie);return;}
 departCadre=cadreProposition.Height;cibleCadre=h;debutGlisse=Environment.TickCount64;glisseCadre.Start();}
void StepFrameGlide(){
 if(IsDisposed||!propose){glisseCadre.Stop();return;}
 // The glide takes 140 ms with cubic ease-out. Example going from 62 to 200: at 70 ms, part=0.5
 // gives 1-0.5^3=0.875, so h=62+138*0.875≈183.
 double part=Math.Clamp((Environment.TickCount64-debutGlisse)/140.0,0,1);int h=(int)Math.Round(departCadre+(cibleCadre-departCadre)*(1-Math.Pow(1-part,3)));
 // The layout for the target state is applied only once the glide has finished.
 if(cadreProposition.Height!=h)cadreProposition.Height=h;if(part<1)return;glisseCadre.Stop();ApplyInstructionLayout(cibleDepliee);}
void ApplyInstructionLayout(bool deplie){
 // bas centers the buttons vertically inside the collapsed height, once the frame's vertical
 // padding is removed. It is clamped at 0 when the buttons are taller than that space.
 int hBouton=Math.Max(lancerTache.Height,refuserTache.Height);int bas=Math.Max(0,(HauteurReduite-cadreProposition.Padding.Vertical-hBouton)/2);
 // Expanded: the buttons sit at the bottom with a Scale(6) top gap. Collapsed: they dock right
 // with bas as top padding. It returns early when both the state and the padding already match.
 var padding=deplie?new Padding(0,Scale(6),0,bas):new Padding(0,bas,0,0);if(deplie==deplieAffiche&&boutonsProposition.Padding==padding)return;
 deplieAffiche=deplie;cadreProposition.SuspendLayout();titreConsigne.Visible=cadreTexte.Visible=deplie;resumeConsigne.Visible=!deplie;
 boutonsProposition.Dock=deplie?DockStyle.Bottom:DockStyle.Right;
 boutonsProposition.Padding=padding;cadreProposition.ResumeLayout();}
/// <summary>
/// The updated highlight lasts only while a proposal is shown and majLe is within DureeMaj. When it
/// expires, majLe is reset to default.
/// </summary>
void RefreshUpdateState(){bool mouvant=propose&&majLe!=default&&DateTime.Now-majLe<DureeMaj;if(!mouvant)majLe=default;titreConsigne.MiseAJour=resumeConsigne.MiseAJour=mouvant;}
/// <summary>
/// The frame collapses only when speech is detected on two consecutive calls while listening and
/// recording. A single call with voice active just sets parlaitDeja. Without a proposal the flag is
/// reset.
/// </summary>
void UpdateSpeechState(){RefreshRetractionButton();if(!propose){parlaitDeja=false;return;}bool enParole=etape==ChatState.Ecoute&&Dictation.EnEnregistrement&&Dictation.VoixEnCours;if(enParole&&parlaitDeja)CollapseInstruction();parlaitDeja=enParole;RefreshUpdateState();}
void SubmitPrompt(){
 // EnAttente is the instruction being sent. Nothing is sent without one, or while a reply is being
 // produced.
 string? cadre=EnAttente;if(cadre==null||etape==ChatState.Reflexion)return;
 if(etape==ChatState.Reponse)SpeechPlayer.StopSpeech();if(etape==ChatState.Ecoute)Dictation.StopRecording2();etape=ChatState.Pret;
 // The collapse flags and question flag are captured before SetProposed and SetLastUpdate reset
 // them, so the undo record holds the pre-send state.
 bool reduite=consigneReduite,tenue=consigneTenue,question=questionEnvoi;
 // The proposition is cleared first, so that the next set-aside item, if any, can take its place.
 // questionEnvoi becomes true only when such a follow-up is promoted.
 memoire.Proposition=null;string? proposee2=memoire.PromoteNextAside()?memoire.Proposition:null;if(proposee2!=null)revenueLe=DateTime.Now;questionEnvoi=proposee2!=null;proposition.Text=(proposee2??StringResources.GetString138()).ReplaceLineEndings(StringResources.Fp());if(proposee2!=null)SetLastUpdate(false);SetProposed(proposee2!=null);RefreshPendingBadge();
 // The undo record is pushed after the frame has been updated. When a follow-up exists, its
 // question is appended to the spoken confirmation.
 PushRetraction(cadre,reduite,tenue,question);string attente=Translator.Translate(StringResources.GT());if(proposee2!=null)attente=VoiceAssistant.AddFollowUpQuestion(attente,proposee2);AddMessage(StringResources.Gt(),attente,proposee2);StartReading(attente,AppSettings.LoadSettings());}
void PushRetraction(string cadre,bool reduite,bool tenue,bool question){
 // The record is timestamped; RefreshRetractionButton and RestoreRetraction treat it as expired
 // after DelaiRetrait.
 retrait=new(cadre,reduite,tenue,question,DateTime.Now);AddEntry(new ChatMessage{Qui=StringResources.GU(),Texte=Translator.Translate(StringResources.Gu())+StringResources.GetString197()+VoiceAssistant.FirstSentenceTitle(cadre),Consigne=cadre});RefreshRetractionButton();}
void RestoreRetraction(){
// The record is consumed before the expiry check, so an expired record is dropped and not kept.
var cadre=retrait;if(cadre==null||etape==ChatState.Reflexion)return;retrait=null;
 // Any proposal currently pending is moved to the front of the set-aside list. Trim-equal copies
 // are removed first, so it appears only once.
 if(DateTime.Now-cadre.Timestamp>DelaiRetrait){RefreshRetractionButton();return;}var duCadre=EnAttente;if(duCadre!=null){memoire.DeCote.RemoveAll(t=>t.Trim()==duCadre.Trim());memoire.DeCote.Insert(0,duCadre);}
 // The glide is stopped before the saved flags are written back. SetProposed then glides from the
 // current height to the restored expanded or collapsed height.
 memoire.Proposition=cadre.Texte;questionEnvoi=cadre.Question;proposition.Text=cadre.Texte.ReplaceLineEndings(StringResources.Fp());glisseCadre.Stop();bool reduite=cadre.Reduite,tenue=cadre.Tenue;consigneReduite=reduite;consigneTenue=tenue;majLe=default;
 SetProposed(true);RefreshPendingBadge();AddMessage(StringResources.GV(),Translator.Translate(StringResources.Gv()),null);RefreshRetractionButton();}
void RefreshRetractionButton(){
 // The undo link is shown only for a record younger than DelaiRetrait. An expired record is
 // discarded here.
 bool reprise=retrait is{}cadre&&DateTime.Now-cadre.Timestamp<DelaiRetrait;if(!reprise)retrait=null;
 // Disabled, though still visible, while a reply is being produced, matching the guard in
 // RestoreRetraction.
 lienAnnuler.Eteint=etape==ChatState.Reflexion;
 if(lienAnnuler.Visible!=reprise)lienAnnuler.Visible=reprise;}
/// <summary>
/// Returns early when both the count and the badge visibility already agree with the set-aside
/// list. Otherwise it updates the count and repaints the header.
/// </summary>
void RefreshPendingBadge(){if(pastilleAttente.Nombre==memoire.DeCote.Count&&pastilleAttente.Visible==(memoire.DeCote.Count>0))return;pastilleAttente.Nombre=memoire.DeCote.Count;entete.Invalidate();}
void ApplyAnswer(VoiceAssistant.Reponse reponse,string attente){string? cadre=EnAttente;bool reduite=consigneReduite,tenue=consigneTenue,question=questionEnvoi;
 // GetString138 stands for no proposal. changee compares the trimmed result against the previous
 // proposal, or that marker when there was none.
 memoire.Proposition=cadre;memoire.ApplyReply(reponse,attente);string nouvelle=memoire.Proposition?.Trim()??StringResources.GetString138();bool changee=nouvelle!=(cadre??StringResources.GetString138());
 // Highlighting happens only when a real, changed proposal results. The collapsed look is kept
 // only when the previous frame was collapsed and the reply carries a proposal that was not set
 // aside.
 if(changee)proposition.Text=nouvelle.ReplaceLineEndings(StringResources.Fp());if(nouvelle!=StringResources.GetString138()&changee)SetLastUpdate(reduite&&cadre!=null&&reponse.Proposition!=null&&!reponse.DeCote);
 // With a proposal, the frame is (re)shown when the reply supplied one or the frame was hidden.
 // Without one, it is hidden only if it was shown.
 if((nouvelle!=StringResources.GetString138())?reponse.Proposition!=null||!propose:propose)SetProposed(nouvelle!=StringResources.GetString138());
 // A refusal that removed the pending proposal without replacing it can be undone, using the flags
 // captured on entry.
 if(reponse.Refus&&cadre!=null&&reponse.Proposition==null&&nouvelle!=cadre)PushRetraction(cadre,reduite,tenue,question);
 RefreshPendingBadge();}
void RestoreLastProposition(){
 // Only when not thinking and the memory actually promotes a set-aside item. The promoted text is
 // shown expanded and not as a question, then the memory is saved.
 if(etape==ChatState.Reflexion||!memoire.PromoteAside(EnAttente))return;questionEnvoi=false;proposition.Text=(memoire.Proposition??StringResources.GetString138()).ReplaceLineEndings(StringResources.Fp());SetLastUpdate(false);SetProposed(true);RefreshPendingBadge();Save();}
public void ShowAt(Control boutonOrigine){
 // Toggle requests are ignored while an open or close movement is running.
 if(mouvement!=null)return;
 if(boutonOrigine!=null)boutonLie=boutonOrigine;
 if(base.Visible)ClosePanel();
 else OpenPanel();}
void OpenPanel(){
 // The open counter is stored through SaveOverrides only while it is below 6, so it stops at 6.
 // The download card shows while a voice model is missing or downloading.
 LoadMemory();var m=AppSettings.LoadSettings();if(m.ConversationOuvertures<6)AppSettings.SaveOverrides(new Dictionary<string,string>{[StringResources.GW()]=(m.ConversationOuvertures+1).ToString()});SetCardVisible(VoiceModelManager.NeedsDownload(m)||VoiceModelManager.EnCours);SpeechPlayer.ShutdownPiper(m);
 if(Dictation.CanUsePartials(m))WhisperEngine.PreloadModel(m.DicteePrecision);
 RefreshHeaderLabel();
 veille.Start();
 SetReplacedVisible(true);
 int h=ComputeListHeight();
 // This local mouvement shadows the field of the same name and is passed to StartMovement.
 var mouvement=CanShowPanel()?ComputeMovement(false,h):null;
 // With no usable movement, the panel is shown at full height at once and focused. Otherwise it
 // starts at height 0 with its inner content hidden while it animates.
 if(mouvement==null||GetMovementBounds(mouvement).IsEmpty)
 {
  base.Height=h;
  this.interieur.Visible=true;
  base.Visible=true;
  FocusAfterOpen();
  return;
 }
 this.enMouvement=true;
 this.interieur.Visible=false;
 base.Height=0;
 base.Visible=true;
 StartMovement(mouvement);
 }
void ClosePanel(){
 fermerApres=false;fermetureLe=null;minuterieFermeture.Stop();
 // Speech, dictation and watchers are stopped, and any dictated text is finished into the input,
 // before saving, so the saved state reflects the closed panel.
 StopVoiceWatch();StopRestWatch();if(SpeechPlayer.EnLecture)SpeechPlayer.StopSpeech();if(etape==ChatState.Reponse){SpeechPlayer.StopSpeech();etape=ChatState.Pret;}if(Dictation.EnEnregistrement)Dictation.FinishDictation(saisie);Save();
 var mouvement=CanShowPanel()?ComputeMovement(true,Height):null;
 if(mouvement==null||GetMovementBounds(mouvement).IsEmpty)
 {
  base.Visible=false;base.Height=0;
  veille.Stop();
  SetReplacedVisible(false);
  return;
 }
 // The inner controls are hidden during the movement, so a snapshot of the panel is captured for
 // the closing animation to draw.
 mouvement.Image=CaptureBitmap();
 this.enMouvement=true;
 this.interieur.Visible=false;
 base.Invalidate();
 StartMovement(mouvement);
 }
void FocusAfterOpen(){
 fil.ScrollToBottom();coupe=false;
 // Focus goes to the download card if it is shown. Otherwise, when idle, listening starts;
 // otherwise the text input gets focus.
 if(cartePaquet.Visible){cartePaquet.Focus();return;}
 if(etape==ChatState.Pret){ProcessVoiceAsync(null);return;}
 saisie.Focus();}
/// <summary>
/// The card and the message list are mutually exclusive, and the card is refreshed before being
/// shown.
/// </summary>
void SetCardVisible(bool afficher){if(afficher)cartePaquet.Actualiser();cartePaquet.Visible=afficher;fil.Visible=!afficher;}
void HandleDictationToggle(bool afficher){
 SetCardVisible(false);fil.ScrollToBottom();
 if(!afficher){if(base.Visible)saisie.Focus();return;}
 var m=AppSettings.LoadSettings();SpeechPlayer.ShutdownPiper(m);if(Dictation.CanUsePartials(m))WhisperEngine.PreloadModel(m.DicteePrecision);
 // A note is appended only when the GX voice engine is selected and no voices are installed.
 var texte=Translator.Translate(StringResources.Gw());if(m.VoixMoteur==StringResources.GX()&&SpeechPlayer.GetVoiceNames().Count==0)texte+=StringResources.GetString197()+Translator.Translate(StringResources.Gx());
 AddMessage(StringResources.GV(),texte,null);coupe=false;
 if(base.Visible&&etape==ChatState.Pret)ProcessVoiceAsync(null);}
void HideCard(){if(!cartePaquet.Visible)return;SetCardVisible(false);fil.ScrollToBottom();}
/// <summary>
/// Animation needs animations allowed and not paused, a handle, a parent, a visible linked button
/// with a handle, and a form that is not minimized.
/// </summary>
bool CanShowPanel()=>EffectCatalog.IsAnimationAllowed(StringResources.Gs())&&!FreezeMonitor.EnPause&&IsHandleCreated&&Parent!=null&&boutonLie is{IsHandleCreated:true,Visible:true}&&FindForm() is{WindowState:not FormWindowState.Minimized};
protected override bool ProcessCmdKey(ref Message msg,Keys keyData){
 // Escape closes the panel through the same toggle as the button, but only while it is visible and
 // not moving.
 if(keyData==Keys.Escape&&Visible&&mouvement==null){ShowAt(boutonLie);return true;}
 return base.ProcessCmdKey(ref msg,keyData);}
internal static ChatPanel? FindOwnerPanel(Control? origine){
 // Walks up the parent chain. A hidden ChatPanel is skipped, so the nearest visible one is
 // returned.
 for(Control?control=origine;control!=null;control=control.Parent)
 {
  if(control is not ChatPanel pane)continue;
  if(control.Visible)return pane;
 }
 return null;
 }
internal string? Selection => fil.TexteSelectionne;
internal (int Index,string Phrase)? HitTestLine(Point position)
{
 // position is in screen coordinates. Without a handle, or outside the list, it falls back to the
 // last message.
 var dansFil=fil.IsHandleCreated?fil.PointToClient(position):Point.Empty;
 var manifeste=fil.IsHandleCreated&&fil.ClientRectangle.Contains(dansFil)?fil.FindMessageAt(dansFil):null;
 return manifeste is not null?manifeste:fil.FindLastMessage();
 }
internal void ReadAloud(string? texte,int? index=null){
 // Any call made while speech is playing acts as a stop. During a reply, or while thinking with
 // reading paused, it hands over to PrepareAsync. While thinking otherwise it cuts the voice and
 // sets the cut flags. A reread in progress is simply stopped.
 if(SpeechPlayer.EnLecture){if(!this.relecture){if(etape==ChatState.Reponse||(etape==ChatState.Reflexion&&IsReadingPaused()))PrepareAsync();else if(etape==ChatState.Reflexion){StopVoiceWatch();SpeechPlayer.StopSpeech();this.voixCoupee=true;coupe=true;}else SpeechPlayer.StopSpeech();}
 else SpeechPlayer.StopSpeech();this.relecture=false;fil.Relu=-1;return;}
 if(string.IsNullOrWhiteSpace(texte))return;
 // Reading aloud interrupts listening. Dictation with voice in progress is finished into the
 // input; otherwise recording is dropped and the state returns to Pret.
 StopRestWatch();if(etape==ChatState.Ecoute&&Dictation.EnEnregistrement){coupe=true;
  if(Dictation.VoixEnCours)Dictation.FinishDictation(saisie);
  else{Dictation.StopRecording2();fil.Provisoire=null;etape=ChatState.Pret;}}
 // lectureAvantRelecture records the reading turn, so UpdateRereadState can end the reread when a
 // new turn starts.
 relecture=true;relectureVue=false;relue=index;relueLe=DateTime.Now;lectureAvantRelecture=lectureTour;fil.Relu=index??-1;
 SpeechPlayer.ToggleSpeak(FindForm(),texte,()=>AppSettings.LoadSettings());}
void UpdateRereadState(){
 if(IsDisposed||!Visible)return;bool onTourne=SpeechPlayer.EnLecture;
 if(relecture){
  if(onTourne)relectureVue=true;
  // A reread ends once playback was seen and has stopped, if it never started within 10 seconds,
  // when a reply begins, or when the reading turn changes.
  if((relectureVue&&!onTourne)||(!relectureVue&&DateTime.Now-relueLe>TimeSpan.FromSeconds(10))
   ||etape==ChatState.Reponse||(lectureTour!=null&&lectureTour!=lectureAvantRelecture))relecture=false;}
 // Highlights the reread line. Otherwise, while speech plays during a reply or thinking, it
 // highlights the last message; -1 means none.
 fil.Relu=relecture?relue??-1:(onTourne&&etape is ChatState.Reponse or ChatState.Reflexion?(fil.FindLastMessage() is {} manifeste?manifeste.Item1:-1):-1);}
/// <summary>
/// The half-pixel offset aligns antialiased strokes to pixel centers. The bottom keeps Scale(14)
/// more than the top inset.
/// </summary>
RectangleF ContentBounds(Size size)=>new(Scale(8)+.5f,Scale(6)+.5f,size.Width-Scale(16)-1,size.Height-Scale(6)-Scale(14)-1);
float? GetScreenAnchorX(){
 if(boutonLie is not{IsHandleCreated:true} bouton)return null;
 return bouton.PointToScreen(new Point(bouton.Width/2,0)).X;}
/// <summary>
/// The parent's colour is used only when fully opaque; a translucent one falls back to the palette
/// background.
/// </summary>
protected override void OnPaintBackground(PaintEventArgs e){if(!BackdropPainter.PaintIfDecorated(e.Graphics,this))e.Graphics.Clear(Parent?.BackColor is{A:255}bg?bg:Palette2.Fond);}
protected override void OnPaint(PaintEventArgs e){
 // Painting is skipped during movement, when the snapshot is drawn instead, and while the panel is
 // shorter than Scale(40).
 if(enMouvement||base.Height<Scale(40))return;
 try{
  var xBouton=GetScreenAnchorX();
  // The linked button's screen center X is converted to panel coordinates for the bubble's
  // pointer. Without a handle it is null.
  float? pointeBouton=xBouton is null||!IsHandleCreated?null:xBouton.Value-this.PointToScreen(Point.Empty).X;
 BubblePainter.Draw(e.Graphics,ContentBounds(Size),Rayon,.35f,255,pointeBouton,Queue);}
 catch(Exception ex)when(ex is ArgumentException or ExternalException){}}
void PaintHeader(Graphics g){
 try{
 var (etat,cadre)=modele;
 // limite ends the drawable text Scale(8) before the first child control of the header, or at the
 // full width if there is none.
 int r=Scale(18);int limite=entete.Controls.Count>0?entete.Controls[0].Left-Scale(8):entete.Width;
 int wModele=TextRenderer.MeasureText(g,cadre,policeTitre,Size.Empty,TextFormatFlags.NoPadding).Width;
 int wMemoire=TextRenderer.MeasureText(g,StringResources.GI(),policeMemoire,Size.Empty,TextFormatFlags.NoPadding).Width;
 // zoneModele is the hover/click area covering icon, model name and memory label, capped at
 // limite.
 zoneModele=new(0,Scale(3),Math.Min(limite,r+Scale(8)+wModele+Scale(6)+wMemoire+Scale(8)),entete.Height-Scale(6));
 if(survolModele||menuModeleOuvert){
  using var fond=new SolidBrush(Color.FromArgb(48,50,58));
  using var chemin=ProviderIcons2.CreateRoundedPath(new RectangleF(zoneModele.X-Scale(4),zoneModele.Y,zoneModele.Width+Scale(4),zoneModele.Height),Scale(7));
  g.SmoothingMode=SmoothingMode.AntiAlias;g.FillPath(fond,chemin);}
 ProviderIcons2.DrawIcon(g,etat,new(0,(entete.Height-r)/2f,r,r),SetupWizardForm.GetProviderColor(etat));
 int x=r+Scale(8);
 TextRenderer.DrawText(g,cadre,policeTitre,new Rectangle(x,0,Math.Max(0,limite-x),entete.Height),
  Palette2.Texte,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine);
 int xMemoire=x+wModele+Scale(6);
 // The memory label is drawn only if it fits fully before limite.
 if(xMemoire+wMemoire<limite)TextRenderer.DrawText(g,StringResources.GI(),policeMemoire,new Rectangle(xMemoire,0,wMemoire,entete.Height),
  survolModele?Palette2.Texte:Palette2.TexteDiscret,TextFormatFlags.SingleLine|TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter);
 int xPastille=zoneModele.Right+Scale(6);
 if(!ChoixIaVu){string texte=Translator.Translate(StringResources.GY());int l=TextRenderer.MeasureText(g,texte,policePastille,Size.Empty,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix).Width;var p=new RectangleF(xPastille,(entete.Height-Scale(17))/2f,l+Scale(12),Scale(17));
  // The pill is drawn only when at least Scale(40) stays free before limite. The trailing context
  // text then starts after it.
  if(p.Right<limite-Scale(40)){using var cp=ProviderIcons2.CreateRoundedPath(p,Scale(8));using var brush=new SolidBrush(Color.FromArgb(60,Palette2.Bleu));g.SmoothingMode=SmoothingMode.AntiAlias;g.FillPath(brush,cp);TextRenderer.DrawText(g,texte,policePastille,Rectangle.Round(p),Color.White,TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter|TextFormatFlags.HorizontalCenter);xPastille=(int)p.Right+Scale(10);}}
 if(xPastille<limite-Scale(40))TextRenderer.DrawText(g,memoireTexte,policeMemoire,new Rectangle(xPastille,0,limite-xPastille,entete.Height),Palette2.TexteDiscret,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine);
 }
 catch(Exception ex)when(ex is ArgumentException or ExternalException){}}
void RefreshHeaderLabel(){
 var (eclaire,reprise)=contexte();var modeleActuel=VoiceAssistant.PrepareReplyForProject(AppSettings.LoadSettings(),eclaire);
 // The tooltip and repaint are updated only when the model tuple changes.
 if(modeleActuel!=modele){modele=modeleActuel;bulles.SetToolTip(entete,Translator.Translate(StringResources.Gy())+StringResources.GetString197()+modeleActuel.Item2+StringResources.GetString240()+Translator.Translate(StringResources.GZ()));entete.Invalidate();}
 string texteActuel=eclaire==null?Translator.Translate(StringResources.gB()):Translator.Translate(StringResources.Gz())+StringResources.gA()+eclaire.Nom+StringResources.fV()+(reprise==null?StringResources.GetString138():Translator.Translate(StringResources.ga())+StringResources.gA()+TextFormatter.Truncate(reprise.Titre,60)+StringResources.fV());
 // Repaints only when the context label text changes.
 if(texteActuel==memoireTexte)return;memoireTexte=texteActuel;entete.Invalidate();}
/// <summary>
/// The cursor is set on every call, but the header repaints only when the hover state flips.
/// </summary>
void SetModelHover(bool pointe){entete.Cursor=pointe?Cursors.Hand:Cursors.Default;if(pointe==survolModele)return;survolModele=pointe;entete.Invalidate();}
}
}
