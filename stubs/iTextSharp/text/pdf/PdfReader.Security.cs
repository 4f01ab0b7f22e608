/*
 * Stand-in for iTextSharp 5 (not the real library): the reader's side of the standard security
 * handler.
 */
using System;

namespace iTextSharp.text.pdf
{
    public partial class PdfReader
    {
        private PdfEncryption decrypt;
        private bool ownerPasswordUsed;

        public bool IsEncrypted() { return decrypt != null; }

        /// <summary>True for a document that is not encrypted, or that was opened with its owner password.</summary>
        public bool IsOpenedWithFullPermissions { get { return decrypt == null || ownerPasswordUsed; } }

        private void ReadDecryption()
        {
            throw new NotImplementedException("encrypted PDF");
        }

        private void DecryptObject(PdfObject obj, int num, int gen)
        {
            if (decrypt == null) return;
            throw new NotImplementedException("encrypted PDF");
        }

        private byte[] DecryptStream(PRStream s, byte[] data, int num, int gen)
        {
            if (decrypt == null) return data;
            throw new NotImplementedException("encrypted PDF");
        }
    }

    public partial class PdfEncryption
    {
        public byte[] EncryptBytes(int num, int gen, byte[] data)
        {
            throw new NotImplementedException("encryption");
        }
    }
}
