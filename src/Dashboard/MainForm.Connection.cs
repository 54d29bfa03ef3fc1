/*
 * Wires the chat box, the connection button and a four-second background timer to WriteGate
 * changes, and decides when an AI provider needs the user's attention. InitializeChat applies
 * animation settings first and reloads config when that returns a notice; BindControlEvents then
 * hooks the button and starts the timer.
 */
using System.Runtime.InteropServices;
using System.Text;
using ClaudeRunner;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
	private void InitializeChat()
	{
		string notice = EffectCatalog.ApplyAnimationSettings(config);
		if (notice != null)
		{
			// A returned notice means settings are reloaded and reapplied to modules before the
			// notice is logged.
			config = AppSettings.LoadSettings();
			ModuleRegistry.ApplyConfig(config);
			LogEvent(StringResources.aRX() + Translator.Translate(notice) + StringResources.GetString197() + Translator.Translate(StringResources.aRx()));
		}
		WriteGate.BindTextBox(saisieChat);
		WriteGate.Change += ScheduleSubscriptionCheck;
	}
	private void BindControlEvents()
	{
		bullesOnglets.SetToolTip(boutonConnexion, Translator.Translate(StringResources.aRY()));
		boutonConnexion.Click += OnSettingsClick;
		WriteGate.Change += ScheduleProjectRefresh;
		veilleConnexions.Interval = 4000;
		// Every 4000 ms tick awaits the background work.
		veilleConnexions.Tick += async (_, _) => await RunBackgroundAsync();
		veilleConnexions.Start();
		base.Disposed += DisposeConnectionWatch;
	}
	private void RefreshConnectionButton()
	{
		// Skips control updates once the form is disposed.
		if (!base.IsDisposed)
		{
			if (WriteGate.AucuneIa)
			{
				boutonConnexion.ShowAlert();
			}
			else
			{
				boutonConnexion.ClearAlert();
			}
			UpdateAccountTab();
		}
	}
	/// <summary>
	/// Not installed is always true and connected is false; Claude without access is flagged only
	/// when Detail is null; otherwise it is flagged unless the detail, or its fallback text,
	/// contains one of four strings.
	/// </summary>
	internal static bool NeedsIaAttention(AiProvider provider, SuiviClaude.EtatIa i)
	{
		if (!i.Installe)
		{
			return true;
		}
		if (i.Connecte)
		{
			return false;
		}
		if (provider == AiProvider.Claude && !ModelRouter.HasAccess(AppSettings.LoadSettings(), provider))
		{
			return i.Detail == null;
		}
		string detail = i.Detail ?? StringResources.GetString138();
		return !new string[4] { StringResources.aRy(), StringResources.adY(), StringResources.aRZ(), StringResources.aRz() }.Any(detail.Contains);
	}
}
