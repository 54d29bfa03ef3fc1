/*
 * Shows a dialog listing external tools with their present or missing status, a page link per tool
 * and install buttons for missing installable ones. ShowTools rebuilds the rows, summary line and
 * button visibility from a list; InstallAsync locks the buttons, runs the install script, calls
 * the caller's check function again and redraws. The caller reads Suite after the dialog closes.
 * It stays Quitter unless Continue is clicked (Continuer) or a startup-mode install leaves every
 * required tool present (Relancer). Startup mode also changes taskbar presence, start position,
 * the close label and which buttons appear.
 */
#pragma warning disable

using System.Linq;

namespace AiSelection
{
  internal sealed class ToolStatusForm : System.Windows.Forms.Form
  {
    /// <summary>
    /// Caller-supplied check that returns a fresh tool list; both the recheck path and the
    /// post-install path depend on it.
    /// </summary>
    private readonly System.Func<System.Collections.Generic.List<SuiviClaude.Outil>> verifier;
    /// <summary>
    /// Startup mode: the Continue button can appear, install-all shows even for a single
    /// installable tool, and a successful install closes with Relancer.
    /// </summary>
    private readonly bool auDemarrage;
    private readonly System.Windows.Forms.FlowLayoutPanel liste = new System.Windows.Forms.FlowLayoutPanel {
      FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, AutoSize = true
    };
    private readonly System.Windows.Forms.Label resume = new System.Windows.Forms.Label();
    private readonly System.Windows.Forms.Button toutInstaller;
    private readonly System.Windows.Forms.Button reverifier;
    private readonly System.Windows.Forms.Button continuer;
    private readonly System.Windows.Forms.Button fermer;
    /// <summary>
    /// The list currently displayed; OnInstallAllClick filters it, so it must be replaced on every
    /// refresh.
    /// </summary>
    private System.Collections.Generic.List<SuiviClaude.Outil> outils;
    /// <summary>
    /// Guards against overlapping installs, since the handlers are async void and the UI keeps
    /// taking clicks during the await.
    /// </summary>
    private bool enInstallation;

    /// <summary>
    /// Defaults to Quitter, so closing through fermer, Escape or the title bar reports Quitter.
    /// </summary>
    public global::AiSelection.ToolInstaller.ToolAction Suite {get; private set;} = global::AiSelection.ToolInstaller.ToolAction.Quitter;

    public ToolStatusForm(
      System.Collections.Generic.List<SuiviClaude.Outil> tools,
      System.Func<System.Collections.Generic.List<SuiviClaude.Outil>> check,
      string message,
      bool atStartup = false)
    {
      verifier = check;
      auDemarrage = atStartup;
      Text = Resources.StringResources.Bsg();
      Icon = global::App.Planning.Palette2.Icone;
      Font = new System.Drawing.Font(Resources.StringResources.GetString162(), 10.0f);
      BackColor = global::App.Planning.Palette2.Fond;
      ForeColor = global::App.Planning.Palette2.Texte;
      FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      ShowInTaskbar = atStartup;
      StartPosition = atStartup
        ? System.Windows.Forms.FormStartPosition.CenterScreen
        : System.Windows.Forms.FormStartPosition.CenterParent;
      AutoScaleDimensions = new System.Drawing.SizeF(96.0f, 96.0f);
      AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      AutoSize = true;
      AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      // Width 640 with height 0 makes the label wrap at 640 px with unbounded height.
      var intro = new System.Windows.Forms.Label {
        Text = message, AutoSize = true,
        MaximumSize = new System.Drawing.Size(640, 0),
        Margin = new System.Windows.Forms.Padding(0, 0, 0, 10)
      };
      resume.AutoSize = true;
      resume.MaximumSize = new System.Drawing.Size(640, 0);
      resume.Font = new System.Drawing.Font(Resources.StringResources.GetString164(), 10.0f);
      resume.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
      toutInstaller = global::App.Planning.Palette2.CreateBarButton(Resources.StringResources.BsH(), 140, OnInstallAllClick);
      toutInstaller.BackColor = System.Drawing.Color.FromArgb(30, 52, 34);
      toutInstaller.FlatAppearance.BorderColor = global::App.Planning.Palette2.Vert;
      reverifier = global::App.Planning.Palette2.CreateBarButton(Resources.StringResources.Bsh(), 120, OnRecheckClick);
      continuer = global::App.Planning.Palette2.CreateBarButton(Resources.StringResources.GetString172(), 120, OnContinueClick);
      continuer.BackColor = System.Drawing.Color.FromArgb(30, 52, 34);
      continuer.FlatAppearance.BorderColor = global::App.Planning.Palette2.Vert;
      fermer = global::App.Planning.Palette2.CreateBarButton(auDemarrage ? Resources.StringResources.GetString173() : Resources.StringResources.GetString246(), 110, OnCloseClick);
      var buttons = new System.Windows.Forms.FlowLayoutPanel {
        AutoSize = true,
        Margin = new System.Windows.Forms.Padding(0, 8, 0, 0)
      };
      buttons.Controls.AddRange(new System.Windows.Forms.Control[]
        {toutInstaller, continuer, reverifier, fermer});
      // Escape triggers fermer, which only closes and leaves Suite unchanged.
      CancelButton = fermer;
      var layout = new System.Windows.Forms.FlowLayoutPanel {
        FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
        WrapContents = false, AutoSize = true, Padding = new System.Windows.Forms.Padding(18)
      };
      layout.Controls.AddRange(new System.Windows.Forms.Control[]
        {intro, resume, liste, buttons});
      Controls.Add(layout);
      // Must run after every control above exists, because it sets their text, visibility and
      // AcceptButton.
      ShowTools(tools);
    }

