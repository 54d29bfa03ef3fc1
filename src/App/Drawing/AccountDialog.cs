/*
 * Runs a modal dialog for the embedded account. Once the dialog is shown, it asks ClaudeCli for
 * the account status and displays it, with buttons to connect and disconnect. Each action disables
 * the buttons, makes its ClaudeCli call, then reruns Refresh, so the shared field actuel holds the
 * latest state before compteChange is called. Settings and the remembered-accounts text come
 * through delegates that are called at each use.
 */
namespace App.Drawing;

using IdeaBoard2;
using App.Planning;

using Resources;

using SuiviClaude;

using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>Entretien du compte Claude intégré : vérification, connexion et déconnexion.</summary>
sealed class AccountDialog : Form
{
  /// <summary>
  /// Called at each use rather than read once, so every action sees the current settings.
  /// </summary>
  readonly Func<AppSettings> config;
  readonly Func<string> memoire;
  readonly Action<EtatCompte> compteChange;
  /// <summary>
  /// etat shows the status, comptes the remembered-accounts text, and aide the progress or error
  /// text of the last action.
  /// </summary>
  readonly Label etat = new(), comptes = new(), aide = new();
  readonly Button connecter, deconnecter;
  /// <summary>
  /// Latest status from Refresh, and null until the first query finishes; Connect and Disconnect
  /// read it right after awaiting Refresh.
  /// </summary>
  EtatCompte? actuel;

  public AccountDialog(Func<AppSettings> config, Func<string> memoire, Action<EtatCompte> compteChange)
  {
    this.config = config; this.memoire = memoire;
    this.compteChange = compteChange;
    Text = StringResources.mC();
    Icon = Palette2.Icone; Font = new Font(StringResources.GetString162(), 10);
    BackColor = Palette2.Fond; ForeColor = Palette2.Texte; FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = MinimizeBox = ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
    AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
    etat.AutoSize = comptes.AutoSize = aide.AutoSize = true;
    // A maximum width of 560 with zero height lets long text wrap and grow downward under
    // AutoSize.
    etat.MaximumSize = new Size(560, 0); etat.Font = new Font(StringResources.GetString164(), 11);
    etat.Margin = new Padding(0, 0, 0, 10);
    // Built once from ConserverCompte, so this note does not follow a setting change while the
    // dialog is open.
    var m = new Label {AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = Palette2.TexteDiscret, Margin = new Padding(0, 0, 0, 12), Text = StringResources.mc() + (config().ConserverCompte ? StringResources.md() : StringResources.mD())};
    comptes.AutoSize = aide.AutoSize = true;
    comptes.MaximumSize = new Size(560, 0); comptes.Margin = new Padding(0, 0, 0, 12);
    aide.MaximumSize = new Size(560, 0); aide.ForeColor = Palette2.Orange; aide.Margin = new Padding(0, 0, 0, 8);
    connecter = Palette2.CreateBarButton(StringResources.MT(), 230, async (_a, _b) => await Connect());
    deconnecter = Palette2.CreateBarButton(StringResources.mE(), 150, async (_a, _b) => await Disconnect());
    var close = Palette2.CreateBarButton(StringResources.GetString246(), 110, (_a, _b) => Close());
    close.Margin = Padding.Empty;
    var boutons = new FlowLayoutPanel {AutoSize = true, WrapContents = false, Margin = Padding.Empty};
    // Setting CancelButton makes Escape close the dialog.
    boutons.Controls.AddRange([connecter, deconnecter, close]); CancelButton = close;
    var flow = new FlowLayoutPanel {FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(18)};
    flow.Controls.AddRange([etat, m, comptes, aide, boutons]); Controls.Add(flow);
    // The first query starts only once the form is visible, so the dialog appears before a slow
    // status call returns.
    Shown += async (_, _) => await Refresh();
  }

  /// <summary>Interroge l'état du compte et met à jour l'affichage.</summary>
  async Task Refresh()
  {
    etat.Text = StringResources.bHQ();
    // Buttons stay disabled during the query so no action starts from a stale state.
    connecter.Enabled = deconnecter.Enabled = false;
    try { actuel = await ClaudeCli.GetAccountStatusAsync(config()); }
    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { actuel = new EtatCompte(false, null, null, "", ex.Message); }
    // Connected shows the label in green; not connected shows in orange, with the error text
    // embedded when Erreur is set.
    etat.Text = actuel.Connecte ? StringResources.bHS() + actuel.Libelle : actuel.Erreur is null ? StringResources.bHr() : StringResources.bHq() + actuel.Erreur + StringResources.bHR(); etat.ForeColor = actuel.Connecte ? Palette2.Vert : Palette2.Orange;
    // A null result falls back to the resource default, and the label is hidden when its text
    // equals that default.
    comptes.Text = memoire() ?? StringResources.GetString138(); comptes.Visible = comptes.Text != StringResources.GetString138();
    connecter.Text = actuel.Connecte ? StringResources.bHs() : StringResources.MT();
    connecter.Enabled = true; deconnecter.Enabled = actuel.Connecte;
  }

  /// <summary>Lance la connexion, puis signale tout changement de compte.</summary>
  async Task Connect()
  {
    // State before login, compared after the refresh to detect a change.
    var avant = actuel;
    connecter.Enabled = deconnecter.Enabled = false; aide.Text = StringResources.bHN();
    try { await ClaudeCli.LoginAsync(config(), null); aide.Text = StringResources.GetString138(); }
    catch (Exception ex) { ErrorReporter.Report(ex, true); aide.Text = StringResources.bHn() + ex.Message; }
    await Refresh();
    // Notifies only for an error-free state whose connection flag or email differs. Example:
    // before null, after connected gives true against null, so it notifies; the same email
    // connected before and after gives no call.
    if (actuel is { Erreur: null } && (actuel.Connecte != avant?.Connecte || actuel.Email != avant?.Email))
      compteChange(actuel);
  }

  /// <summary>Après confirmation, déconnecte le compte puis actualise l'état.</summary>
  async Task Disconnect()
  {
    var question = StringResources.bHO() + (config().ConserverCompte ? StringResources.bHP() : StringResources.bHo()) + StringResources.bHp();
    // Any answer but Yes returns without changing anything.
    if (MessageDialog.Ask(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
    connecter.Enabled = deconnecter.Enabled = false;
    try { await ClaudeCli.EnsureLoggedInAsync(config()); aide.Text = StringResources.GetString138(); }
    catch (Exception ex) { ErrorReporter.Report(ex, true); aide.Text = ex.Message; }
    // Unlike Connect, this notifies after any error-free refresh, even when nothing changed.
    await Refresh(); if (actuel is { Erreur: null }) compteChange(actuel);
  }
}
