using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Planning;
using Resources;

namespace IdeaBoard2
{
  // The guided installer: a target folder, three plain yes/no choices and visible progress.
  internal sealed class InstallForm : Form
  {
    private static readonly Color FondSaisie = Color.FromArgb(28, 28, 31);

    private readonly TextBox dossier;
    private readonly CheckBox bureau;
    private readonly CheckBox menu;
    private readonly CheckBox lancer;
    private readonly ProgressBar barre;
    private readonly Label etat;
    private readonly Button installer;
    private readonly Button annuler;
    private readonly Button parcourir;
    private readonly InstallManager.Choix? impose;
    private readonly bool depuisLApplication;
    private bool enCours;

    public string? Installe { get; private set; }

    public InstallForm(InstallManager.Choix? choixImpose = null, bool depuisApplication = false)
    {
      impose = choixImpose;
      depuisLApplication = depuisApplication;
      Text = StringResources.InstallWindowTitle() + UpdateService.Actuelle.ToString(3);
      Icon = Palette2.Icone;
      Font = new Font(StringResources.GetString162(), 10f);
      BackColor = Palette2.Fond;
      ForeColor = Palette2.Texte;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      StartPosition = depuisApplication ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
      ShowInTaskbar = !depuisApplication;
      AutoScaleDimensions = new SizeF(96f, 96f);
      AutoScaleMode = AutoScaleMode.Dpi;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;

      Label titre = new Label
      {
        Text = StringResources.InstallHeading(),
        AutoSize = true,
        Font = new Font(StringResources.GetString164(), 15f),
        Margin = new Padding(0, 0, 0, 2)
      };
      Label version = new Label
      {
        Text = StringResources.VersionPrefix() + UpdateService.Actuelle.ToString(3),
        AutoSize = true,
        ForeColor = Palette2.TexteDiscret,
        Margin = new Padding(1, 0, 0, 14)
      };
      Label texte = new Label
      {
        Text = StringResources.InstallIntro(),
        AutoSize = true,
        MaximumSize = new Size(520, 0),
        Margin = new Padding(0, 0, 0, 12)
      };
      Label labelDossier = new Label
      {
        Text = StringResources.FolderLabel(),
        AutoSize = true,
        ForeColor = Palette2.TexteDiscret,
        Margin = new Padding(0, 0, 0, 2)
      };

      (string Dossier, string Version)? precedente = InstallManager.FindInstallation();
      dossier = new TextBox
      {
        Text = choixImpose?.Dossier ?? precedente?.Dossier ?? InstallManager.DossierParDefaut,
        Width = 400,
        BackColor = FondSaisie,
        ForeColor = Palette2.Texte,
        BorderStyle = BorderStyle.FixedSingle,
        Margin = new Padding(0, 0, 8, 0)
      };
      parcourir = Palette2.CreateButton(StringResources.BrowseButton(),
        112,
        new EventHandler(this.OnBrowseClick));
      parcourir.Height = dossier.Height + 2;
      parcourir.Margin = Padding.Empty;
      FlowLayoutPanel ligneDossier = new FlowLayoutPanel
      {
        AutoSize = true,
        WrapContents = false,
        Margin = new Padding(0, 0, 0, 4)
      };
      ligneDossier.Controls.AddRange(new Control[] { dossier, parcourir });

      Label indication = new Label
      {
        Text = precedente is null ? Translator.Translate(StringResources.FolderHint()) : Translator.Translate(string.Concat(new string[]
               {
                 StringResources.PreviousInstallPrefix(),
                 precedente.Value.Dossier,
                 StringResources.PreviousInstallVersionPrefix(),
                 precedente.Value.Version,
                 StringResources.PreviousInstallSuffix()
               })),
        AutoSize = true,
        MaximumSize = new Size(520, 0),
        ForeColor = Palette2.TexteDiscret,
        Font = new Font(StringResources.GetString162(), 8.5f),
        Margin = new Padding(0, 0, 0, 12)
      };

      bureau = new CheckBox { Text = StringResources.DesktopShortcutOption(), Checked = true, AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
      menu = new CheckBox { Text = StringResources.StartMenuOption(), Checked = true, AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
      lancer = new CheckBox { Text = StringResources.LaunchAfterOption(), Checked = true, AutoSize = true, Margin = new Padding(0, 2, 0, 2) };

      barre = new ProgressBar
      {
        Width = 520,
        Height = 10,
        Maximum = 1000,
        Visible = false,
        Margin = new Padding(0, 10, 0, 4)
      };
      etat = new Label
      {
        AutoSize = true,
        MaximumSize = new Size(520, 0),
        Margin = new Padding(0, 4, 0, 0),
        Visible = false
      };

      installer = Palette2.CreateButton(StringResources.InstallButton(), 140, new EventHandler(this.OnInstallClick));
      installer.BackColor = Color.FromArgb(30, 52, 34);
      installer.FlatAppearance.BorderColor = Palette2.Vert;
      installer.Height = 36;
      annuler = Palette2.CreateButton(StringResources.GetString210(), 110, new EventHandler(this.OnCancelClick));
      annuler.Height = 36;
      FlowLayoutPanel ligneActions = new FlowLayoutPanel
      {
        AutoSize = true,
        Margin = new Padding(0, 14, 0, 0)
      };
      ligneActions.Controls.AddRange(new Control[] { installer, annuler });
      AcceptButton = installer;
      CancelButton = annuler;

      if (depuisApplication)
      {
        lancer.Visible = false;
      }

      if (choixImpose is not null)
      {
        bureau.Checked = choixImpose.Bureau;
        menu.Checked = choixImpose.Menu;
        lancer.Checked = choixImpose.Lancer;

        foreach (Control control in new Control[] { dossier, parcourir, bureau, menu, lancer })
        {
          control.Enabled = false;
        }
      }

      FlowLayoutPanel panel = new FlowLayoutPanel
      {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        Padding = new Padding(24, 20, 24, 18)
      };
      panel.Controls.AddRange(new Control[]
      {
        titre,
        version,
        texte,
        labelDossier,
        ligneDossier,
        indication,
        bureau,
        menu,
        lancer,
        barre,
        etat,
        ligneActions
      });
      Controls.Add(panel);
      Translator.TranslateControlTree(this);

      if (choixImpose is not null)
      {
        Shown += new EventHandler(this.OnShown);
      }
    }

    private void Browse()
    {
      using FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog
      {
        Description = Translator.Translate(StringResources.FolderDialogDescription()),
        SelectedPath = Directory.Exists(dossier.Text) ? dossier.Text : StringResources.GetString34()
      };

      if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
      {
        string text = folderBrowserDialog.SelectedPath.TrimEnd('\\');
        dossier.Text = Path.GetFileName(text).Contains(StringResources.FolderNameMarker(), StringComparison.OrdinalIgnoreCase) ? text : Path.Combine(text, StringResources.GetString161());
      }
    }

    private void ShowStatus(string message, Color couleur)
    {
      etat.Text = Translator.Translate(message);
      etat.ForeColor = couleur;
      etat.Visible = true;
    }

    private void OnBrowseClick(object? sender, EventArgs e)
    {
      this.Browse();
    }

    private async void OnInstallClick(object? sender, EventArgs e)
    {
      await RunInstallAsync();
    }

    private void OnCancelClick(object? sender, EventArgs e)
    {
      Close();
    }

    private async void OnShown(object? sender, EventArgs e)
    {
      await RunInstallAsync();
    }

    private async Task RunInstallAsync()
    {
      if (enCours)
      {
        return;
      }

      string text;
      try
      {
        text = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dossier.Text.Trim().Trim('"')));
      }
      catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
      {
        this.ShowStatus(StringResources.InvalidFolderMessage(), Palette2.Rouge);
        return;
      }

      string chemin = text;
      bool check = bureau.Checked;
      bool check2 = menu.Checked;
      bool lancerApres = this.lancer.Checked && !depuisLApplication;
      InstallManager.Choix choix = new InstallManager.Choix(chemin, check, check2, lancerApres);

      if (impose == null && !InstallManager.CanWriteToFolder(text))
      {
        if (depuisLApplication)
        {
          this.ShowStatus(StringResources.FolderNotWritableMessage(), Palette2.Orange);
          return;
        }

        try
        {
          string arguments = string.Concat(new string[]
          {
            StringResources.InstallArgumentPrefix(),
            text.Replace("\"", string.Empty),
            StringResources.GetString196(),
            (choix.Bureau ? StringResources.DesktopArgument() : StringResources.GetString34()) + (choix.Menu ? StringResources.StartMenuArgument() : StringResources.GetString34()) + (choix.Lancer ? StringResources.LaunchArgument() : StringResources.GetString34())
          });
          Process.Start(new ProcessStartInfo(
            Environment.ProcessPath,
            arguments)
          {
            UseShellExecute = true,
            Verb = StringResources.GetString176()
          });
          Close();
        }
        catch (Win32Exception)
        {
          this.ShowStatus(StringResources.ElevationRefusedMessage(), Palette2.Orange);
        }
        return;
      }

      enCours = true;
      Control[] controls = new Control[] { dossier, parcourir, bureau, menu, lancer, installer };
      foreach (Control control in controls)
      {
        control.Enabled = false;
      }

      barre.Visible = true;
      this.ShowStatus(StringResources.InstallingMessage(), Palette2.TexteDiscret);

      try
      {
        Installe = await InstallManager.InstallAsync(choix, new Progress<double>(new Action<double>(this.OnProgress)));

        if (choix.Lancer)
        {
          InstallManager.LaunchFile(Installe, StringResources.GetString34());
        }

        DialogResult = DialogResult.OK;
        Close();
      }
      catch (Exception ex2) when (ex2 is IOException || ex2 is UnauthorizedAccessException || ex2 is InvalidOperationException || ex2 is COMException || ex2 is DllNotFoundException)
      {
        ErrorReporter.Report(ex2, false);
        enCours = false;
        barre.Visible = false;
        installer.Enabled = true;

        if (impose == null)
        {
          foreach (Control control2 in new Control[] { dossier, parcourir, bureau, menu, lancer })
          {
            control2.Enabled = true;
          }
        }

        this.ShowStatus(ex2 is IOException && File.Exists(Path.Combine(text, StringResources.InstalledExecutableName())) ? StringResources.FileInUseMessage() : StringResources.InstallFailedPrefix() + ex2.Message, Palette2.Rouge);
      }
    }

