/*
 * Stand-in for iTextSharp 5 (not the real library): a stamper that adds a signature. Its whole
 * update (appended to the original bytes, or the rewritten document) is made in memory by
 * PdfSignatureAppearance.PreClose, and written out when the signature is put in by Close.
 */
using System.IO;

namespace iTextSharp.text.pdf
{
    public partial class PdfStamper
    {
        private PdfSignatureAppearance sigApp;

        /// <summary>A stamper for one new signature; with append the original bytes stay as they are and the
        /// changes follow as an incremental update. The temporary file is not needed (the update is made in memory).</summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            PdfStamper stamper = new PdfStamper(reader, os, append);
            stamper.sigApp = new PdfSignatureAppearance(stamper);
            stamper.writer.SignatureAppearance = stamper.sigApp;
            return stamper;
        }

        public PdfSignatureAppearance SignatureAppearance { get { return sigApp; } }

        /// <summary>Writes the changes into the writer's file; a later Close does nothing.</summary>
        internal void ApplySignatureChanges()
        {
            closed = true;
            ApplyChanges();
        }
    }

    public partial class PdfWriter
    {
        /// <summary>The signature being added, for a stamper made by PdfStamper.CreateSignature.</summary>
        internal PdfSignatureAppearance SignatureAppearance;

        internal long OffsetOf(int number) { return offsets[number]; }

        /// <summary>Writes the signed file to the output stream and closes it.</summary>
        internal void WriteSignedFile(byte[] file)
        {
            os.Write(file, 0, file.Length);
            os.Flush();
            os.Close();
        }
    }
}
