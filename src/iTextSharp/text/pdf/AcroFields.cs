/*
 * Adds signature checks and lookups to the form-field reader. Revision boundaries come from a raw
 * byte scan for each "%%EOF" marker in RevisionEnds. SignatureCoversWholeDocumentEx compares those
 * offsets, the file length and the coverage of every signature. ExtractLastRevision compares them
 * with the start of a signature's /Contents. GetSignCertB64 and GetNormalAppearance read the
 * signer certificate and the widget appearance of a named field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace iTextSharp.text.pdf
{
    public partial class AcroFields
    {
        /// <summary>
        /// 签名覆盖文档的检查方式
        /// </summary>
        public enum SignatureCovertCheckType
        {
            NoCheckCover = 0,
            CheckCoveredEntire = 1,
            CheckCoveredRevision = 2,
        }

        /// <summary>
        /// 签名是否覆盖文档：
        /// NoCheckCover 只判断是否为最后一个签名（后面没有其他签名）；
        /// CheckCoveredEntire 签名覆盖整个文件；
        /// CheckCoveredRevision 签名后追加的每个修订版都以一个签名结束，且文件结尾由最后一个签名覆盖（签名后未被其他方式修改）
        /// </summary>
        public bool SignatureCoversWholeDocumentEx(string name, SignatureCovertCheckType checkType)
        {
            long coverage = GetSignatureCoverage(name);
            // A negative coverage means there is nothing to check for this name, and the result is
            // false.
            if (coverage < 0)
            {
                return false;
            }
            // Collects the end of the coverage of each signature the document lists, so the cases
            // below can ask whether an offset is a signed end.
            List<long> signedEnds = new List<long>();
            foreach (string sigName in GetSignatureNames())
            {
                signedEnds.Add(GetSignatureCoverage(sigName));
            }
            switch (checkType)
            {
                case SignatureCovertCheckType.NoCheckCover:
                    // The signature passes when no signature reaches further into the file. For
                    // example, coverage 5000 passes against others at 3000 and 5000, but coverage
                    // 3000 fails.
                    return coverage == signedEnds.Max();
                case SignatureCovertCheckType.CheckCoveredEntire:
                    return coverage == reader.FileLength;
                default:
                    // The default case handles CheckCoveredRevision and any other value. The whole
                    // file must end where some signature's coverage ends.
                    if (signedEnds.Max() != reader.FileLength)
                    {
                        return false;
                    }
                    // Each %%EOF end after this signature must also be a signed end. For example,
                    // ends 3000, 4000 and 5000 with signatures covering 3000 and 5000 fail at
                    // 4000, an unsigned revision.
                    foreach (long end in RevisionEnds())
                    {
                        if (end > coverage && !signedEnds.Contains(end))
                        {
                            return false;
                        }
                    }
                    return true;
            }
        }

        /// <summary>
        /// 各修订版的结束位置（%%EOF及其后的换行之后）
        /// </summary>
        private List<long> RevisionEnds()
        {
            List<long> ends = new List<long>();
            byte[] buf = reader.SourceBytes;
            byte[] eof = Encoding.ASCII.GetBytes("%%EOF");
            // Each offset is tested, and a match is recorded after an optional CR and then an
            // optional LF. So "%%EOF\r\n" at offset 100 gives 107, and a bare "%%EOF" at the very
            // end gives the file length.
            for (int i = 0; i + eof.Length <= buf.Length; i++)
            {
                int k = 0;
                while (k < eof.Length && buf[i + k] == eof[k])
                {
                    k++;
                }
                if (k < eof.Length)
                {
                    continue;
                }
                int end = i + eof.Length;
                if (end < buf.Length && buf[end] == '\r')
                {
                    end++;
                }
                if (end < buf.Length && buf[end] == '\n')
                {
                    end++;
                }
                ends.Add(end);
            }
            return ends;
        }

        public string GetSignCertB64(string name)
        {
            security.PdfPKCS7 pk = VerifySignature(name);
            // Returns an empty string when no PKCS#7 object or signing certificate is obtained;
            // otherwise returns the encoded certificate as Base64.
            if (null == pk || null == pk.SigningCertificate)
            {
                return "";
            }
            return Convert.ToBase64String(pk.SigningCertificate.GetEncoded());
        }

        /// <summary>
        /// 域的第一个控件的正常外观（/AP /N）
        /// </summary>
        public PdfObject GetNormalAppearance(string name)
        {
            Item item = GetFieldItem(name);
            if (null == item || 0 == item.Size)
            {
                return null;
            }
            // Only widget 0 is read; other widgets of the same field are ignored.
            PdfDictionary ap = item.GetWidget(0).GetAsDict(PdfName.AP);
            return null == ap ? null : ap.Get(PdfName.N);
        }

        /// <summary>
        /// 该签名所在修订版追加之前的文档（到前一个修订版的%%EOF为止）
        /// </summary>
        public Stream ExtractLastRevision(string name)
        {
            PdfDictionary v = GetSignatureDictionary(name);
            PdfArray br = null == v ? null : v.GetAsArray(PdfName.BYTERANGE);
            if (null == br || br.Size < 2)
            {
                return null;
            }
            // ByteRange is [offset1 length1 offset2 length2]. When the first range starts at 0,
            // element 1 (its length) is also the offset where /Contents begins.
            long contentsStart = br.GetAsNumber(1).LongValue;
            long end = -1;
            // Keeps the latest revision end at or before that offset, which is the end of the
            // preceding revision. For example, ends 3000 and 5000 with /Contents at 4200 give
            // 3000.
            foreach (long e in RevisionEnds())
            {
                if (e <= contentsStart)
                {
                    end = Math.Max(end, e);
                }
            }
            // A signature in the first revision has no earlier %%EOF, so the result is null.
            if (end <= 0)
            {
                return null;
            }
            // The read-only MemoryStream wraps SourceBytes without copying them. The int cast
            // limits the length to int range.
            return new MemoryStream(reader.SourceBytes, 0, (int)end, false);
        }
    }
}
