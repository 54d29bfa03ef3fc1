/*
 * Shows a modal dialog with one block per storage provider in AccountService.Fournisseurs, listing
 * its accounts, their state, verification results and the actions for each. RafraîchirAccueil
 * throws away and rebuilds every block each time, using BuildProviderStatuses together with the
 * form's own state: enCours, verification, problemes and details. Connecting, verifying and
 * removing are async void handlers. Each claims the single enCours slot and refreshes so that
 * other actions are disabled. It then awaits AccountService, stores an error in problemes or a
 * report in the static Verifications, releases the slot and refreshes again if the form is still
 * alive. Closing the form sets fermee and cancels any running connection.
 */
using System.Text.Json;
using Animation;
using App.Planning;
using ClaudeRunner;
using Cloud.Providers;
using IdeaBoard2;
using Resources;
using static App.Planning.Palette2;
using W = System.Windows.Forms;

using System.Drawing;

namespace Dashboard;

/// <summary>
/// Fenêtre de connexion des comptes de stockage en ligne : un bloc par fournisseur, avec
/// ses comptes, leur état, la vérification d'accès et l'import d'identifiants.
/// </summary>
internal sealed class ConnectionForm : W.Form
{
    /// <summary>
    /// The captions are properties, so every read translates the string again.
    /// BuildProviderStatuses also puts these same strings into the SyncStatus lists.
    /// </summary>
    internal static string BoutonConnecter => Translator.Translate(StringResources.MT());
    internal static string BoutonDeconnecter => Translator.Translate(StringResources.mE());
    internal static string BoutonReconnecter => Translator.Translate(StringResources.aiF());
    internal static string BoutonImporter => Translator.Translate(StringResources.aif());
    internal static string LienAide => Translator.Translate(StringResources.aiG());
    internal static string LienVerifier => Translator.Translate(StringResources.aig());
    internal static string LienConfidentialite => Translator.Translate(StringResources.aiH());

    /// <summary>
    /// Content width: the client area is Largeur + 48 wide, and labels wrap at Largeur - 40 (540)
    /// by default.
    /// </summary>
    private const int Largeur = 580;

    /// <summary>
    /// Wrap width for detail labels in the middle column of a provider block, which is 300 wide.
    /// </summary>
    private const int LargeurDetail = 290;

    /// <summary>
    /// Dernier résultat de vérification de chaque compte, par identifiant de compte.
    /// </summary>
    internal static readonly Dictionary<string, ProviderReport> Verifications = [];

    /// <summary>
    /// Colour for the in-progress messages during connection or verification.
    /// </summary>
    private static readonly Color Bleuclair = Color.FromArgb(120, 170, 255);

    /// <summary>
    /// Colour of the state line for an account in the Connecte state.
    /// </summary>
    private static readonly Color Vert = Color.FromArgb(95, 208, 104);

    private static readonly Color Lisible = Color.FromArgb(205, 208, 214);

    /// <summary>
    /// Scrolling column for the page. RafraîchirAccueil disposes and recreates all of its children
    /// on every refresh.
    /// </summary>
    private readonly W.FlowLayoutPanel contenu;

    /// <summary>
    /// Annulée par le bouton Annuler ou par la fermeture pendant une connexion.
    /// </summary>
    private CancellationTokenSource? connexion;

    /// <summary>
    /// Fournisseur dont une opération est en cours : aucune autre ne démarre avant sa fin.
    /// </summary>
    private string? enCours;

    /// <summary>
    /// Dernier message d'erreur par fournisseur.
    /// </summary>
    private readonly Dictionary<string, string> problemes = [];

    /// <summary>
    /// Fournisseurs dont les options avancées sont dépliées.
    /// </summary>
    private readonly HashSet<string> details = [];

    /// <summary>
    /// Compte en cours de vérification.
    /// </summary>
    private string? verification;

    /// <summary>
    /// Vrai dès que la fermeture de la fenêtre est demandée.
    /// </summary>
    private bool fermee;

