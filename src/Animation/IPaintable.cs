using System.Drawing;

namespace Animation;

internal interface IPaintable {
    void Paint(Graphics graphics, Rectangle bounds);
    /// <summary>
    /// Default implementations let painters opt in; static ones need not override.
    /// </summary>
    bool EnMouvement => false;
    Rectangle Devant => Rectangle.Empty;
}
