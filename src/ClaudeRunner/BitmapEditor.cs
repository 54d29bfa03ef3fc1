/*
 * Edits 32-bit ARGB bitmaps by copying the locked pixel rows into a flat int array, working on
 * that array, and, for edits, copying the rows back before unlocking. The flood fill grows a
 * region from a start pixel using a per-channel tolerance. The color replacement swaps exact
 * matches, and the bounds search finds the smallest rectangle whose pixels differ from a
 * background color. Each public method locks and unlocks the bitmap itself, so no state carries
 * over between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ClaudeRunner
{
    internal static class BitmapEditor
    {
        /// <summary>
        /// Copies one row at a time because Stride can be larger than Width times four, so the
        /// returned array is packed with index y * width + x. The caller must pass data to
        /// UnlockBits.
        /// </summary>
        private static int[] LockPixels(Bitmap bitmap, out BitmapData data, ImageLockMode mode)
        {
            data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), mode, PixelFormat.Format32bppArgb);
            int[] pixels = new int[bitmap.Width * bitmap.Height];
            for (int row = 0; row < bitmap.Height; row++)
            {
                Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * bitmap.Width, bitmap.Width);
            }
            return pixels;
        }

        /// <summary>
        /// Outside an exact match, each of the alpha, red, green and blue bytes (shifts 24, 16, 8,
        /// 0) must differ by at most tolerance. With tolerance 48, red 200 against 160 passes (40),
        /// while 200 against 140 fails (60).
        /// </summary>
        private static bool ColorsMatch(int color, int target, int tolerance)
        {
            if (color == target)
            {
                return true;
            }

            return Math.Abs(((color >> 16) & 0xFF) - ((target >> 16) & 0xFF)) <= tolerance && Math.Abs(((color >> 8) & 0xFF) - ((target >> 8) & 0xFF)) <= tolerance && Math.Abs(((color >> 0) & 0xFF) - ((target >> 0) & 0xFF)) <= tolerance && Math.Abs(((color >> 24) & 0xFF) - ((target >> 24) & 0xFF)) <= tolerance;
        }

        public static void FloodFill(Bitmap bitmap, Point start, Color fillColor, int tolerance = 48)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            BitmapData data;
            int[] pixels = LockPixels(bitmap, out data, ImageLockMode.ReadWrite);
            try
            {
                // Every candidate is compared with this original start color, not with its
                // neighbour, so the accepted range cannot drift across the region.
                int targetColor = pixels[start.Y * width + start.X];
                int fill = fillColor.ToArgb();
                // The finally block still unlocks on this early return, and nothing needs writing
                // back.
                if (targetColor == fill)
                {
                    return;
                }

                // A filled pixel can still match the target within tolerance, so without this
                // array those pixels would be pushed and filled again.
                bool[] visited = new bool[pixels.Length];
                Stack<(int, int)> pending = new Stack<(int, int)>();
                pending.Push((start.X, start.Y));
                while (pending.Count > 0)
                {
                    var (x, y) = pending.Pop();
                    // Moves left to the first pixel of the matching run, so each popped seed fills
                    // its whole horizontal stretch.
                    while (x > 0 && !visited[y * width + (x - 1)] && ColorsMatch(pixels[y * width + (x - 1)], targetColor, tolerance))
                    {
                        x--;
                    }

                    // These flags record whether the neighbour of the previous pixel already began
                    // a matching run, so only one seed is pushed per run. A row above that matches
                    // at x 3 to 6, fails at 7 and matches at 8 pushes (3, y-1) and (8, y-1).
                    bool spanAbove = false;
                    bool spanBelow = false;
                    while (x < width)
                    {
                        int index = y * width + x;
                        if (visited[index] || !ColorsMatch(pixels[index], targetColor, tolerance))
                        {
                            break;
                        }

                        pixels[index] = fill;
                        visited[index] = true;
                        if (y > 0)
                        {
                            bool aboveMatches = !visited[index - width] && ColorsMatch(pixels[index - width], targetColor, tolerance);
                            if (aboveMatches && !spanAbove)
                            {
                                pending.Push((x, y - 1));
                            }

                            spanAbove = aboveMatches;
                        }

                        if (y < height - 1)
                        {
                            bool belowMatches = !visited[index + width] && ColorsMatch(pixels[index + width], targetColor, tolerance);
                            if (belowMatches && !spanBelow)
                            {
                                pending.Push((x, y + 1));
                            }

                            spanBelow = belowMatches;
                        }

                        x++;
                    }
                }

                // Fills only touched the copy, so every row goes back through Stride before the
                // unlock.
                for (int row = 0; row < height; row++)
                {
                    Marshal.Copy(pixels, row * width, data.Scan0 + row * data.Stride, width);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        public static void ReplaceColor(Bitmap bitmap, Color oldColor, Color newColor)
        {
            BitmapData data;
            int[] pixels = LockPixels(bitmap, out data, ImageLockMode.ReadWrite);
            try
            {
                int oldArgb = oldColor.ToArgb();
                int newArgb = newColor.ToArgb();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Only exact ARGB equality counts, alpha included, with no tolerance.
                    if (pixels[i] == oldArgb)
                    {
                        pixels[i] = newArgb;
                    }
                }

                for (int row = 0; row < bitmap.Height; row++)
                {
                    Marshal.Copy(pixels, row * bitmap.Width, data.Scan0 + row * data.Stride, bitmap.Width);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        public static Rectangle? GetColorBounds(Bitmap bitmap, Color background)
        {
            BitmapData data;
            int[] pixels = LockPixels(bitmap, out data, ImageLockMode.ReadOnly);
            // Unlocked at once because the scan below reads only the copied array.
            bitmap.UnlockBits(data);
            int backgroundArgb = background.ToArgb();
            int left = bitmap.Width;
            int top = bitmap.Height;
            // A right value of -1 means no pixel differed, so the method returns null. FromLTRB
            // takes exclusive right and bottom edges, hence the + 1: a single differing pixel at
            // (5, 2) yields X 5, Y 2, width 1, height 1.
            int right = -1;
            int bottom = -1;
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    if (pixels[y * bitmap.Width + x] != backgroundArgb)
                    {
                        if (x < left)
                        {
                            left = x;
                        }

                        if (x > right)
                        {
                            right = x;
                        }

                        if (y < top)
                        {
                            top = y;
                        }

                        if (y > bottom)
                        {
                            bottom = y;
                        }
                    }
                }
            }

            if (right >= 0)
            {
                return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            }

            return null;
        }
    }
}
