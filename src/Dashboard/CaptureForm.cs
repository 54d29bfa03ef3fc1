/*
 * Builds a modal feedback form that collects a message, up to six screenshots or images and
 * optional recent logs, then posts them as one multipart request and falls back to a local zip
 * archive when sending fails. The constructor lays out the controls and wires the handlers, and
 * ActualiserEtat keeps the send and add buttons in step with the message length and the capture
 * count. Images come from screen capture, file selection or Ctrl+V, and all three go through
 * AjouterCapture. Those bitmaps stay in the captures list until they are removed or the form is
 * disposed. EnvoyerAsync reads logs and system info through the injected delegates, calls
 * TransmettreAsync, and on failure calls EnregistrerArchive.
 */
using System.Linq;
using Animation;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Dashboard;

internal sealed class CaptureForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Largeur is the shared wrap width for text boxes, labels and panels, so the content column
    /// stays 640 pixels wide; CapturesMax caps the images held in captures.
    /// </summary>
    private const int Largeur = 640, CapturesMax = 6;
    /// <summary>
    /// Minute windows offered in the combo box; item order matches this array, so a selected index
    /// maps straight back to a value through MinutesChoisies.
    /// </summary>
    private static readonly int[] Durees = [5, 15, 30, 60];
    /// <summary>
    /// The delegates are stored rather than their results, so settings, logs and system info are
    /// read fresh at preview and send time.
    /// </summary>
    private readonly System.Func<AppSettings> config;
    /// <summary>
    /// Receives a number of minutes from MinutesChoisies and returns the log text for that window.
    /// </summary>
    private readonly System.Func<int, string> journaux;
    private readonly System.Func<string> systeme;
    private readonly System.Windows.Forms.TextBox message = new();
    /// <summary>
    /// Holds one thumbnail panel per entry in captures, in the same order they were added.
    /// </summary>
    private readonly System.Windows.Forms.FlowLayoutPanel vignettes = new()
    {
        AutoSize = true,
        WrapContents = true,
        MaximumSize = new(Largeur, 0),
        Margin = new(0, 6, 0, 0),
    };
    private readonly System.Windows.Forms.CheckBox joindre = new()
    {
        AutoSize = true,
        Checked = true,
        Text = StringResources.GetString5217(),
        Margin = new(0, 4, 4, 0),
    };
    private readonly System.Windows.Forms.ComboBox minutes = new()
    {
        DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
        Width = 185,
        FlatStyle = System.Windows.Forms.FlatStyle.Flat,
    };
    /// <summary>
    /// Read-only preview of exactly what would be sent as system info and logs; hidden until the
    /// link is clicked.
    /// </summary>
    private readonly System.Windows.Forms.TextBox apercu = new();
    private readonly System.Windows.Forms.Label etat = new()
    {
        AutoSize = true,
        ForeColor = Palette2.TexteDiscret,
        Margin = new(0, 9, 12, 0),
        MaximumSize = new(380, 0),
    };
    private readonly System.Windows.Forms.Button envoyer;
    private readonly System.Windows.Forms.Button annuler;
    /// <summary>
    /// Owns every bitmap shown in the thumbnails: the PictureBoxes only reference them, so they are
    /// disposed here on removal or in Dispose.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Drawing.Bitmap> captures = [];
    private readonly System.Windows.Forms.Button capturer;
    private readonly System.Windows.Forms.Button ajouter;

    /// <summary>
    /// The option flag only decides whether the screen-capture button is shown; adding files and
    /// pasting work either way.
    /// </summary>
    public CaptureForm(
        System.Func<AppSettings> configuration,
        System.Func<int, string> lireJournaux,
        System.Func<string> lireSysteme,
        bool option = false)
    {
        config = configuration;
        journaux = lireJournaux;
        systeme = lireSysteme;
        Text = Translator.Translate(StringResources.GetString5218());
        Icon = Palette2.Icone;
        Font = new(StringResources.GetString162(), 10f);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        AutoScaleDimensions = new(96f, 96f);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        // KeyPreview lets ToucheEnfoncee see Ctrl+V before the focused text box does, so a pasted
        // image can be intercepted.
        KeyPreview = true;

        System.Windows.Forms.Label titre = new()
        {
            Text = Translator.Translate(StringResources.GetString5219()),
            AutoSize = true,
            Font = new(StringResources.GetString164(), 16f),
            Margin = System.Windows.Forms.Padding.Empty,
        };
        System.Windows.Forms.Label intro = CreateCaptionLabel(StringResources.GetString5220());
        intro.Margin = new(0, 6, 0, 0);

        message.Multiline = true;
        message.AcceptsReturn = true;
        message.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        message.Size = new(Largeur, 120);
        message.BackColor = Palette2.FondBloc;
        message.ForeColor = Palette2.Texte;
        message.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        message.PlaceholderText = Translator.Translate(StringResources.GetString5221());
        message.TextChanged += MessageModifie;

        capturer = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString5222()), 170, CapturerClic);
        ajouter = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString5223()), 180, AjouterClic);
        System.Windows.Forms.Label billet = CreateCaptionLabel(StringResources.GetString5224());
        billet.Margin = new(2, 9, 0, 0);
        System.Windows.Forms.FlowLayoutPanel galerie = new()
        {
            AutoSize = true,
            WrapContents = true,
            MaximumSize = new(Largeur, 0),
            Margin = System.Windows.Forms.Padding.Empty,
        };
        galerie.Controls.AddRange([capturer, ajouter, billet]);
        // Hidden controls take no space in a FlowLayoutPanel, so without the option the file
        // button moves to the front of the row.
        capturer.Visible = option;

        foreach (int x in Durees)
            minutes.Items.Add(Translator.Translate($"{x}{StringResources.GetString4967()}"));
        // Index 1 selects the second duration, 15 minutes, as the default log window.
        minutes.SelectedIndex = 1;
        minutes.BackColor = Palette2.FondBloc;
        minutes.ForeColor = Palette2.Texte;
        minutes.SelectedIndexChanged += MinutesModifiees;
        joindre.CheckedChanged += JoindreModifie;
        System.Windows.Forms.LinkLabel voir = new()
        {
            Text = Translator.Translate(StringResources.GetString5225()),
            AutoSize = true,
            LinkColor = Palette2.Bleu,
            ActiveLinkColor = Palette2.Bleu,
            Margin = new(10, 5, 0, 0),
        };
        // Toggles the preview; the text is rebuilt on each opening so it reflects the current
        // checkbox and duration, and the link label swaps between its two captions.
        voir.LinkClicked += (_, _) =>
        {
            apercu.Visible = !apercu.Visible;
            if (apercu.Visible)
                apercu.Text = InfosSysteme() + System.Environment.NewLine +
                    System.Environment.NewLine + JournauxJoints();
            voir.Text = Translator.Translate(apercu.Visible
                ? StringResources.GetString9867()
                : StringResources.GetString5225());
        };
        System.Windows.Forms.FlowLayoutPanel options = new()
        {
            AutoSize = true,
            WrapContents = false,
            Margin = System.Windows.Forms.Padding.Empty,
        };
        options.Controls.AddRange([joindre, minutes, voir]);

        apercu.Multiline = true;
        apercu.ReadOnly = true;
        apercu.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        apercu.WordWrap = false;
        apercu.Size = new(Largeur, 170);
        apercu.BackColor = System.Drawing.Color.FromArgb(
            18, 18, 18);
        apercu.ForeColor = System.Drawing.Color.FromArgb(
            200, 230, 200);
        apercu.Font = new(StringResources.GetString167(), 8.5f);
        apercu.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        apercu.Visible = false;
        apercu.Margin = new(0, 6, 0, 0);

        System.Windows.Forms.FlowLayoutPanel contenu = new()
        {
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new(20, 16, 20, 8),
        };
        // Order here is the on-screen top-to-bottom order, since contenu flows TopDown without
        // wrapping.
        contenu.Controls.AddRange([titre, intro, CreateBodyLabel(StringResources.GetString5226(), 14),
            message, CreateBodyLabel(StringResources.GetString5227(), 14), CreateCaptionLabel(StringResources.GetString5228()),
            galerie, vignettes, CreateBodyLabel(StringResources.GetString5229(), 14),
            CreateCaptionLabel(StringResources.GetString5230()), options, apercu]);

        // The scrolling panel fills whatever the footer leaves, so the footer buttons stay visible
        // when the form is made smaller than its content.
        System.Windows.Forms.Panel defilement = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            AutoScroll = true,
        };
        defilement.Controls.Add(contenu);

        envoyer = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString2329()), 120, EnvoyerClic);
        envoyer.FlatAppearance.BorderColor = Palette2.Vert;
        annuler = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString210()), 110, AnnulerClic);
        annuler.Margin = System.Windows.Forms.Padding.Empty;
        // CancelButton makes Escape trigger AnnulerClic, which closes the form.
        CancelButton = annuler;
        System.Windows.Forms.TableLayoutPanel pied = new()
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 3,
            Padding = new(20, 8, 20, 12),
            BackColor = Palette2.Fond,
        };
        // The first column takes all spare width for the status label, pushing the two buttons to
        // the right edge at their natural size.
        pied.ColumnStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
        pied.ColumnStyles.Add(new(System.Windows.Forms.SizeType.AutoSize));
        pied.ColumnStyles.Add(new(System.Windows.Forms.SizeType.AutoSize));
        pied.Controls.Add(etat, 0, 0);
        pied.Controls.Add(envoyer, 1, 0);
        pied.Controls.Add(annuler, 2, 0);
        Controls.Add(defilement);
        Controls.Add(pied);

        // Sizes the window to fit the content without scrolling: the vertical scrollbar width is
        // added so a scrollbar never covers the 640-pixel column, plus 30 pixels and the footer's
        // height.
        System.Drawing.Size preferee = contenu.GetPreferredSize(
            System.Drawing.Size.Empty);
        ClientSize = new(
            preferee.Width + System.Windows.Forms.SystemInformation.VerticalScrollBarWidth,
            preferee.Height + 30 + pied.GetPreferredSize(
                System.Drawing.Size.Empty).Height);
        MinimumSize = new(560, 420);
        KeyDown += ToucheEnfoncee;
        // Runs once at startup so the send button starts disabled and the hint text is shown
        // before any typing.
        ActualiserEtat();
    }

    protected override void Dispose(bool disposing)
    {
        // Bitmaps are disposed only on the disposing path; the thumbnails that display them are
        // child controls disposed by base.Dispose.
        if (disposing)
            foreach (System.Drawing.Bitmap capture in captures)
                capture.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Send needs at least three non-blank characters; both add buttons lock once CapturesMax
    /// images are held. The hint text is written only while send is disabled and the label still
    /// uses the neutral colour, so an orange error or a capture count is not overwritten.
    /// </summary>
    private void ActualiserEtat()
    {
        envoyer.Enabled = message.Text.Trim().Length >= 3;
        capturer.Enabled = ajouter.Enabled = captures.Count < CapturesMax;
        if (envoyer.Enabled || etat.ForeColor != Palette2.TexteDiscret)
            return;
        etat.Text = Translator.Translate(StringResources.GetString5231());
    }

    /// <summary>
    /// Math.Max guards against SelectedIndex being -1 when nothing is selected, falling back to the
    /// first duration; with the default index 1 this yields 15.
    /// </summary>
    private int MinutesChoisies => Durees[System.Math.Max(
        0, minutes.SelectedIndex)];

    private string JournauxJoints()
    {
        // When attachment is unchecked the log delegate is never called, and the fixed resource
        // string returned instead is the same value EnregistrerArchive tests to skip the log
        // entry.
        return joindre.Checked
            ? journaux(MinutesChoisies)
            : StringResources.GetString138();
    }

    private string InfosSysteme() => systeme();

    /// <summary>
    /// Captures the screen holding the owner window, or this form when there is no owner, at full
    /// resolution.
    /// </summary>
    private async System.Threading.Tasks.Task CapturerEcranAsync()
    {
        System.Drawing.Rectangle ecran = System.Windows.Forms.Screen.FromControl(
            Owner ?? this).Bounds;
        // Opacity 0 hides the form from its own screenshot; the 400 ms delay gives the window time
        // to disappear before pixels are copied.
        Opacity = 0;
        try
        {
            await System.Threading.Tasks.Task.Delay(400);
            System.Drawing.Bitmap image = new(ecran.Width, ecran.Height);
            using System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(image);
            // Copies the whole screen rectangle into the bitmap at its origin; ownership of the
            // bitmap passes to AjouterCapture.
            graphics.CopyFromScreen(ecran.Location, System.Drawing.Point.Empty,
                ecran.Size);
            AjouterCapture(image);
        }
        catch (System.Exception ex) when (
            ex is System.ComponentModel.Win32Exception or System.ArgumentException
            or System.Runtime.InteropServices.ExternalException)
        {
            // Capture failures are reported without interrupting the user, and only an orange
            // status is shown.
            ErrorReporter.Report(ex, false);
            AfficherEtat(StringResources.GetString9868(), Palette2.Orange);
        }
        finally
        {
            // Runs on success and failure alike, so the form can never stay invisible after a
            // capture attempt.
            Opacity = 1;
            Activate();
        }
    }

    private void AjouterFichiers()
    {
        using System.Windows.Forms.OpenFileDialog dialogue = new()
        {
            Filter = $"{Translator.Translate(StringResources.GetString1199())}{StringResources.GetString5232()}",
            Multiselect = true,
        };
        // Cancelling the dialog leaves the captures untouched.
        if (dialogue.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
            return;
        // Only as many files as there are free slots are loaded, for example 4 held and 5 selected
        // takes the first 2; the rest are silently ignored.
        foreach (string fichier in dialogue.FileNames.Take(
            CapturesMax - captures.Count))
            try
            {
                using System.Drawing.Image charge = System.Drawing.Image.FromFile(fichier);
                // The loaded image is copied into a new Bitmap so the file-backed image can be
                // disposed at the end of this iteration.
                AjouterCapture(new System.Drawing.Bitmap(charge));
            }
            catch (System.Exception ex) when (
                ex is System.OutOfMemoryException or System.IO.IOException or
                System.ArgumentException)
            {
                // A bad file only sets a status naming it, and the loop continues with the next
                // file.
                AfficherEtat(StringResources.GetString2176() + System.IO.Path.GetFileName(fichier)
                    + StringResources.GetString5233(), Palette2.Orange);
            }
    }

    /// <summary>
    /// Single entry point for all image sources: takes ownership of the bitmap, disposing it when
    /// the list is already full.
    /// </summary>
    private void AjouterCapture(System.Drawing.Bitmap image)
    {
        if (captures.Count >= CapturesMax)
        {
            image.Dispose();
            return;
        }
        // Wide images are scaled to 2560 pixels wide keeping the aspect ratio with integer
        // division: 3840x2160 becomes 2560 x (2160*2560/3840) = 2560x1440. The original is
        // disposed and replaced.
        if (image.Width > 2560)
        {
            System.Drawing.Bitmap plus_petite = new(image, new(
                2560, image.Height * 2560 / image.Width));
            image.Dispose();
            image = plus_petite;
        }
        captures.Add(image);
        System.Windows.Forms.Panel vignette = new()
        {
            Size = new(150, 96),
            Margin = new(0, 0, 8, 8),
            BackColor = Palette2.FondBloc,
        };
        System.Windows.Forms.PictureBox cadre = new()
        {
            Image = image,
            SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
            Dock = System.Windows.Forms.DockStyle.Fill,
            Cursor = System.Windows.Forms.Cursors.Hand,
        };
        // Clicking the thumbnail opens a full preview of that exact bitmap.
        cadre.Click += (_, _) => AfficherCapture(image);
        System.Windows.Forms.Button retirer = new()
        {
            Text = StringResources.GetString250(),
            Size = new(26, 24),
            FlatStyle = System.Windows.Forms.FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(
                200, 30, 30, 30),
            ForeColor = Palette2.Texte,
            Cursor = System.Windows.Forms.Cursors.Hand,
            Location = new(vignette.Width - 28, 2),
        };
        retirer.FlatAppearance.BorderSize = 0;
        new System.Windows.Forms.ToolTip().SetToolTip(retirer, Translator.Translate(StringResources.GetString5234()));
        // Removal undoes everything AjouterCapture did, in order: drops the bitmap from the list,
        // removes and disposes the thumbnail, then disposes the bitmap, and finally re-enables the
        // add buttons if a slot freed up.
        retirer.Click += (_, _) =>
        {
            captures.Remove(image);
            vignettes.Controls.Remove(vignette);
            vignette.Dispose();
            image.Dispose();
            ActualiserEtat();
        };
        vignette.Controls.Add(retirer);
        vignette.Controls.Add(cadre);
        vignettes.Controls.Add(vignette);
        // Status shows the new count, with an extra resource string appended only when more than
        // one image is held.
        AfficherEtat(TextFormatter.FormatCount(captures.Count, StringResources.GetString5235())
            + StringResources.GetString5236()
            + (captures.Count > 1 ? StringResources.GetString527() : StringResources.GetString138())
            + StringResources.GetString232(), Palette2.TexteDiscret);
        ActualiserEtat();
    }
    /// <summary>
    /// Writes the bitmap to a uniquely named PNG under the temp path, using a fresh GUID for each
    /// click, so the external preview opens a file rather than the in-memory image.
    /// </summary>
    private void AfficherCapture(System.Drawing.Bitmap image)
    {
        string dossier = AppPaths.BuildTempPath();
        string chemin = System.IO.Path.Combine(dossier,
            $"{StringResources.GetString5237()}{System.Guid.NewGuid().ToString(StringResources.GetString2765())}{StringResources.GetString3146()}");
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(chemin)!);
            image.Save(chemin, System.Drawing.Imaging.ImageFormat.Png);
            ImagePreview.ShowPreview(this, chemin);
        }
        catch (System.Exception ex) when (
            ex is System.IO.IOException or System.UnauthorizedAccessException
            or System.Runtime.InteropServices.ExternalException)
        {
            // Save or preview errors are reported without any visible status change.
            ErrorReporter.Report(ex, false);
        }
    }

    /// <summary>
    /// Every status passes through the translator; the colour also acts as a flag that
    /// ActualiserEtat reads.
    /// </summary>
    private void AfficherEtat(string texte, System.Drawing.Color couleur)
    {
        etat.Text = Translator.Translate(texte);
        etat.ForeColor = couleur;
    }

    /// <summary>
    /// Send flow: validate, lock the buttons, gather the payload, transmit, then either close with
    /// OK or archive locally and restore the buttons.
    /// </summary>
    private async System.Threading.Tasks.Task EnvoyerAsync()
    {
        string message = this.message.Text.Trim();
        // Repeats the three-character rule in case the call arrives while the button state is
        // stale.
        if (message.Length < 3)
            return;
        // All four buttons are disabled during the await so a second send, a close or a new image
        // cannot interleave with the request.
        envoyer.Enabled = annuler.Enabled = capturer.Enabled
            = ajouter.Enabled = false;
        AfficherEtat(StringResources.GetString9869(), Palette2.TexteDiscret);
        string journaux = JournauxJoints();
        string systeme = InfosSysteme();
        // Images are encoded to PNG byte arrays before the await, so the payload no longer depends
        // on bitmaps the user could remove meanwhile; the same bytes feed the archive on failure.
        System.Collections.Generic.List<byte[]> images = captures.Select(x =>
        {
            using System.IO.MemoryStream flux = new();
            x.Save(flux, System.Drawing.Imaging.ImageFormat.Png);
            return flux.ToArray();
        }).ToList();
        (int? quota, string erreur) = await TransmettreAsync(config(), message,
            journaux, systeme, images);
        // A non-null quota means the server accepted the report; the count it returned is logged
        // and shown, and setting DialogResult closes the modal form.
        if (quota is int nombre)
        {
            ErrorLog.WriteLog($"{StringResources.GetString9870()}{nombre}{StringResources.GetString381()}", null, null);
            MessageDialog.Ask(this, Translator.Translate(
                $"{StringResources.GetString9871()}{nombre}{StringResources.GetString9872()}"),
                StringResources.GetString161(), System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            DialogResult = System.Windows.Forms.DialogResult.OK;
            return;
        }
        // Every failed send is saved as a local archive containing the same text, logs, system
        // info and images.
        string? archive = EnregistrerArchive(message, journaux,
            systeme, images);
        // Cancel and send come back before ActualiserEtat, which then recomputes send and the add
        // buttons from the current message and count.
        envoyer.Enabled = annuler.Enabled = true;
        ActualiserEtat();
        if (archive is null)
        {
            AfficherEtat(StringResources.GetString9873() + erreur, Palette2.Orange);
            return;
        }
        AfficherEtat(StringResources.GetString9873() + erreur, Palette2.Orange);
        // When the archive exists the user is told the error and the archive path, and is offered
        // to open it; answering Yes starts an external process whose arguments wrap the archive
        // path.
        if (MessageDialog.Ask(this, Translator.Translate(
            $"{StringResources.GetString9874()}{erreur}{StringResources.GetString9875()}{archive}{StringResources.GetString9876()}"),
            StringResources.GetString161(), System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Warning) ==
            System.Windows.Forms.DialogResult.Yes)
        {
            System.Diagnostics.Process.Start(StringResources.GetString4810(),
                StringResources.GetString4811() + archive + StringResources.GetString196());
        }
    }

    /// <summary>
    /// Body labels wrap at Largeur; marge is the gap above the label, separating sections in the
    /// TopDown layout.
    /// </summary>
    internal static System.Windows.Forms.Label CreateBodyLabel(string texte, int marge = 14)
    {
        return new()
        {
            Text = Translator.Translate(texte),
            AutoSize = true,
            MaximumSize = new(Largeur, 0),
            Font = new(StringResources.GetString164(), 10.5f),
            Margin = new(0, marge, 0, 4),
        };
    }

    /// <summary>
    /// Caption labels sit directly under the element above, with only a two-pixel gap below them.
    /// </summary>
    internal static System.Windows.Forms.Label CreateCaptionLabel(string texte)
    {
        return new()
        {
            Text = Translator.Translate(texte),
            AutoSize = true,
            MaximumSize = new(Largeur, 0),
            ForeColor = Palette2.TexteDiscret,
            Font = new(StringResources.GetString162(), 9f),
            Margin = new(0, 0, 0, 2),
        };
    }

    private void MessageModifie(object? sender, System.EventArgs e)
    {
        ActualiserEtat();
    }

    private async void CapturerClic(object? sender, System.EventArgs e)
    {
        await CapturerEcranAsync();
    }

    private void AjouterClic(object? sender, System.EventArgs e)
    {
        AjouterFichiers();
    }

    /// <summary>
    /// While the preview is open, changing the duration reloads it with JournauxJoints.
    /// </summary>
    private void MinutesModifiees(object? sender, System.EventArgs e)
    {
        if (apercu.Visible)
            apercu.Text = JournauxJoints();
    }

    /// <summary>
    /// The duration only matters when logs are attached, so the combo box follows the checkbox.
    /// </summary>
    private void JoindreModifie(object? sender, System.EventArgs e)
    {
        minutes.Enabled = joindre.Checked;
    }

    /// <summary>
    /// async void is needed for the event handler signature; EnvoyerAsync handles its expected
    /// failures itself.
    /// </summary>
    private async void EnvoyerClic(object? sender, System.EventArgs e)
    {
        await EnvoyerAsync();
    }

    private void AnnulerClic(object? sender, System.EventArgs e)
    {
        Close();
    }

    private void ToucheEnfoncee(object? sender, System.Windows.Forms.KeyEventArgs e)
    {
        // Only an image on the clipboard is intercepted; plain text falls through to the message
        // box's normal paste.
        if (e.Control && e.KeyCode == System.Windows.Forms.Keys.V
            && System.Windows.Forms.Clipboard.ContainsImage())
        {
            System.Drawing.Image? collee = System.Windows.Forms.Clipboard.GetImage();
            if (collee is not null)
            {
                // The clipboard image is copied into a new Bitmap for AjouterCapture to own;
                // suppressing the key stops the focused text box from also handling the paste.
                AjouterCapture(new System.Drawing.Bitmap(collee));
                e.SuppressKeyPress = true;
            }
        }
    }

    /// <summary>
    /// Returns the server's count with a fixed resource string on success, or null plus a
    /// translated reason on any failure, so callers test only quota to tell the two apart.
    /// </summary>
    private static async System.Threading.Tasks.Task<(int? quota, string erreur)> TransmettreAsync(
        AppSettings config,
        string texte,
        string journaux,
        string systeme,
        System.Collections.Generic.List<byte[]> images)
    {
        string? site = LicenseGate.Site;
        // With no site or with the licence key equal to that resource string, no request is made
        // and a reason is returned straight away.
        if (site is null)
            return (null, Translator.Translate(StringResources.GetString9877()));
        if (config.LicenceCle == StringResources.GetString138())
            return (null, Translator.Translate(StringResources.GetString9878()));
        try
        {
            using System.Net.Http.HttpClient client = new();
            // The 90-second timeout surfaces as TaskCanceledException, which the catch below turns
            // into the generic network message.
            client.Timeout = System.TimeSpan.FromSeconds(90);
            using System.Net.Http.MultipartFormDataContent contenu = new();
            contenu.Add(new System.Net.Http.StringContent(texte), StringResources.GetString1040());
            contenu.Add(new System.Net.Http.StringContent(journaux),
                StringResources.GetString9879());
            contenu.Add(new System.Net.Http.StringContent(systeme),
                StringResources.GetString9880());
            // Each text part is named by a resource string; the current product name and the
            // display-formatted licence key are included alongside the report.
            contenu.Add(new System.Net.Http.StringContent(UpdateService.NomActuel),
                StringResources.GetString1272());
            contenu.Add(new System.Net.Http.StringContent(
                LicenseGate.FormatKeyForDisplay(config.LicenceCle)), StringResources.GetString2828());
            // Images are attached as numbered parts starting at 1, each tagged with the same
            // content type, matching the entry names EnregistrerArchive uses.
            for (int index = 0; index < images.Count; index++)
            {
                System.Net.Http.ByteArrayContent image = new(images[index]);
                image.Headers.ContentType = new(StringResources.GetString9881());
                contenu.Add(image, StringResources.GetString9882(),
                    $"{StringResources.GetString5237()}{index + 1}{StringResources.GetString3146()}");
            }
            using System.Net.Http.HttpResponseMessage reponse =
                await client.PostAsync(site + StringResources.GetString9883(), contenu);
            // The body is read before the status is checked, so a success response can be parsed
            // as JSON for its count.
            string corps = await reponse.Content.ReadAsStringAsync();
            if (reponse.IsSuccessStatusCode)
            {
                using System.Text.Json.JsonDocument json =
                    System.Text.Json.JsonDocument.Parse(corps);
                var racine = json.RootElement;
                // A success response without the count property still counts as accepted and
                // returns 0.
                return (racine.TryGetProperty(StringResources.GetString9884(), out var compte) ? compte.GetInt32() : 0, StringResources.GetString138());
            }
            int? quota = null;
            // Each status with its own message maps to a fixed reason; any other status is
            // described with its numeric code, for example 500.
            string raison = reponse.StatusCode switch
            {
                System.Net.HttpStatusCode.Forbidden => StringResources.GetString9885(),
                (System.Net.HttpStatusCode)429 => StringResources.GetString9886(),
                System.Net.HttpStatusCode.RequestEntityTooLarge => StringResources.GetString9887(),
                System.Net.HttpStatusCode.NotFound => StringResources.GetString9888(),
                _ => $"{StringResources.GetString9889()}{(int)reponse.StatusCode}{StringResources.GetString1096()}",
            };
            return (quota, Translator.Translate(raison));
        }
        catch (System.Exception ex) when (
            ex is System.Net.Http.HttpRequestException
            or System.Threading.Tasks.TaskCanceledException
            or System.Text.Json.JsonException
            or System.InvalidOperationException)
        {
            ErrorReporter.Report(ex, false);
            return (null, Translator.Translate(StringResources.GetString9890()));
        }
    }

    /// <summary>
    /// Returns the full path of the written zip, or null if the folder or file could not be
    /// written.
    /// </summary>
    private static string? EnregistrerArchive(
        string texte,
        string journaux,
        string systeme,
        System.Collections.Generic.List<byte[]> images)
    {
        try
        {
            string dossier = System.IO.Path.Combine(AppPaths.Donnees, StringResources.GetString5238());
            System.IO.Directory.CreateDirectory(dossier);
            // The file name embeds the current local time formatted with the invariant culture, so
            // names stay the same shape whatever the user's locale.
            string destination = System.IO.Path.Combine(dossier,
                $"{StringResources.GetString5239()}{System.DateTime.Now.ToString(StringResources.GetString5240(), System.Globalization.CultureInfo.InvariantCulture)}{StringResources.GetString1907()}");
            using System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.Open(
                destination, System.IO.Compression.ZipArchiveMode.Create);
            EcrireEntree(StringResources.GetString5241(), texte, zip);
            EcrireEntree(StringResources.GetString5242(), systeme, zip);
            // The log entry is omitted when logs were not attached, detected by the same resource
            // string JournauxJoints returns in that case.
            if (journaux != StringResources.GetString138())
                EcrireEntree(StringResources.GetString5243(), journaux, zip);
            // Image entries use the same 1-based numbering as the multipart parts.
            for (int x = 0; x < images.Count; x++)
            {
                using System.IO.Stream flux = zip.CreateEntry(
                    $"{StringResources.GetString5237()}{x + 1}{StringResources.GetString3146()}").Open();
                flux.Write(images[x]);
            }
            return destination;
        }
        catch (System.Exception ex) when (
            ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
            return null;
        }
    }

    /// <summary>
    /// Writes text as UTF-8 without a byte-order mark; disposing the writer closes the entry
    /// stream, which must happen before the next entry is created.
    /// </summary>
    private static void EcrireEntree(string nom, string contenu, System.IO.Compression.ZipArchive zip)
    {
        using System.IO.StreamWriter ecrivain = new(
            zip.CreateEntry(nom).Open(),
            new System.Text.UTF8Encoding(false));
        ecrivain.Write(contenu);
    }

    /// <summary>
    /// Yields, in order, the lines among the last 4000 of the file that fall at or after depuis.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> ReadRecentLines(
        string fichier, System.DateTime depuis)
    {
        // Holds the keep-or-skip decision from the last timestamped line, so untimestamped
        // continuation lines follow the entry they belong to.
        bool retenue = false;
        foreach (string ligne in ReportForm.ReadLastLines(fichier, 4000))
        {
            // A line starting with the marker string has its first four characters skipped before
            // the timestamp is read.
            string horodatage = ligne.StartsWith(StringResources.GetString6831(), System.StringComparison.Ordinal)
                ? ligne[4..] : ligne;
            // Only a first 19 characters that parse exactly against the format update the
            // decision. With depuis at 10:00, a line stamped 09:59 turns it off along with the
            // unstamped lines after it, until a line stamped 10:01 turns it back on.
            if (horodatage.Length >= 19 && System.DateTime.TryParseExact(
                horodatage[..19], StringResources.GetString1282(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out System.DateTime x))
                retenue = x >= depuis;
            // Lines before the first parseable timestamp are skipped because retenue starts false.
            if (!retenue)
                continue;
            yield return ligne;
        }
    }
}
