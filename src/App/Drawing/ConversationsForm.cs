/*
 * Shows the stored Claude conversations in one window: a searchable list on the left, and the
 * selected conversation on the right, where it can be read or edited, with import, copy, removal
 * and hand-off buttons. The full library is loaded once into conversations, and Filtrer derives
 * affichees from it, row for row with the ListBox. Every selection change runs Remplir, which
 * redraws the reading pane and enables or disables the buttons. Editing swaps the read-only
 * RichTextBox for a plain TextBox holding ToText(); Enregistrer parses that text back and saves
 * the whole library. Imports and removals write through ConversationStore and then refilter, and
 * work outside the library goes through ConversationActions callbacks.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using System;
using App.Planning;
using IdeaBoard2;
using Domain;
using ClaudeRunner;
namespace App.Drawing; /// <summary>Bibliothèque de tes conversations Claude : recherche, lecture, reprise, import d'une exportation Claude.</summary>

/// <summary>
/// The controls are created in the constructor. lecture and edition share one panel and only one of
/// them is visible at a time: edition is shown only during editing, and its Tag holds the
/// conversation being edited.
/// </summary>
internal sealed class ConversationForm :Form { private readonly ConversationActions actions;private readonly TextBox recherche; private readonly ListBox liste; private readonly RichTextBox lecture; private readonly TextBox edition; private readonly Label titre; private readonly Label aide; private readonly Button importerRecu, boutonModifier, boutonAssistant,boutonTache, boutonEnLigne, boutonCopier, boutonSupprimer; /// <summary>La bibliothèque, chargée à l'ouverture.</summary>
/// <summary>
/// Master list: removals and ParseText edits change it in place, and ConversationStore.Save writes
/// all of it. After an import it is replaced by a fresh Load, so it matches what the store merged.
/// </summary>
private List<Conversation> conversations = ConversationStore.Load(); /// <summary>Les conversations affichées (après le filtre de recherche), alignées sur les lignes de la liste.</summary>
/// <summary>
/// Row i of liste shows affichees[i]; Choisie and Afficher rely on this, so Filtrer rebuilds both
/// together. Afficher draws each 44-pixel row as two text lines: a 4 px top margin, a 20 px title
/// and 18 px for the date and message count. Titles of Modifiee conversations are prefixed as
/// read-only.
/// </summary>
private List<Conversation> affichees = []; /// <summary>Construit la fenêtre de la bibliothèque de conversations Claude — lecture, reprise dans l'assistant, lancement en ligne.</summary>
/// <summary>
/// Order matters here: every button must exist before Filtrer runs at the end, because selecting
/// the first row raises SelectedIndexChanged, and Remplir then enables or disables all six action
/// buttons.
/// </summary>
public ConversationForm(ConversationActions aa) { ;

	// The received-export button looks up the latest archive again when clicked, and does nothing
	// if none is found any more. ventiler imports the file, reloads the whole library from the
	// store instead of merging in memory, refilters, and reports the new, updated and read-only
	// counts. Only IO, data, JSON and access errors are caught, and they are shown as a warning.
	recherche = new TextBox() { Dock = DockStyle.Top, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "Rechercher dans les conversations…" };  liste = new ListBox() { Dock = DockStyle.Fill, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, BorderStyle = BorderStyle.None,  DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false }; lecture = new RichTextBox() { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, BorderStyle = BorderStyle.None, DetectUrls = true }; edition = new TextBox() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, BorderStyle = BorderStyle.None, Visible = false }; titre = new Label() { Dock = DockStyle.Top, AutoSize=false, Height = 30 , Font=new Font(Palette2.Police, 11), ForeColor = Palette2.Texte }; aide = new Label() { AutoSize = true, MaximumSize = new Size(900, 0), ForeColor = Palette2.TexteDiscret, Font=new Font(Palette2.PoliceCorps, 9), Margin = new Padding(0, 6, 0, 0) };  actions = aa;  Text = "Mes conversations Claude"; Icon = Palette2.Icone;Font = new Font(Palette2.PoliceCorps, 10); BackColor = Palette2.Fond;ForeColor = Palette2.Texte; StartPosition = FormStartPosition.CenterScreen; AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(1150, 760); MinimumSize = new Size(760, 480); 	 var importer = CreateToolbarButton("Importer une exportation Claude (.zip ou conversations.json)…", (_, _) => Importer()); importerRecu = CreateToolbarButton("", (_, _) => { var chemin = ConversationStore.FindLatestArchive(); if (chemin != null) ventiler(chemin); });

	// Barre du haut : import permanent, et bouton d'import s'il y a un export à proposer.
	var haut = new FlowLayoutPanel() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(14, 10, 14, 4) };
	// The flow break after importerRecu puts the help text on its own line below the two import
	// buttons.
	haut.Controls.AddRange([importer, importerRecu, aide]);  haut.SetFlowBreak(importerRecu, true); aide.Text=Translator.Translate("Télécharge un export depuis Claude : Paramètres → Confidentialité → Exporter les données — tu reçois un email avec un fichier .zip, que tu déposes ici.\nTu peux aussi cliquer « Importer un manuel », ou glisser un export sur l'assistant ou sur la fiche. Un export est perdu chaque jour — récupère les tiens régulièrement.\nRAPPEL : si un message ne s'affiche plus sur la Page, c'est parce que TU l'as modifié ou supprimé : les plugins surveillent les fichiers et livrent aussitôt la nouvelle version.");
	// Liste des conversations (à gauche), recherche au-dessus.
	liste.ItemHeight = 44; liste.DrawItem += Afficher;
	// Each keystroke refilters. An empty query keeps everything; otherwise the title or any
	// message text must contain it, ignoring case. Results sort by ModifieeLe, falling back to
	// CreeeLe, newest first. The previous choice stays selected if it survives the filter, or else
	// row 0 is chosen; with no rows Remplir is called directly, since no selection event fires.
	liste.SelectedIndexChanged += (_, _) => Remplir(); recherche.TextChanged += (_, _) => Filtrer();
	// Docking is laid out from the last-added control first, so recherche takes the top, the
	// 6-pixel spacer sits under it, and liste fills what remains.
	var gauche = new Panel { Dock = DockStyle.Left, Width = 360, Padding = new Padding(14, 6, 8, 10) }; gauche.Controls.Add(liste); gauche.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 }); gauche.Controls.Add(recherche);
	// Barre des boutons (sous la lecture), puis la lecture/édition, puis le titre.
	boutonModifier = CreateToolbarButton("Modifier…", (_, _) => Modifier()); boutonAssistant = CreateToolbarButton("Continuer dans l'assistant", (_, _) => { if (Choisie is { } c) actions.ContinuerAvecAssistant(c.Titre, c.ToText()); }); boutonTache = CreateToolbarButton("Placer dans un projet…", (_, _) => MenuProjets()); boutonEnLigne = CreateToolbarButton("Ouvrir sur claude.ai", (_, _) => { if (Choisie is { } c) actions.OuvrirSurClaudeAi(c.Lien); }); boutonCopier = CreateToolbarButton("Copier la conversation", (_, _) => { if (Choisie is { } c) { try { Clipboard.SetText(c.ToText()); } catch (ExternalException ex) { ErrorReporter.Enregistrer(ex, true); } } }); boutonSupprimer = CreateToolbarButton("Retirer de la liste", (_, _) => { if (Choisie is not { } c || MessageDialog.Ask(this, "Retirer « " + c.Titre + " » de la bibliothèque ?\nElle disparaîtra de cette liste — tu pourras la ré-importer depuis l'éditeur, ou ressoumettre le manuel au Chef, qui fusionnera sans doublon.", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return; conversations.Remove(c); ConversationStore.Save(conversations); Filtrer(); }); new ToolTip().SetToolTip(boutonAssistant, Translator.Translate("Reprend la conversation dans l'assistant d'Optimisation : il lira les réponses que tu as déjà reçues.")); new ToolTip().SetToolTip(boutonEnLigne, Translator.Translate("Crée une conversation neuve sur claude.ai et y copie le contenu, pour poursuivre en ligne."));
	// Docked at the bottom of the right-hand panel, so the buttons stay under the reading zone
	// whatever its height; WrapContents moves them onto a second row when the window is narrow.
	var boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(0, 8, 0, 0) }; boutons.Controls.AddRange([boutonModifier, boutonAssistant, boutonTache, boutonEnLigne, boutonCopier, boutonSupprimer]);

	// Same docking rule: titre, added last, takes the top, boutons take the bottom, and zone fills
	// the middle. lecture and edition both fill zone and are swapped by Visible.
	var droite = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 6, 14, 10) }; var zone = new Panel { Dock = DockStyle.Fill, BackColor = Palette2.FondBloc, Padding = new Padding(12, 10, 12, 10) }; zone.Controls.Add(lecture); zone.Controls.Add(edition); droite.Controls.Add(zone); droite.Controls.Add(boutons); droite.Controls.Add(titre);
	// haut, added last, docks first across the top, then gauche on the left, and droite fills the
	// rest. ChargerTout shows or hides the received-export button before the first filter.
	Controls.Add(droite); Controls.Add(gauche); Controls.Add(haut); ChargerTout(); Filtrer();

	// Closing during an edit keeps the changes instead of dropping them.
	FormClosing += (_, _) => { if (edition.Visible) Enregistrer(); };
}
              /// <summary>
              /// Null when nothing is selected (index -1) or when the index lies beyond affichees,
              /// so every action checks it before use.
              /// </summary>
              private Conversation? Choisie => liste.SelectedIndex is >= 0 && liste.SelectedIndex < affichees.Count ? affichees[liste.SelectedIndex] : null;

// ─── Données : chargement, filtre ─────────────────────────────────────────────────
/// <summary>Met à jour le bouton d'import proposé.</summary>
private void ChargerTout() { var annoncee = ConversationStore.FindLatestArchive(); importerRecu.Visible = annoncee != null; if (annoncee != null) importerRecu.Text = Translator.Translate("Un export t'attend") + " : " + Path.GetFileName(annoncee) + " (cliquer pour l'importer)"; }

	/// <summary>Ouvre le sélecteur de fichier et tente l'import.</summary>
	private void Importer()
{ using var dialogue = new OpenFileDialog(); dialogue.Filter = Translator.Translate("Exportation Claude (.zip) ou manuel (conversations.json)") + "|*.zip;*.json"; if (dialogue.ShowDialog(this) == DialogResult.OK) ventiler(dialogue.FileName); }

	/// <summary>Lance l'import d'un fichier (.zip ou conversations.json) et annonce le bilan.</summary>
	private void ventiler(string chemin)
{ try { var (nouvelles, maj, ind) = ConversationStore.ImportFile(chemin); conversations = ConversationStore.Load(); Filtrer(); var bilan = Translator.Translate(nouvelles + maj != 0 ? $"Export lu — {nouvelles} nouvelles, {maj} retrouvées à jour." : "Export lu — rien de neuf.");   if (ind > 0) bilan += " " + Translator.Translate($"{ind} en lecture seule (Claude les a fait évoluer après fork) montrent les 50 premiers messages et l'exportation officielle en complète."); MessageDialog.Ask(this, bilan, Text); } catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { ErrorReporter.Enregistrer(ex, false); MessageDialog.Ask(this, "L'import a échoué : " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); } }

	/// <summary>Applique le filtre de recherche puis trie par activité (du plus récent au plus ancien).</summary>
	private void Filtrer()
{ var mots = recherche.Text.Trim(); var choisie = Choisie; affichees = [.. conversations.Where(c => mots == "" || c.Titre.Contains(mots, StringComparison.OrdinalIgnoreCase) || c.Messages.Any(m => m.Texte.Contains(mots, StringComparison.OrdinalIgnoreCase))).OrderByDescending(c => c.ModifieeLe ?? c.CreeeLe)]; liste.BeginUpdate(); liste.Items.Clear();  foreach (var c in affichees) liste.Items.Add(c.Titre); liste.EndUpdate(); if (choisie != null && affichees.IndexOf(choisie) is >= 0 and var ligne) liste.SelectedIndex = ligne; // garde la sélection d'avant
else if (affichees.Count > 0) liste.SelectedIndex = 0; else Remplir(); }

	/// <summary>Dessine une ligne de la liste : titre, puis date et nombre de messages.</summary>
	private void Afficher(object? _, DrawItemEventArgs e)
{ if (e.Index is < 0 || e.Index >= affichees.Count) return; var c = affichees[e.Index]; using (var fond = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Palette2.Selection : Palette2.FondBloc)) e.Graphics.FillRectangle(fond, e.Bounds);  var ligne1 = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 4, e.Bounds.Width - 12, 20); TextCapture.DrawText(e.Graphics, (c.Modifiee ? "(en lecture seule) " : "") + c.Titre, new Font(Palette2.PoliceCorps, 9.5f), ligne1, Palette2.Texte, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis); var date = (c.ModifieeLe ?? c.CreeeLe)?.ToLocalTime().ToString("g", Translator.Culture); TextCapture.DrawText(e.Graphics, date + " · " + TextFormatter.Pluralize(c.Messages.Count, "message"), new Font(Palette2.PoliceCorps, 8.5f), new Rectangle(ligne1.X, ligne1.Y + 20, ligne1.Width, 18), Palette2.TexteDiscret, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);}

	/// <summary>Affiche la conversation choisie et active les boutons d'action.</summary>
	private void Remplir()
{ if (edition.Visible)
		Enregistrer(); // changer de conversation n'abandonne pas une modification en cours
  // Title fallback: with an empty library it says none are saved; with conversations present but
  // none selected, for example when a search matches nothing, it asks the user to choose one.
  // Enregistrer re-renders through here by setting the selection to -1 and back, which raises
  // SelectedIndexChanged twice; edition is hidden by then, so the save at the top does not run
  // again.
  var choisie = Choisie; titre.Text = choisie?.Titre ?? Translator.Translate(conversations.Count == 0 ? "Aucune conversation Claude enregistrée" : "Choisis une conversation"); foreach (var bouton in new[] { boutonModifier, boutonAssistant, boutonTache, boutonEnLigne, boutonCopier, boutonSupprimer }) bouton.Enabled = choisie != null; lecture.Clear(); if (choisie == null) return;
// Each message gets a header line in this font, blue for the user and green for Claude, followed
// by its trimmed text in the form's font and colour. SelectionFont and SelectionColor set before
// AppendText apply to the appended text. The header adds the local send time as day/month/year
// hour:minute only when SentOn has a value.
var normal = new Font(Palette2.Police, 10);

// La conversation s'affiche comme elle s'est déroulée — question puis réponse.
foreach (var m in choisie.Messages) { lecture.SelectionFont = normal; lecture.SelectionColor = m.IsFromUser ? Palette2.Bleu : Palette2.Vert; lecture.AppendText((m.IsFromUser ? Translator.Translate("Toi") : "Claude") + ((m.SentOn is { } d) ? " · le " + d.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Translator.Culture) : "") + " :\r\n"); lecture.SelectionFont = Font; lecture.SelectionColor = Palette2.Texte; lecture.AppendText(m.Texte.Trim() + "\r\n\r\n"); }

	// Moves the caret back to the start, so the conversation opens at its first message instead of
	// at the end reached by appending.
	lecture.SelectionStart = 0; lecture.ScrollToCaret();
}

/// <summary>Bascule entre lecture et édition de la conversation choisie.</summary>
private void Modifier() { var c = Choisie; if (c == null) return; if (edition.Visible) Enregistrer(); else { edition.Text = c.ToText(); edition.Tag = c; edition.Visible = true; lecture.Visible = false; boutonModifier.Text=Translator.Translate("Enregistrer la conversation"); edition.Focus(); } }

	/// <summary>Enregistre la modif. en cours dans la conversation choisie (ou l'abandonne si rien n'a changé) ; remet l'affichage en lecture.</summary>
	private void Enregistrer()
{ if (!edition.Visible) return; if (edition.Tag is Conversation choisie && edition.Text != choisie.ToText()) { choisie.ParseText(edition.Text); ConversationStore.Save(conversations); } edition.Tag = null; edition.Visible = false; lecture.Visible = true; boutonModifier.Text=Translator.Translate("Modifier…"); liste.Invalidate(); if (Choisie != null) { var ligne = liste.SelectedIndex; liste.SelectedIndex = -1; liste.SelectedIndex = ligne; } }
	/// <summary>Propose les projets où placer la conversation choisie.</summary>
	private void MenuProjets()
{ if (Choisie is not { } conv) return; var menu = new ContextMenuStrip();  foreach (var (libelle, creer) in actions.Projets()) menu.Items.Add(libelle, null, (_, _) => creer(conv.Titre, conv.ToText())); if (menu.Items.Count == 0) menu.Items.Add(new ToolStripMenuItem("Aucun projet trouvé.")   { Enabled = false }); menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose)); Placement.ShowDropDownRelative(menu, boutonTache, new Point(0, boutonTache.Height), false, false); }

	// ─── Interface (mécanique habituelle) ────────────────────────────────────────────
/// <summary>Construit un bouton d'action de la fiche (Button + Click).</summary>
internal static Button CreateToolbarButton(string intitule, EventHandler action) { var b = Palette2.Bouton(intitule, 0, action); b.AutoSize = true; b.MinimumSize = new Size(0, 32); b.Padding = new Padding(6, 0, 6, 0); b.Margin = new Padding(0, 0, 6, 4); return b; }

/// <summary>Les actions que la fiche délègue à l'application.</summary>
public sealed class ConversationActions
{
	/// <summary>
	/// Receives the conversation's title and its full text from ToText().
	/// </summary>
	public required Action<string, string> ContinuerAvecAssistant { get; init; }
	/// <summary>
	/// Queried each time the project menu opens. Each entry pairs a label with a callback that
	/// receives the title and text of the chosen conversation. An empty list yields one disabled
	/// "no project" item. After the menu closes, its disposal is deferred with BeginInvoke until
	/// the close event has been handled.
	/// </summary>
	public required Func<IReadOnlyList<(string, Action<string, string>)>> Projets { get; init; }
	/// <summary>
	/// Receives the conversation's Lien when the online button is clicked.
	/// </summary>
	public required Action<string> OuvrirSurClaudeAi { get; init; }
}
}
