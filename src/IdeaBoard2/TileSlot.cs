/*
 * Mutable tile record holding position, size defaulting to 160 by 90, and three flags.
 */
namespace IdeaBoard2
{
	internal sealed class TileSlot
	{
		public float X { get; set; }

		public float Y { get; set; }

		public bool Libre { get; set; }

		public bool Reduit { get; set; }

		public float Largeur { get; set; } = 160f;

		public float Hauteur { get; set; } = 90f;

		public bool Auto { get; set; } = true;
	}
}
