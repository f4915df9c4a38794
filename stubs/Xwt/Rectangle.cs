// Stand-in for Xwt (the cross-platform UI toolkit; not served by NuGet): Xwt.Rectangle, the one type that
// Obrinex.Common.Rectangle converts to and from.
namespace Xwt
{
    public struct Rectangle
    {
        public Rectangle(double x, double y, double width, double height)
        {
            X      = x;
            Y      = y;
            Width  = width;
            Height = height;
        }

        public double X      { get; set; }
        public double Y      { get; set; }
        public double Width  { get; set; }
        public double Height { get; set; }
    }
}
