/*
 * Keeps an ordered list of attached file paths and shows each one as a card in a wrapping strip,
 * with a small thumbnail when the file is an image that loads. Every change goes through
 * Reconstruire: importing, adding, removing, clearing, or a ModuleRegistry change. Reconstruire
 * disposes all cards, rebuilds them from the list, hides the panel when the list is empty and then
 * raises Change. Annotating an image saves the edited copy as a new capture, which takes the
 * original path's place in the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Animation;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace AiSelection;

/// <summary>
/// Bande horizontale des fichiers attachés, avec miniature pour les images.
/// </summary>
internal sealed class AttachmentPanel : FlowLayoutPanel
{
    /// <summary>
    /// The paths in display order, and the only data Reconstruire builds cards from; AddPaths skips
    /// duplicates ignoring case, while Remove and IndexOf use the list's default comparison.
    /// </summary>
    private readonly List<string> chemins = new List<string>();

    /// <summary>
    /// One tooltip component is shared by all annotate buttons and is disposed with the panel.
    /// </summary>
    private readonly ToolTip bulles = new ToolTip();

    public AttachmentPanel()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        WrapContents = true;
        // Stays hidden until Reconstruire finds at least one path.
        Visible = false;
        Margin = Padding.Empty;
        Padding = new Padding(0, 4, 0, 2);
        // The rebuild follows registry changes because whether the annotate button appears depends
        // on IsModuleAllowed; Dispose removes this handler from the static event.
        ModuleRegistry.Change += Reconstruire;
    }

    /// <summary>Nouvel ordre ou retrait, après que la liste s'est reconstruite.</summary>
    public event Action Change;

    public IReadOnlyList<string> Chemins => chemins;

    /// <summary>
    /// If the image can't be loaded or the dialog returns no bitmap, nothing changes and no rebuild
    /// or Change happens.
    /// </summary>
    public void ImportImage(string chemin)
    {
        using Image image = DrawingSurface.LoadImageFile(chemin);
        if (image == null)
        {
            return;
        }
        using AnnotationDialog dialogue = new AnnotationDialog(image);
        Bitmap bitmap = dialogue.ShowAndGetResult(FindForm());
        if (bitmap == null)
        {
            return;
        }
        using (bitmap)
        {
            // The capture's name is the original file name with its timestamp prefix and extension
            // removed, plus a fixed suffix from the resources.
            string text = AttachmentHelper.SaveCapture(bitmap, Path.GetFileNameWithoutExtension(AttachmentHelper.StripTimestampPrefix(chemin)) + StringResources.BrO());
            // If the source path is already listed, its slot is reused, so the annotated copy
            // keeps the card's position; otherwise it is appended.
            int num = chemins.IndexOf(chemin);
            if (num >= 0)
            {
                chemins[num] = text;
            }
            else
            {
                chemins.Add(text);
            }
        }
        Reconstruire();
    }

    public void RemovePath(string chemin)
    {
        // Rebuilds only when the path was actually present, so Change is not raised for an unknown
        // path.
        if (chemins.Remove(chemin))
        {
            Reconstruire();
        }
    }

    /// <summary>Collage ou glisser-déposer : fichiers, image ou texte.</summary>
    public static bool CanDrop(IDataObject donnees)
    {
        // A null data object gives false; a file drop, a bitmap or Unicode text is accepted.
        if ((donnees?.GetDataPresent(DataFormats.FileDrop) ?? false) || (donnees?.GetDataPresent(DataFormats.Bitmap) ?? false))
        {
            return true;
        }
        return donnees?.GetDataPresent(DataFormats.UnicodeText) ?? false;
    }

    /// <summary>
    /// Each source is a deferred function, so a failure in one is reported and its message
    /// collected without stopping the others. Paths already present, compared ignoring case, are
    /// skipped.
    /// </summary>
    public void AddPaths(IEnumerable<Func<string>> sources)
    {
        List<string> values = new List<string>();
        foreach (Func<string> item in sources)
        {
            try
            {
                string text = item();
                if (!chemins.Contains(text, StringComparer.OrdinalIgnoreCase))
                {
                    chemins.Add(text);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is ExternalException)
            {
                ErrorReporter.Report(ex, true);
                values.Add(ex.Message);
            }
        }
        // The rebuild runs even if every source failed, so Change fires exactly once per call,
        // before any error dialog.
        Reconstruire();
        if (values.Count > 0)
        {
            MessageDialog.Ask(FindForm(), string.Join(StringResources.GetString242(), values), StringResources.Bro(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }

    /// <summary>Vide la liste.</summary>
    public void ClearPaths()
    {
        chemins.Clear();
        Reconstruire();
    }

    /// <summary>
    /// Without this unsubscribe, the static registry event would keep the disposed panel alive and
    /// still call Reconstruire on it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ModuleRegistry.Change -= Reconstruire;
            bulles.Dispose();
        }
        base.Dispose(disposing);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        Control control = base.Parent;
        if (control != null)
        {
            // Room left in the parent; for example, a 500-pixel client width with 10 padding on
            // each side and no margin gives 480. A larger or unbounded (0 or 1) proposed width is
            // clamped to it, so contents wrap at the parent's edge instead of growing into one
            // long row.
            int val = control.ClientSize.Width - control.Padding.Horizontal - base.Margin.Horizontal;
            if (val < proposedSize.Width || proposedSize.Width <= 1)
            {
                proposedSize = new Size(Math.Max(1, val), proposedSize.Height);
            }
        }
        return base.GetPreferredSize(proposedSize);
    }

    private void Reconstruire()
    {
        SuspendLayout();
        // The list is copied because disposing a control removes it from Controls during the loop;
        // disposing also fires the thumbnails' Disposed handlers that free their bitmaps.
        foreach (Control control in Controls.Cast<Control>().ToList())
        {
            control.Dispose();
        }
        foreach (string chemin in chemins)
        {
            LinkLabel lien = new LinkLabel
            {
                Text = string.Concat(AttachmentHelper.IsImageFile(chemin) ? StringResources.BrP() : StringResources.fI(), StringResources.GetString314(), TextFormatter.Truncate(AttachmentHelper.StripTimestampPrefix(chemin), 40)),
                AutoSize = true,
                LinkColor = Palette2.Texte,
                ActiveLinkColor = Palette2.Bleu,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(6, 5, 0, 0)
            };
            // Opens the file with the shell's default handler.
            lien.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true });

            PictureBox apercu = CreerApercu(chemin);
            if (apercu != null)
            {
                apercu.Cursor = Cursors.Hand;
                apercu.Click += (_, _) => ImagePreview.ShowPreview(FindForm(), chemin);
                // The scaled bitmap from CreerApercu belongs to this box and is freed when the
                // next rebuild disposes the card.
                apercu.Disposed += (_, _) => apercu.Image?.Dispose();
                // When a thumbnail is shown, the type marker is dropped and only the truncated
                // name remains.
                lien.Text = TextFormatter.Truncate(AttachmentHelper.StripTimestampPrefix(chemin), 40);
            }

            Button retirer = new Button
            {
                Text = StringResources.Ye(),
                Size = new Size(24, 24),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Palette2.TexteDiscret,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 1, 2, 0),
                Padding = Padding.Empty
            };
            retirer.FlatAppearance.BorderSize = 0;
            // Each handler captures its own loop path, so every button removes only its own card's
            // file.
            retirer.Click += (_, _) =>
            {
                chemins.Remove(chemin);
                Reconstruire();
            };

            FlowLayoutPanel carte = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                BackColor = Palette2.Selection,
                Margin = new Padding(0, 0, 6, 2)
            };
            if (apercu != null)
            {
                carte.Controls.Add(apercu);
            }
            carte.Controls.Add(lien);
            // The annotate button appears only for images whose thumbnail loaded and only when the
            // module is allowed.
            if (apercu != null && ModuleRegistry.IsModuleAllowed(StringResources.aqp()))
            {
                Button annoter = new Button
                {
                    Text = StringResources.Brp(),
                    Size = new Size(24, 24),
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Palette2.TexteDiscret,
                    Cursor = Cursors.Hand,
                    Margin = new Padding(2, 1, 0, 0),
                    Padding = Padding.Empty
                };
                annoter.FlatAppearance.BorderSize = 0;
                annoter.Click += (_, _) => ImportImage(chemin);
                bulles.SetToolTip(annoter, Translator.Translate(StringResources.BrQ()));
                carte.Controls.Add(annoter);
            }
            carte.Controls.Add(retirer);
            Controls.Add(carte);
        }
        // An empty list hides the whole strip.
        Visible = chemins.Count > 0;
        ResumeLayout();
        // Raised after layout resumes, so handlers see the final list and controls.
        Change?.Invoke();
    }

    /// <summary>
    /// Returns null for non-image or unreadable files, leaving the card with a label only. Scaling
    /// caps the height at 48 and never enlarges: a 200×100 image gets a scale of 0.48, giving a
    /// 96×48 bitmap in a box clamped to 72×30 with zoom. A 30×20 image stays at scale 1, giving a
    /// box 30 wide.
    /// </summary>
    private static PictureBox CreerApercu(string chemin)
    {
        if (!AttachmentHelper.IsImageFile(chemin))
        {
            return null;
        }
        try
        {
            using FileStream flux = File.OpenRead(chemin);
            using Image image = Image.FromStream(flux);
            double echelle = Math.Min(1d, 48d / image.Height);
            return new PictureBox
            {
                Image = new Bitmap(image, Math.Max(1, (int)(image.Width * echelle)), Math.Max(1, (int)(image.Height * echelle))),
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(Math.Min(72, Math.Max(24, (int)(image.Width * echelle))), 30),
                Margin = new Padding(3, 2, 0, 2),
                Cursor = Cursors.Hand
            };
        }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }
}