    private void ShowTools(System.Collections.Generic.List<SuiviClaude.Outil> tools)
    {
      outils = tools;
      liste.SuspendLayout();
      // ToList snapshots the rows first, because disposing a control removes it from
      // liste.Controls and would change the collection while it is being enumerated.
      foreach (var control in liste.Controls.Cast<System.Windows.Forms.Control>().ToList())
      {
        control.Dispose();
      }

      foreach (var tool in outils)
      {
        liste.Controls.Add(CreateRow(tool));
      }

      liste.ResumeLayout();
      var missing = outils.Where(t => !t.Present).ToList();
      // There are three cases: nothing missing (green); any required tool missing (red), where
      // only the required missing names are joined; or only optional ones missing (orange), where
      // all missing names are joined.
      resume.Text = missing.Count == 0
        ? Resources.StringResources.BsK()
        : missing.Any(t => t.Indispensable)
          ? Resources.StringResources.BsJ() + string.Join(Resources.StringResources.zZ(), missing.Where(t => t.Indispensable).Select(t => t.Nom)) +
            Resources.StringResources.Bsj()
          : Resources.StringResources.BsI() + string.Join(Resources.StringResources.dB(), missing.Select(t => t.Nom)) + Resources.StringResources.Bsi();
      resume.ForeColor = missing.Count == 0
        ? global::App.Planning.Palette2.Vert
        : missing.Any(t => t.Indispensable)
          ? global::App.Planning.Palette2.Rouge
          : global::App.Planning.Palette2.Orange;
      // && binds tighter than ||. Example: outside startup, one missing installable tool hides
      // this button, because that row has its own install button. Two such tools show it.
      toutInstaller.Visible = missing.Count(t => t.Installation != null) > 1
                              || auDemarrage && missing.Any(t => t.Installation != null);
      // Offered only at startup and only when no required tool is missing.
      continuer.Visible = auDemarrage && !outils.Any(t => t.Indispensable && !t.Present);
      // Enter goes to Continue first, then install-all, otherwise to nothing.
      AcceptButton = continuer.Visible ? continuer : toutInstaller.Visible ? toutInstaller : null;
      // Runs over the whole form on each refresh, so newly built rows are handled like the static
      // controls.
      global::IdeaBoard2.Translator.TranslateControlTree(this);
    }

    private async System.Threading.Tasks.Task
      InstallAsync(System.Collections.Generic.List<SuiviClaude.Outil> toInstall)
    {
      // Re-entry and empty batches are ignored. Install-all yields an empty list when no missing
      // tool has an Installation.
      if (enInstallation || toInstall.Count == 0)
      {
        return;
      }

      enInstallation = true;
      // fermer is left enabled, so the dialog can close mid-install; the IsDisposed check below
      // covers that.
      foreach (var button in new[] {toutInstaller, reverifier, continuer})
      {
        button.Enabled = false;
      }

      // Disables the per-row buttons, meaning each row's direct child buttons. They are not
      // re-enabled here because ShowTools rebuilds the rows.
      foreach (var button in liste.Controls.Cast<System.Windows.Forms.Control>().SelectMany(
                 c => c.Controls.OfType<System.Windows.Forms.Button>()))
      {
        button.Enabled = false;
      }

      resume.Text = global::IdeaBoard2.Translator.Translate(
        Resources.StringResources.Cbw() + string.Join(Resources.StringResources.dB(), toInstall.Select(t => t.Nom)) + Resources.StringResources.CbX());
      resume.ForeColor = global::App.Planning.Palette2.Orange;
      try
      {
        await global::AiSelection.ToolInstaller.RunInstallScriptAsync(toInstall);
      }
      catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception
                                           or System.InvalidOperationException)
      {
        global::App.Planning.ErrorReporter.Report(ex, true);
      }

      // Cleared before the disposal check, so the flag is reset on every path past the await.
      enInstallation = false;
      // The form may have closed during the await; touching its controls afterwards would fail.
      if (IsDisposed)
      {
        return;
      }

      foreach (var button in new[] {toutInstaller, reverifier, continuer})
      {
        button.Enabled = true;
      }

      var apres = verifier();
      ShowTools(apres);
      if (auDemarrage)
      {
        // All on an empty sequence is true, so with no required tools a startup install always
        // closes with Relancer.
        if (apres.Where(t => t.Indispensable).All(t => t.Present))
        {
          Suite = global::AiSelection.ToolInstaller.ToolAction.Relancer;
          Close();
          return;
        }
      }

