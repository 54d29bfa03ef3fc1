/*
 * Shows a text report in a dark, read-only, monospace box with a bottom bar of actions: refresh,
 * copy to clipboard, an optional report callback, open the app folder, open the error log, and
 * close. The report text comes from a delegate that each refresh calls again, so F5 or the refresh
 * button re-reads its source. Static helpers build the usual case, a modal report over the last 80
 * non-empty lines of the error log, opened either from the active window or from a toolbar help
 * button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Patterns;

namespace Animation;

/// <summary>
/// La fenetre de rapport : texte monospace selectionnable + bouton Copier.
/// </summary>
internal sealed class ReportForm : Form
{
    /// <summary>
    /// Stored rather than evaluated once, so every call to Rafraichir fetches fresh text.
    /// </summary>
    private readonly Func<string> rapport;
    private readonly TextBox texte = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
        BorderStyle = BorderStyle.None,
        BackColor = Color.FromArgb(18, 18, 18),
        ForeColor = Color.FromArgb(200, 230, 200),
        Font = new Font(global::Resources.StringResources.GetString167(), 9.5f),
    };

    public ReportForm(Func<string> rapport, Action? signaler = null, bool propre = true)
    {
        this.rapport = rapport;
        // The propre flag chooses between two titles and also decides whether the folder button is
        // added further down.
        Text = propre ? global::Resources.StringResources.Fm() : Translator.Translate(global::Resources.StringResources.FM());
        Icon = Palette2.Icone;
        Font = new Font(global::Resources.StringResources.GetString162(), 10f);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(900, 640);
        MinimumSize = new Size(600, 400);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        var barre = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(12, 8, 12, 10),
            BackColor = Palette2.Fond,
        };
        barre.Controls.Add(Palette2.CreateBarButton(global::Resources.StringResources.FN(), 120, (_, _) => Rafraichir()));
        barre.Controls.Add(Palette2.CreateBarButton(global::Resources.StringResources.Fn(), 170, (_, _) =>
        {
            Clipboard.SetText(texte.Text);
            Text = global::Resources.StringResources.bFg(); // le titre fait la confirmation — pas de popup
        }));
        if (signaler != null)
        {
            var signalement = Palette2.CreateBarButton(Translator.Translate(global::Resources.StringResources.FO()), 210,
                (_, _) => signaler());
            signalement.FlatAppearance.BorderColor = Palette2.Orange;
            barre.Controls.Add(signalement);
        }
        // The button that opens the app folder exists only in the propre mode.
        if (propre) barre.Controls.Add(Palette2.CreateBarButton(global::Resources.StringResources.Fo(), 190, (_, _) =>
                Ouvrir(AppPaths.Dossier)));
        // Opens the log file itself when it exists and falls back to its folder otherwise.
        barre.Controls.Add(Palette2.CreateBarButton(global::Resources.StringResources.FP(), 110, (_, _) =>
            Ouvrir(File.Exists(ErrorLog.Chemin) ? ErrorLog.Chemin : AppPaths.Dossier)));
        barre.Controls.Add(Palette2.CreateBarButton(global::Resources.StringResources.GetString246(), 90, (_, _) => Close()));
        var corps = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 12, 12, 0),
            BackColor = Palette2.Fond,
        };
        corps.Controls.Add(texte);
        // The bar is added after the fill panel, so it docks first and keeps the bottom edge while
        // the panel takes the remaining space.
        Controls.Add(corps);
        Controls.Add(barre);

        // Lets the form see Escape and F5 before the read-only text box consumes them.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
            else if (e.KeyCode == Keys.F5) Rafraichir();
        };
        // Fills the box once at construction; later fills come only from the refresh button or F5.
        Rafraichir();
    }

    private void Rafraichir()
    {
        // Both resource strings end up as Environment.NewLine: the first is turned into the
        // second, and the second replace then converts both. Callers that join lines with the
        // second string rely on this conversion.
        texte.Text = rapport().Replace(global::Resources.StringResources.Fp(), global::Resources.StringResources.GetString242())
            .Replace(global::Resources.StringResources.GetString242(), Environment.NewLine);
        // Puts the caret at the start so the view opens on the top of the report.
        texte.SelectionStart = 0;
    }

    private static void Ouvrir(string dossier)
    {
        // With shell execution, a folder path opens in the file browser and a file opens with its
        // associated program. A missing path or a shell failure is only reported and never
        // propagates.
        try { Process.Start(new ProcessStartInfo(dossier) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or FileNotFoundException)
        { ErrorReporter.Report(e, false); }
    }

    /// <summary>Les N dernières lignes du journal.</summary>
    public static IEnumerable<string> ReadLastLines(string chemin, int quantite)
    {
        try
        {
            // A missing log gives an empty sequence, not an error.
            if (!File.Exists(chemin)) return [];
            // Le fichier peut être en cours d'écriture : lecture partagée.
            using var source = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var lecteur = new StreamReader(source);
            // Splits on line feeds, strips a trailing carriage return and drops empty lines before
            // keeping the last quantite. For example, "a\r\nb\r\n\r\nc" with quantite 2 gives "b"
            // and "c".
            return lecteur.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r'))
                .Where(l => l.Length > 0).TakeLast(quantite).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return new DescendantSource<string>(global::Resources.StringResources.FQ() + e.Message + global::Resources.StringResources.di()); }
    }

    /// <summary>Ouvre ce rapport sur les dernières lignes du journal, au-dessus de la fenêtre active.</summary>
    public static void ShowThirdReport()
    {
        // Lines are joined with the separator that Rafraichir later turns into real line breaks.
        using var rapport = new ReportForm(() => string.Join(global::Resources.StringResources.GetString242(), ReadLastLines(ErrorLog.Chemin, 80)));
        rapport.ShowDialog(Form.ActiveForm);
    }

    /// <summary>
    /// Le petit bouton d'aide d'une barre d'outils : il ouvre ce rapport sur les dernières lignes du
    /// journal, avec le dossier et le journal à portée de clic.
    /// </summary>
    public static Button CreateHelpButton()
    {
        var bouton = new Button
        {
            Text = "?",
            FlatStyle = FlatStyle.Flat,
            BackColor = Palette2.Barre,
            ForeColor = Palette2.TexteDiscret,
            Cursor = Cursors.Hand,
            TabStop = false,
        };
        bouton.FlatAppearance.BorderColor = Palette2.Piste;
        bouton.Click += (_, _) =>
        {
            using var rapport = new ReportForm(() => string.Join(global::Resources.StringResources.GetString242(), ReadLastLines(ErrorLog.Chemin, 80)));
            // The owner is the form that holds the button, so the dialog centres over that form.
            rapport.ShowDialog(bouton.FindForm());
        };
        return bouton;
    }
}
