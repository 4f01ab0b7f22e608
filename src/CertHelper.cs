/*
 * Reads fields out of X.509 certificates supplied as Base64 and checks whether the current user
 * can sign with a given certificate. GetX509Cert turns the Base64 into a BouncyCastle certificate,
 * and the other methods start from it. One GetCertInfo overload maps a numeric field ID to a
 * string, and the XML overload walks g_CertDetailInfo to emit one node per non-empty field.
 * CheckCertOwner signs fixed data in one of two ways: through the native TGCertBase.dll for SM2
 * certificates, or as a CMS signature using the matching certificate from the current user's
 * personal store. Failures are logged through tgLog and become empty strings, null or an error
 * code rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Icao;

using System.Security.Cryptography.Pkcs;

using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using iTextSharp.text.pdf.security;

namespace CaltaLio
{
    /// <summary>
    /// 电子签名操作类
    /// </summary>
    class CertHelper
    {
        //国密电子签名硬件结构参数
        public const Int64 SGD_GET_CERT_VERSION = 1;			//证书版本
        public const Int64 SGD_GET_CERT_SERIAL = 2;			//证书序列号
        public const Int64 SGD_GET_CERT_SIGNALG = 3;			//证书签名算法标识
        public const Int64 SGD_GET_CERT_ISSUER_C = 4;			//颁发者证书国家
        public const Int64 SGD_GET_CERT_ISSUER_O = 5;			//颁发者证书组织
        public const Int64 SGD_GET_CERT_ISSUER_OU = 6;			//颁发者证书单元
        public const Int64 SGD_GET_CERT_ISSUER_S = 7;			//颁发者证书省市
        public const Int64 SGD_GET_CERT_ISSUER_CN = 8;			//颁发者证书通用名
        public const Int64 SGD_GET_CERT_ISSUER_L = 9;			//颁发者证书位置
        /// <summary>
        /// The IDs are not contiguous (9 then 16, 26 then 32, 34 then 4097), so GetCertInfo matches
        /// them by value in a switch rather than using them as indexes.
        /// </summary>
        public const Int64 SGD_GET_CERT_ISSUER_E = 16;			//颁发者证书email
        public const Int64 SGD_GET_CERT_NOTBEFORE = 17;			//证书有效期起始时间
        public const Int64 SGD_GET_CERT_AFTER = 18;			//证书有效期截止时间
        public const Int64 SGD_GET_CERT_SUBJECT_C = 19;		//使用者证书国家
        public const Int64 SGD_GET_CERT_SUBJECT_O = 20;		//使用者证书组织
        public const Int64 SGD_GET_CERT_SUBJECT_OU = 21;		//使用者证书单元
        public const Int64 SGD_GET_CERT_SUBJECT_S = 22;		//使用者证书省市
        public const Int64 SGD_GET_CERT_SUBJECT_CN = 23;		//使用者证书通用名
        public const Int64 SGD_GET_CERT_SUBJECT_L = 24;		//使用者证书位置
        public const Int64 SGD_GET_CERT_SUBJECT_E = 25;		//使用者证书email
        public const Int64 SGD_GET_CERT_SUBJECT_PH = 26;		//电话号码
        /// <summary>
        /// The GN IDs read the given-name attribute; ISSUER_GN has a case in GetCertInfo but no
        /// entry in g_CertDetailInfo, so the XML overload never emits it.
        /// </summary>
        public const Int64 SGD_GET_CERT_ISSUER_GN = 32;
        public const Int64 SGD_GET_CERT_SUBJECT_GN = 33;
        public const Int64 SGD_GET_CERT_DER_PUBKEY = 34;		//返回签名证书的DER格式公钥信息
        public const Int64 SGD_GET_CERT_ISSUER_DN = 4097;		//返回签名证书的颁发者全称
        public const Int64 SGD_GET_CERT_SUBJECT_DN = 4098;	//返回签名证书的持有者全称

        /// <summary>
        /// 证书信息ID和KEY值
        /// </summary>
        public struct _cert_detail_info
        {
            public string _key;                // 证书信息字段KEY值
            public Int64 _certInfID;	    // 证书信息ID

            public _cert_detail_info(string key, Int64 id)
            {
                _key = key; _certInfID = id;
            }
        }

        /// <summary>
        /// Ordered table that drives the XML overload of GetCertInfo: each entry pairs an XML node
        /// name with a field ID, and nodes are emitted in this order. A new entry needs a matching
        /// case in GetCertInfo(cert, type), otherwise its value stays empty and the node is
        /// skipped.
        /// </summary>
        public static _cert_detail_info[] g_CertDetailInfo =
        {
            new _cert_detail_info("certVersion",        SGD_GET_CERT_VERSION),
            new _cert_detail_info("certSerial",         SGD_GET_CERT_SERIAL),
            new _cert_detail_info("certSignalg",        SGD_GET_CERT_SIGNALG),
            new _cert_detail_info("certIssuerC",       SGD_GET_CERT_ISSUER_C),
            new _cert_detail_info("certIssuerO",       SGD_GET_CERT_ISSUER_O),
            new _cert_detail_info("certIssuerOu",      SGD_GET_CERT_ISSUER_OU),

            new _cert_detail_info("certIssuerS",      SGD_GET_CERT_ISSUER_S),
            new _cert_detail_info("certIssuerCn",     SGD_GET_CERT_ISSUER_CN),
            new _cert_detail_info("certIssuerL",      SGD_GET_CERT_ISSUER_L),
            new _cert_detail_info("certIssuerE",      SGD_GET_CERT_ISSUER_E),
            new _cert_detail_info("certNotbefore",    SGD_GET_CERT_NOTBEFORE),
            new _cert_detail_info("certAfter",        SGD_GET_CERT_AFTER),
            new _cert_detail_info("certSubjectC",     SGD_GET_CERT_SUBJECT_C),
            new _cert_detail_info("certSubjectO",     SGD_GET_CERT_SUBJECT_O),
            new _cert_detail_info("certSubjectOu",    SGD_GET_CERT_SUBJECT_OU),
            new _cert_detail_info("certSubjectS",     SGD_GET_CERT_SUBJECT_S),
            new _cert_detail_info("certSubjectCn",    SGD_GET_CERT_SUBJECT_CN),
            new _cert_detail_info("certSubjectL",     SGD_GET_CERT_SUBJECT_L),
            new _cert_detail_info("certSubjectE",     SGD_GET_CERT_SUBJECT_E),
            new _cert_detail_info("certSubjectPh",     SGD_GET_CERT_SUBJECT_PH),
            new _cert_detail_info("certSubjectGn",     SGD_GET_CERT_SUBJECT_GN),

            new _cert_detail_info("certIssuerDn",     SGD_GET_CERT_ISSUER_DN),
            new _cert_detail_info("certSubjectDn",     SGD_GET_CERT_SUBJECT_DN),

            new _cert_detail_info("certDerPubkey",    SGD_GET_CERT_DER_PUBKEY),
        };

        /// <summary>
        /// 签名方法
        /// </summary>
        /// <param name="certSN">证书序列号</param>
        /// <param name="pucOriginalB64">原文BASE64编码，这个数据只有签名和验签需要的时候才输入</param>
        /// <param name="lSignType">签名类型</param>
        /// <param name="pcDigestAlg">Hash算法标识</param>
        /// <param name="pSignValueB64">输出，签名值</param>
        /// <param name="pSignValueB64Len">输出->输入，签名值长度.</param>
        /// <param name="certB64">证书Base64</param>
        /// <returns>签名是否成功, 返回0成功，返回非0失败。</returns>
        [DllImport("TGCertBase.dll", EntryPoint = "TG_SignDataEx")]
        static extern int TG_SignDataEx(
            string certSN,           // Certificate SN
            string pucOriginalB64,  // base64 encode of original data
            Int32 lSignType,         // signature type
            string pcDigestAlg,      // the OID of digest function
            ref byte pSignValueB64,          // signed result
            ref Int32 pSignValueB64Len,      // signed result length.If the length of SignValue is insufficient, the function would return SAR_MEMORYERR and make pulSignValueLen equal to the required length of SignValue, which buffer pointed by pcSignValue
		    string certB64 );        // certificate Base64 String


        /// <summary>
        /// 将Base64编码的字符串转化为证书对象
        /// </summary>
        /// <param name="certB64">证书Base64</param>
        /// <returns>证书信息</returns>
        static public Org.BouncyCastle.X509.X509Certificate GetX509Cert(string certB64)
        {
            // Any failure, such as invalid Base64 or bytes that are not a certificate, is logged
            // and yields null, so callers receive null instead of an exception.
            Org.BouncyCastle.X509.X509Certificate cert = null;
            try
            {
                byte[] certRawdata = Convert.FromBase64String(certB64);
                // The bytes are first loaded as a .NET certificate, then its RawData is re-parsed
                // by BouncyCastle, the type the rest of this class reads fields from.
                System.Security.Cryptography.X509Certificates.X509Certificate2 oX509Cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(certRawdata);
                if (oX509Cert != null)
                {
                    X509CertificateParser oCertParser = new X509CertificateParser();
                    cert = oCertParser.ReadCertificate(oX509Cert.RawData);
                }
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
                cert = null;
            }
            return cert;
        }

        /// <summary>
        /// 判断用户是否已绑定证书
        /// </summary>
        /// <param name="certB64">证书Base64</param>
        /// <returns>
        /// TG_OK: 用户已绑定
        /// 其他: 用户未绑定，未找到证书，或用户取消
        /// </returns>
        static public ErrorMsgData CheckCertOwner(string certB64)
        {
            // Starts as "certificate not found"; only a successful signature moves it to TG_OK, so
            // a failed sign or a missing store certificate returns this default unless the
            // user-cancel or forgotten-password codes below replace its code.
            ErrorMsgData objErr = TGErrorMsg.TG_SIGNCERT_ISNOT_EXIST;
            // Fixed probe data: the signature produced from it is discarded, and the method only
            // checks that signing with the certificate's private key succeeds.
            byte[] pData = Encoding.Default.GetBytes("123456");
            try
            {
                Org.BouncyCastle.X509.X509Certificate cert = GetX509Cert(certB64);
                // A null certificate from GetX509Cert throws here and lands in the catch. The
                // signature algorithm OID chooses the path: SM2 goes to the native library,
                // anything else to .NET CMS.
                bool bGMCert = EncryptionAlgorithms.GetAlgorithm(cert.SigAlgOid).Equals("SM2");
                if (bGMCert)
                {
                    // 8192 is the output buffer's capacity, passed by reference as its length so
                    // the native call can rewrite it.
                    Int32 lSignatureLen = 8192;
                    byte[] pSignatureLen = new byte[lSignatureLen];
                    // The native call receives the serial as the uppercase hex string from
                    // GetCertInfo, e.g. serial bytes 01 A2 become "01A2".
                    string certSN = GetCertInfo(certB64, CertHelper.SGD_GET_CERT_SERIAL);
                    string sData = Convert.ToBase64String(pData);
                    Int32 lSignType = 65536;    //SGD_SIGNTYPE_BASE64;
                    string szDigestOID = "";
                    // Passing the first array element by ref hands the native function a pointer
                    // to the start of the buffer.
                    int lRes = TG_SignDataEx(certSN, sData, lSignType, szDigestOID, ref pSignatureLen[0], ref lSignatureLen, certB64);
                    if (0 == lRes)
                    {
                        objErr = TGErrorMsg.TG_OK;
                    }
                    else
                    {
                        // Only the user-cancel and forgotten-password codes are carried into the
                        // result; any other non-zero code is just logged and the not-exist error
                        // is returned.
                        if (TGErrorMsg.TG_USER_CANCELED.errorCode == lRes
                            || TGErrorMsg.TG_USER_FORGET_PW.errorCode == lRes)
                        {
                            objErr.errorCode = lRes;
                        }
                        tgLog.logWrite("TG_SignData lRes = " + lRes.ToString());
                    }
                }
                else
                {
                    X509CertificateParser oCertParser = new X509CertificateParser();
                    System.Security.Cryptography.X509Certificates.X509Certificate2 pCert = null;
                    // Searches the current user's personal (My) store read-only; the store is
                    // closed again before signing starts.
                    System.Security.Cryptography.X509Certificates.X509Store Store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                    Store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                    System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator CertEnumerator = Store.Certificates.GetEnumerator();
                    while (CertEnumerator.MoveNext())
                    {
                        System.Security.Cryptography.X509Certificates.X509Certificate2 tmpCert = CertEnumerator.Current;
                        Org.BouncyCastle.X509.X509Certificate pCertTmp = oCertParser.ReadCertificate(tmpCert.RawData);
                        // BouncyCastle certificate equality compares the encoded certificates, so
                        // the match is on the exact certificate, not on subject or serial alone.
                        if (pCertTmp.Equals(cert))
                        {
                            pCert = tmpCert;
                            break;
                        }
                    }
                    Store.Close();
                    if (pCert != null)
                    {
                        // The content is embedded (detached = false), and the signature is
                        // computed with silent = false, so Windows may show a PIN or consent
                        // prompt for the private key.
                        ContentInfo ContInfo = new ContentInfo(pData);
                        SignedCms SignCMS = new SignedCms(ContInfo, false);
                        System.Security.Cryptography.Pkcs.CmsSigner Signer = new System.Security.Cryptography.Pkcs.CmsSigner(pCert);
                        Signer.IncludeOption = System.Security.Cryptography.X509Certificates.X509IncludeOption.EndCertOnly; //不包含整个证书链
                        SignCMS.ComputeSignature(Signer, false);
                        byte[] pdData = SignCMS.Encode();
                        // Getting an encoded message back is taken as proof that the private key
                        // was usable.
                        if (null != pdData)
                        {
                            objErr = TGErrorMsg.TG_OK;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // One specific last-Win32-error value is mapped to TG_USER_CANCELED; any other
                // exception leaves objErr at whatever value it had reached.
                Int32 lErr = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (-2146434962 == lErr)
                {
                    objErr = TGErrorMsg.TG_USER_CANCELED;
                }
                tgLog.logWrite(ex);
            }
            return objErr;
        }

        /// <summary>
        /// 获取证书属性
        /// </summary>
        /// <param name="cert">X509证书</param>
        /// <param name="isIssue">true: 颁发者; false: 使用者</param>
        /// <param name="obj">属性标识</param>
        /// <returns>证书对应的属性信息</returns>
        static private string GetCertSubAttribute(Org.BouncyCastle.X509.X509Certificate cert, 
            bool isIssue,
            Org.BouncyCastle.Asn1.DerObjectIdentifier obj)
        {
            // Returns the first value of the attribute in the chosen DN, or an empty string when
            // the DN lacks it; e.g. a subject with two OU entries yields only the first.
            string sValue = "";
            IList values = null;
            if (isIssue)
            {
                values = cert.IssuerDN.GetValueList(obj);
            }
            else
            {
                values = cert.SubjectDN.GetValueList(obj);
            }
            // Each element is cast to string and the loop stops after the first one.
            foreach (string value in values)
            {
                sValue = value;
                break;
            }

            return sValue;
        }

        /// <summary>
        /// 获取证书属性
        /// </summary>
        /// <param name="cert">X509证书</param>
        /// <param name="type">证书参数关键字</param>
        /// <returns>证书对应的属性信息</returns>
        static public string GetCertInfo(Org.BouncyCastle.X509.X509Certificate cert, Int64 type)
        {
            // Type IDs that match no case return an empty string, as do exceptions such as a null
            // certificate, which are logged.
            string valRes = "";
            try
            {
                switch (type)
                {
                    case SGD_GET_CERT_VERSION: valRes = cert.Version.ToString(); break;
                    // Serial as uppercase hex without separators: serial 0x01A2 gives bytes {01,
                    // A2}, BitConverter gives "01-A2", and Replace leaves "01A2".
                    case SGD_GET_CERT_SERIAL: valRes = (BitConverter.ToString(cert.SerialNumber.ToByteArrayUnsigned())).Replace("-", string.Empty).ToUpper(); break;
                    case SGD_GET_CERT_SIGNALG: valRes = (cert.SigAlgOid); break;
                    case SGD_GET_CERT_ISSUER_C: valRes = GetCertSubAttribute(cert, true, X509Name.C); break;
                    case SGD_GET_CERT_ISSUER_O: valRes = GetCertSubAttribute(cert, true, X509Name.O); break;
                    case SGD_GET_CERT_ISSUER_OU: valRes = GetCertSubAttribute(cert, true, X509Name.OU); break;
                    case SGD_GET_CERT_ISSUER_S: valRes = GetCertSubAttribute(cert, true, X509Name.ST); break;
                    case SGD_GET_CERT_ISSUER_CN: valRes = GetCertSubAttribute(cert, true, X509Name.CN); break;
                    case SGD_GET_CERT_ISSUER_L: valRes = GetCertSubAttribute(cert, true, X509Name.L); break;
                    case SGD_GET_CERT_ISSUER_E: valRes = GetCertSubAttribute(cert, true, X509Name.E); break;
                    // Validity dates are converted to local time and formatted with the shared
                    // TGUtils format, so the text depends on the machine's time zone.
                    case SGD_GET_CERT_NOTBEFORE: valRes = cert.NotBefore.ToLocalTime().ToString(TGUtils.DataTimeFormart); break;
                    case SGD_GET_CERT_AFTER: valRes = cert.NotAfter.ToLocalTime().ToString(TGUtils.DataTimeFormart); break;
                    case SGD_GET_CERT_SUBJECT_C: valRes = GetCertSubAttribute(cert, false, X509Name.C); break;
                    case SGD_GET_CERT_SUBJECT_O: valRes = GetCertSubAttribute(cert, false, X509Name.O); break;
                    case SGD_GET_CERT_SUBJECT_OU: valRes = GetCertSubAttribute(cert, false, X509Name.OU); break;
                    case SGD_GET_CERT_SUBJECT_S: valRes = GetCertSubAttribute(cert, false, X509Name.ST); break;
                    case SGD_GET_CERT_SUBJECT_CN: valRes = GetCertSubAttribute(cert, false, X509Name.CN); break;
                    case SGD_GET_CERT_SUBJECT_L: valRes = GetCertSubAttribute(cert, false, X509Name.L); break;
                    case SGD_GET_CERT_SUBJECT_E: valRes = GetCertSubAttribute(cert, false, X509Name.E); break;
                    case SGD_GET_CERT_SUBJECT_PH: valRes = GetCertSubAttribute(cert, false, X509Name.TelephoneNumber); break;
                    case SGD_GET_CERT_SUBJECT_GN: valRes = GetCertSubAttribute(cert, false, X509Name.GivenName); break;
                    case SGD_GET_CERT_ISSUER_GN: valRes = GetCertSubAttribute(cert, true, X509Name.GivenName); break;
                    // Only the bit-string contents of SubjectPublicKeyInfo are Base64-encoded,
                    // without the algorithm identifier that precedes them in the full structure.
                    case SGD_GET_CERT_DER_PUBKEY: valRes = Convert.ToBase64String(cert.CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.GetBytes()); break;
                    // Full DN in BouncyCastle's X509Name string form, not a per-attribute value.
                    case SGD_GET_CERT_ISSUER_DN: valRes = cert.IssuerDN.ToString(); break;
                    case SGD_GET_CERT_SUBJECT_DN: valRes = cert.SubjectDN.ToString(); break;
                }
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
            }
            return valRes;
        }

        /// <summary>
        /// 根据证书信息ID获取对应信息
        /// </summary>
        /// <param name="certB64">证书Base64</param>
        /// <param name="type">证书参数常量</param>
        /// <returns>证书信息</returns>
        static public string GetCertInfo(string certB64, Int64 type)
        {
            // Parses the certificate on every call, so reading several fields this way decodes the
            // Base64 each time; the XML overload parses once and reuses the object.
            string valRes = "";
            try
            {
                // An unparsable certificate gives null here; the inner GetCertInfo then catches
                // the null dereference and returns an empty string.
                Org.BouncyCastle.X509.X509Certificate cert = GetX509Cert(certB64);
                valRes = GetCertInfo(cert, type);
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
            }
            return valRes;
        }
        
        /// <summary>
        /// 获取具体证书的具体信息
        /// </summary>
        /// <param name="certB64">证书B64信息</param>
        /// <returns>证书信息XML树</returns>
        static public string GetCertInfo(string certB64)
        {
            // Nodes are concatenated side by side with no enclosing root element.
            string sContent = "";
            try
            {
                Org.BouncyCastle.X509.X509Certificate cert = GetX509Cert(certB64);
                // Walks the table in order, calling the field-ID overload on the certificate
                // parsed once above.
                foreach (var item in g_CertDetailInfo)
                {
                    string sTmpVal = GetCertInfo(cert, item._certInfID);
                    // Empty values are skipped, so an absent attribute yields no node rather than
                    // an empty one; with an unparsable certificate every field is empty, the
                    // result is an empty string, and one exception is logged per table entry.
                    if (0 < sTmpVal.Length)
                        sContent += XmlUtil.GenNodeStr(item._key, sTmpVal);
                }
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
            }
            return sContent;
        }
    }
}