      // Tools from this batch are matched to the fresh list by Nom and their message replaces the
      // summary ShowTools just set. Example: installing A and B where only B is still missing
      // gives a red line naming B.
      if (toInstall.Any(t => apres.Any(o => o.Nom == t.Nom && !o.Present)))
      {
        resume.Text = global::IdeaBoard2.Translator.Translate(
          Resources.StringResources.Cbx() + string.Join(Resources.StringResources.dB(),
            apres.Where(o => !o.Present && toInstall.Any(t => t.Nom == o.Nom)).Select(o => o.Nom)) +
          Resources.StringResources.CbY());
        resume.ForeColor = global::App.Planning.Palette2.Rouge;
      }
    }

    /// <summary>
    /// Builds one row: status icon, a name/reason column, a page button and, when applicable, an
    /// install button.
    /// </summary>
    private System.Windows.Forms.Control CreateRow(SuiviClaude.Outil outil)
    {
      var statusIcon = new System.Windows.Forms.Label {
        Text = outil.Present ? Resources.StringResources.BFs() : Resources.StringResources.Bsk(),
        ForeColor = outil.Present
          ? global::App.Planning.Palette2.Vert
          : outil.Indispensable ? global::App.Planning.Palette2.Rouge : global::App.Planning.Palette2.Orange,
        Font = new System.Drawing.Font(Resources.StringResources.GetString164(), 12.0f),
        AutoSize = true,
        Margin = new System.Windows.Forms.Padding(0, 2, 8, 0)
      };
      var nameLabel = new System.Windows.Forms.Label {
        Text = outil.Nom + (outil.Indispensable ? Resources.StringResources.GetString138() : Resources.StringResources.BsL()),
        AutoSize = true,
        Font = new System.Drawing.Font(Resources.StringResources.GetString164(), 10.0f),
        Margin = System.Windows.Forms.Padding.Empty
      };
      var reasonLabel = new System.Windows.Forms.Label {
        Text = (outil.Present ? Resources.StringResources.BsM() : Resources.StringResources.Bsl()) + outil.Pourquoi,
        AutoSize = true,
        MaximumSize = new System.Drawing.Size(380, 0),
        ForeColor = global::App.Planning.Palette2.TexteDiscret,
        Font = new System.Drawing.Font(Resources.StringResources.GetString162(), 9.0f),
        Margin = System.Windows.Forms.Padding.Empty
      };
      // Fixed 390 px width keeps the page and install buttons aligned across rows; the reason
      // label's 380 px cap fits inside it.
      var textPanel = new System.Windows.Forms.FlowLayoutPanel {
        FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
        WrapContents = false, AutoSize = true,
        MinimumSize = new System.Drawing.Size(390, 0),
        MaximumSize = new System.Drawing.Size(390, 0),
        Margin = new System.Windows.Forms.Padding(0, 0, 10, 0)
      };
      textPanel.Controls.AddRange(new System.Windows.Forms.Control[] {nameLabel, reasonLabel});
      var pageButton = global::App.Planning.Palette2.CreateBarButton(Resources.StringResources.Bsm(), 80,
        (sender, e) =>
        {
          // UseShellExecute hands Page to the operating system shell rather than launching it as
          // an executable.
          System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outil.Page) {UseShellExecute = true});
        });
      var row = new System.Windows.Forms.FlowLayoutPanel {
        AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0, 0, 0, 10)
      };
      row.Controls.AddRange(new System.Windows.Forms.Control[] {statusIcon, textPanel, pageButton});
      // Only missing tools that have an Installation get an install button.
      if (!outil.Present && outil.Installation != null)
      {
        var installButton = global::App.Planning.Palette2.CreateBarButton(Resources.StringResources.afo(), 100,
          async (sender, e) =>
          {
            // A one-item list routes a single install through the same path as install-all.
            await InstallAsync(new System.Collections.Generic.List<SuiviClaude.Outil>(1) {outil});
          });
        installButton.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
        row.Controls.Add(installButton);
      }

      return row;
    }

    private async void OnInstallAllClick(object sender, System.EventArgs e)
    {
      await InstallAsync(outils.Where(t => !t.Present && t.Installation != null).ToList());
    }

    private void OnRecheckClick(object sender, System.EventArgs e)
    {
      // Both run before verifier, so the fresh check sees their effects.
      global::AiSelection.ToolInstaller.CleanPath();
      global::IdeaBoard2.GitClient.ResetGitPath();
      ShowTools(verifier());
    }

    private void OnContinueClick(object sender, System.EventArgs e)
    {
      // Continuer is only reachable while the button is visible, that is, at startup with no
      // required tool missing.
      Suite = global::AiSelection.ToolInstaller.ToolAction.Continuer;
      Close();
    }

    private void OnCloseClick(object sender, System.EventArgs e)
    {
      Close();
    }
  }
}
