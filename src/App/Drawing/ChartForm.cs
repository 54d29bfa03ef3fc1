/*
 * Builds a single modeless window that charts benchmark data. It has a painted header with a title
 * and the data date, a row with a provider selector and a three-way view selector, a scrolling
 * zone holding the chart, and a bottom bar with help text and a close button. A provider choice
 * from either selector or chart goes through SelectProvider, which keeps the chart and the
 * selector index in step. LayoutControls sizes everything from DPI and reruns on show, resize,
 * view change and data change. The static data-change subscription made in the constructor is
 * removed when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

internal sealed class ChartForm:Form
{
	/// <summary>
	/// The live instance reused by Open; the FormClosed handler attached in Open clears it, so the
	/// next Open builds a new form.
	/// </summary>
	private static ChartForm ouverte;

	private readonly Panel entete;

	private readonly Panel choix;

	private readonly Panel zone;

	private readonly Panel barre;

	private readonly ScenarioChart graphique;

	private readonly SegmentedControl ias;

	private readonly SegmentedControl vues;

	private readonly Label aide;

	private readonly Button fermer;

	private static readonly Font PoliceTitre=new Font(StringResources.GetString164(),16f);

	private static readonly Font PoliceSousTitre=new Font(StringResources.GetString162(),9.75f);

	/// <summary>
	/// Guards LayoutControls against re-entry, because setting Height and Bounds raises the Resize
	/// events that call LayoutControls again.
	/// </summary>
	private bool disposition;

	/// <summary>
	/// A null provider selects the selector's leading entry. An existing undisposed window is
	/// updated and activated instead of a second one being created.
	/// </summary>
	public static void Open(Nullable<AiProvider> provider=default(Nullable<AiProvider>))
	{
		ChartForm current = ouverte;
		if(current==null || current.IsDisposed)
		{
			ouverte=new ChartForm(provider);
			ouverte.FormClosed += delegate
			{
				ouverte=null;
			};
			ouverte.Show();
		}
		else
		{
			ouverte.SelectProvider(provider);
			ouverte.Activate();
		}
	}

	private ChartForm(Nullable<AiProvider> provider)
	{
		entete=new DoubleBufferedPanel{
			Dock=DockStyle.Top,
			BackColor=Palette2.Fond
		};
		choix=new Panel{
			Dock=DockStyle.Top,
			BackColor=Palette2.Fond
		};
		zone=new Panel{
			Dock=DockStyle.Fill,
			AutoScroll=true,
			BackColor=Palette2.Fond
		};
		barre=new DoubleBufferedPanel{
			Dock=DockStyle.Bottom,
			BackColor=Palette2.Barre
		};
		graphique=new ScenarioChart();
		ias=new SegmentedControl();
		vues=new SegmentedControl();
		aide=new Label{
			AutoSize=false,
			Font=new Font(StringResources.GetString162(),9f),
			ForeColor=Palette2.TexteDiscret,
			BackColor=Palette2.Barre,
			TextAlign=ContentAlignment.MiddleLeft,
			AutoEllipsis=true
		};
		base.Text=Translator.Translate(StringResources.lZ());
		base.Icon=Palette2.Icone;
		base.Font=new Font(StringResources.GetString162(),10f);
		base.BackColor=Palette2.Fond;
		base.ForeColor=Palette2.Texte;
		base.FormBorderStyle=FormBorderStyle.FixedDialog;
		base.MaximizeBox=(base.MinimizeBox=false);
		base.AutoScaleDimensions=new SizeF(96f,96f);
		base.AutoScaleMode=AutoScaleMode.Dpi;
		base.ClientSize=new Size(860,720);
		base.StartPosition=FormStartPosition.CenterScreen;
		base.ShowInTaskbar=false;
		DoubleBuffered=true;
		entete.Paint+=OnHeaderPaint;
		barre.Paint+=OnBarPaint;
		// Index 0 is the extra leading entry, and index i above 0 maps to
		// BenchmarkData.Toutes[i-1]. SelectProvider and OnProviderChosen both depend on this
		// offset of one.
		ias.Elements=new List<string>{Translator.Translate(StringResources.lz())}.Concat(BenchmarkData.Toutes.Select(ModelRouter.ProviderDisplayName)).ToArray();
		ias.Choisi+=OnProviderChosen;
		vues.Elements=new string[3]{
			Translator.Translate(StringResources.MA()),
			Translator.Translate(StringResources.Ma()),
			Translator.Translate(StringResources.MB())
		};
		vues.Index=0;
		vues.Choisi+=OnViewChosen;
		// Choices made inside the chart go through SelectProvider too, so the selector above shows
		// the same provider.
		graphique.IaChoisie+=SelectProvider;
		choix.Controls.AddRange(new Control[2]{
			ias,
			vues
		});
		zone.Controls.Add(graphique);
		aide.Text=Translator.Translate(StringResources.Mb());
		fermer=Palette2.CreateBarButton(Translator.Translate(StringResources.GetString246()),130,OnCloseClicked);
		fermer.BackColor=Color.FromArgb(56,142,60);
		fermer.ForeColor=Color.White;
		fermer.Font=new Font(StringResources.GetString162(),10.5f,FontStyle.Bold);
		fermer.FlatAppearance.BorderColor=Color.FromArgb(95,208,104);
		base.CancelButton=fermer;
		barre.Controls.AddRange(new Control[2]{
			aide,
			fermer
		});
		// The Fill zone comes first in the collection, so WinForms docks it last and it takes the
		// space left after the top and bottom panels.
		base.Controls.AddRange(new Control[4]{
			zone,
			choix,
			entete,
			barre
		});
		zone.Resize+=OnZoneResize;
		barre.Resize+=OnBarResize;
		base.Shown+=OnShown;
		BenchmarkData.Change+=OnDataChanged;
		base.FormClosed+=OnFormClosed;
		Placement.AttachFormHandlers(this);
		SelectProvider(provider);
	}

	private void OnDataChanged()
	{
		entete.Invalidate();
		LayoutControls();
	}

	private void SelectProvider(Nullable<AiProvider> provider)
	{
		graphique.SelectedSupplier=provider;
		// A provider missing from Toutes gives IndexOf -1, which becomes index 0, the same as no
		// provider.
		ias.Index=((!provider.HasValue)?
			0:
			(Array.IndexOf(BenchmarkData.Toutes,provider.Value)+1));
	}

	private void LayoutControls()
	{
		// Nothing is laid out before the handle exists; OnShown triggers the first full pass.
		if(!this.IsHandleCreated || disposition)
		{
			return;
		}
		disposition=true;
		try
		{
			// At 144 DPI the scale is 1.5, so the header becomes 114 pixels high and the margin
			// 36.
			var scale=this.ScreenDpi/96f;
			int headerHeight=ScaleValue(76f,scale);
			int choiceHeight=ScaleValue(46f,scale);
			int barHeight=ScaleValue(62f,scale);
			entete.Height=headerHeight;
			choix.Height=choiceHeight;
			barre.Height=barHeight;
			int margin=ScaleValue(24f,scale);
			// The view selector is at most 390 scaled pixels wide, or half the inner width if that
			// is smaller. The provider selector fills the space to its left, less a 16-pixel gap,
			// and is clamped at 0.
			int viewsWidth=Math.Min(ScaleValue(390f,scale),(choix.Width-2*margin)/2);
			vues.Bounds=new Rectangle(choix.Width-margin-viewsWidth,ScaleValue(4f,scale),viewsWidth,ScaleValue(30f,scale));
			ias.Bounds=new Rectangle(margin,ScaleValue(4f,scale),Math.Max(0,vues.Left-margin-ScaleValue(16f,scale)),ScaleValue(30f,scale));
			int chartHeight=graphique.HauteurVoulue;
			bool scrolls=chartHeight>zone.Height;
			// The chart is at least as tall as the zone. When it is taller, its width drops by the
			// scrollbar width, and its Y follows AutoScrollPosition.Y, which is negative when
			// scrolled, so the chart keeps its offset.
			graphique.Bounds=new Rectangle(0,zone.AutoScrollPosition.Y,zone.Width-(scrolls?SystemInformation.VerticalScrollBarWidth:0),Math.Max(chartHeight,zone.Height));
			zone.AutoScrollMinSize=new Size(0,chartHeight);
			// This centres the 34-pixel buttons vertically: a 62-pixel bar at scale 1 gives top =
			// 14.
			int top=(barre.Height-ScaleValue(34f,scale))/2;
			fermer.Bounds=new Rectangle(barre.Width-margin-ScaleValue(130f,scale),top,ScaleValue(130f,scale),ScaleValue(34f,scale));
			aide.Bounds=new Rectangle(margin,top,Math.Max(0,fermer.Left-margin-ScaleValue(16f,scale)),ScaleValue(34f,scale));
		}
		finally
		{
			disposition=false;
		}
	}

	private void DrawHeader(Graphics graphics)
	{
		float scale=this.ScreenDpi/96f;
		int margin=ScaleValue(24f,scale);
		TextRenderer.DrawText(graphics,Translator.Translate(StringResources.MC()),PoliceTitre,new Rectangle(margin,ScaleValue(12f,scale),entete.Width-2*margin,ScaleValue(34f,scale)),Color.White,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix);
		// With no data, or a Date equal to DateTime.MinValue, a fixed resource string replaces the
		// formatted date.
		string dateText=((BenchmarkData.GetData()?.Date).GetValueOrDefault()==DateTime.MinValue)?
			StringResources.KF()
			:
			(BenchmarkData.GetData()?.Date).Value.ToString(StringResources.ly(),Translator.Culture);
		TextRenderer.DrawText(graphics,Translator.Translate(StringResources.Mc()+dateText+StringResources.GetString232()),PoliceSousTitre,new Rectangle(margin,ScaleValue(46f,scale),entete.Width-2*margin,ScaleValue(24f,scale)),Palette2.TexteDiscret,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis);
	}

	private void OnHeaderPaint(object sender,PaintEventArgs e)
	{
		DrawHeader(e.Graphics);
	}

	private void OnBarPaint(object sender,PaintEventArgs e)
	{
		using Pen pen=new Pen(Color.FromArgb(44,44,44));
		e.Graphics.DrawLine(pen,0,0,barre.Width,0);
	}

	private void OnProviderChosen(int index)
	{
		SelectProvider((index>0)?
			new Nullable<AiProvider>(BenchmarkData.Toutes[index-1])
			:
			default(Nullable<AiProvider>));
	}

	private void OnViewChosen(int index)
	{
		graphique.ViewMode=index;
		// A new view may have a different height, so scrolling restarts at the top before the
		// relayout.
		zone.AutoScrollPosition=Point.Empty;
		LayoutControls();
	}

	private void OnCloseClicked(object sender,EventArgs e)
	{
		Close();
	}

	private void OnZoneResize(object sender,EventArgs e)
	{
		LayoutControls();
	}

	private void OnBarResize(object sender,EventArgs e)
	{
		LayoutControls();
	}

	private void OnShown(object sender,EventArgs e)
	{
		LayoutControls();
	}

	private void OnFormClosed(object sender,FormClosedEventArgs e)
	{
		// Change is static, so without this BenchmarkData would keep calling into the closed form.
		BenchmarkData.Change-=OnDataChanged;
	}

	private static int ScaleValue(float value,float scale)
	{
		// For example, 24 at scale 1.25 gives 30. Math.Round sends halves to the even neighbour.
		return (int)Math.Round(value*scale);
	}

	private sealed class DoubleBufferedPanel:Panel
	{
		public DoubleBufferedPanel()
		{
			DoubleBuffered=true;
			// ResizeRedraw repaints the whole panel on resize, so the header text and the bar's
			// top line are drawn again at the new width.
			ResizeRedraw=true;
		}
	}
}