    /// <summary>
    /// ShowDialog blocks until the dialog closes, then the using disposes the form. This is why the
    /// async handlers check IsDisposed after their awaits.
    /// </summary>
    public static void Open(W.IWin32Window propriétaire)
    {
        using ConnectionForm écran = new();
        écran.ShowDialog(propriétaire);
    }

    /// <summary>
    /// Builds a fresh description of every provider from AccountService on each call. It sets the
    /// state text, the button captions, the advanced items and the summary lines for verified
    /// accounts.
    /// </summary>
    internal static List<SyncStatus> BuildProviderStatuses()
    {
        List<SyncStatus> statuts = [];
        foreach (var fournisseur in AccountService.Fournisseurs)
        {
            // An unavailable provider is marked Bientot and gets an empty account list, without
            // asking AccountService for its accounts.
            var statut = new SyncStatus
            {
                Fournisseur = fournisseur,
                Bientot = !fournisseur.Disponible,
                Comptes = fournisseur.Disponible
                    ? AccountService.GetAccounts(fournisseur.ProviderId)
                    : new List<ProviderAccount>()
            };

            // Three cases: the provider is not available yet, it is available but has no account,
            // or it has accounts.
            if (statut.Bientot)
            {
                statut.Etat = Translator.Translate(StringResources.aih());
            }
            else if (statut.Comptes.Count == 0)
            {
                statut.Boutons.Add(BoutonConnecter);
                statut.Autorisation = fournisseur.Autorisation;
                // When the provider reports something missing, that text becomes the state and
                // Pret is set to false. The import button and help link go into Avance, which
                // makes LaLigneFournisseur show the advanced-options toggle.
                if (fournisseur.Manque is { } manque)
                {
                    statut.Manque = manque;
                    statut.Etat = manque;
                    statut.Pret = false;
                    statut.Avance.AddRange([BoutonImporter, LienAide]);
                }
                else
                {
                    statut.Etat = AccountService.DescribeState(null);
                }
            }
            else
            {
                // Example: one connected account and one with an expired token give Boutons =
                // Deconnecter, Reconnecter, Deconnecter, in account order.
                foreach (var compte in statut.Comptes)
                {
                    if (AccountService.GetConnectionState(compte) != ConnectionState.Connecte)
                        statut.Boutons.Add(BoutonReconnecter);
                    statut.Boutons.Add(BoutonDeconnecter);
                    // Summary lines are added only for connected accounts that already have a
                    // stored report, and only the text of each line is kept.
                    if (AccountService.GetConnectionState(compte) == ConnectionState.Connecte
                        && Verifications.TryGetValue(compte.AccountId, out var verdict))
                    {
                        statut.Preuves.AddRange(AccountService.BuildSummaryLines(verdict).Select(l => l.Item1));
                    }
                }
            }

            statuts.Add(statut);
        }
        return statuts;
    }

    /// <summary>
    /// Builds the fixed parts once: the window settings, the scrolling content panel and the bottom
    /// bar with its close button. Only contenu is rebuilt afterwards.
    /// </summary>
    public ConnectionForm()
    {
        Text = Translator.Translate(StringResources.aiI());
        Icon = Icone;
        BackColor = Fond;
        ForeColor = Texte;
        Font = new Font(StringResources.GetString162(), 10);
        FormBorderStyle = W.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = W.FormStartPosition.CenterParent;
        AutoScaleMode = W.AutoScaleMode.Dpi;
        // Gives 628 × 520 client pixels, scaled by DPI through AutoScaleMode.
        ClientSize = new Size(Largeur + 48, 520);

        contenu = new W.FlowLayoutPanel
        {
            Dock = W.DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = W.FlowDirection.TopDown,
            WrapContents = false,
            Padding = new W.Padding(22, 18, 10, 6),
            BackColor = Fond
        };

        // The bottom-bar close button. It is also set as CancelButton below, so Escape closes the
        // dialog.
        var bouton = Palette2.CreateBarButton(Translator.Translate(StringResources.GetString246()), 120, Quitter);
        var barre = new W.FlowLayoutPanel
        {
            Dock = W.DockStyle.Bottom,
            Height = 58,
            FlowDirection = W.FlowDirection.RightToLeft,
            Padding = new W.Padding(22, 10, 22, 12),
            BackColor = Barre
        };
        Accentuer(bouton);
        bouton.Margin = W.Padding.Empty;
        barre.Controls.Add(bouton);
        // WinForms docks controls starting from the back of the z-order. BringToFront on contenu
        // makes the bottom bar dock first, so the Fill panel only takes the space left above it.
        Controls.Add(contenu);
        Controls.Add(barre);
        contenu.BringToFront();
        CancelButton = bouton;
        // fermee is set before the cancel. This lets the filter in VerifierCompte see the close
        // and let the cancellation propagate instead of storing a cancelled report.
        FormClosing += (_, _) =>
        {
            fermee = true;
            connexion?.Cancel();
        };
        // First fill of the content panel. Every later change goes through the same rebuild.
        RafraîchirAccueil();
    }

