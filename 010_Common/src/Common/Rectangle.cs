using System;

namespace Obrinex.Common
{
    /// <summary>
    /// A rectangle with double-precisions. Used as an internal representation of a rectangle (e.g. cropping).
    /// </summary>
    public struct Rectangle
    {
        /// <summary>
        /// Position of the rectangle on the X axis.
        /// </summary>
        public double X;
        /// <summary>
        /// Position of the rectangle on the Y axis.
        /// </summary>
        public double Y;
        /// <summary>
        /// Width of the rectangle.
        /// </summary>
        public double Width;
        /// <summary>
        /// Height of the rectangle.
        /// </summary>
        public double Height;

        public Rectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Converts the internal rectangle to an Xwt representation of a rectangle.
        /// </summary>
        public Xwt.Rectangle ToXwtRectangle() { return new Xwt.Rectangle(X, Y, Width, Height); }

        /// <summary>
        /// Converts an Xwt representation of a rectangle to an internal representation.
        /// </summary>
        public static Rectangle FromXwtRectangle(Xwt.Rectangle xwt_rectangle) { return new Rectangle() { X = xwt_rectangle.X, Y = xwt_rectangle.Y, Width = xwt_rectangle.Width, Height = xwt_rectangle.Height }; }

        /// <summary>
        /// Compares exact doubles, so values that differ only by rounding are unequal. A rectangle
        /// containing NaN is not equal to itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj is Rectangle == false)
                return false;

            var rcrop = (Rectangle)obj;

            return this.X == rcrop.X &&
                   this.Y == rcrop.Y &&
                   this.Width == rcrop.Width &&
                   this.Height == rcrop.Height;
        }

        /// <summary>
        /// HashCode.Combine is seeded per process, so these hashes must not be persisted or shared
        /// across processes.
        /// </summary>
        public override int GetHashCode() { return HashCode.Combine(X, Y, Width, Height); }
    }
}
