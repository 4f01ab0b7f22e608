/*
 * Stand-in for iTextSharp 5 (not the real library): a rectangle in PDF user space, as the
 * project uses it for page sizes and seal areas.
 */
namespace iTextSharp.text
{
    public partial class Rectangle
    {
        protected float llx, lly, urx, ury;
        protected int rotation;

        public Rectangle(float llx, float lly, float urx, float ury)
        {
            this.llx = llx; this.lly = lly; this.urx = urx; this.ury = ury;
        }
        public Rectangle(float urx, float ury) : this(0, 0, urx, ury) { }
        public Rectangle(Rectangle rect) : this(rect.llx, rect.lly, rect.urx, rect.ury) { rotation = rect.rotation; }

        public float Left { get { return llx; } set { llx = value; } }
        public float Bottom { get { return lly; } set { lly = value; } }
        public float Right { get { return urx; } set { urx = value; } }
        public float Top { get { return ury; } set { ury = value; } }
        public float Width { get { return urx - llx; } }
        public float Height { get { return ury - lly; } }
        public int Rotation { get { return rotation; } }

        /// <summary>The same rectangle turned by 90 degrees: width and height swapped, rotation advanced.</summary>
        public Rectangle Rotate()
        {
            Rectangle rect = new Rectangle(lly, llx, ury, urx);
            rect.rotation = (rotation + 90) % 360;
            return rect;
        }

        public override string ToString()
        {
            return "Rectangle: " + Width + "x" + Height + " (rot: " + rotation + " degrees)";
        }
    }
}