    private void Quitter(object? sender, EventArgs e) => Close();

    // --- Construction détaillée ---
    private static void Accentuer(W.Button bouton)
    {
        bouton.BackColor = Bleu;
        bouton.FlatAppearance.BorderColor = Bleu;
        bouton.ForeColor = Color.White;
    }

    /// <summary>
    /// AutoSize with MaximumSize height 0 makes the label wrap at largeur and grow in height.
    /// UseMnemonic false keeps ampersands in the text as literal characters. gras picks one of two
    /// resource font names.
    /// </summary>
    private W.Label Titre(string texte, Color couleur, float taille = 9.5f, bool gras = false,
        int largeur = Largeur - 40) => new()
        {
            Text = texte,
            AutoSize = true,
            MaximumSize = new Size(largeur, 0),
            ForeColor = couleur,
            Margin = new W.Padding(0, 0, 0, 3),
            Font = new Font(gras
                ? StringResources.GetString164()
                : StringResources.GetString162(), taille),
            UseMnemonic = false,
        };

    /// <summary>
    /// The button is created with width 0, and AutoSize then fits it to the text. standard gives it
    /// the highlighted style.
    /// </summary>
    private W.Button Bouton(string texte, EventHandler clic, bool standard = false)
    {
        var bouton = Palette2.CreateBarButton(texte, 0, clic);
        bouton.AutoSize = true;
        bouton.Height = 30;
        bouton.Padding = new W.Padding(8, 0, 8, 0);
        bouton.Margin = new W.Padding(6, 0, 0, 4);
        if (standard) Accentuer(bouton);
        return bouton;
    }

    /// <summary>
    /// A clickable label in the normal Titre style with a hand cursor. Clicking it simply calls
    /// clic.
    /// </summary>
    private W.Label Lien(string texte, Action clic)
    {
        var lien = Titre(texte, Color.FromArgb(120, 170, 255), taille: 9);
        lien.Cursor = W.Cursors.Hand;
        lien.Click += (_, _) => clic();
        return lien;
    }

    /// <summary>
    /// Rebuilds the whole page: heading, subtitle, intro text, privacy link, then one block per
    /// provider. Every handler calls it after changing state so that buttons are enabled or
    /// disabled consistently.
    /// </summary>
    private void RafraîchirAccueil()
    {
        contenu.SuspendLayout();
        // The children are copied with ToList first, because disposing a child control removes it
        // from the collection being enumerated.
        foreach (var vieil in contenu.Controls.Cast<W.Control>().ToList()) vieil.Dispose();

        contenu.Controls.Clear();
        contenu.Controls.Add(Titre(Translator.Translate(StringResources.aii()), Color.White, 15, gras: true));
        var sousTitre = Titre(Translator.Translate(StringResources.aiJ()), TexteDiscret);
        sousTitre.Margin = new W.Padding(0, 0, 0, 6);
        contenu.Controls.Add(sousTitre);
        contenu.Controls.Add(Titre(Translator.Translate(StringResources.aij()), Lisible));
        var confidentialité = Lien(LienConfidentialite, () => LicenseGate.OpenInBrowser(StringResources.boi()));
        confidentialité.Margin = new W.Padding(0, 0, 0, 14);
        contenu.Controls.Add(confidentialité);

        foreach (var f in BuildProviderStatuses())
            contenu.Controls.Add(LaLigneFournisseur(f));
        contenu.ResumeLayout();
    }

