/*
 * Stand-in for iTextSharp 5 (not the real library): writes a document encrypted with new passwords.
 */
using System.IO;
using System.Text;

namespace iTextSharp.text.pdf
{
    public static class PdfEncryptor
    {
        /// <summary>Rewrites the whole document through a stamper, encrypted with the standard handler: strength true
        /// gives RC4 with a 128 bit key (revision 3), false RC4 40 bit (revision 2). Passwords are taken as UTF-8,
        /// as the control reads them; an empty owner password becomes a random one.</summary>
        public static void Encrypt(PdfReader reader, Stream os, bool strength, string userPassword, string ownerPassword, int permissions)
        {
            PdfStamper stamper = new PdfStamper(reader, os);
            stamper.Writer.crypto = PdfEncryption.ForNewPasswords(reader, Encoding.UTF8.GetBytes(userPassword ?? ""),
                Encoding.UTF8.GetBytes(ownerPassword ?? ""), permissions, strength);
            stamper.Close();
        }
    }
}
