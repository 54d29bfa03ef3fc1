/*
 * Runs the planning panel's task actions through dialogs: each one asks the user or opens a form,
 * then hands the task to the orchestrator. Continuing and restarting go ahead only after Yes in a
 * warning box, whose text shows the modified-file count or depends on whether the task is
 * finished. A new improvement task takes its settings from a modal form and is selected in the
 * rebuilt list. Summaries open in a non-modal viewer that colours each line by its prefix.
 */
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dashboard;
using IdeaBoard2;
using AiSelection;
using Domain;
using Resources;
namespace App.Planning;
sealed partial class TaskListPanel:Panel
{
enum ThreadGroupKey{Avant,Maintenant,Ensuite}
async Task ConfirmTaskAsync(Config2 tache)
{
string cH;
cH=StringResources.CAI()+TextFormatter.FormatCount(tache.FichiersModifies,StringResources.fI())+StringResources.CAi();
if(MessageDialog.Ask(FindForm(),cH,StringResources.GetString161(),MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
await orchestrateur.ContinueTaskAsync(Projet,tache);
}
async Task CreateImprovementTaskAsync()
{
// Returns control to the caller before the modal dialog blocks, so the dialog opens on a later
// message-loop turn.
await Task.Yield();
using ImprovementForm dlg=new(Projet,GetProjectTitle(),config(),ResetOrchestrator);
if(dlg.ShowDialog(FindForm())!=DialogResult.OK){RebuildTaskList(blocage);return;}
EndEditing(false);
Config2 t=orchestrateur.CreateImprovementTask(Projet,dlg.Reference,dlg.Seuil,dlg.ToursMax,dlg.Budget,null,true);
// Selecting comes after the rebuild because rebuilding repopulates the list.
modeNouvelle=false;RebuildTaskList(blocage);liste.SelectedItem=t;
}
async Task ConfirmRestartAsync(Config2 tache)
{
string cH;
cH=tache.Statut==JobState.Terminee?StringResources.CAj():StringResources.CAJ();
if(MessageDialog.Ask(FindForm(),cH,StringResources.GetString161(),MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
await orchestrateur.ReviewTaskAsync(Projet,tache);
}
async Task ProcessTaskAsync(Config2 tache)
{
string r=await TaskOrchestrator.SummarizeAsync(Projet,tache);
new TextViewerForm2(Projet.Nom+StringResources.KY()+tache.Titre,r).Show(FindForm());
}
}
sealed class TextViewerForm2:Form
{
public TextViewerForm2(string aa,string ab)
{
Text=aa;
Icon=Palette2.Icone;
Size=new Size(1000,700);
StartPosition=FormStartPosition.CenterParent;
BackColor=Palette2.Fond;
RichTextBox x=new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,WordWrap=false,BorderStyle=BorderStyle.None,BackColor=Palette2.FondBloc,ForeColor=Palette2.Texte,Font=new Font(StringResources.GetString167(),10f)};
Controls.Add(x);
string[] L=ab.ReplaceLineEndings(StringResources.GetString242()).Split('\n');
x.SuspendLayout();
foreach(string l in L.Take(6000))
{
// Checks run in order, so the two string prefixes take priority over '+' and '-'; unmatched lines
// get the normal text colour.
x.SelectionColor=l.StartsWith(StringResources.BQa())||l.StartsWith(StringResources.BKN())?Palette2.TexteDiscret:l.StartsWith('+')?Palette2.Vert:l.StartsWith('-')?Palette2.Rouge:l.StartsWith(StringResources.BQB())?Palette2.Bleu:Palette2.Texte;
x.AppendText(l+StringResources.GetString242());
}
// Only the first 6000 lines are shown; for example, 6500 lines end with a note carrying 500.
if(L.Length>6000)x.AppendText(StringResources.BQb()+(L.Length-6000)+StringResources.BQC());
x.SelectionStart=0;
x.ResumeLayout();
}
}
