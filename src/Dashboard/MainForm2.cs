/*
 * Builds and drives a single remote-control window for the phone bridge: a power switch, a status
 * area with a step guide, and a card showing a QR code and pairing code once the connection is
 * ready. Every path into the guide goes through PrepareAsync, which runs the command-line tool
 * found by FindTailscale through RunCommandAsync, reads its JSON status and peer list, and picks a
 * Step. ShowStep is the only place that turns a Step into visible state, the pending action, the
 * retry timer and the QR image. Bridge events, a 4-second retry timer and button clicks all call
 * back into PrepareAsync, which a shared flag keeps from running twice at once. Static helpers,
 * including MonitorAsync and WaitForStopAsync, work without an open window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Planning;
using IdeaBoard2;
using QRCoder;
using RemotePhone;
using Resources;

namespace Dashboard;

/// <summary>Fenêtre « Contrôle à distance » : le tiroir (interrupteur + code + QR) et le parcours guidé.</summary>
internal sealed partial class MainForm2 : Form
{
    /// <summary>
    /// The one open instance, or null once it has closed. ShowOrFocus reuses it, and
    /// HandleFormClosed clears it.
    /// </summary>
    private static MainForm2 ouverte;

    /// <summary>
    /// Guide states in the order the user moves through them. ShowStep relies on this declared
    /// order for its range checks (Prepare through Autoriser, and Installer through Autoriser), so
    /// new members must keep it.
    /// </summary>
    private enum Step
    {
        /// <summary>Interrupteur reculé : rien tourne.</summary>
        Eteint,
        /// <summary>Obtention du lien et des droits, avant la décision.</summary>
        Prepare,
        /// <summary>
        /// Chosen when FindTailscale finds no binary; the action button runs InstallAsync.
        /// </summary>
        Installer,
        /// <summary>
        /// Chosen when the status is not the expected ready value or has no DNS name. The optional
        /// login link from the status goes into lienAction.
        /// </summary>
        Connecter,
        /// <summary>
        /// Chosen when the port command did not yield a peer but its output contained a link
        /// matching the resource pattern; the action button opens that link.
        /// </summary>
        Autoriser,
        /// <summary>
        /// Chosen once a peer is present; only this state shows the QR card and pairing code.
        /// </summary>
        Pret,
        /// <summary>État non relevé : on montre le détail plutôt que de mentir.</summary>
        Probleme
    }

    /// <summary>
    /// Shows the window, or brings the existing one forward if it is still alive, so at most one
    /// window is live at a time.
    /// </summary>
    public static void ShowOrFocus(IWin32Window proprietaire)
    {
        var fenetre = MainForm2.ouverte;
        // A closed form is disposed but the field may still point to it, so only a non-disposed
        // instance is reused.
        if (fenetre is
            {
                IsDisposed: false
            })
        {
            MainForm2.ouverte.Activate();
            return;
        }

        MainForm2.ouverte = new();
        MainForm2.ouverte.Show(proprietaire);
    }

    private readonly Button interrupteur;
    private readonly Label etat = new();
    private readonly Label detail = new();
    private readonly Label avertissement = new();
    private readonly Label consigne = new();
    private readonly Label codeTitre = new();
    private readonly Label codeChiffres = new();
    private readonly Label adresse = new();
    private readonly PictureBox qr = new();
    private readonly Panel carteQr = new();
    private readonly Panel rappelTailscale = new();
    private readonly Button boutonAction;
    private readonly Button boutonCopier;
    private readonly Button boutonEssayer;
    private readonly Button boutonCode;
    private readonly StepProgressView guide = new();
    /// <summary>
    /// Every 4 s while ShowStep enables it (switch on and step Installer to Autoriser), this
    /// re-runs PrepareAsync silently so the guide moves ahead by itself once the user finishes a
    /// step outside the app.
    /// </summary>
    private readonly System.Windows.Forms.Timer relance = new() { Interval = 4000 };
    /// <summary>
    /// Refreshes the displayed pairing code and its expiry every 15 s, because the bridge may
    /// replace the token on its own.
    /// </summary>
    private readonly System.Windows.Forms.Timer minuterieCode = new() { Interval = 15000 };
    /// <summary>
    /// Last step passed to ShowStep. RefreshCode and OnBridgeStateChanged read it, and
    /// RegenerateCode re-applies it.
    /// </summary>
    private Step etape;
    private string nomTailscale;
    /// <summary>
    /// Link opened by the action button before the action runs. ShowStep clears it for every step
    /// except Connecter and Autoriser.
    /// </summary>
    private string lienAction;
    /// <summary>
    /// Work the action button starts for the current step; ShowStep sets it, and it is null when
    /// the step needs no action.
    /// </summary>
    private Func<Task> action;
    /// <summary>
    /// Re-entrancy guard for PrepareAsync, which bridge events, the retry timer, the action button
    /// and the switch can all start.
    /// </summary>
    private bool prepare;
    /// <summary>
    /// Set once MonitorAsync has entered its endless two-minute loop, so later calls end after
    /// their first readiness pass.
    /// </summary>
    private static bool surveille;

    private MainForm2()
    {
        Text = Translator.Translate(StringResources.GetString5318());
        Icon = Palette2.Icone;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new(StringResources.GetString162(), 10.0F);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(900, 590);
        MinimumSize = new(500, 420);
        // Clamps the window to the working area minus a 40-pixel margin and centres it. For
        // example, on a 1280×680 working area the height becomes at most 640 and the top edge
        // lands at 20.
        Load += (aa, ab) =>
        {
            var rectangle = Screen.FromControl(this).WorkingArea;
            Size = new(Math.Min(Width, rectangle.Width - 40), Math.Min(Height, rectangle.Height - 40));
            Location = new(rectangle.X + (rectangle.Width - Width) / 2, rectangle.Y + (rectangle.Height - Height) / 2);
        };
        var flowLayoutPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = true,
            Padding = new(26, 20, 20, 16),
            BackColor = Palette2.Fond
        };
        Controls.Add(flowLayoutPanel);
        var flowLayoutPanel2 = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new(0, 0, 26, 0),
            BackColor = Palette2.Fond
        };
        flowLayoutPanel.Controls.Add(flowLayoutPanel2);
        // The left column stacks the diagram, the titles, the switch, the status labels, the
        // reminder panel, the action button, the guide and the link buttons. The QR card is added
        // to the outer panel, so it wraps beside the column or below it when the window is narrow.
        flowLayoutPanel2.Controls.Add(new ConnectionDiagram
        {
            Size = new(430, 120),
            Margin = new(0, 0, 0, 10)
        });
        flowLayoutPanel2.Controls.Add(StyleLabel(new Label
        {
            Text = Translator.Translate(StringResources.GetString5319())
        }, 18.0F, Palette2.Texte, FontStyle.Bold, 2));
        flowLayoutPanel2.Controls.Add(StyleLabel(new Label
        {
            Text = Translator.Translate(StringResources.GetString5320())
        }, 10.0F, Palette2.TexteDiscret, FontStyle.Regular, 16));
        // The label is left empty here; ShowStep sets the text and colours for the on or off
        // state.
        interrupteur = Palette2.CreateBarButton(StringResources.GetString138(), 430, OnToggleClick);
        interrupteur.Height = 48;
        interrupteur.Font = new(StringResources.GetString164(), 12.0F);
        interrupteur.Margin = new(0, 0, 0, 14);
        flowLayoutPanel2.Controls.Add(interrupteur);
        flowLayoutPanel2.Controls.Add(StyleLabel(etat, 12.0F, Palette2.Texte, FontStyle.Bold, 2));
        flowLayoutPanel2.Controls.Add(StyleLabel(detail,
                                                 10.0F,
                                                 Palette2.TexteDiscret,
                                                 FontStyle.Regular,
                                                 8));
        rappelTailscale.Size = new(430, 56);
        rappelTailscale.Margin = new(0, 2, 0, 12);
        rappelTailscale.BackColor = Palette2.FondBloc;
        rappelTailscale.Controls.Add(new DotGridIcon
        {
            Bounds = new(12, 12, 32, 32)
        });
        avertissement.Text = Translator.Translate(StringResources.GetString5321());
        avertissement.Font = new(StringResources.GetString164(), 10.0F);
        avertissement.ForeColor = Palette2.Texte;
        avertissement.AutoSize = true;
        avertissement.Location = new(56, 9);
        var label = new Label
        {
            Text = Translator.Translate(StringResources.GetString5322()),
            AutoSize = true,
            Font = new(StringResources.GetString162(), 9.0F),
            ForeColor = Palette2.TexteDiscret,
            Location = new(56, 30)
        };
        rappelTailscale.Controls.AddRange(new Control[]
        {
            avertissement,
            label
        });
        flowLayoutPanel2.Controls.Add(rappelTailscale);
        // Empty and hidden until ShowStep finds a label for the step; its click runs
        // OnActionClick.
        boutonAction = Palette2.CreateBarButton(StringResources.GetString138(), 300, OnActionClick);
        boutonAction.BackColor = Palette2.Bleu;
        boutonAction.FlatAppearance.BorderColor = Palette2.Bleu;
        boutonAction.Height = 40;
        boutonAction.Margin = new(0, 0, 0, 12);
        flowLayoutPanel2.Controls.Add(boutonAction);
        guide.Width = 430;
        guide.Margin = new(0, 0, 0, 12);
        flowLayoutPanel2.Controls.Add(guide);
        carteQr.BackColor = Palette2.FondBloc;
        carteQr.Size = new(380, 480);
        carteQr.Margin = new(0, 6, 0, 12);
        flowLayoutPanel.Controls.Add(carteQr);
        consigne.AutoSize = false;
        consigne.SetBounds(20, 16, 340, 44);
        consigne.Font = new(StringResources.GetString164(), 11.0F);
        consigne.Text = Translator.Translate(StringResources.GetString5323());
        consigne.TextAlign = ContentAlignment.MiddleCenter;
        qr.SizeMode = PictureBoxSizeMode.Zoom;
        qr.BackColor = Color.White;
        // Centred in the 380-pixel-wide card: 55 + 270 + 55 = 380. The white background keeps the
        // quiet zone of the code visible on the dark theme.
        qr.SetBounds(55, 64, 270, 270);
        codeTitre.AutoSize = false;
        codeTitre.SetBounds(20, 346, 340, 40);
        codeTitre.ForeColor = Palette2.TexteDiscret;
        codeTitre.TextAlign = ContentAlignment.MiddleCenter;
        codeChiffres.AutoSize = false;
        codeChiffres.SetBounds(20, 386, 340, 56);
        codeChiffres.Font = new(StringResources.GetString167(), 30.0F, FontStyle.Bold);
        codeChiffres.ForeColor = Color.FromArgb(140, 180, 255);
        codeChiffres.TextAlign = ContentAlignment.MiddleCenter;
        adresse.AutoSize = false;
        adresse.SetBounds(20, 444, 340, 22);
        adresse.ForeColor = Palette2.TexteDiscret;
        adresse.Font = new(StringResources.GetString162(), 8.5F);
        adresse.TextAlign = ContentAlignment.MiddleCenter;
        carteQr.Controls.AddRange(new Control[]
        {
            consigne,
            qr,
            codeTitre,
            codeChiffres,
            adresse
        });
        var flowLayoutPanel3 = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            MaximumSize = new(440, 0),
            Margin = new(0, 0, 0, 8)
        };
        boutonCopier = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString5324()), 128, OnCopyClick);
        boutonEssayer = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString5325()), 128, OnTryClick);
        boutonCode = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString5326()), 150, OnNewCodeClick);
        flowLayoutPanel3.Controls.AddRange(new Control[]
        {
            boutonCopier,
            boutonEssayer,
            boutonCode
        });
        flowLayoutPanel2.Controls.Add(flowLayoutPanel3);
        flowLayoutPanel2.Controls.Add(StyleLabel(new Label
            {
                Text = Translator.Translate(StringResources.GetString5327())
            },
            8.5F,
            Palette2.TexteDiscret,
            FontStyle.Regular,
            0));
        // Both timers and the bridge event are detached or disposed in HandleFormClosed. Without
        // this, the static EtatChange event would keep a closed form alive and keep calling it.
        relance.Tick += OnRetryTick;
        minuterieCode.Tick += OnCodeTick;
        minuterieCode.Start();
        PhoneBridge.EtatChange += OnBridgeStateChanged;
        FormClosed += HandleFormClosed;
        // The constructor shows only a provisional step. The real check runs after the window is
        // on screen, so the slow tool calls in PrepareAsync do not hold up its first paint.
        Shown += async (aa, ab) =>
        {
            // Scrolls the panel back to the top, so the window opens at the switch rather than
            // wherever focus placed it.
            flowLayoutPanel.AutoScrollPosition = Point.Empty;
            if (PhoneBridge.Allume != true)
            {
                ShowStep(Step.Eteint);
                return;
            }

            await PrepareAsync();
        };
        ShowStep(PhoneBridge.Allume
            ? Step.Prepare
            : Step.Eteint);
    }

    /// <summary>
    /// Gives a label auto-size with a 430-pixel wrap width, so long translated text wraps inside
    /// the column. Bold is requested by switching to the second font family while the style passed
    /// to Font stays Regular; other styles keep the first family.
    /// </summary>
    internal static Label StyleLabel(Label label, float taille, Color couleur, FontStyle style = FontStyle.Regular, int marge = 6)
    {
        label.AutoSize = true;
        label.MaximumSize = new(430, 0);
        label.Font = new(style == FontStyle.Bold
                             ? StringResources.GetString164()
                             : StringResources.GetString162(),
                         taille,
                         style == FontStyle.Bold
                             ? FontStyle.Regular
                             : style);
        label.ForeColor = couleur;
        label.Margin = new(0, 0, 0, marge);
        return label;
    }

    /// <summary>
    /// Undoes the static links the constructor made and disposes the timers and the current QR
    /// bitmap. Clearing the instance field lets the next ShowOrFocus build a fresh window.
    /// </summary>
    private void HandleFormClosed(object aa, FormClosedEventArgs ab)
    {
        PhoneBridge.EtatChange -= this.OnBridgeStateChanged;
        relance.Dispose();
        minuterieCode.Dispose();
        qr.Image?.Dispose();
        MainForm2.ouverte = null;
    }

    private void OnBridgeStateChanged()
    {
        // Les signaux du service arrivent du fil d'écoute : on s'amène au fil de la fenêtre.
        if (IsDisposed || IsHandleCreated != true)
        {
            return;
        }

        // BeginInvoke queues the handler rather than waiting for it. A bridge that is off always
        // forces the Eteint step. A bridge that is on starts PrepareAsync only from Eteint, so a
        // guide already in progress is not restarted.
        BeginInvoke(new Action(async () =>
        {
            if (!PhoneBridge.Allume)
            {
                ShowStep(Step.Eteint);
                return;
            }

            if (etape != Step.Eteint)
            {
                return;
            }

            await PrepareAsync();
        }));
    }

    /// <summary>
    /// Waits, at most about five seconds, until the bridge's local port no longer accepts
    /// connections, so the switch is enabled again only once the bridge is really down. The
    /// bridge also runs it at start-up when the phone is off.
    /// </summary>
    internal static async Task WaitForStopAsync()
    {
        // Twenty attempts 250 ms apart. The first refused connection means the port is closed and
        // the wait ends at once; a port that keeps accepting simply runs out the attempts.
        int port = PhoneBridge.Port;
        for (var i = 0; i < 20; i++)
        {
            using var client = new System.Net.Sockets.TcpClient();
            try
            {
                await client.ConnectAsync(System.Net.IPAddress.Loopback, port);
            }
            catch (System.Net.Sockets.SocketException)
            {
                return;
            }
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// The switch stays disabled until the bridge has either stopped listening or been prepared, so
    /// quick repeated clicks cannot start and stop it in the middle of a change.
    /// </summary>
    private async Task ToggleAsync()
    {
        interrupteur.Enabled = false;
        if (PhoneBridge.Allume)
        {
            PhoneBridge.StopBridge(true);
            ShowStep(Step.Eteint);
            await WaitForStopAsync();
        }
        else
        {
            // A non-null result is an error message. It is placed in detail before ShowStep,
            // because the Probleme step shows the current detail text rather than a resource
            // string.
            var erreur = PhoneBridge.StartBridge(true);
            if (erreur != null)
            {
                detail.Text = Translator.Translate(StringResources.GetString9907()) + erreur;
                ShowStep(Step.Probleme);
            }
            else
            {
                await PrepareAsync();
            }
        }

        interrupteur.Enabled = true;
    }

    /// <summary>
    /// When silencieux is true (retry timer), the Prepare step is not shown again, so the guide
    /// does not flicker back to its preparing state every 4 s.
    /// </summary>
    private async Task PrepareAsync(bool silencieux = false)
    {
        // Plusieurs déclencheurs s'y croisent ; on n'y est jamais deux à la fois.
        if (prepare || IsDisposed || PhoneBridge.Allume != true)
        {
            return;
        }

        prepare = true;
        try
        {
            if (!silencieux)
            {
                ShowStep(Step.Prepare);
            }

            if (FindTailscale() == null)
            {
                ShowStep(Step.Installer);
                return;
            }

            // The local nomTailscale shadows the field. The field is set only after the status
            // proves ready, so ShowStep never builds a QR link from a half-known name.
            var (etatBackend, nomTailscale, lienConnexion) = await WaitForStatusAsync(() => IsDisposed);
            // The window can close during the long status wait, and ShowStep or the field writes
            // would then touch disposed controls.
            if (IsDisposed)
            {
                return;
            }

            if (etatBackend != StringResources.GetString9911() || nomTailscale is null)
            {
                lienAction =
                    lienConnexion is
                    {
                        Length: > 0
                    }
                        ? lienConnexion
                        : null;
                ShowStep(Step.Connecter);
                return;
            }

            this.nomTailscale = nomTailscale;
            // No peer yet: the tool is run with the bridge port as its argument, with a 25-second
            // limit. A clean exit code 0 followed by a peer counts as ready; otherwise the output
            // is searched for a link the user must open.
            if (!await HasPeerAsync())
            {
                var nullable = await RunCommandAsync($"{StringResources.GetString9920()}{PhoneBridge.Port}", 25);
                if (IsDisposed)
                {
                    return;
                }

                var match = Regex.Match(nullable?.Item2 ?? StringResources.GetString138(), StringResources.GetString9910());
                if (!(nullable is { Item1: 0 } && await HasPeerAsync()))
                {
                    if (match.Success)
                    {
                        // Trailing '.' and ',' are trimmed because the link is matched inside
                        // prose output and may take in sentence punctuation.
                        lienAction =
                            match.Value.TrimEnd('.', ',');
                        ShowStep(Step.Autoriser);
                    }
                    else
                    {
                        // The combined output is trimmed, its line breaks are replaced with the
                        // resource separator, and it is cut to 240 characters so the wrapped label
                        // stays short. When the tool could not run at all, a resource fallback
                        // text is used instead.
                        detail.Text = Translator.Translate(StringResources.GetString9921()) +
                                      TextFormatter.Truncate((nullable?.Item2 ?? StringResources.GetString9922()).Trim()
                                                          .ReplaceLineEndings(StringResources.GetString197()), 240);
                        ShowStep(Step.Probleme);
                    }

                    return;
                }
            }

            ShowStep(Step.Pret);
        }
        finally
        {
            // Reset in finally so an early return or an exception never leaves the guard set,
            // which would block every later preparation.
            prepare = false;
        }
    }

    /// <summary>
    /// Applies a step to the whole window. The switch look follows PhoneBridge.Allume and not the
    /// step, so it stays correct even when a caller passes a step that does not match the bridge
    /// state.
    /// </summary>
    private void ShowStep(Step aa)
    {
        if (IsDisposed)
        {
            return;
        }

        etape = aa;
        var allume = PhoneBridge.Allume;
        interrupteur.Text = allume
            ? Translator.Translate(StringResources.GetString5329())
            : Translator.Translate(StringResources.GetString5328());
        interrupteur.BackColor = allume
            ? Palette2.FondBloc
            : Palette2.Bleu;
        interrupteur.FlatAppearance.BorderColor = allume
            ? Palette2.Gris
            : Palette2.Bleu;
        action = null;
        if (aa is not (Step.Connecter or Step.Autoriser))
        {
            lienAction = null;
        }

        // Each tuple holds the title, the detail text, the title colour and the action label; a
        // null label hides the action button. The default arm handles Probleme and reuses the
        // caller's detail text.
        var (titre, texte, couleur, libelleAction) = aa switch
        {
            Step.Eteint => ValueTuple.Create(StringResources.GetString5330(),
                                             StringResources.GetString5331(),
                                             Palette2.TexteDiscret,
                                             (string)null),
            Step.Prepare => ValueTuple.Create(StringResources.GetString5332(),
                                              StringResources.GetString5333(),
                                              Palette2.TexteDiscret,
                                              (string)null),
            Step.Installer => ValueTuple.Create(StringResources.GetString5334(),
                                                StringResources.GetString5335(),
                                                Palette2.Orange,
                                                StringResources.GetString5336()),
            Step.Connecter => ValueTuple.Create(StringResources.GetString5337(),
                                                StringResources.GetString5338(),
                                                Palette2.Orange,
                                                StringResources.GetString5339()),
            Step.Autoriser => ValueTuple.Create(StringResources.GetString5340(),
                                                StringResources.GetString5341(),
                                                Palette2.Orange,
                                                StringResources.GetString5342()),
            Step.Pret => ValueTuple.Create(StringResources.GetString5343(),
                                           StringResources.GetString5344(),
                                           Palette2.Vert,
                                           (string)null),
            _ => ValueTuple.Create(StringResources.GetString5345(),
                                   this.detail.Text,
                                   Palette2.Rouge,
                                   StringResources.GetString2424())
        };
        etat.Text = Translator.Translate(titre);
        etat.ForeColor = couleur;
        // Reads as allume && (Prepare..Autoriser or Probleme): the and-pattern binds tighter than
        // or. The guide is therefore hidden when the bridge is off and in the Pret step.
        guide.Visible = allume && aa is >= Step.Prepare and <= Step.Autoriser or Step.Probleme;
        guide.Jusqua = aa == Step.Connecter
            ? 3
            : 0;
        // Steps not listed keep the guide's current position, so Prepare and Probleme do not move
        // it.
        guide.EnCours = aa switch
        {
            Step.Installer => 0,
            Step.Connecter => 1,
            Step.Autoriser => 4,
            Step.Pret => 5,
            _ => guide.EnCours
        };
        if (aa != Step.Probleme)
        {
            detail.Text = Translator.Translate(texte);
        }

        rappelTailscale.Visible = allume;
        boutonAction.Visible = libelleAction != null;
        if (libelleAction is not null)
        {
            boutonAction.Text = Translator.Translate(libelleAction);
        }

        Func<Task> func = aa switch
        {
            Step.Installer => InstallAsync,
            Step.Connecter => ConnectAsync,
            Step.Probleme => () => PrepareAsync(),
            _ => null
        };
        action = func;
        relance.Enabled = allume && aa is >= Step.Installer and <= Step.Autoriser;
        // The card, the copy button and the QR code need the ready step, the bridge on and a known
        // name, because BuildLink(false) uses that name for its address.
        var flag = aa == Step.Pret && allume && nomTailscale != null;
        carteQr.Visible = flag;
        boutonCopier.Enabled = flag;
        boutonEssayer.Enabled = allume;
        // The previous bitmap is disposed before it is replaced, because each ShowStep call builds
        // a new one.
        qr.Image?.Dispose();
        qr.Image = flag
            ? CreateQrCode(BuildLink(false))
            : null;
        adresse.Text = flag
            ? StringResources.GetString5346() + nomTailscale + StringResources.GetString846()
            : StringResources.GetString138();
        RefreshCode();
    }

    /// <summary>
    /// Blank unless the step is Pret and the bridge reports a token. The title joins resource text
    /// with the expiry converted to local time and formatted by a resource pattern.
    /// </summary>
    private void RefreshCode()
    {
        if (IsDisposed || etape != Step.Pret)
        {
            codeTitre.Text = codeChiffres.Text = StringResources.GetString138();
            return;
        }

        var @value = PhoneBridge.GetTokenInfo();
        if (@value is not { } valueTuple)
        {
            codeTitre.Text = codeChiffres.Text = StringResources.GetString138();
            return;
        }

        codeTitre.Text = Translator.Translate(StringResources.GetString5347() +
                                              valueTuple.Item2.ToLocalTime()
                                                  .ToString(StringResources.GetString570()) +
                                              StringResources.GetString2960());
        // Splits the code after its third character with a resource separator; for example, a code
        // of 482913 becomes 482 and 913 on either side of it. The code must have at least three
        // characters or the range slice throws.
        codeChiffres.Text = valueTuple.Item1[..3] + StringResources.GetString197() + valueTuple.Item1[3..];
    }

    /// <summary>
    /// Runs the installer command through the shell and waits for it to exit before checking again.
    /// If the shell cannot start it, a resource URI is opened instead, and the guide re-checks once
    /// either path finishes.
    /// </summary>
    private async Task InstallAsync()
    {
        boutonAction.Enabled = false;
        detail.Text = Translator.Translate(StringResources.GetString9916());
        try
        {
            var processStartInfo =
                new ProcessStartInfo(StringResources.GetString9917(), StringResources.GetString9918())
                {
                    UseShellExecute = true
                };
            var process = Process.Start(processStartInfo);
            try
            {
                if (process != null)
                {
                    await process.WaitForExitAsync();
                }
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
            }
        }
        catch (Win32Exception)
        {
            OpenUri(StringResources.GetString9919());
        }

        boutonAction.Enabled = true;
        await PrepareAsync();
    }

    /// <summary>
    /// When a login link exists, OnActionClick has already opened it, so this returns to avoid a
    /// second prompt. Otherwise it opens the resource file beside the binary if present, then runs
    /// a resource command for 20 s and opens the first link found in its output.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (lienAction != null)
        {
            return;
        }

        var dossier = Path.GetDirectoryName(FindTailscale());
        if (dossier != null &&
            File.Exists(Path.Combine(dossier, StringResources.GetString9908())))
        {
            OpenUri(Path.Combine(dossier, StringResources.GetString9908()));
        }

        var resultat = await RunCommandAsync(StringResources.GetString9909(), 20);
        if (Regex.Match(resultat?.Item2 ?? StringResources.GetString138(), StringResources.GetString9910())
            is
            {
                Success: true
            } match)
        {
            OpenUri(match.Value.TrimEnd('.', ','));
        }
    }

    /// <summary>
    /// The test link (essai true), or any link while the name is unknown, starts from the
    /// port-based base; otherwise it starts from the name-based base shared with the address label.
    /// The saved token is percent-escaped so reserved characters survive in the query.
    /// </summary>
    private string BuildLink(bool essai)
    {
        string debut;
        if (!essai && nomTailscale != null)
        {
            debut = StringResources.GetString5346() + nomTailscale + StringResources.GetString846();
        }
        else
        {
            debut = $"{StringResources.GetString5348()}{PhoneBridge.Port}{StringResources.GetString846()}";
        }

        return debut + StringResources.GetString5349() + Uri.EscapeDataString(PhoneBridge.LoadSettings().Jeton);
    }

    /// <summary>
    /// Builds a medium error-correction code as PNG bytes at 8 pixels per module, then copies it
    /// into a new Bitmap. GDI+ needs the source stream to stay open for the life of an image read
    /// from it, and the copy lets the stream be disposed here.
    /// </summary>
    private static Bitmap CreateQrCode(string texte)
    {
        using var generateur = new QRCodeGenerator();
        using var donnees = generateur.CreateQrCode(texte,
                                                   QRCodeGenerator.ECCLevel.M,
                                                   false,
                                                   false,
                                                   QRCodeGenerator.EciMode.Default,
                                                   -1);
        using var flux = new MemoryStream(new PngByteQRCode(donnees).GetGraphic(8, true));
        using var image = Image.FromStream(flux);
        return new Bitmap(image);
    }

    private void CopyLink()
    {
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            // That case is ignored, and the address label then keeps showing the address.
            Clipboard.SetText(BuildLink(false));
            adresse.Text = Translator.Translate(StringResources.GetString5350());
        }
        catch (ExternalException)
        {
        }
    }

    /// <summary>
    /// Asks first, because a new token stops any phone still holding the old link. Re-applying the
    /// current step rebuilds the QR code and pairing code with the new token.
    /// </summary>
    private void RegenerateCode()
    {
        if (MessageDialog.Ask(this,
                              Translator.Translate(StringResources.GetString5351()),
                              Text,
                              MessageBoxButtons.YesNo,
                              MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        PhoneBridge.RegenerateToken();
        ShowStep(etape);
    }

    private async void OnToggleClick(object aa, EventArgs ab)
    {
        await ToggleAsync();
    }

    /// <summary>
    /// Opens the pending link first and then runs the step's action. In Connecter both may be
    /// present, and ConnectAsync then returns at once because the link was already opened.
    /// </summary>
    private async void OnActionClick(object aa, EventArgs ab)
    {
        var lien = lienAction;
        if (lien != null)
        {
            OpenUri(lien);
        }

        var suite = action;
        if (suite != null)
        {
            await suite();
        }
    }

    private void OnCopyClick(object aa, EventArgs ab)
    {
        CopyLink();
    }

    private void OnTryClick(object aa, EventArgs ab)
    {
        OpenUri(BuildLink(true));
    }

    private void OnNewCodeClick(object aa, EventArgs ab)
    {
        RegenerateCode();
    }

    private async void OnRetryTick(object aa, EventArgs ab)
    {
        await PrepareAsync(true);
    }

    private void OnCodeTick(object aa, EventArgs ab)
    {
        RefreshCode();
    }

    /// <summary>Ouvre une adresse web ou un programme comme un lien, par le shell du compte.</summary>
    private static void OpenUri(string uri)
    {
        try
        {
            var startInfo = new ProcessStartInfo(uri)
            {
                UseShellExecute = true
            };
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Runs without a window. It checks readiness up to 18 times, 10 s apart (about three minutes),
    /// while the bridge stays on, and writes a log entry if it never becomes ready. It then enters
    /// an endless two-minute loop, entered only once per process, whose IsReadyAsync calls re-run
    /// the port command whenever no peer is seen.
    /// </summary>
    public static async Task MonitorAsync()
    {
        if (FindTailscale() == null)
        {
            return;
        }

        var flag = false;
        for (var i = 0; i < 18 && PhoneBridge.Allume; i++)
        {
            flag = await IsReadyAsync();
            if (flag)
            {
                break;
            }

            await Task.Delay(TimeSpan.FromSeconds(10));
        }

        if (!flag && PhoneBridge.Allume)
        {
            ErrorLog.WriteLog(StringResources.GetString9923(), StringResources.GetString9924(), StringResources.GetString9925());
        }

        if (MainForm2.surveille)
        {
            return;
        }

        MainForm2.surveille = true;
        while (true)
        {
            await Task.Delay(TimeSpan.FromMinutes(2));
            if (!PhoneBridge.Allume)
            {
                continue;
            }

            await IsReadyAsync();
        }
    }

    /// <summary>
    /// Ready means the status equals the resource ready value and a peer exists. When the peer is
    /// missing, the port command runs once more before a final peer check. The status wait gives up
    /// as soon as the bridge is switched off.
    /// </summary>
    private static async Task<bool> IsReadyAsync()
    {
        if ((await WaitForStatusAsync(() => !PhoneBridge.Allume)).Item1 != StringResources.GetString9911())
        {
            return false;
        }

        if (await HasPeerAsync())
        {
            return true;
        }

        await RunCommandAsync($"{StringResources.GetString9920()}{PhoneBridge.Port}", 25);
        return await HasPeerAsync();
    }

    /// <summary>
    /// The abandon callback lets callers stop the waits early, such as a closed window or a stopped
    /// bridge. When the tool cannot report its state, the resource file next to the binary is
    /// opened and the status is polled up to 12 times, 1.5 s apart (18 s).
    /// </summary>
    private static async Task<(string, string, string)> WaitForStatusAsync(Func<bool> abandon)
    {
        var sr = await GetStatusAsync();
        if (sr.Item1 == StringResources.GetString9926() || sr.Item1 == null)
        {
            var text = Path.GetDirectoryName(FindTailscale());
            if (text != null &&
                File.Exists(Path.Combine(text, StringResources.GetString9908())))
            {
                OpenUri(Path.Combine(text,
                                     StringResources.GetString9908()));
                for (var i = 0; i < 12; i++)
                {
                    if (sr.Item1 != StringResources.GetString9926() && sr.Item1 != null || abandon())
                    {
                        break;
                    }

                    await Task.Delay(1500);
                    sr = await GetStatusAsync();
                }
            }
        }

        // Only the resource state 9927 leads on to the recovery commands; any other state is
        // returned as it is.
        if (!(sr.Item1 == StringResources.GetString9927()) || abandon())
        {
            return sr;
        }

        var resultat = await RunCommandAsync(StringResources.GetString9928(), 25);
        if (resultat is not { Item1: 0 })
        {
            // When the first command fails, the first capture group of the last pattern match in
            // its output is placed between two resource strings and run as a second command.
            var matches = Regex.Matches(resultat?.Item2 ?? StringResources.GetString138(), StringResources.GetString9929());
            if (matches.Count > 0)
            {
                await RunCommandAsync(StringResources.GetString9930() +
                                      matches[matches.Count - 1].Groups[1].Value +
                                      StringResources.GetString9931(),
                                      25);
            }
        }

        // Up to six more status reads, 1 s apart, stopping at the ready value or on abandon. No
        // delay follows a read that is already ready.
        for (var j = 0; j < 6 && sr.Item1 != StringResources.GetString9911() && !abandon(); j++)
        {
            sr = await GetStatusAsync();
            if (sr.Item1 != StringResources.GetString9911())
            {
                await Task.Delay(1000);
            }
        }

        return sr;
    }

    private static string FindTailscale()
    {
        // The standard program folders are checked first, then each entry of the resource-named
        // environment variable. The lookup runs again on every call, so an install made while the
        // window is open is found on the next check.
        foreach (var dossier in new[]
                 {
                     Environment.SpecialFolder.ProgramFiles,
                     Environment.SpecialFolder.ProgramFilesX86
                 })
        {
            var chemin = Path.Combine(Environment.GetFolderPath(dossier),
                                      StringResources.GetString5352(),
                                      StringResources.GetString5353());
            if (File.Exists(chemin))
            {
                return chemin;
            }
        }

        foreach (var entree in (Environment.GetEnvironmentVariable(StringResources.GetString3087()) ??
                                StringResources.GetString138()).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Quotes around an entry are removed first. ArgumentException from a malformed
                // entry only skips that entry.
                var chemin = Path.Combine(entree.Trim('"'), StringResources.GetString5353());
                if (File.Exists(chemin))
                {
                    return chemin;
                }
            }
            catch (ArgumentException)
            {
            }
        }

        return null;
    }

    /// <summary>Passe l'état du tailnet au crible : (BackendState, Self.DNSName sans point final, AuthURL). Vide si le processus échoue.</summary>
    private static async Task<(string, string, string)> GetStatusAsync()
    {
        // A 10-second limit applies. A missing binary, a timeout (exit code -1) or a non-zero exit
        // all give the default tuple of three nulls, which callers treat as an unknown state.
        var nullable = await RunCommandAsync(StringResources.GetString9932(), 10);
        if (!nullable.HasValue || nullable.GetValueOrDefault().Item1 != 0)
        {
            return default;
        }

        var item = nullable.GetValueOrDefault().Item2;
        try
        {
            using var document = JsonDocument.Parse(item);
            var rootElement = document.RootElement;
            var str = rootElement.TryGetProperty(StringResources.GetString9933(), out var jsonElement)
                ? jsonElement.GetString()
                : null;
            var result = rootElement.TryGetProperty(StringResources.GetString9934(), out var jsonElement2)
                ? jsonElement2.GetString()
                : null;
            var item2 = (string)null;
            if (rootElement.TryGetProperty(StringResources.GetString9935(), out var jsonElement3) &&
                jsonElement3.TryGetProperty(StringResources.GetString9936(), out var jsonElement4))
            {
                var @string = jsonElement4.GetString();
                if (@string != null &&
                    @string.Length > 0)
                {
                    item2 = @string.TrimEnd('.');
                }
            }

            return (str, item2, result);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// True only when the resource-named property is a JSON object with at least one member whose
    /// value is literal true. A failed run or unparsable output gives false.
    /// </summary>
    private static async Task<bool> HasPeerAsync()
    {
        var nullable = await RunCommandAsync(StringResources.GetString9937(), 10);
        if (nullable is not { Item1: 0 } resultat)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(resultat.Item2);
            return document.RootElement.TryGetProperty(StringResources.GetString9938(), out var element) &&
                   element.ValueKind == JsonValueKind.Object &&
                   element.EnumerateObject().Any(propriete => propriete.Value.ValueKind == JsonValueKind.True);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Lance le binaire de Tailscale en silence et nous rend sa sortie. Null si il ne tourne pas.</summary>
    private static async Task<(int, string)?> RunCommandAsync(string arguments, int secondes)
    {
        var path = FindTailscale();
        if (path == null)
        {
            return null;
        }

        var process = new Process
        {
            StartInfo = new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            }
        };
        using var process2 = process;
        try
        {
            process2.Start();
        }
        catch (Win32Exception)
        {
            return null;
        }

        // Both streams are read before the wait begins. A child that fills one pipe buffer would
        // otherwise block, and the wait would only end at the timeout.
        var output = process2.StandardOutput.ReadToEndAsync();
        var error = process2.StandardError.ReadToEndAsync();
        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(secondes));
        var outcome = 0;
        try
        {
            await process2.WaitForExitAsync(cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            outcome = 1;
        }

        if (outcome == 1)
        {
            try
            {
                // Kill(true) ends the whole process tree. InvalidOperationException means the
                // process exited between the timeout and the kill, which is ignored.
                process2.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }

            var left = await output;
            var glauque = await error;
            return new(-1, left + glauque);
        }

        outcome = process2.ExitCode;
        var left2 = await output;
        var glauque2 = await error;
        return new(outcome, left2 + glauque2);
    }
}
