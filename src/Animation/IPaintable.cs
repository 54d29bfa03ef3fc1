using System.Drawing;

namespace Animation;

internal interface IPaintable {
    void Paint(Graphics graphics, Rectangle bounds);
    /// <summary>
    /// Painters that never move or cover anything answer false and Rectangle.Empty.
    /// </summary>
    bool EnMouvement { get; }
    Rectangle Devant { get; }
}
