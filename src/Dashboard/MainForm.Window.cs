/*
 * Handles the main window's behaviour outside its page content: quota cards, the status text and
 * the tray icon, the auto-start registry entry, layout throttling while the window is dragged,
 * window-message handling, the update prompt and restart, the release-notes button, and the steps
 * of the guided tours. Window messages in WndProc feed FreezeMonitor with dragging, minimized and
 * background states, and OnLayout reads that state to postpone layouts. PromptUpdate,
 * RestartApplication and the quit message all end in Quit, which sets the quit flag before
 * closing. The tray icon is redrawn only when its cache key changes, and the previous Icon is
 * disposed once the new one is in place.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using AiSelection;
using Animation;
using App.Planning;
using App.Planning2;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    // ----- Quotas -----

    private void RefreshQuotaPanels()
    {
        // For each quota panel, the Claude panel pair is shown or hidden, and one QuotaCard is
        // kept per provider other than Claude. Cards are reused by position and only the surplus
        // is removed.
        var selection = QuotaService.ListProviders(config, projets);
        var autres = selection
            .Where(fournisseur => fournisseur != AiProvider.Claude)
            .ToList();

        // Claude stays visible when it is selected, and also when no other provider is listed, so
        // the area is never left empty.
        var claudeVisible = autres.Count is 0 || selection.Contains(AiProvider.Claude);
        foreach (var (panneau, second, _) in quotas)
        {
            if (panneau.Parent is not FlowLayoutPanel flux)
            {
                continue;
            }

            if (panneau.Visible != claudeVisible)
            {
                // The main panel and its companion are always shown or hidden together.
                panneau.Visible = second.Visible = claudeVisible;
            }

            // The list is captured before surplus cards are removed. The loop below only reads
            // indexes below autres.Count, so it never reaches a removed card.
            var secondaires = flux.Controls.OfType<QuotaCard>().ToList();
            foreach (var excedent in secondaires.Skip(autres.Count))
            {
                flux.Controls.Remove(excedent);
                excedent.Dispose();
            }

            // A break after the companion panel is needed only when provider cards follow it on
            // their own rows.
            flux.SetFlowBreak(second, autres.Count > 0);

            for (var index = 0; index < autres.Count; index++)
            {
                var jauge = index < secondaires.Count ? secondaires[index] : null;
                if (jauge is null)
                {
                    // A new card spans both panels and the gap between them. For example, panels
                    // 200 wide with a right margin of 8 give 408.
                    jauge = new QuotaCard(panneau.Width * 2 + panneau.Margin.Right)
                    {
                        Margin = new Padding(0, 8, 0, 0),
                    };
                    flux.Controls.Add(jauge);
                    // Each card ends its own row, so any later cards stack beneath it.
                    flux.SetFlowBreak(jauge, true);
                }

                jauge.SetQuota(QuotaService.GetQuotaMerged(config, autres[index]), config);
            }
        }
    }

    // ----- État courant (pied de page, détail dans le titre de l'icône) -----

    private string BuildStatusText()
    {
        // A refresh in progress or a recorded error replaces the whole text. Otherwise the parts
        // built below are joined with a separator.
        if (actualisationEnCours) return StringResources.GetString4823();
        if (derniereErreur is not null) return StringResources.GetString4824() + derniereErreur;

        var morceaux = new List<string>();

        // For a disconnected account, the message names the account only when a measurement exists
        // and the config keeps the account. Otherwise a generic message is used.
        if (compte is { Connecte: false })
            morceaux.Add(etat.Derniere is not null && config.ConserverCompte
                ? StringResources.GetString4826() + etat.Compte + StringResources.GetString4827()
                : StringResources.GetString4825());

        var mesure = etat.Derniere;
        if (mesure is not null)
        {
            // Shows when the last measurement was taken and how long ago, relative to the current
            // local time.
            morceaux.Add($"{StringResources.GetString4828()}{TextFormatter.Format(mesure.Timestamp)}{StringResources.GetString4829()}{TextFormatter.Format(DateTimeOffset.Now - mesure.Timestamp)}{StringResources.GetString1096()}");
            if (mesure.Bloque) morceaux.Add(StringResources.GetString4830());
        }
        else morceaux.Add(StringResources.GetString4831());

        // Only one closing part is added, checked in this order: inactive, then a limit window
        // with its reset time, then a five-hour window that is not active.
        if (!etat.Actif) morceaux.Add(StringResources.GetString4832());
        else if (FindLimitWindow() is { } fenetreLimite) morceaux.Add(FormatResetText(fenetreLimite) + StringResources.GetString4833());
        else if (etat.Derniere?.CinqHeures is not { Active: true }) morceaux.Add(StringResources.GetString4834());
        return string.Join(StringResources.GetString242(), morceaux);
    }

    private void UpdateTrayIcon()
    {
        // The badge colour uses the five-hour percentage, or 0 when that window is inactive, and
        // turns grey when monitoring is inactive.
        var cinqHeures = etat.Derniere?.CinqHeures;
        var pourcentage = cinqHeures is { Active: true } ? cinqHeures.Pourcentage : 0;
        var septJours = etat.Derniere?.SeptJours;
        var septain = septJours is { Active: true } ? $"{septJours.Pourcentage.ToString(StringResources.GetString236())}{StringResources.GetString383()}" : StringResources.GetString4835();
        var couleur = etat.Actif ? Palette2.ColorFor(pourcentage) : Palette2.Gris;
        var enCours = orchestrateur.NombreEnCours;

        // The taskbar busy state is updated on every call, before the cache check, so it follows
        // the task count even when the icon is unchanged.
        TaskbarProgress.SetBusy(this, enCours > 0);

        var separateur = StringResources.GetString296();
        // The key combines every input that affects the drawing. An identical key skips the GDI
        // work and the icon swap.
        var cle = $"{pourcentage.ToString(StringResources.GetString236())}{separateur}{septain}{separateur}{couleur.ToArgb()}{separateur}{enCours}";
        if (cle == cleIcone) return;
        cleIcone = cle;

        // Rendu à la taille des petites icônes du système.
        var taille = SystemInformation.SmallIconSize.Width;
        using var bitmap = new Bitmap(taille, taille);
        using (var dessin = Graphics.FromImage(bitmap))
        {
            dessin.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            dessin.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            using (var logo = new Icon(Palette2.Icone, taille, taille))
            using (var image = logo.ToBitmap())
            {
                dessin.DrawImage(image, 0, 0, taille, taille);
            }

            // At 16 pixels, the badge is an 8-pixel circle at (7.5, 7.5), in the bottom-right
            // quadrant.
            var diametre = taille / 2f;
            var cercle = new RectangleF(taille - diametre - 0.5f, taille - diametre - 0.5f, diametre, diametre);
            using var remplissage = new SolidBrush(couleur);
            using var liseree = new Pen(Palette2.Fond, Math.Max(1f, taille / 16f));
            if (enCours > 0)
            {
                // While tasks run, the badge becomes a ring. At 16 pixels it is inflated by 1 and
                // moved up and left by about 1.78 pixels, over a background disc slightly larger
                // than the ring.
                var anneau = RectangleF.Inflate(cercle, taille / 16f, taille / 16f);
                anneau.Offset(-taille / 9f, -taille / 9f);
                using (var fond = new SolidBrush(Palette2.Fond))
                {
                    dessin.FillEllipse(fond, RectangleF.Inflate(anneau, taille / 24f, taille / 24f));
                }

                using var anneauBleu = new Pen(Palette2.Bleu, Math.Max(1.5f, taille / 9f))
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                };
                // The arc starts at -60 degrees and sweeps 290 degrees, leaving a 70-degree gap
                // that marks it as a progress ring.
                dessin.DrawArc(anneauBleu, anneau, -60, 290);
                // The coloured dot sits inside the ring. At 16 pixels it shrinks by about 2.29 on
                // each side, which gives a diameter of about 5.4.
                cercle = RectangleF.Inflate(anneau, -taille / 7f, -taille / 7f);
                dessin.FillEllipse(remplissage, cercle);
            }
            else
            {
                dessin.FillEllipse(remplissage, cercle);
                dessin.DrawEllipse(liseree, cercle);
            }
        }

        // GetHicon creates an unmanaged handle. The clone owns its own copy, so that handle can be
        // destroyed right away.
        var poignee = bitmap.GetHicon();
        var nouvelle = (Icon)System.Drawing.Icon.FromHandle(poignee).Clone();
        _ = DestroyIcon(poignee);

        // The new icon is assigned before the old one is disposed, so the tray never holds a
        // disposed icon.
        icone.Icon = nouvelle;
        iconeCourante?.Dispose();
        iconeCourante = nouvelle;

        var cinqAffiche = cinqHeures is { Active: true } ? $"{cinqHeures.Pourcentage.ToString(StringResources.GetString236())}{StringResources.GetString383()}" : StringResources.GetString4835();
        // 127 caractères au plus.
        icone.Text = TextFormatter.Truncate(StringResources.GetString4836() + cinqAffiche + StringResources.GetString4837() + septain + (enCours > 0 ? StringResources.GetString4838() + TextFormatter.Format(enCours, StringResources.GetString4099()) + StringResources.GetString4839() : StringResources.GetString138()), 127);
    }

    // ----- Démarrage à l'ouverture de session (registre utilisateur) -----

    private static bool IsAutoStartEnabled()
    {
        // Auto-start counts as enabled whenever the value exists, whatever its content.
        using var cle = Registry.CurrentUser.OpenSubKey(StringResources.GetString4840());
        return cle?.GetValue(StringResources.GetString4841()) is not null;
    }

    private static void SetAutoStart(bool activer)
    {
        // CreateSubKey opens the key, or creates it if missing. Disabling tolerates an absent
        // value, so repeated calls do not throw.
        using var cle = Registry.CurrentUser.CreateSubKey(StringResources.GetString4840());
        if (activer) cle.SetValue(StringResources.GetString4841(), StringResources.GetString196() + Environment.ProcessPath + StringResources.GetString4842());
        else cle.DeleteValue(StringResources.GetString4841(), throwOnMissingValue: false);
    }

    /// <summary>Remplace l'ancienne entrée de démarrage lorsqu'elle désigne le dossier de l'exécutable courant.</summary>
    private static void UpdateAutoStartPath()
    {
        using var cle = Registry.CurrentUser.OpenSubKey(StringResources.GetString4840(), writable: true);
        if (cle?.GetValue(StringResources.GetString4843()) is not string commande) return;

        // The first quote-delimited token is taken as the executable path. For example, a quoted
        // "dir\old.exe" followed by arguments yields dir\old.exe. An empty command yields the
        // fallback string.
        var executable = commande.Trim().Split('"', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? StringResources.GetString138();
        // Only an entry from the same folder is migrated. Entries that point elsewhere are left
        // untouched.
        if (!string.Equals(Path.GetDirectoryName(executable), Path.GetDirectoryName(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase)) return;

        cle.DeleteValue(StringResources.GetString4843(), throwOnMissingValue: false);
        cle.SetValue(StringResources.GetString4841(), StringResources.GetString196() + Environment.ProcessPath + StringResources.GetString4842());
    }

    protected override void OnResize(EventArgs proprietes)
    {
        // Remembers the last state before minimizing, normal or maximized, so ShowAndActivate can
        // restore it.
        if (WindowState != FormWindowState.Minimized)
            etatAvantReduction = WindowState;
        base.OnResize(proprietes);
    }

    protected override void OnLayout(LayoutEventArgs proprietes)
    {
        // While the window is moved or resized, layouts closer than 50 ms apart are postponed to a
        // single timer. For example, a layout at 1000 ms runs, one at 1030 ms is deferred, and one
        // at 1060 ms runs.
        if (FreezeMonitor.EnDeplacement && Environment.TickCount64 - derniereMiseEnPage < 50)
        {
            if (miseEnPageDifferee is null)
            {
                // The timer is created lazily and reused. Its tick handler is subscribed only
                // once.
                miseEnPageDifferee = new System.Windows.Forms.Timer { Interval = 50 };
                miseEnPageDifferee.Tick += OnLayoutTimerTick;
            }
            if (!miseEnPageDifferee.Enabled) miseEnPageDifferee.Start();
        }
        else
        {
            // The time is recorded only when a layout actually runs, so deferred calls do not push
            // the window forward.
            derniereMiseEnPage = Environment.TickCount64;
            base.OnLayout(proprietes);
        }
    }

    private void ShowAndActivate()
    {
        // Show alone does not leave the minimized state, so the saved state is restored before
        // activation.
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = etatAvantReduction;
        Activate();
    }

    protected override void OnHandleCreated(EventArgs proprietes)
    {
        // Each registered message is let through the message filter (action 1 allows it) so that
        // another process can send it. A value of 0 means the message is unregistered, so it is
        // skipped.
        base.OnHandleCreated(proprietes);

        // Les messages spécifiques doivent passer le filtre UIPI.
        foreach (var message in new[] { MessageQuitter, AiSelection.Program.MessageMontrer })
            if (message != 0)
                _ = ChangeWindowMessageFilterEx(Handle, message, 1, 0);

        // Opening another copy of the program from the timeline panel goes through the update
        // prompt.
        TaskTimelinePanel.OuvrirAutreCopie = PromptUpdate;
    }

    private void PromptUpdate(string chemin)
    {
        // The other copy's file version is shown as major.minor.build.
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(chemin);
        var point = StringResources.GetString232();
        var actuelle = $"{version.FileMajorPart}{point}{version.FileMinorPart}{point}{version.FileBuildPart}";
        var destination = string.Format(Translator.Translate(StringResources.GetString4844()), actuelle);
        // When tasks are running, a second paragraph gives their count, because restarting ends
        // the current process.
        if (orchestrateur.NombreEnCours > 0)
            destination += StringResources.GetString274() + string.Format(Translator.Translate(StringResources.GetString4845()), TextFormatter.Format(orchestrateur.NombreEnCours, StringResources.GetString4099()), actuelle);

        // The window is brought forward first, so the question appears over a visible owner.
        ShowAndActivate();
        if (MessageDialog.Ask(this, destination, StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // The update flag is set before RestartApplication calls Quit, so the closing logic can
        // see it.
        installationMiseAJour = true;
        RestartApplication(chemin);
    }

    private void Quit()
    {
        quitter = true;
        Close();
    }

    private void RestartApplication(string? cheminExecutable = null)
    {
        // With no path given, the current executable is relaunched. If no path is known at all,
        // nothing happens.
        var destination = cheminExecutable ?? Environment.ProcessPath;
        if (destination is null) return;

        var guillemet = StringResources.GetString4848();
        // The helper command line carries the current process id and the target path. The quote
        // string inside the path is replaced before the path is embedded between quotes.
        var moniteur = $"{StringResources.GetString4846()}{Environment.ProcessId}{StringResources.GetString4847()}{destination.Replace(guillemet, StringResources.GetString4849())}{guillemet}";
        // The helper is started without a window or the shell, and this instance then quits right
        // away.
        _ = Process.Start(new ProcessStartInfo(StringResources.GetString4850(), StringResources.GetString4851() + moniteur + StringResources.GetString196()) { CreateNoWindow = true, UseShellExecute = false });
        Quit();
    }

    protected override void WndProc(ref Message message)
    {
        // The zero check matters: if the registered message were 0, any message numbered 0 would
        // otherwise trigger it.
        if (message.Msg != 0 && message.Msg == MessageQuitter)
        {
            installationMiseAJour = true;
            // Quitting is posted, so the form closes after this message has been handled rather
            // than inside WndProc.
            _ = BeginInvoke(new Action(Quit));
            return;
        }

        if (message.Msg != 0 && message.Msg == AiSelection.Program.MessageMontrer)
        {
            ShowAndActivate();
            return;
        }

        // Début et fin d'un déplacement ou d'un redimensionnement.
        if (message.Msg is 0x0231 or 0x0232)
            FreezeMonitor.SetDragging(message.Msg == 0x0231, ClientSize);

        // Libère au plus tôt la mise en page différée à la fin d'un redimensionnement.
        if (message.Msg == 0x0232 && miseEnPageDifferee is { Enabled: true })
        {
            // Stopping the timer and laying out at once applies the final size without waiting for
            // the next tick.
            miseEnPageDifferee.Stop();
            PerformLayout();
        }

        base.WndProc(ref message);

        // Réduction ou restauration de la fenêtre.
        if (message.Msg == 0x0005)
        {
            // For a size message, a wParam of 1 is the minimized case.
            FreezeMonitor.SetMinimized((long)message.WParam == 1);
            return;
        }

        // Fenêtre masquée ou réduite.
        if (message.Msg == 0x0018)
        {
            // A wParam of 0 means the window is being hidden. A visible but minimized window also
            // counts.
            FreezeMonitor.SetMinimized((long)message.WParam == 0 || WindowState == FormWindowState.Minimized);
            return;
        }

        // Application passée en arrière-plan ou revenue au premier plan.
        if (message.Msg == 0x001C)
            FreezeMonitor.SetInBackground((long)message.WParam == 0);
    }

    protected override void OnActivated(EventArgs proprietes)
    {
        base.OnActivated(proprietes);

        // A check is made only if one has already happened (MinValue means never) and more than 10
        // minutes have passed since it.
        if (miseAJourVerifieeLe != DateTimeOffset.MinValue && DateTimeOffset.Now - miseAJourVerifieeLe > TimeSpan.FromMinutes(10))
            _ = CheckForUpdateAsync(true);
    }

    private void ShowSettingsDialog(IWin32Window? proprietaire = null)
    {
        using var boite = new WelcomeForm();
        _ = boite.ShowDialog(proprietaire ?? this);
    }

    // ----- Notification de nouveautés -----

    private void ShowNotification()
    {
        var notification = notificationNouveautes;
        if (notification is not null && !notification.IsDisposed)
        {
            PlaceNotification();
            return;
        }

        notification = new VersionButton(UpdateService.Actuelle.ToString(3));
        bullesOnglets.SetToolTip(notification, Translator.Translate(StringResources.GetString4852()));
        notification.Ouverte += ScheduleRefresh;
        notification.Ecartee += ReloadConfig;
        notificationNouveautes = notification;
        if (!notificationSuitLaTaille)
        {
            // The flag makes sure the Resize handler is attached once for the life of the form,
            // even after the button has been hidden and recreated.
            notificationSuitLaTaille = true;
            Resize += OnStateChanged;
        }

        PlaceNotification();
    }

    private void PlaceNotification()
    {
        var notification = notificationNouveautes;
        if (notification is null || notification.IsDisposed) return;
        UpdateNotificationCompactness();

        // The button goes to the simple screen when that screen is visible. Otherwise it goes
        // first in the right-hand banner, and it is moved only when it is not already there.
        if (ecranSimple is { Visible: true })
        {
            ecranSimple.Attach(notification);
        }
        else
        {
            if (ReferenceEquals(notification.Parent, droiteBandeau)) return;
            notification.Parent?.Controls.Remove(notification);
            droiteBandeau.Controls.Add(notification);
            droiteBandeau.Controls.SetChildIndex(notification, 0);
        }
    }

    private void UpdateNotificationCompactness()
    {
        var notification = notificationNouveautes;
        // Minimized windows are skipped because their client size does not reflect the restored
        // layout.
        if (notification is null || notification.IsDisposed || WindowState == FormWindowState.Minimized) return;
        // The button turns compact once the client area is narrower than a full-width quota
        // display.
        notification.Compacte = ClientSize.Width < LargeurQuotaEntier;
    }

    private void HideNotification()
    {
        var notification = notificationNouveautes;
        if (notification is null) return;
        // The field is cleared before disposal, so later calls see no button.
        notificationNouveautes = null;
        notification.Parent?.Controls.Remove(notification);
        notification.Dispose();
    }

    // ----- Clôture -----

    private bool IsAnotherWindowBlocking()
    {
        // A disabled main window means some modal window owns it, even one that does not appear in
        // OpenForms.
        return Application.OpenForms.Cast<Form>().Any(IsOtherModalVisible)
            || IsHandleCreated && !IsWindowEnabled(Handle);
    }

    // ----- Contrôles visés par les tours guidés -----

    private static Control? GetVisibleControlOrNull(Control? control)
    {
        // A tour target must have a handle, be visible and have a non-zero size. Otherwise it is
        // null and the step has nothing to point at.
        if (control is null)
        {
            return null;
        }
        if (!control.IsHandleCreated)
        {
            return null;
        }
        if (!control.Visible)
        {
            return null;
        }
        if (control.Width <= 0)
        {
            return null;
        }
        if (control.Height <= 0)
        {
            return null;
        }
        return control;
    }

    private Control? FindBlockByName(string key)
    {
        // If no panel has the key, the lookup yields null, and GetVisibleControlOrNull passes that
        // through.
        return GetVisibleControlOrNull(blocsGlobaux.FirstOrDefault((CollapsiblePanel bloc) => bloc.Key == key));
    }

    // ----- Tours guidés -----

    private List<TourOverlay.Etape> BuildSetupSteps(bool variante)
    {
        // Eleven fixed steps, then an optional beta step, then a closing step whose text depends
        // on variante. The third argument is a control getter or null.
        var etapes = new List<TourOverlay.Etape>
        {
            new(StringResources.GetString163(), StringResources.GetString4853(), null, FocusWorkspacePage, null, null),
            new(StringResources.GetString4854(), StringResources.GetString4855(), GetWorkspaceTabControl, null, null, null),
            new(StringResources.GetString4856(), StringResources.GetString4857(), GetTabBarControl, null, null, null),
            new(StringResources.GetString4858(), StringResources.GetString4859(), GetSubBarControl, null, null, null),
            new(StringResources.GetString4860(), StringResources.GetString4861(), GetHomeScreenControl, null, null, null),
            new(StringResources.GetString4862(), StringResources.GetString4863(), GetAccountScreenControl, null, null, null),
            new(StringResources.GetString4864(), StringResources.GetString4865(), GetQuotaMiniControl, null, null, null),
            new(StringResources.GetString4866(), StringResources.GetString4867(), null, null, null, null),
            new(StringResources.GetString4868(), StringResources.GetString4869(), null, null, null, null),
            new(StringResources.GetString4870(), StringResources.GetString4871(), GetModulesButtonControl, null, null, null),
            new(StringResources.GetString4872(), StringResources.GetString4873(), GetOptionsTabControl, null, null, null),
        };

        if (config.Beta)
            etapes.Add(new(StringResources.GetString4874(), StringResources.GetString4875(), GetDisplayToggleControl, null, null, null));

        etapes.Add(new(StringResources.GetString4876(), variante ? StringResources.GetString4878() : StringResources.GetString4877(), null, null, null, null));
        return etapes;
    }

    private List<TourOverlay.Etape> BuildOnboardingSteps()
    {
        var locator = new PageControlLocator { Owner = this };
        // The tour targets the visible task page, or else the first default project page. It can
        // be null when neither exists.
        locator.page = pageVisible as TaskListPanel ?? pagesProjets.FirstOrDefault(IsDefaultPage);

        var version = UpdateService.Actuelle.ToString(3);
        var lien = StringResources.GetString3016();
        // Nine steps: the first and last activate the workspace, and the seven in between activate
        // the page and carry the same link string.
        return
        [
            new(StringResources.GetString4879() + version, StringResources.GetString4880(), null, locator.ActivateWorkspace, null, null),
            new(StringResources.GetString4881(), StringResources.GetString4882(), locator.GetAccountControl, locator.ActivatePage, ScenePanel.SceneKind.Connexions, lien),
            new(StringResources.GetString4883(), StringResources.GetString4884(), locator.GetPageHeaderControl, locator.ActivatePage, ScenePanel.SceneKind.Relais, lien),
            new(StringResources.GetString4885(), StringResources.GetString4886(), locator.GetQuotaControl, locator.ActivatePage, null, lien),
            new(StringResources.GetString4887(), StringResources.GetString4888(), locator.GetPageMenuControl, locator.ActivatePage, ScenePanel.SceneKind.MultitacheIa, lien),
            new(StringResources.GetString4889(), StringResources.GetString4890(), locator.GetPageStatusControl, locator.ActivatePage, ScenePanel.SceneKind.Conversation, lien),
            new(StringResources.GetString4891(), StringResources.GetString4892(), null, locator.ActivatePage, null, lien),
            new(StringResources.GetString4893(), StringResources.GetString4894(), locator.GetPageToolbarControl, locator.ActivatePage, ScenePanel.SceneKind.Espaces, lien),
            new(StringResources.GetString4895(), StringResources.GetString4896(), null, locator.ActivateWorkspace, null, null),
        ];
    }
}
