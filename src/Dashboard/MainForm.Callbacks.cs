/*
 * Collects the form's small callbacks: actions on chat blocs looked up by string key, getters that
 * hand the shared config and project list to other components, setters that persist one setting
 * and reload it, and helpers that queue work onto the UI thread. Most chat actions first resolve
 * the key with FindBloc and do nothing when it returns null. Every settings write calls
 * AppSettings.SaveOverrides and then reassigns the config field from LoadSettings, so later reads
 * see the saved value. The Schedule and Update helpers mostly check the window handle and disposal
 * state before BeginInvoke, because Control.BeginInvoke needs a created handle; the queued method
 * then runs later on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SuiviClaude;
using App.Planning;
using Domain;

namespace Dashboard
{
    internal sealed partial class MainForm : Form
    {

        private void OpenChatFromKey(string key)
        {
            global::ClaudeRunner.CollapsiblePanel bloc = this.FindBloc(key);
            if (bloc == null)
            {
                return;
            }
            // A bloc with no project whose key, minus its instance suffix, is special is reopened
            // by that base key on the active bureau of the current surface if it is already on a
            // bureau or in its own window; the existing instance is not moved. Any other bloc is
            // moved by PlaceBloc onto that same active bureau.
            if ((this.FindBureauFor(bloc).HasValue || fenetres.ContainsKey(bloc)) && bloc.Projet == null && IsSpecialKey(StripInstanceSuffix(bloc.Key)))
            {
                this.OpenBloc(StripInstanceSuffix(bloc.Key), SurfaceCourante, SurfaceCourante.BureauActif, null);
                return;
            }
            this.PlaceBloc(bloc, SurfaceCourante, SurfaceCourante.BureauActif, null, null, true);
        }

        private void PinChat(string key)
        {
            global::ClaudeRunner.CollapsiblePanel bloc = this.FindBloc(key);
            if (bloc != null)
            {
                // RemoveBloc is called with true; keys that resolve to no bloc are ignored.
                this.RemoveBloc(bloc, true);
            }
        }

        private void OpenChatDetached(string key)
        {
            global::ClaudeRunner.CollapsiblePanel bloc = this.FindBloc(key);
            if (bloc != null)
            {
                // The bloc goes onto a new bureau created by PlaceBlocInNewBureau, with no extra
                // placement argument.
                this.PlaceBlocInNewBureau(bloc, null);
            }
        }

        private void OpenChatAtDefaultBounds(string key)
        {
            global::ClaudeRunner.CollapsiblePanel bloc = this.FindBloc(key);
            if (bloc != null)
            {
                // OpenWindow receives null bounds and true, which gives the window default bounds
                // instead of a saved position.
                this.OpenWindow(bloc, null, true);
            }
        }

        private void CloseChatWindow(string key)
        {
            global::ClaudeRunner.CollapsiblePanel bloc = this.FindBloc(key);
            if (bloc != null)
            {
                // The bloc is returned to its place through ShowBloc and is not disposed.
                this.ShowBloc(bloc);
            }
        }

        private void OpenChatOnSurface(string key)
        {
            this.OpenBloc(key, SurfaceCourante, SurfaceCourante.BureauActif, null);
        }

        private void PlaceChatAt(string key, Point screenPoint)
        {
            global::ClaudeRunner.CollapsiblePanel bloc = this.FindBloc(key);
            if (bloc != null)
            {
                // During a drag this only shows a hint at the pointer, passing whether the bloc
                // can be restored; the actual move happens in DropChatAt.
                this.ShowDropHint(bloc, screenPoint, this.CanRestoreBloc(bloc));
            }
        }

        private void DropChatAt(string key, Point screenPoint)
        {
            global::ClaudeRunner.CollapsiblePanel bloc = this.FindBloc(key);
            if (bloc == null)
            {
                return;
            }
            // A drop onto the visible modules drawer cancels the move. The drawer's client
            // rectangle is converted to screen coordinates so it can be compared with the
            // screen-space drop point. The tooltip, tab highlight and anchors of the active bureau
            // are cleared, and DropBloc is never called.
            if (this.tiroirModules.Visible)
            {
                if (this.tiroirModules.RectangleToScreen(this.tiroirModules.ClientRectangle).Contains(screenPoint))
                {
                    global::IdeaBoard2.Tooltip.Hide2();
                    this.UpdateTabsActive(null);
                    SurfaceCourante.BureauActif.Disposition.HideAnchors();
                    return;
                }
            }
            this.DropBloc(bloc, screenPoint, this.CanRestoreBloc(bloc));
        }

        private void ConfirmSurfaceRemoval()
        {
            WindowSlot surface = SurfaceCourante;
            // Any answer other than Yes, including closing the dialog, leaves the surface
            // unchanged.
            if (global::IdeaBoard2.MessageDialog.Ask(this, global::Resources.StringResources.aWs() + surface.Nom + global::Resources.StringResources.aWT(), global::Resources.StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            // Blocs are reassigned to the default bureaux, choosing the set by whether the surface
            // has a Page and starting at index 0. Window states are then restored from an empty
            // list, so no saved window bounds are reapplied to this surface.
            this.AssignBlocsToBureaux(surface, DefaultBureaux(surface.Page != null), 0);
            this.RestoreWindowStates(Array.Empty<WindowBounds>(), surface);
        }

        private void ClearCurrentSelection()
        {
            this.OpenModule(null);
        }

        private string GetModulesSortOrder()
        {
            return config.ModulesTri;
        }

        private void SaveModulesSortOrder(string order)
        {
            // Only this one override key is written. The reload on the next line replaces config
            // so GetModulesSortOrder returns the new order.
            global::App.Drawing.AppSettings.SaveOverrides(new Dictionary<string, string> { [global::Resources.StringResources.Of()] = order });
            config = global::App.Drawing.AppSettings.LoadSettings();
        }

        private ISet<string> GetCollapsedModuleSections()
        {
            return config.ModulesSectionsRepliees;
        }

        private void SetModuleSectionCollapsed(string section, bool collapsed)
        {
            // The copy is case-insensitive, so adding "Foo" when "foo" is already stored adds
            // nothing, and removing either spelling removes the entry. Adding an existing section
            // or removing an absent one is a no-op, but the set is still saved.
            HashSet<string> sections = config.ModulesSectionsRepliees.ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (collapsed)
            {
                sections.Add(section);
            }
            else
            {
                sections.Remove(section);
            }
            // The whole set is rewritten as one joined string under a single key, then config is
            // reloaded so GetCollapsedModuleSections reflects the change.
            global::App.Drawing.AppSettings.SaveOverrides(new Dictionary<string, string> { [global::Resources.StringResources.oL()] = string.Join(global::Resources.StringResources.dB(), sections) });
            config = global::App.Drawing.AppSettings.LoadSettings();
        }

        private bool GetNewModulesEnabled()
        {
            return config.ModulesNouveauxActifs;
        }

        private void SaveNewModulesEnabled(bool enabled)
        {
            // The flag is stored as one of two resource strings rather than as a bool.
            global::App.Drawing.AppSettings.SaveOverrides(new Dictionary<string, string> { [global::Resources.StringResources.Ox()] = (enabled ? global::Resources.StringResources.oX() : global::Resources.StringResources.ox()) });
            config = global::App.Drawing.AppSettings.LoadSettings();
        }

        private void OnComparatifBandeauLayout(object sender, EventArgs e)
        {
            this.LayoutComparatifBandeau();
        }

        private void ScheduleSubscriptionCheck()
        {
            if (base.IsDisposed || !base.IsHandleCreated)
            {
                return;
            }
            // NotifySubscriptionChanged runs later on the UI thread, so callers from other threads
            // never touch the form directly.
            base.BeginInvoke(new Action(this.NotifySubscriptionChanged));
        }

        private void NotifySubscriptionChanged()
        {
            // Logs only on transitions. sansAbonnementSignale remembers the last reported state,
            // so repeated calls with an unchanged WriteGate.SansAbonnement write nothing.
            if (global::App.Drawing.WriteGate.SansAbonnement == this.sansAbonnementSignale)
            {
                return;
            }
            this.sansAbonnementSignale = global::App.Drawing.WriteGate.SansAbonnement;
            this.LogEvent(global::App.Drawing.WriteGate.SansAbonnement ? global::Resources.StringResources.aWU() : global::Resources.StringResources.aWt());
        }

        private void OnSettingsClick(object sender, EventArgs e)
        {
            this.OpenSettingsAndRefresh();
        }

        private void ScheduleProjectRefresh()
        {
            if (base.IsDisposed || !base.IsHandleCreated)
            {
                return;
            }
            base.BeginInvoke(new Action(this.RefreshConnectionButton));
        }

        private void OnBackgroundRequested(object sender, EventArgs e)
        {
            this.RunBackgroundAsync();
        }

        private void DisposeConnectionWatch(object sender, EventArgs e)
        {
            // The signature matches an event handler so it can be hooked to an event; it disposes
            // veilleConnexions.
            this.veilleConnexions.Dispose();
        }

        private global::App.Drawing.AppSettings GetConfig()
        {
            return config;
        }

        private bool ConfirmDeleteTask(global::Domain.Project projet, global::Domain.Config2 tache, string detail)
        {
            // The message joins resource fragments with the task title cut by
            // TextFormatter.Truncate to 80, the project name and the caller's detail text.
            string message = $"{(global::Resources.StringResources.aWu())}{(global::App.Planning.TextFormatter.Truncate(tache.Titre, 80))}{(global::Resources.StringResources.KR())}{projet.Nom}{(global::Resources.StringResources.aWV())}{detail}{(global::Resources.StringResources.Ql())}";
            // Returns true only when the user picks Yes.
            return global::IdeaBoard2.MessageDialog.Ask(this, message + global::Resources.StringResources.aWv(), global::Resources.StringResources.aWW(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private void UpdateActivityIndicator()
        {
            // Disposing is also checked, so nothing is queued while the form is being torn down.
            if (!base.IsHandleCreated || base.IsDisposed || base.Disposing)
            {
                return;
            }
            base.BeginInvoke(new Action(this.ApplyActivityIndicator));
        }

        private void ApplyActivityIndicator()
        {
            // The rhythm is active when the beat detector is active or a music track is playing,
            // but the log entry below follows BeatDetector.Actif alone.
            tremblement.SetRhythm(global::ClaudeRunner.BeatDetector.Actif || global::App.Planning.MusicPlayer.IsTrackPlaying());
            this.LogEvent(global::ClaudeRunner.BeatDetector.Actif ? global::Resources.StringResources.aWX() : global::Resources.StringResources.aWw());
        }

        private void ScheduleTrayIconUpdate()
        {
            if (base.IsHandleCreated)
            {
                base.BeginInvoke(new Action(this.UpdateTrayIcon));
            }
        }

        private void OnTaskbarCreated(object sender, EventArgs e)
        {
            // TaskbarProgress is reset every time. The tray icon refresh is queued only while the
            // form is visible and has a handle.
            global::Animation.TaskbarProgress.Reset();
            if (base.Visible && base.IsHandleCreated)
            {
                base.BeginInvoke(new Action(this.UpdateTrayIcon));
            }
        }

        private void ScheduleUsageRefresh()
        {
            if (!base.IsHandleCreated || base.IsDisposed)
            {
                return;
            }
            base.BeginInvoke(new Action(this.RefreshUsage));
        }

        private void RefreshUsage()
        {
            global::IdeaBoard2.UsageLimits.RecordAll(config);
            this.UpdateQuotaDisplay();
            this.NotifyThresholdChanges();
            // Tasks are dispatched again only if some open project has a running task.
            if (this.ouverts.Any<global::Domain.Project>(x => x.Taches.Any(this.orchestrateur.IsRunning)))
            {
                this.orchestrateur.DispatchReadyTasks();
                this.RefreshStatus();
            }
            // The method stops here unless some open project has a credit limit that falls under
            // HasUncoveredCreditLimit. Both branches can run in one pass, so DispatchReadyTasks
            // and RefreshStatus may each be called twice.
            if (!this.ouverts.Any<global::Domain.Project>(this.HasUncoveredCreditLimit))
            {
                return;
            }
            this.ScheduleCreditResumes();
            this.orchestrateur.DispatchReadyTasks();
            this.RefreshStatus();
        }

        private bool HasUncoveredCreditLimit(global::Domain.Project projet)
        {
            // True when the project sets LimiteCredit and ModelRouter does not report a Claude
            // fallback for it under the current config.
            return projet.LimiteCredit.HasValue && !global::IdeaBoard2.ModelRouter.IsClaudeFallback(config, projet);
        }

        private global::App.Drawing.AppSettings GetConfigSnapshot()
        {
            return config;
        }

        private IReadOnlyList<global::Domain.Project> GetProjectList()
        {
            return projets;
        }

        private bool HasActiveTask(global::Domain.Project projet)
        {
            return projet.Taches.Any<global::Domain.Config2>(this.orchestrateur.IsRunning);
        }

        private void RebuildProjectList()
        {
            // RefreshAll runs before saving, so the stored projects include whatever it updated.
            orchestrateur.RefreshAll();
            global::Domain.ProjectStore.SaveProjects(projets);
        }

        private void ShowProjectInGroup(global::Domain.Project projet, string groupe)
        {
            // When called from a background thread, the call is marshalled to the UI thread and
            // returns at once without waiting for ShowProjectGroup.
            if (base.InvokeRequired)
            {
                base.BeginInvoke(new Action(() => this.ShowProjectGroup(projet, groupe)));
                return;
            }
            this.ShowProjectGroup(projet, groupe);
        }

        private void UpdateIdeasForTask(global::Domain.Project projet, global::Domain.Config2 tache)
        {
            // orchestrateur.RefreshAll is passed as the callback for UpdateProjectAsync, with
            // false as the last argument; the returned task is not awaited here.
            global::Animation.IdeaTreeBuilder.UpdateProjectAsync(projet, config, orchestrateur.RefreshAll, false);
        }

        private void NotifyProject(global::Domain.Project projet)
        {
            // The returned task is discarded, so the caller does not wait for the bubbles to
            // update.
            _ = this.ActualiserBullesAsync(projet);
        }

        private void OnIdeaChosen(global::Domain.Project projet, global::IdeaBoard2.Idea idee)
        {
            this.ProcessIdeaAsync(projet, idee);
        }

        private void OnTopicChosen(global::Domain.Project projet, global::IdeaBoard2.Topic sujet)
        {
            this.HandleSubjectAsync(projet, sujet);
        }

        private void OnCategoryMenuClick(object sender, EventArgs e)
        {
            this.ShowCategoryMenu();
        }

        private global::App.Drawing.AppSettings CurrentConfig()
        {
            return config;
        }

        private string? GetLastChatText()
        {
            // Returns the text of the last message whose Role matches the resource value, or null
            // when there is no such message.
            return this.messages.LastOrDefault((global::SuiviClaude.MessageChat m) => m.Role == global::Resources.StringResources.Ky())?.Texte;
        }

        private string GetQuotaResumeText()
        {
            return this.BuildResumeText(this.blocQuota);
        }

        private IEnumerable<global::Domain.Project> GetOpenProjects()
        {
            // Where is deferred, so the filter runs against projets at enumeration time, not at
            // call time; projects with GitGereParApp set are excluded.
            return this.projets.Where((global::Domain.Project p) => !p.GitGereParApp);
        }

        private IEnumerable<global::Domain.Project> GetActiveProjects()
        {
            // Also deferred. It keeps projects with GitGereParApp set, plus any project whose name
            // equals the resource value.
            return this.projets.Where((global::Domain.Project p) => p.GitGereParApp || p.Nom == global::Resources.StringResources.KK());
        }

        private SuiviClaude.Mesure GetLatestMeasure()
        {
            return this.etat.Derniere;
        }

        private string? GetSubscriptionName()
        {
            // Null when compte is null.
            return compte?.Abonnement;
        }

        private IEnumerable<global::Domain.Project> EnumerateProjects()
        {
            return projets;
        }

        private void OpenProviderFor(global::Domain.Project projet)
        {
            this.ShowUsageBureau(projet, null);
        }

        private void OpenProviderDefault()
        {
            this.ShowUsageBureau(null, null);
        }

        private void ApplyModuleDemand(string section, bool value)
        {
            // A single section/value pair is wrapped in a DescendantSource so the multi-demand
            // path can handle it.
            this.ApplyModuleDemands(new global::Patterns.DescendantSource<(string, bool)>((section, value)));
        }

        private void OnChatLayoutChanged(object sender, EventArgs e)
        {
            // Relayouts the disposition holding the chat bloc; nothing happens when DispositionOf
            // returns null.
            this.DispositionOf(this.blocChat)?.PerformLayout();
        }

        private void OnChatSizeChanged(object sender, EventArgs e)
        {
            this.DispositionOf(this.blocChat)?.PerformLayout();
        }

        private void OnIdeasMouseMove(object sender, MouseEventArgs e)
        {
            dansZoneIdees = true;
        }

        private void OnDrawerPaint(object sender, PaintEventArgs e)
        {
            // Draws a one-pixel gray line down the drawer's left edge. The using block disposes
            // the pen after each paint.
            using (Pen pen = new Pen(Color.FromArgb(60, 60, 66)))
            {
                e.Graphics.DrawLine(pen, 0, 0, 0, this.tiroirModules.Height);
            }
        }

        private void OnDrawerResize(object sender, EventArgs e)
        {
            this.LayoutModulesDrawer();
        }

        private void OnTrayOpenClick(object sender, EventArgs e)
        {
            this.ShowAndActivate();
        }

        private void OnMonitorClick(object sender, EventArgs e)
        {
            global::Dashboard.MainForm2.ShowOrFocus(this);
        }

        private void OnQuitClick(object sender, EventArgs e)
        {
            this.Quit();
        }

        private void OnTrayDoubleClick(object sender, EventArgs e)
        {
            this.ShowAndActivate();
        }

        private void ShowMessageBox(string message)
        {
            // Falls back to this form when no form of the application is active, because
            // Form.ActiveForm is then null.
            global::Domain.TooltipOverlay.Show(Form.ActiveForm ?? this, message);
        }

        private global::App.Drawing.AppSettings ReadConfig()
        {
            return config;
        }

        private void SetUpdateBlock(bool blocked)
        {
            this.bloqueParMiseAJour = blocked;
        }

        private global::App.Drawing.AppSettings ActiveConfig()
        {
            return config;
        }

        private void ShowAccountDialog()
        {
            // The dialog reads config and the account summary through callbacks and reports
            // changes through OnAccountChanged. The using block disposes it once the modal call
            // returns.
            using (global::App.Drawing.AccountDialog dialog = new global::App.Drawing.AccountDialog(this.ConfigForAccountDialog, this.BuildAccountSummary, this.OnAccountChanged))
            {
                dialog.ShowDialog(Form.ActiveForm);
            }
        }

        private global::App.Drawing.AppSettings ConfigForAccountDialog()
        {
            return config;
        }

        private bool HasPersonalizedSurface(KeyValuePair<string, global::ClaudeRunner.AccountSnapshot> entry)
        {
            // Keeps entries whose account key differs from the account currently tracked in etat.
            return entry.Key != this.etat.Compte;
        }

        internal static string FormatWindowUsage(SuiviClaude.Fenetre? fenetre)
        {
            // A null or inactive window yields a fixed resource text instead of a percentage.
            if (fenetre == null || !fenetre.Active)
            {
                return global::Resources.StringResources.aWx();
            }
            return $"{fenetre.Pourcentage.ToString(global::Resources.StringResources.GetString236())}{(global::Resources.StringResources.dj())}";
        }

        private bool DependsOnAccount(global::Domain.Project projet)
        {
            return global::IdeaBoard2.ModelRouter.IsClaudeFallback(config, projet);
        }

        private bool IsTrackedProject(global::Domain.Project projet)
        {
            // A project counts when its tab is open, or it still has a running task, and Claude
            // appears anywhere in its full provider chain.
            return (!projet.OngletFerme || projet.Taches.Any<global::Domain.Config2>(orchestrateur.IsRunning)) && global::IdeaBoard2.ModelRouter.FullProviderChain(config, projet).Contains(global::IdeaBoard2.AiProvider.Claude);
        }

        private bool IsProjectEligible(global::Domain.Project projet)
        {
            // Eligible only when ResolveProvider yields the enum default and EffectiveProvider,
            // given null, yields something other than the default.
            if (global::IdeaBoard2.ModelRouter.ResolveProvider(config, projet) == default)
            {
                return global::IdeaBoard2.ModelRouter.EffectiveProvider(config, projet, null) != default;
            }
            return false;
        }

        private bool CanSuspendForSession(global::Domain.Config2 tache)
        {
            // Same test as CanSuspendForCredit: the task is running and the orchestrator allows it
            // to run AI.
            return orchestrateur.IsRunning(tache) && orchestrateur.CanRunAi(tache);
        }

        private bool CanSuspendForCredit(global::Domain.Config2 tache)
        {
            return orchestrateur.IsRunning(tache) && orchestrateur.CanRunAi(tache);
        }

        private double GetCreditLimit(global::Domain.Project projet)
        {
            return config.CreditLimitFor(projet);
        }

        private bool HasRelatedProjects(global::App.Planning.TaskListPanel page)
        {
            // True as soon as ProjectLinker finds at least one related project.
            return global::AiSelection.ProjectLinker.FindRelatedProjects(page.Projet, projets).Count > 0;
        }

        private void OnTabsMouseWheel(object sender, MouseEventArgs e)
        {
            // The wheel delta is negated. One notch forward gives Delta 120, which becomes
            // ScrollTabs(-120).
            this.ScrollTabs(-e.Delta);
        }

        private bool IsCategoryOpen(global::Animation.ModEntry categorie)
        {
            // A category is open if any open project's group name or own name equals the category
            // name.
            return ouverts.Any((global::Domain.Project p) => p.NomGroupe == categorie.Nom || p.Nom == categorie.Nom);
        }

        private bool IsCategoryVisible(global::Animation.ModEntry categorie)
        {
            // Hidden categories are listed by name in config.IdeesCategoriesCachees.
            return !config.IdeesCategoriesCachees.Contains(categorie.Nom);
        }

        private bool IsVisiblePageTab(global::App.Planning.PillButton onglet)
        {
            // Tag is an object, so this compares references with pageVisible.
            return onglet.Tag == this.pageVisible;
        }

        private bool PanelHasActiveTask(global::App.Planning.TaskListPanel page)
        {
            return page.Projet.Taches.Any<global::Domain.Config2>(orchestrateur.IsRunning);
        }

        private global::App.Drawing.AppSettings LoadedConfig()
        {
            return config;
        }

        private global::App.Drawing.ProjectRun? GetVeilleForProject(global::Domain.Project projet)
        {
            // Null when no run is recorded for the project.
            return this.veillesEnCours.GetValueOrDefault(projet);
        }

        private void OnEditProjectPage(global::App.Planning.TaskListPanel page)
        {
            this.EditProjectFromPage(page, false);
        }

        private void OnSearchRequested(global::App.Planning.TaskListPanel page, string? texte)
        {
            this.OpenSearchPanel(page.Projet, texte, false);
        }

        private void ShowSkills(global::App.Planning.TaskListPanel page)
        {
            // The form gets RefreshAll and OpenExternalLink as callbacks and is disposed when the
            // modal call returns.
            using (SkillsForm form = new SkillsForm(page.Projet, this.orchestrateur.RefreshAll, this.OpenExternalLink))
            {
                form.ShowDialog(this);
            }
        }

        private void OpenExternalLink(string url)
        {
            // When the module is allowed, the link opens inside the app by showing its bloc and
            // navigating the active page. Otherwise UseShellExecute hands the URL to the shell's
            // default handler, which .NET Core needs because it defaults that property to false.
            if (global::App.Planning.ModuleRegistry.IsModuleAllowed(global::Resources.StringResources.Jp()))
            {
                this.ShowBloc(global::Resources.StringResources.Jp());
                GetActivePage().NavigateTo(url);
                return;
            }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void OnFeedbackFromPage(global::App.Planning.TaskListPanel page, global::Domain.CommunityPost retour)
        {
            this.SendFeedbackItem(page.Projet, retour);
        }

        private void ShowTaskFromList(global::Domain.Project projet, global::Domain.Config2 tache)
        {
            this.ShowTask(projet, tache, null);
        }

        private void CopyTaskReport(global::Domain.Project projet, global::Domain.Config2 tache)
        {
            this.CopyToClipboard(BuildTaskReport(projet, tache));
        }

        private void EnsureBlocShown(global::ClaudeRunner.CollapsiblePanel bloc)
        {
            if (!this.IsBlocVisible(bloc))
            {
                this.ShowBloc(bloc);
            }
        }

        private void OnMemoLayoutChanged(object sender, EventArgs e)
        {
            this.RefreshMemoVisibility();
        }

        private void OnMemoVisibilityChanged(object sender, EventArgs e)
        {
            this.RefreshMemoVisibility();
        }

        private bool IsClosedIdlePage(global::App.Planning.TaskListPanel page)
        {
            // True only for a page whose tab is closed and whose project has no running task.
            return page.Projet.OngletFerme && !page.Projet.Taches.Any(this.orchestrateur.IsRunning);
        }

        private bool IsAboveSavingThreshold(SuiviClaude.Fenetre? fenetre)
        {
            // Inclusive: with SeuilEconomieEffectif at 80, a Pourcentage of 80 returns true. Null
            // or inactive windows return false.
            return fenetre != null && fenetre.Active && fenetre.Pourcentage >= config.SeuilEconomieEffectif;
        }

        private IReadOnlyList<global::Domain.Project> GetProjectsSnapshot()
        {
            return this.projets;
        }

        private bool HasRunningTask(global::Domain.Project projet)
        {
            return projet.Taches.Any<global::Domain.Config2>(this.orchestrateur.IsRunning);
        }

        private void SelectProjectPage(global::Domain.Project choisi)
        {
            // ReopenProject runs before the page lookup. If no page matches afterwards, nothing is
            // navigated.
            this.ReopenProject(choisi);
            global::App.Planning.TaskListPanel? page = this.pagesProjets.FirstOrDefault((global::App.Planning.TaskListPanel p) => p.Projet == choisi);
            if (page != null)
            {
                this.NavigateToPage(page);
            }
        }

        private void ShowPassage(SuiviClaude.PassageTrouve passage, string recherche)
        {
            this.ShowTask(passage.Projet, passage.Tache, passage.Message);
            // After showing the task, the project's page receives the search text; this is skipped
            // when the project has no page.
            this.pagesProjets.FirstOrDefault((global::App.Planning.TaskListPanel t) => t.Projet == passage.Projet)?.PostSearch(recherche);
        }

        private void SchedulePublish()
        {
            // RefreshStatus is queued on the UI thread. Unlike the other Schedule helpers, there
            // is no handle or disposal check first.
            base.BeginInvoke(new Action(this.RefreshStatus));
        }

        private void ScheduleAddCategory()
        {
            base.BeginInvoke(new Action(this.AddDefaultCategory));
        }

        private void AddDefaultCategory()
        {
            // AddCategory is called with a fixed resource name; ScheduleAddCategory queues this
            // call on the UI thread.
            this.AddCategory(global::Resources.StringResources.hk());
        }

        private IReadOnlyList<global::Domain.Project> GetAllProjects()
        {
            return this.projets;
        }

        private void OpenPassage(SuiviClaude.PassageTrouve passage, string recherche)
        {
            this.ShowTask(passage.Projet, passage.Tache, passage.Message);
            // Same steps as ShowPassage: show the task, then pass the search text to that
            // project's page if it has one.
            this.pagesProjets.FirstOrDefault((global::App.Planning.TaskListPanel t) => t.Projet == passage.Projet)?.PostSearch(recherche);
        }

        private void SearchAndSelectProject(global::Domain.Project choisi)
        {
            this.ReopenProject(choisi);
            global::App.Planning.TaskListPanel? page = this.pagesProjets.FirstOrDefault((global::App.Planning.TaskListPanel p) => p.Projet == choisi);
            if (page != null)
            {
                this.NavigateToPage(page);
            }
            // Same steps as SelectProjectPage, then the search window is closed if open and focus
            // returns to this form.
            fenetreRecherche?.Close();
            base.Activate();
        }
    }
}
