/*
 * A ListBox with an animated hover highlight, drag-to-reorder and wheel scrolling that a callback
 * can take over. A left press records the point, the selection and, if PeutGlisser allows, a drag
 * candidate. Moving more than Seuil pixels vertically starts the drag, which scrolls near the
 * edges, tracks the insertion gap in Vers and lets PeutAller veto it. Release raises Deplacee only
 * for a real move. One timer drives the highlight, ticking every 33 ms while anything changes and
 * every 250 ms when idle. Paint renders the items onto an outside Graphics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Animation;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace RemotePhone
{
	internal sealed class AnimatedReorderListBox : ListBox, IPaintable
	{
		/// <summary>
		/// Draws into a Graphics whose origin is the clip's top-left corner, so each row is shifted
		/// by minus the clip position before OnDrawItem paints it. The loop stops at the first row
		/// starting below the clip.
		/// </summary>
		public new void Paint(Graphics graphics, Rectangle clip)
		{
			graphics.Clear(BackColor);
			if (Items.Count == 0)
			{
				return;
			}
			for (int i = Math.Max(0, TopIndex); i < Items.Count; i++)
			{
				Rectangle rectangle = GetItemRectangle(i);
				if (rectangle.Top > clip.Bottom)
				{
					break;
				}
				if (rectangle.IntersectsWith(clip))
				{
					rectangle.Offset(-clip.X, -clip.Y);
					OnDrawItem(new DrawItemEventArgs(graphics, Font, rectangle, i, GetSelected(i) ? DrawItemState.Selected : DrawItemState.None));
				}
			}
		}

		/// <summary>
		/// Seconds since this control was created.
		/// </summary>
		public double Phase => (DateTime.Now - depart).TotalSeconds;

		/// <summary>The list only moves while an entry is being dragged; it covers nothing.</summary>
		public bool EnMouvement => Glissee >= 0;

		public Rectangle Devant => Rectangle.Empty;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Func<int, bool> Animee { get; set; }

		/// <summary>
		/// Unknown indexes read as 0.
		/// </summary>
		public double GetHighlight(int index)
		{
			return eclats.GetValueOrDefault(index);
		}

		private readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer { Interval = 33 };
		/// <summary>
		/// Highlight level per item index, from 0 to 1.
		/// </summary>
		private readonly Dictionary<int, double> eclats = new Dictionary<int, double>();
		private readonly DateTime depart = DateTime.Now;

		public int Survolee { get; private set; } = -1;
		public int Appuyee { get; private set; } = -1;

		public AnimatedReorderListBox()
		{
			animation.Tick += OnAnimationTick;
			animation.Start();
		}

		/// <summary>
		/// Vertical movement in pixels that must be exceeded before a press turns into a drag.
		/// </summary>
		private const int Seuil = 6;
		private Point appui;
		private int resteMolette;
		/// <summary>
		/// Fills only the strip below the last item and leaves the item rows to item painting. It
		/// paints nothing when the rows from TopIndex already fill the client height.
		/// </summary>
		private void EraseBelowItems(nint hdc)
		{
			int num = 0;
			for (int i = Math.Max(0, TopIndex); i < Items.Count; i++)
			{
				num += GetItemHeight(i);
				if (num >= ClientSize.Height)
				{
					return;
				}
			}
			using Graphics graphics = Graphics.FromHdc(hdc);
			using SolidBrush brush = new SolidBrush(BackColor);
			graphics.FillRectangle(brush, 0, num, ClientSize.Width, ClientSize.Height - num);
		}

		private void OnAnimationTick(object sender, EventArgs args)
		{
			AnimateHighlights();
		}

		private void AnimateHighlights()
		{
			if (!Visible || Items.Count == 0 || FreezeMonitor.EnPause)
			{
				return;
			}
			bool flag = EffectCatalog.IsAnimationAllowed(StringResources.YG());
			bool reduitParDefaut = EffectCatalog.IsAnimationAllowed(StringResources.yG());
			bool flag2 = false;
			for (int i = 0; i < Items.Count; i++)
			{
				double valueOrDefault = eclats.GetValueOrDefault(i);
				double num = i == Survolee && Glissee < 0 ? 1 : 0;
				// The target is 1 only for the hovered row while no drag is running. With
				// animation allowed, the level moves 35% of the remaining gap per tick and snaps
				// once within 0.05, so from 0 it goes 0.35, 0.5775, and so on. Otherwise it jumps
				// at once.
				double num2 = (!flag || Math.Abs(num - valueOrDefault) < 0.05) ? num : (valueOrDefault + (num - valueOrDefault) * 0.35);
				if (num2 != valueOrDefault)
				{
					eclats[i] = num2;
					Invalidate(GetItemRectangle(i));
					flag2 = true;
				}
				else if (reduitParDefaut && Animee?.Invoke(i) == true && i >= TopIndex)
				{
					Invalidate(GetItemRectangle(i));
					flag2 = true;
				}
			}
			// The timer polls slowly when nothing was repainted.
			animation.Interval = flag2 ? 33 : 250;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			int num = IndexFromPoint(e.Location);
			int survolee;
			// The index is checked against the row's rectangle, so a point outside every row
			// clears the hover.
			if (num < 0 || num >= Items.Count || !GetItemRectangle(num).Contains(e.Location))
			{
				survolee = -1;
			}
			else
			{
				survolee = num;
			}
			int num2 = survolee;
			if (num2 != Survolee)
			{
				// Restores the fast tick so the highlight starts moving without waiting out an
				// idle 250 ms interval.
				animation.Interval = 33;
			}
			Survolee = num2;
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			Survolee = -1;
			if (Appuyee >= 0 && Appuyee < Items.Count)
			{
				Invalidate(GetItemRectangle(Appuyee));
			}
			Appuyee = -1;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left)
			{
				return;
			}
			Appuyee = IndexFromPoint(e.Location);
			if (Appuyee >= 0 && Appuyee < Items.Count)
			{
				Invalidate(GetItemRectangle(Appuyee));
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (Appuyee >= 0 && Appuyee < Items.Count)
			{
				Invalidate(GetItemRectangle(Appuyee));
			}
			Appuyee = -1;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				animation.Dispose();
			}
			base.Dispose(disposing);
		}

		private const int WmMouseMove = 512;
		private const int WmLButtonDown = 513;
		private const int WmLButtonUp = 514;
		private const int WmEraseBkgnd = 20;
		private const int WmMouseWheel = 522;
		/// <summary>
		/// The row pressed with the left button when PeutGlisser allowed it, or -1; a drag can only
		/// start from this row.
		/// </summary>
		private int candidate = -1;
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Func<int, bool> PeutGlisser { get; set; }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Func<int, int, bool> PeutAller { get; set; }

		public event Action<int, int> Deplacee;

		public int Glissee { get; private set; } = -1;

		public int Vers { get; private set; } = -1;

		public object ChoisieAvantAppui { get; private set; }

		public Point PointAppui => appui;

		public bool AGlisse { get; private set; }
		// Client coordinates packed as 16-bit x (low word) and y (high word).
		static Point PointFromLParam(nint lParam)
		{
			int num = (int)(long)lParam;
			// The casts to short keep the sign, so a pointer above or left of the control gives
			// negative coordinates: a low word of 0xFFF6 gives -10.
			return new Point((short)(num & ushort.MaxValue), (short)((num >> 16) & ushort.MaxValue));
		}

		/// <summary>
		/// Returns a gap index from 0 to Items.Count: the upper half of a row means before it, the
		/// lower half means after it. For a row 3 spanning y 40 to 59, y 48 gives 3 and y 55 gives
		/// 4. A point above the control gives TopIndex, and a point past the last row gives Count.
		/// </summary>
		private int InsertionIndexAt(int y)
		{
			if (Items.Count == 0)
			{
				return 0;
			}
			if (y < 0)
			{
				return TopIndex;
			}
			int num = IndexFromPoint(4, Math.Max(0, y));
			if (num < 0 || num >= Items.Count)
			{
				return Items.Count;
			}
			Rectangle itemRectangle = GetItemRectangle(num);
			if (y <= itemRectangle.Top + itemRectangle.Height / 2)
			{
				return num;
			}
			return num + 1;
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Func<Point, int, bool> Molette { get; set; }

		private void ScrollByWheel(nint wParam, nint lParam)
		{
			if (Glissee >= 0 || Items.Count == 0)
			{
				return;
			}
			// The signed wheel delta sits in the high word of wParam. Keeping the remainder lets
			// small high-resolution deltas add up: 60 and then 60 make one notch.
			resteMolette += (short)(((long)wParam >> 16) & 0xFFFF);
			// Division truncates toward zero, so -180 gives one upward... actually one downward
			// notch with -60 kept as the remainder.
			int num = resteMolette / 120;
			resteMolette -= num * 120;
			// lParam holds screen coordinates for this message.
			Point point = PointToClient(PointFromLParam(lParam));
			for (int i = 0; i < Math.Abs(num); i++)
			{
				int direction = ((num < 0) ? 1 : (-1));
				// Molette may consume each notch; otherwise TopIndex moves by one row, without
				// going above 0 or past the point where nothing is hidden below.
				if (!(Molette?.Invoke(point, direction) ?? false))
				{
					if (direction < 0 && TopIndex > 0)
					{
						TopIndex--;
					}
					else if (direction > 0 && PeutDescendre)
					{
						TopIndex++;
					}
				}
			}
		}

		public bool PeutDescendre
		{
			get
			{
				// True when the rows from TopIndex onward are taller than the client area, meaning
				// some content lies below.
				int num = 0;
				for (int i = Math.Max(0, TopIndex); i < Items.Count; i++)
				{
					if ((num += GetItemHeight(i)) > ClientSize.Height)
					{
						return true;
					}
				}
				return false;
			}
		}

		protected override void WndProc(ref Message m)
		{
			switch (m.Msg)
			{
			case 0x14: // WM_ERASEBKGND
				EraseBelowItems(m.WParam);
				// A result of 1 tells Windows the background is already erased.
				m.Result = (nint)1;
				return;
			case 513: // WM_LBUTTONDOWN
				appui = PointFromLParam(m.LParam);
				// Captured before the base handler, which moves the selection on a press.
				ChoisieAvantAppui = SelectedItem;
				AGlisse = false;
				int num = IndexFromPoint(appui);
				candidate = ((num >= 0 && num < Items.Count && PeutGlisser?.Invoke(num) == true) ? num : (-1));
				break;
			case 512: // WM_MOUSEMOVE
				if (candidate >= 0 && (Control.MouseButtons & MouseButtons.Left) != 0)
				{
					Point point = PointFromLParam(m.LParam);
					// A drag starts only after the pointer moves more than Seuil pixels vertically
					// while the left button is held.
					if (Glissee < 0 && Math.Abs(point.Y - appui.Y) > Seuil)
					{
						Glissee = candidate;
						AGlisse = true;
						Cursor = Cursors.SizeNS;
					}
					if (Glissee >= 0)
					{
						// Scrolls one row per move message while the pointer is within 8 pixels of
						// the top or bottom edge.
						if (point.Y < 8 && TopIndex > 0)
						{
							TopIndex--;
						}
						else if (point.Y > ClientSize.Height - 8 && TopIndex < Items.Count - 1)
						{
							TopIndex++;
						}
						int num2 = InsertionIndexAt(point.Y);
						// Gaps Glissee and Glissee + 1 leave the order unchanged, so they are
						// never vetoed. An explicit false from PeutAller turns the target into -1,
						// which shows the No cursor.
						if (num2 != Glissee && num2 != Glissee + 1 && PeutAller?.Invoke(Glissee, num2) == false)
						{
							num2 = -1;
						}
						Cursor = ((num2 >= 0 || !AGlisse) ? Cursors.SizeNS : Cursors.No);
						if (num2 != Vers)
						{
							Vers = num2;
							Invalidate();
						}
						// Withholds the move from the native list box so it does not drag-select
						// during a drag.
						return;
					}
				}
				break;
			case 514: // WM_LBUTTONUP
			{
				if (Glissee >= 0)
				{
					int glissee = Glissee;
					int vers = Vers;
					// The drag state is cleared before the base handler and Deplacee run, so
					// handlers see no drag in progress.
					Vers = (Glissee = (candidate = -1));
					Cursor = Cursors.Default;
					Invalidate();
					base.WndProc(ref m);
					// Vers is a gap index counted in the list before the move. Moving row 1 to gap
					// 4 means placing it after row 3.
					if (vers >= 0 && vers != glissee && vers != glissee + 1)
					{
						this.Deplacee?.Invoke(glissee, vers);
					}
					return;
				}
				else
				{
					candidate = -1;
				}
				break;
			}
			case 522: // WM_MOUSEWHEEL
				ScrollByWheel(m.WParam, m.LParam);
				// The message is not passed to the base, so the native list box does not scroll as
				// well.
				m.Result = IntPtr.Zero;
				return;
			}
			base.WndProc(ref m);
		}
	}
}
