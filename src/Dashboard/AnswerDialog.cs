/*
 * Shows a modal dialog for answering one community post, with the post itself, an editable reply
 * draft, an AI advice panel and action buttons stacked in a top-down flow. The draft starts from
 * the post's saved reply or from the project reply template. The advice is fetched asynchronously
 * once the form is visible. The private change flag collects edits, stored advice, template
 * changes and validation, and the static entry method returns it after the dialog closes. Closing
 * without validating writes the edited text back to the post as a draft, while validating copies
 * the text, may open the post's link and marks the post as answered.
 */
using System.Diagnostics;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard {
  /// <summary>
  /// Dialogue de réponse à un retour de la communauté. Il affiche le retour,
  /// propose un brouillon de réponse (modèle du projet) et le conseil de l'IA
  /// commentateur. La validation copie la réponse, ouvre le lien du retour
  /// et peut marquer le problème comme corrigé.
  /// </summary>
  internal sealed class AnswerDialog : Form {
    /// <summary>
    /// Blocks until the dialog closes. It returns true when the text was edited, new advice was
    /// stored, the template changed or the answer was validated, so the caller can decide whether
    /// to persist the post and project.
    /// </summary>
    public static bool ShowAnswerDialog(IWin32Window aa, Project projet,
      CommunityPost probleme, Config2? tache, Func<AppSettings> ad) {
      using AnswerDialog ac = new AnswerDialog(projet, probleme, tache, ad);
      // ShowDialog is modal, so change is read only after every handler, including FormClosing,
      // has run.
      ac.ShowDialog(aa);
      return ac.change;
    }

    private readonly Project projet;
    private readonly CommunityPost probleme;
    private readonly Config2? tache;
    private readonly Func<AppSettings> config;
    private readonly string ia; // nom affiché du commentateur actif
    private readonly SpellCheckTextBox texte = new SpellCheckTextBox();
    private readonly CheckBox fait = new CheckBox{
      Text = StringResources.GetString3510(),
      Checked = true,
      AutoSize = true,
      Margin = new Padding(0, 8, 0, 0)
    };
    private readonly Button completer;
    private readonly Button utiliser;
    private readonly Button autre;
    private readonly Label suggestion = new Label();
    /// <summary>
    /// Set by text edits, stored advice, template edits and validation, and never reset, so a text
    /// restored by hand still counts as a change.
    /// </summary>
    private bool change;
    /// <summary>
    /// Shared content width in pixels. Labels inside rounded panels use Largeur - 28, which matches
    /// the 14-pixel left and right padding of RoundedPanel.
    /// </summary>
    private const int Largeur = 600;

    private AnswerDialog(Project aa, CommunityPost ab, Config2? tache,
      Func<AppSettings> ac) {
      projet = aa;
      probleme = ab;
      this.tache = tache;
      config = ac;
      // Resolved once from the settings at construction, so button captions and tooltips keep this
      // name for the dialog's lifetime.
      ia = ContextResolver.GetLabel(ac(), aa);
      Text = Translator.Translate(StringResources.GetString3511());
      Icon = Palette2.Icone;
      Font = new Font(StringResources.GetString162(), 10f);
      BackColor = Palette2.Fond;
      ForeColor = Palette2.Texte;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      AutoScaleDimensions = new SizeF(96f, 96f);
      AutoScaleMode = AutoScaleMode.Dpi;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;

      FlowLayoutPanel panneau = new FlowLayoutPanel {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        Padding = new Padding(20, 16, 20, 16)
      };
      // The author falls back to a resource string when null, and the whole header, including the
      // project site name, is translated as a single string.
      panneau.Controls.Add(CreateLabel(Translator.Translate(
        StringResources.GetString3512()
        + (ab.Auteur ?? StringResources.GetString1065())
        + StringResources.GetString1066()
        + Feedback.ProjectSiteName(projet)),
        new Font(StringResources.GetString164(), 12.5f), Palette2.Texte,
        Largeur));
      panneau.Controls.Add(CreateLabel(
        StringResources.GetString2176() + ab.Titre
        + StringResources.GetString614(),
        new Font(StringResources.GetString162(), 9f), Palette2.TexteDiscret,
        Largeur, 10));
      // The quote block appears only when the post has an excerpt or a summary. The excerpt takes
      // priority over the summary for both the caption and the body.
      if (ab.Extrait != null || ab.Resume != null) {
        RoundedPanel bloc = new RoundedPanel();
        bloc.Controls.Add(CreateLabel(Translator.Translate(ab.Extrait != null
          ? StringResources.GetString3514() : StringResources.GetString3513()),
          new Font(StringResources.GetString162(), 7.5f, FontStyle.Bold),
          Palette2.TexteDiscret, Largeur - 28));
        bloc.Controls.Add(CreateLabel(ab.Extrait != null
          ? StringResources.GetString2176() + ab.Extrait
            + StringResources.GetString614() : ab.Resume,
          new Font(StringResources.GetString162(), 9.5f),
          Color.FromArgb(205, 205, 215), Largeur - 28, 0));
        bloc.MinimumSize = new Size(Largeur, 0);
        panneau.Controls.Add(bloc);
      }
      DictationToolbar copier = new DictationToolbar(texte, ac, true){
        Anchor = AnchorStyles.Right, Margin = Padding.Empty
      };
      // The hint text depends on whether FindReplyForProblem finds an existing reply for this task
      // and post.
      Label note = CreateLabel(Translator.Translate(
        Feedback.FindReplyForProblem(tache, ab) != null
        ? StringResources.GetString3516() : StringResources.GetString3515()),
        new Font(StringResources.GetString162(), 9f),
        Palette2.TexteDiscret, 380, 0);
      note.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
      // Two-column row in which the hint takes the remaining width and the dictation toolbar keeps
      // its natural width on the right.
      TableLayoutPanel ligne = new TableLayoutPanel {
        ColumnCount = 2,
        RowCount = 1,
        AutoSize = true,
        Width = Largeur,
        Margin = new Padding(0, 0, 0, 6)
      };
      ligne.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      ligne.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      ligne.Controls.Add(note, 0, 0);
      ligne.Controls.Add(copier, 1, 0);
      panneau.Controls.Add(ligne);
      texte.Multiline = true;
      texte.ScrollBars = ScrollBars.Vertical;
      texte.AcceptsReturn = true;
      texte.BorderStyle = BorderStyle.None;
      texte.BackColor = Color.FromArgb(28, 28, 31);
      texte.ForeColor = Palette2.Texte;
      texte.Size = new Size(Largeur, 150);
      texte.Margin = new Padding(0, 0, 0, 8);
      // The post's saved draft is reused only when no task is given and the draft is not blank.
      // Otherwise the text is built from the project template.
      string reponse = (tache == null && !string.IsNullOrWhiteSpace(ab.Reponse))
        ? ab.Reponse : Feedback.BuildReplyText(aa, ab, tache);
      if (string.IsNullOrWhiteSpace(reponse)) {
        reponse = Feedback.BuildReplyText(aa, ab, tache);
      }
      // Line endings are normalized to the same resource separator everywhere text enters the box:
      // here, on paste, after completion and after a template edit.
      texte.Text = reponse.ReplaceLineEndings(StringResources.GetString551());
      // Subscribed after the initial text is set, so loading the draft does not count as a change.
      texte.TextChanged += (_, _) => change = true;
      Panel zone = DictationToolbar.WrapInTextFrame(texte);
      zone.Width = Largeur;
      panneau.Controls.Add(zone);
      completer = Palette2.CreateBarButton(string.Format(
        Translator.Translate(StringResources.GetString3517()), ia), 0,
        async (_, _) => await CompleteAnswerAsync());
      Button analyser = Palette2.CreateBarButton(StringResources.GetString3518(), 0,
        (_, _) => EditTemplate());
      foreach (Button bouton in new[] { completer, analyser }) {
        bouton.AutoSize = true;
        bouton.MinimumSize = new Size(0, 32);
        bouton.Padding = new Padding(8, 0, 8, 0);
      }
      new ToolTip().SetToolTip(completer,
        string.Format(Translator.Translate(StringResources.GetString3519()), ia));
      new ToolTip().SetToolTip(analyser,
        Translator.Translate(StringResources.GetString3520()));
      FlowLayoutPanel outils = new FlowLayoutPanel {
        AutoSize = true,
        WrapContents = false,
        Margin = new Padding(0, 0, 0, 10)
      };
      outils.Controls.AddRange(new Control[] { completer, analyser });
      panneau.Controls.Add(outils);

      // Conseil de l'IA commentateur : demandé à l'ouverture, sauf si
      // SuggestionCoupee est actif ou si un conseil existe déjà.
      RoundedPanel conseils = new RoundedPanel{MinimumSize = new Size(Largeur, 0)};
      conseils.Controls.Add(CreateLabel(
        StringResources.GetString522() + string.Format(
          Translator.Translate(StringResources.GetString3521()),
          ia.ToUpperInvariant()), new Font(
        StringResources.GetString162(), 7.5f, FontStyle.Bold),
        Color.FromArgb(240, 200, 60), Largeur - 28));
      suggestion.AutoSize = true;
      suggestion.MaximumSize = new Size(Largeur - 28, 0);
      suggestion.Font = new Font(StringResources.GetString162(), 9.5f);
      suggestion.ForeColor = Palette2.Texte;
      suggestion.BackColor = Color.Transparent;
      suggestion.Margin = new Padding(0, 2, 0, 8);
      conseils.Controls.Add(suggestion);
      // Enabled only while stored advice is shown, as decided by UpdateSuggestion.
      utiliser = Palette2.CreateBarButton(StringResources.GetString3522(), 0,
        (_, _) => PasteSuggestion());
      // Forces a new request even when advice is already stored on the post.
      autre = Palette2.CreateBarButton(StringResources.GetString3523(), 0,
        async (_, _) => await RefreshSuggestionAsync(true));
      foreach (Button bouton in new[] { utiliser, autre }) {
        bouton.AutoSize = true;
        bouton.MinimumSize = new Size(0, 30);
        bouton.Padding = new Padding(8, 0, 8, 0);
      }
      utiliser.FlatAppearance.BorderColor = Color.FromArgb(240, 200, 60);
      FlowLayoutPanel outilsConseil = new FlowLayoutPanel {
        AutoSize = true,
        WrapContents = false,
        Margin = Padding.Empty,
        BackColor = Color.Transparent
      };
      outilsConseil.Controls.AddRange(new Control[] { utiliser, autre });
      conseils.Controls.Add(outilsConseil);
      panneau.Controls.Add(conseils);

      panneau.Controls.Add(fait);
      Button annuler = Palette2.CreateBarButton(StringResources.GetString246(), 110,
        (_, _) => Close());
      // The caption depends on whether the post has a link to open.
      Button copier2 = Palette2.CreateBarButton(Feedback.GetFeedbackLink(projet, ab) == null
        ? StringResources.GetString3525() : StringResources.GetString3524(), 0,
        (_, _) => ValidateAnswer());
      copier2.AutoSize = true;
      copier2.MinimumSize = new Size(0, 34);
      copier2.Padding = new Padding(10, 0, 10, 0);
      copier2.BackColor = Color.FromArgb(30, 52, 34);
      copier2.FlatAppearance.BorderColor = Palette2.Vert;
      copier2.Margin = Padding.Empty;
      FlowLayoutPanel boutons = new FlowLayoutPanel {
        AutoSize = true,
        WrapContents = false,
        FlowDirection = FlowDirection.RightToLeft,
        Width = Largeur,
        Margin = new Padding(0, 14, 0, 0)
      };
      boutons.Controls.AddRange(new Control[] { copier2, annuler });
      panneau.Controls.Add(boutons);

      Controls.Add(panneau);
      // With no accept button, Enter never validates. Validation happens only through the validate
      // button.
      AcceptButton = null;
      // Escape triggers annuler, and the DialogResult stays other than OK, so FormClosing keeps
      // any edits as a draft.
      CancelButton = annuler;
      // Only ValidateAnswer sets DialogResult to OK. Any other close after a change stores the
      // trimmed text in Reponse, and the constructor reuses it next time when no task is given.
      FormClosing += (_, dd) => {
        if (change && DialogResult != DialogResult.OK) {
          // Abandon : la réponse est conservée comme brouillon.
          ab.Reponse = texte.Text.Trim();
        }
      };
      // Must run after utiliser and autre are assigned. It shows stored advice immediately and
      // sets the button states before the form appears.
      UpdateSuggestion();
      // The request is deferred to Shown so the dialog is already visible while waiting. It is
      // skipped when advice is stored or SuggestionCoupee is set.
      Shown += async (_, _) => {
        if (ab.Suggestion == null && !SuggestionCoupee) {
          await RefreshSuggestionAsync(false);
        }
      };
    }

    /// <summary>
    /// Static, so it applies to every instance. When true, advice is fetched only when the user
    /// asks for another one.
    /// </summary>
    public static bool SuggestionCoupee { get; set; }

    /// <summary>
    /// With no argument, shows the stored advice in the normal colour with both buttons enabled, or
    /// the same formatted waiting message in the discreet colour with only autre enabled. With a
    /// message, shows it discreetly and disables both buttons; for example, the error path then
    /// re-enables autre itself.
    /// </summary>
    private void UpdateSuggestion(string? aa = null) {
      bool bb = aa == null && probleme.Suggestion != null;
      suggestion.ForeColor = bb ? Palette2.Texte : Palette2.TexteDiscret;
      suggestion.Text = aa ?? probleme.Suggestion ?? string.Format(
        Translator.Translate(StringResources.GetString3526()), ia);
      utiliser.Enabled = bb;
      autre.Enabled = aa == null;
    }

    private async Task RefreshSuggestionAsync(bool forcer) {
      // Sans forçage, un conseil déjà présent n'est pas redemandé.
      if (!forcer && probleme.Suggestion != null) {
        return;
      }
      // Disables both buttons during the request, which prevents overlapping requests from this
      // panel.
      UpdateSuggestion(string.Format(
        Translator.Translate(StringResources.GetString3526()), ia));
      try {
        // Settings are read through the delegate at call time, not at construction.
        string? ic =
          await Feedback.PostFeedbackReplyAsync(config(), projet, probleme, tache);
        // The dialog may have closed during the await, and updating disposed controls would fail.
        if (IsDisposed) {
          return;
        }
        // A blank answer keeps the previous advice, and change is set only when something is
        // stored.
        if (!string.IsNullOrWhiteSpace(ic)) {
          probleme.Suggestion = ic.Trim();
          change = true;
        }
        UpdateSuggestion();
      } catch (Exception ex) when (ex is InvalidOperationException
        or HttpRequestException or TaskCanceledException) {
        if (IsDisposed) {
          return;
        }
        UpdateSuggestion(Translator.Translate(StringResources.GetString9593())
          + ex.Message);
        // UpdateSuggestion disabled both buttons, so autre is re-enabled to allow a retry.
        autre.Enabled = true;
      }
    }

    private void PasteSuggestion() {
      string? ab = probleme.Suggestion;
      if (ab == null) {
        return;
      }
      // Le conseil remplace le brouillon, mais reste modifiable ensuite.
      texte.SelectAll();
      texte.Paste(ab.ReplaceLineEndings(StringResources.GetString551()));
      texte.Focus();
    }

    /// <summary>
    /// Sends the current draft for completion, disabling and relabelling the button while waiting.
    /// A non-blank result replaces the whole draft.
    /// </summary>
    private async Task CompleteAnswerAsync() {
      completer.Enabled = false;
      string aa = completer.Text;
      completer.Text = string.Format(
        Translator.Translate(StringResources.GetString9591()), ia);
      try {
        try {
          string? ab = await Feedback.PostFeedbackNoteAsync(
            config(), projet, probleme, texte.Text, tache);
          // The early return still runs the finally block, which checks IsDisposed before
          // restoring the button.
          if (IsDisposed) {
            return;
          }
          // A blank result leaves the draft untouched.
          if (!string.IsNullOrWhiteSpace(ab)) {
            texte.SelectAll();
            texte.Paste(ab.Trim().ReplaceLineEndings(
              StringResources.GetString551()));
          }
        } catch (Exception ex) when (ex is InvalidOperationException
          or HttpRequestException or TaskCanceledException) {
          if (IsDisposed) {
            return;
          }
          // Failures appear in an information box that names the commentator, and the draft is
          // kept.
          MessageDialog.Ask(this, string.Format(
            Translator.Translate(StringResources.GetString9592()), ia)
            + ex.Message, StringResources.GetString161(), MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        }
      } finally {
        if (!IsDisposed) {
          completer.Text = aa;
          completer.Enabled = true;
        }
      }
    }

    /// <summary>
    /// Edits the project reply template, prefilled with the current template or the default one,
    /// then rebuilds the draft from it, discarding manual edits.
    /// </summary>
    private void EditTemplate() {
      string? aa = InputDialog.ShowInputDialog(this,
        Translator.Translate(StringResources.GetString3527()),
        Translator.Translate(StringResources.GetString3528()),
        projet.ModeleReponse ?? Feedback.DefaultReplyTemplate(projet),
        true, true);
      // Null means the input dialog was cancelled, so nothing changes.
      if (aa == null) {
        return;
      }
      // A blank entry stores null, so the default template applies again.
      projet.ModeleReponse = string.IsNullOrWhiteSpace(aa) ? null : aa.Trim();
      texte.Text = Feedback.BuildReplyText(projet, probleme, tache)
        .ReplaceLineEndings(StringResources.GetString551());
      change = true;
    }

    /// <summary>
    /// The text goes to the clipboard before the link is opened, so it can be pasted at the
    /// destination.
    /// </summary>
    private void ValidateAnswer() {
      string aa = texte.Text.Trim();
      if (aa != StringResources.GetString138()) {
        Clipboard.SetText(aa);
      }
      string? ab = Feedback.GetFeedbackLink(projet, probleme);
      // Only links starting with the resource prefix, compared case-insensitively, are passed to
      // the shell. UseShellExecute lets the system's default handler open them.
      if (ab != null && ab.StartsWith(StringResources.GetString991(),
            StringComparison.OrdinalIgnoreCase)) {
        Process.Start(new ProcessStartInfo(ab) { UseShellExecute = true });
      }
      // The reply and timestamp are stored whatever the checkbox says. The status changes only
      // when the box is checked, and it starts checked.
      probleme.Reponse = aa;
      probleme.ReponduLe = DateTimeOffset.Now;
      if (fait.Checked) {
        probleme.Etat = ItemStatus.Corrige;
      }
      change = true;
      // OK makes FormClosing skip the draft save.
      DialogResult = DialogResult.OK;
      Close();
    }

    /// <summary>
    /// Vertical flow panel with 14-pixel side padding that paints its own rounded background
    /// instead of the default one.
    /// </summary>
    private sealed class RoundedPanel : FlowLayoutPanel {
      public RoundedPanel() {
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoSize = true;
        Padding = new Padding(14, 10, 14, 10);
        Margin = new Padding(0, 0, 0, 10);
        BackColor = Palette2.Fond;
        SetStyle(ControlStyles.OptimizedDoubleBuffer
          | ControlStyles.AllPaintingInWmPaint
          | ControlStyles.ResizeRedraw
          | ControlStyles.UserPaint, true);
      }

      /// <summary>
      /// Clears to the form colour, then fills a dark rounded rectangle with 20-pixel arcs at the
      /// corners. Width - 1 and Height - 1 keep the path inside the control: at 600 pixels wide,
      /// Right is 599 and the right-hand arcs start at x = 579.
      /// </summary>
      protected override void OnPaintBackground(PaintEventArgs aa) {
        aa.Graphics.Clear(Palette2.Fond);
        aa.Graphics.SmoothingMode =
          System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using System.Drawing.Drawing2D.GraphicsPath ab = new();
        Rectangle ac = new(0, 0, Width - 1, Height - 1);
        ab.AddArc(ac.X, ac.Y, 20, 20, 180f, 90f);
        ab.AddArc(ac.Right - 20, ac.Y, 20, 20, 270f, 90f);
        ab.AddArc(ac.Right - 20, ac.Bottom - 20, 20, 20, 0f, 90f);
        ab.AddArc(ac.X, ac.Bottom - 20, 20, 20, 90f, 90f);
        ab.CloseFigure();
        using SolidBrush ad = new(Color.FromArgb(40, 40, 46));
        aa.Graphics.FillPath(ad, ab);
      }
    }

    /// <summary>
    /// Autosized label that wraps at ad pixels wide with unlimited height, on a transparent
    /// background, with ae as its bottom margin (4 by default).
    /// </summary>
    internal static Label CreateLabel(string aa, Font ab, Color ac, int ad,
      int ae = 4) =>
      new Label {
        Text = aa,
        AutoSize = true,
        MaximumSize = new Size(ad, 0),
        Font = ab,
        ForeColor = ac,
        Margin = new Padding(0, 0, 0, ae),
        BackColor = Color.Transparent
      };
  }
}