    private void OnProgress(double avancement)
    {
      barre.Value = (int)Math.Clamp(avancement * 1000.0, 0.0, 1000.0);
    }
  }

  // Confirms the removal, optionally together with the data folder.
  internal sealed class RemoveConfirmDialog : Form
  {
    private readonly CheckBox donnees;

    public bool EffacerDonnees => donnees.Checked;

    public RemoveConfirmDialog()
    {
      donnees = new CheckBox
      {
        AutoSize = true,
        Margin = new Padding(0, 4, 0, 0)
      };

      Text = StringResources.RemoveWindowTitle();
      Icon = Palette2.Icone;
      Font = new Font(StringResources.GetString162(), 10f);
      BackColor = Palette2.Fond;
      ForeColor = Palette2.Texte;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      AutoScaleDimensions = new SizeF(96f, 96f);
      AutoScaleMode = AutoScaleMode.Dpi;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;

      Label titre = new Label
      {
        Text = StringResources.RemoveHeading(),
        AutoSize = true,
        Font = new Font(StringResources.GetString164(), 14f),
        Margin = new Padding(0, 0, 0, 8)
      };
      Label texte = new Label
      {
        Text = StringResources.RemoveText(),
        AutoSize = true,
        MaximumSize = new Size(480, 0),
        Margin = new Padding(0, 0, 0, 10)
      };
      donnees.Text = StringResources.DeleteDataOption();
      Label label = new Label
      {
        Text = Translator.Translate(string.Concat(StringResources.DataFolderPrefix(), (AppPaths.Renvoi ?? AppPaths.Commun).TrimEnd(Path.DirectorySeparatorChar), StringResources.DataFolderSuffix())),
        AutoSize = true,
        MaximumSize = new Size(460, 0),
        ForeColor = Palette2.TexteDiscret,
        Font = new Font(StringResources.GetString162(), 8.5f),
        Margin = new Padding(20, 0, 0, 0)
      };

      Button button = Palette2.CreateButton(StringResources.RemoveButton(), 140, new EventHandler(this.OnRemoveClick));
      button.Height = 36;
      button.ForeColor = Palette2.Rouge;
      button.FlatAppearance.BorderColor = Color.FromArgb(120, Palette2.Rouge);
      Button button2 = Palette2.CreateButton(StringResources.GetString210(), 110, new EventHandler(this.OnCancelClick));
      button2.Height = 36;
      CancelButton = button2;
      FlowLayoutPanel panel = new FlowLayoutPanel
      {
        AutoSize = true,
        Margin = new Padding(0, 16, 0, 0)
      };
      panel.Controls.AddRange(new Control[] { button, button2 });
      FlowLayoutPanel panel2 = new FlowLayoutPanel
      {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        Padding = new Padding(24, 20, 24, 18)
      };
      panel2.Controls.AddRange(new Control[] { titre, texte, donnees, label, panel });
      Controls.Add(panel2);
      Translator.TranslateControlTree(this);
    }

    private void OnRemoveClick(object? sender, EventArgs e)
    {
      DialogResult = DialogResult.OK;
      Close();
    }

    private void OnCancelClick(object? sender, EventArgs e)
    {
      Close();
    }
  }
}
