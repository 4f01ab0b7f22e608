/*
 * Stand-in for iTextSharp 5 (not the real library): the reader's side of the standard security
 * handler. Strings of indirect objects and streams are decrypted as they are read; not decrypted
 * are the /Encrypt dictionary, the trailer /ID, xref streams, objects inside object streams (their
 * stream is decrypted whole), /Metadata streams when /EncryptMetadata is false, and, as ISO 32000-2
 * 7.6.2 says, the /Contents of a signature dictionary (a dictionary with /ByteRange): signers write
 * it in clear, since the signature covers the file around it.
 */
using System;

namespace iTextSharp.text.pdf
{
    public partial class PdfReader
    {
        private PdfEncryption decrypt;
        private bool ownerPasswordUsed;
        private int encryptNum = -1;

        public bool IsEncrypted() { return decrypt != null; }

        /// <summary>True for a document that is not encrypted, or that was opened with its owner password.</summary>
        public bool IsOpenedWithFullPermissions { get { return decrypt == null || ownerPasswordUsed; } }

        /// <summary>The security handler of an encrypted document, else null.</summary>
        internal PdfEncryption Decryption { get { return decrypt; } }

        /// <summary>Authenticates the password against the trailer's /Encrypt; objects read before are read again.</summary>
        private void ReadDecryption()
        {
            PdfObject encRef = trailer.Get(PdfName.ENCRYPT);
            if (encRef is PdfIndirectReference) encryptNum = ((PdfIndirectReference)encRef).Number;
            decrypt = null;
            PdfArray ids = trailer.GetAsArray(PdfName.ID);
            PdfString id = ids != null && ids.Size > 0 ? ids.GetAsString(0) : null;
            decrypt = new PdfEncryption(GetPdfObject(encRef) as PdfDictionary, id == null ? new byte[0] : id.GetOriginalBytes(),
                password ?? new byte[0], out ownerPasswordUsed);
            cache.Clear();
            objStmOffsets.Clear();
        }

        private void DecryptObject(PdfObject obj, int num, int gen)
        {
            if (decrypt == null || num == encryptNum) return;
            if (obj is PdfString) ((PdfString)obj).SetBytes(decrypt.DecryptString(num, gen, ((PdfString)obj).GetOriginalBytes()));
            else if (obj is PdfArray) foreach (PdfObject o in (PdfArray)obj) DecryptObject(o, num, gen);
            else if (obj is PdfDictionary)
            {
                PdfDictionary d = (PdfDictionary)obj;
                if (PdfName.XREF.Equals(d.Get(PdfName.TYPE))) return;
                bool sig = d.Contains(PdfName.BYTERANGE);
                foreach (PdfName k in d.Keys) if (!(sig && PdfName.CONTENTS.Equals(k))) DecryptObject(d.Get(k), num, gen);
            }
        }

        private byte[] DecryptStream(PRStream s, byte[] data, int num, int gen)
        {
            if (decrypt == null) return data;
            PdfObject type = s.Get(PdfName.TYPE);
            if (PdfName.XREF.Equals(type) || (PdfName.METADATA.Equals(type) && !decrypt.EncryptMetadata)) return data;
            return decrypt.DecryptStream(num, gen, data);
        }
    }
}