    /// <summary>
    /// Builds one provider block as a three-column table: logo (50), name and details (300),
    /// actions (190). The content depends on whether the provider is unavailable, has no account,
    /// or has accounts, and on the operation in progress.
    /// </summary>
    private W.Control LaLigneFournisseur(SyncStatus f)
    {
        var fournisseur = f.Fournisseur;
        // Unavailable providers get a grey accent instead of the provider's colour.
        var bloc = new AccentPanel
        {
            Teinte = f.Bientot ? Gris : fournisseur.Couleur,
            Padding = new W.Padding(22, 12, 14, 10)
        };
        var contenu = new W.TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = W.AutoSizeMode.GrowAndShrink,
            ColumnCount = 3,
            Margin = W.Padding.Empty,
            BackColor = bloc.BackColor
        };
        contenu.ColumnStyles.Add(new W.ColumnStyle(W.SizeType.Absolute, 50));
        contenu.ColumnStyles.Add(new W.ColumnStyle(W.SizeType.Absolute, 300));
        contenu.ColumnStyles.Add(new W.ColumnStyle(W.SizeType.Absolute, 190));

        // Col. 0 - logo.
        var pictogramme = new DimmablePanel(fournisseur, f.Bientot)
        {
            Size = new Size(38, 38),
            Margin = new W.Padding(0, 2, 10, 0)
        };
        contenu.Controls.Add(pictogramme, 0, 0);
        var nomEtPicto = new W.FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = W.FlowDirection.TopDown,
            WrapContents = false,
            Margin = W.Padding.Empty,
            BackColor = bloc.BackColor
        };
        var ligneNom = new W.FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = W.FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = W.Padding.Empty,
            BackColor = bloc.BackColor
        };
        ligneNom.Controls.Add(Titre(fournisseur.ProviderName, f.Bientot ? TexteDiscret : Color.White,
            12, gras: true));
        if (f.Bientot)
        {
            ligneNom.Controls.Add(new PillLabel
            {
                Margin = new W.Padding(6, 5, 0, 0)
            });
        }
        nomEtPicto.Controls.Add(ligneNom);

        // Col. 2 - boutons d'action.
        var actions = new W.FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = W.FlowDirection.TopDown,
            WrapContents = false,
            Margin = W.Padding.Empty,
            BackColor = bloc.BackColor,
            Anchor = W.AnchorStyles.Top | W.AnchorStyles.Right
        };

        // Any operation on any provider sets travail, which disables the actions in every block,
        // not just the busy one.
        var travail = enCours != null;

        if (f.Bientot)
        {
            nomEtPicto.Controls.Add(Titre(Translator.Translate(StringResources.aiK()), TexteDiscret, 9,
                largeur: LargeurDetail));
        }
        else if (f.Comptes.Count == 0)
        {
            nomEtPicto.Controls.Add(Titre(StringResources.aIT() + f.Etat,
                f.Pret ? TexteDiscret : Orange, 9, largeur: LargeurDetail));

            // Only the provider holding the slot shows the progress line and a cancel button in
            // place of Connect. That button cancels connexion, if one exists.
            if (enCours == fournisseur.ProviderId)
            {
                nomEtPicto.Controls.Add(Titre(Translator.Translate(StringResources.aik()), Bleuclair, 9,
                    largeur: LargeurDetail));
                actions.Controls.Add(Bouton(Translator.Translate(StringResources.GetString210()), (_, _) => connexion?.Cancel()));
            }
            else
            {
                var connecter = Bouton(BoutonConnecter, (_, _) => ConnecterManuellement(fournisseur), standard: true);
                // Connect is enabled only when the provider is ready and no operation is running.
                connecter.Enabled = f.Pret && !travail;
                actions.Controls.Add(connecter);
            }

            if (f.Pret)
            {
                if (f.Autorisation is { } autorisation)
                {
                    nomEtPicto.Controls.Add(Titre(autorisation, Lisible, 9, largeur: LargeurDetail));
                }
            }

            if (f.Avance.Count > 0)
            {
                var afficherDetails = details.Contains(fournisseur.ProviderId);
                nomEtPicto.Controls.Add(Lien(Translator.Translate(StringResources.aiL()) + (afficherDetails
                    ? StringResources.ME()
                    : StringResources.Me()), () =>
                {
                    // Remove returns false when the id is absent, so this line toggles the
                    // provider in details. The full rebuild then shows or hides the advanced part.
                    if (!details.Remove(fournisseur.ProviderId)) details.Add(fournisseur.ProviderId);
                    RafraîchirAccueil();
                }));

                if (afficherDetails)
                {
                    nomEtPicto.Controls.Add(Titre(Translator.Translate(StringResources.ail()), Lisible, 9,
                        largeur: LargeurDetail));
                    var importer = Bouton(BoutonImporter, (_, _) => ImporterSession(fournisseur));
                    importer.Margin = new W.Padding(0, 2, 0, 4);
                    importer.Enabled = !travail;
                    nomEtPicto.Controls.Add(importer);
                    // The help link opens an information box containing AideClient.
                    nomEtPicto.Controls.Add(Lien(LienAide, () => MessageDialog.Ask(this,
                        AideClient, StringResources.wq(), W.MessageBoxButtons.OK,
                        W.MessageBoxIcon.Information)));
                }
            }
        }
        else
        {
            foreach (var compte in f.Comptes)
            {
                var etat = AccountService.GetConnectionState(compte);
                // Expired token is orange, connected is green, and every other state is red.
                var couleur = etat switch
                {
                    ConnectionState.JetonExpire => Orange,
                    ConnectionState.Connecte => Vert,
                    _ => Rouge
                };
                nomEtPicto.Controls.Add(Titre(StringResources.aIT() + AccountService.DescribeState(compte), couleur, 9,
                    largeur: LargeurDetail));

                // While this account is being verified, a progress line replaces both its results
                // and the verify link.
                if (verification == compte.AccountId)
                {
                    nomEtPicto.Controls.Add(Titre(Translator.Translate(StringResources.aiM()), Bleuclair, 9,
                        largeur: LargeurDetail));
                }
                else if (etat == ConnectionState.Connecte && Verifications.TryGetValue(compte.AccountId, out var verdict))
                {
                    foreach ((var texte, var ok) in AccountService.BuildSummaryLines(verdict))
                    {
                        nomEtPicto.Controls.Add(Titre(texte, ok ? Lisible : Rouge, 9,
                            largeur: LargeurDetail));
                    }
                }
                else if (etat == ConnectionState.Connecte && !travail)
                {
                    nomEtPicto.Controls.Add(Lien(LienVerifier, () => Vérifier(fournisseur, compte)));
                }

                // Reconnect is offered only when the account is not connected. Disconnect is
                // always added, one pair per account, in the actions column.
                if (etat != ConnectionState.Connecte)
                {
                    var reconnecter = Bouton(BoutonReconnecter,
                        (_, _) => ConnecterManuellement(fournisseur), standard: true);
                    reconnecter.Enabled = !travail;
                    actions.Controls.Add(reconnecter);
                }
                var retirer = Bouton(BoutonDeconnecter,
                    (_, _) => Retirer(compte));
                retirer.Enabled = !travail;
                actions.Controls.Add(retirer);
            }

            // Connection progress is shown when this provider holds the slot and no verification
            // is running. A connect followed by a verification shows the verification line
            // instead.
            if (enCours == fournisseur.ProviderId && verification == null)
            {
                nomEtPicto.Controls.Add(Titre(Translator.Translate(StringResources.aik()), Bleuclair, 9,
                    largeur: LargeurDetail));
                actions.Controls.Add(Bouton(Translator.Translate(StringResources.GetString210()), (_, _) => connexion?.Cancel()));
            }
            else if (!travail)
            {
                // While idle, a provider with accounts gets a link to add one more through the
                // same connection flow.
                nomEtPicto.Controls.Add(Lien(StringResources.aim() + Translator.Translate(StringResources.aiN()),
                    () => ConnecterManuellement(fournisseur)));
            }
        }

        // The provider's last error, if any, is shown under every variant of the block.
        if (problemes.TryGetValue(fournisseur.ProviderId, out var pb))
            nomEtPicto.Controls.Add(Titre(pb, Rouge, 9, largeur: LargeurDetail));

        contenu.Controls.Add(nomEtPicto, 1, 0);
        contenu.Controls.Add(actions, 2, 0);
        bloc.Controls.Add(contenu);
        return bloc;
    }

    // --- Connexion ---
    private async void ConnecterManuellement(CloudProvider fournisseur)
    {
        // Only one operation may run at a time. A second click while busy is ignored.
        if (enCours != null) return;
        problemes.Remove(fournisseur.ProviderId);
        // The token is created before the refresh so that the cancel button drawn by
        // RafraîchirAccueil has something to cancel.
        connexion = new CancellationTokenSource();
        enCours = fournisseur.ProviderId;
        RafraîchirAccueil();
        try
        {
            var compte = await AccountService.AddAccountAsync(fournisseur, connexion.Token);
            // Brings the dialog back to the foreground once AddAccountAsync returns.
            if (!IsDisposed) Activate();

            // If the form was closed and disposed during the wait, the method stops before
            // verifying. The finally block still releases the slot and the token.
            if (IsDisposed) return;
            // Uses the same token, so the cancel button or closing the form also stops the
            // verification. When closing, VerifierCompte lets the cancellation through to the
            // catch here.
            await VerifierCompte(fournisseur, compte, connexion.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (ProviderException exception)
        {
            problemes[fournisseur.ProviderId] = exception.Message;
        }
        catch (Exception exception) when (
            exception is IOException or System.Net.Http.HttpRequestException
                or System.Net.Sockets.SocketException or JsonException)
        {
            // Network, file and JSON failures are logged with the real message, but the user sees
            // a generic translated message.
            AccountService.Log(fournisseur.ProviderName + StringResources.boJ(), exception.Message, null);
            problemes[fournisseur.ProviderId] = Translator.Translate(StringResources.boj());
        }
        finally
        {
            // The slot and the token are always released, whatever the outcome, so the next action
            // can start.
            enCours = null;
            connexion.Dispose();
            connexion = null;
        }

        // After a close, the disposed form is not touched again.
        if (!IsDisposed) RafraîchirAccueil();
    }

    // --- Vérification d'un compte ---
    private async void Vérifier(CloudProvider fournisseur, ProviderAccount compte)
    {
        // Same single-slot rule as the connect flow.
        if (enCours != null) return;
        enCours = fournisseur.ProviderId;
        problemes.Remove(fournisseur.ProviderId);
        // Only the slot, refresh and cancellation are guarded here; other exception types not
        // caught by VerifierCompte escape this async void method.
        try
        {
            // The only cancellation here is this 60-second timeout. Closing the form does not
            // cancel it.
            using var annulation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await VerifierCompte(fournisseur, compte, annulation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            enCours = null;
        }

        if (!IsDisposed) RafraîchirAccueil();
    }

    /// <summary>
    /// Marks the account as being verified, refreshes to show progress, then stores a
    /// ProviderReport in Verifications for success, provider error, cancellation while open, or
    /// network error. The caller does the final refresh.
    /// </summary>
    private async Task VerifierCompte(CloudProvider fournisseur, ProviderAccount compte,
        CancellationToken annulation)
    {
        verification = compte.AccountId;
        RafraîchirAccueil();
        try
        {
            // Uses the latest stored copy of the account when AccountService finds one, otherwise
            // the object it was given.
            var service = fournisseur.OpenSession(AccountService.FindAccount(compte.AccountId) ?? compte);
            Verifications[compte.AccountId] = await AccountService.ScanWorkspaceAsync(service, annulation);
        }
        catch (ProviderException exception)
        {
            // A provider error is stored as a report carrying its message, so the block shows it
            // in red in place of results.
            Verifications[compte.AccountId] = new ProviderReport { Probleme = exception.Message };
        }
        catch (OperationCanceledException) when (!fermee)
        {
            // A timeout or the cancel button while the form is open stores a cancelled report.
            // During a close the filter is false and the exception goes to the caller.
            Verifications[compte.AccountId] = new ProviderReport
            {
                Probleme = Translator.Translate(StringResources.boK())
            };
        }
        catch (Exception exception) when (
            exception is IOException or System.Net.Http.HttpRequestException or JsonException)
        {
            AccountService.Log(fournisseur.ProviderName + StringResources.bok(), exception.Message, null);
            Verifications[compte.AccountId] = new ProviderReport
            {
                Probleme = Translator.Translate(StringResources.boL())
            };
        }
        finally
        {
            // Cleared in finally so that the caller's refresh no longer shows the progress line.
            verification = null;
        }
    }

    // --- Importer une session déjà ouverte ---
    private void ImporterSession(CloudProvider fournisseur)
    {
        using var fenêtre = new W.OpenFileDialog
        {
            Title = Translator.Translate(StringResources.ain()),
            Filter = Translator.Translate(StringResources.aiO()) + StringResources.aio()
        };
        var personnel = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Starts in a folder under the user profile when that folder exists, otherwise in a
        // fallback location from the resources.
        fenêtre.InitialDirectory = Directory.Exists(Path.Combine(personnel, StringResources.aiP()))
            ? Path.Combine(personnel, StringResources.aiP())
            : StringResources.GetString138();
        if (fenêtre.ShowDialog(this) != W.DialogResult.OK)
            return;

        string texte;
        try
        {
            // Reads the whole file as text. IO and access errors become a warning box and return.
            texte = File.ReadAllText(fenêtre.FileName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageDialog.Ask(this, Translator.Translate(StringResources.aip()), fournisseur.ProviderName,
                W.MessageBoxButtons.OK, W.MessageBoxIcon.Warning);
            return;
        }

        // A null result means parsing failed. The out message is shown, or the fallback resource
        // text when none is given.
        var jeton = GoogleDriveProvider.ParseCredentials(texte, out var curseur);
        if (jeton is null)
        {
            MessageDialog.Ask(this, curseur ?? StringResources.GetString138(), fournisseur.ProviderName,
                W.MessageBoxButtons.OK, W.MessageBoxIcon.Warning);
            return;
        }
        // Stores both parsed parts for the provider, then logs the import.
        AccountStore.SetCredentials(fournisseur.ProviderId, jeton.Value.Item1, jeton.Value.Item2);
        AccountService.Log(fournisseur.ProviderName + StringResources.aiQ(), null, null);
        // Collapses the advanced options, then rebuilds the page with the stored credentials.
        details.Remove(fournisseur.ProviderId);
        RafraîchirAccueil();
    }

    internal static string AideClient => Translator.Translate(StringResources.aiq());

    /// <summary>
    /// Removes an account with a 15-second timeout, using the same single slot, keyed here by
    /// compte.Fournisseur.
    /// </summary>
    private async void Retirer(ProviderAccount compte)
    {
        if (enCours != null) return;
        enCours = compte.Fournisseur;
        RafraîchirAccueil();
        try
        {
            using var annulation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await AccountService.RemoveAccountAsync(compte, annulation.Token);
            // The stored report is dropped only after a successful removal. On failure the old
            // result stays.
            Verifications.Remove(compte.AccountId);
        }
        catch (OperationCanceledException)
        {
        }
        catch (ProviderException exception)
        {
            problemes[compte.Fournisseur] = exception.Message;
        }
        catch (Exception exception) when (
            exception is IOException or System.Net.Http.HttpRequestException
                or System.Net.Sockets.SocketException or JsonException)
        {
            // Network, file and JSON failures show a generic translated message. Unlike the
            // connect flow, nothing is logged here.
            problemes[compte.Fournisseur] = Translator.Translate(StringResources.boj());
        }
        finally
        {
            // The slot is released in finally. The refresh below runs only if the form still
            // exists.
            enCours = null;
        }

        if (!IsDisposed) RafraîchirAccueil();
    }
}
