/*
 * Builds a wrapping panel with two translated links that are read from resources. Each link shows
 * its address as a tooltip and opens it in the system's default handler when clicked. Launch
 * failures are passed to ErrorReporter instead of being thrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using App.Planning;
using Resources;


namespace IdeaBoard2;

internal static class OpenRouterLinks
{
    public const string Cles = "https://openrouter.ai/settings/keys";

    public const string Credits = "https://openrouter.ai/settings/credits";

    /// <summary>
    /// User-facing reminder that requests are refused without at least 5 $ of credit.
    /// </summary>
    public const string Note = "Il faut au moins 5 $ (environ 5 €) de crédits sur OpenRouter : sans crédits, il refuse les demandes.";

    public static FlowLayoutPanel BuildCreditLinksPanel()
    {
        var flowLayoutPanel = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 2, 0, 4),
            BackColor = Color.Transparent
        };
        // Label and address pairs are read from resources; the label is translated when the link
        // is built.
        var links = new (string Label, string Address)[2]
        {
            (StringResources.BFK(), StringResources.BaG()),
            (StringResources.BFk(), StringResources.BFL()),
        };
        for (var i = 0; i < links.Length; i++)
        {
            var (label, address) = links[i];
            var linkLabel = new LinkLabel
            {
                Text = Translator.Translate(label),
                AutoSize = true,
                Font = new Font(StringResources.GetString162(), 9.5f),
                LinkColor = Palette2.Vert,
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Palette2.Vert,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(0, 0, 18, 0)
            };
            // Hovering over the link shows its raw address.
            new ToolTip().SetToolTip(linkLabel, address);
            linkLabel.LinkClicked += OpenLink;
            flowLayoutPanel.Controls.Add(linkLabel);

            // Each loop pass deconstructs a fresh address, so every handler opens the address of
            // its own link.
            void OpenLink(object? sender, LinkLabelLinkClickedEventArgs e)
            {
                try
                {
                    // UseShellExecute hands the address to the shell, which opens it in the
                    // default handler.
                    Process.Start(new ProcessStartInfo(address)
                    {
                        UseShellExecute = true
                    });
                }
                catch (Win32Exception ex)
                {
                    // Win32Exception is raised when the shell cannot open the address; it is
                    // reported rather than allowed to propagate.
                    ErrorReporter.Report(ex, false);
                }
            }
        }

        return flowLayoutPanel;
    }
}
