/*
 * Stand-in for iTextSharp 5 (not the real library): a picture to be placed in a PDF.
 */
using System;

namespace iTextSharp.text
{
    public partial class Image : Rectangle
    {
        protected Image() : base(0, 0) { }

        public static Image GetInstance(string filename) { throw new NotImplementedException(); }
        public static Image GetInstance(System.Drawing.Image image, System.Drawing.Imaging.ImageFormat format) { throw new NotImplementedException(); }

        public float RotationDegrees { get; set; }
        public void ScaleAbsolute(float newWidth, float newHeight) { throw new NotImplementedException(); }
        public void SetAbsolutePosition(float absoluteX, float absoluteY) { throw new NotImplementedException(); }
    }
}
