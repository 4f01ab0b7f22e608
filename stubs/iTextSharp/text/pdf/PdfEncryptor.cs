/*
 * Stand-in for iTextSharp 5 (not the real library): writes a document encrypted with new passwords.
 */
using System;
using System.IO;

namespace iTextSharp.text.pdf
{
    public static class PdfEncryptor
    {
        public static void Encrypt(PdfReader reader, Stream os, bool strength, string userPassword, string ownerPassword, int permissions)
        {
            throw new NotImplementedException();
        }
    }
}
