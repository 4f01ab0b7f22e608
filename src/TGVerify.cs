/*
 * Verifies GM electronic seal signatures. It parses the SES_Signature ASN.1 structure with
 * BouncyCastle, records its parts as XML, and passes the raw parts to the native OES_Verify export
 * of the seal plug-in. It also renders iTextSharp's PdfPKCS7.TG_VerfiyResult as XML and logs it.
 * VerifySES_Signature handles two layouts, told apart by the outer sequence's element count. It
 * always returns a result code together with a gmSES_Signature XML fragment, even when parsing
 * stops part-way. For the duration of the native call the process-wide working directory points to
 * the plug-in folder.
 */
using System;
using System.Text;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;

namespace CaltaLio
{
    /// <summary>
    /// 验证类
    /// </summary>
    class TGVerify
    {
        /// <summary>
        /// Each buffer is passed with its own length. The return value is 0 for a valid signature
        /// and otherwise an error code that OES_GetErrMessage can describe.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(".\\plugins\\seal\\tgoes\\oes.dll", EntryPoint = "OES_Verify")]
        private static extern int OES_Verify(byte[] puchSealData, int iSealDataLen,
                                            byte[] puchDocProperty, int iDocPropertyLen,
                                            byte[] puchDigestData, int iDigestDataLen,
                                            byte[] puchSignMethod, int iSignMethodLen,
                                            byte[] puchSignDateTime, int iSignDateTimeLen,
                                            byte[] puchSignValue, int iSignValueLen,
                                            int iOnline);

        /// <summary>
        /// Takes a reference to the first byte of the caller's buffer. The length is passed in as
        /// the buffer size and comes back through the same reference.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(".\\plugins\\seal\\tgoes\\oes.dll", EntryPoint = "OES_GetErrMessage")]
        private static extern int OES_GetErrMessage(int errCode, ref byte puchErrMessage, ref int piErrMessageLen);

        /// <summary>
        /// 获取XML字符串
        /// </summary>
        /// <param name="verifyRes"></param>
        /// <returns></returns>
        public static string GetXMLString(PdfPKCS7.TG_VerfiyResult verifyRes)
        {
            // The result is one TG_VerfiyResult element holding these flags. The exception field
            // and the final XML are both logged before returning.
            string xml = XmlUtil.GenNodeStr("filterSubtype", verifyRes.filterSubtype);
            xml += XmlUtil.GenNodeStr("verifyResult", verifyRes.verifyResult);
            xml += XmlUtil.GenNodeStr("absentEncContDigestCompare", verifyRes.absentEncContDigestCompare);
            xml += XmlUtil.GenNodeStr("verifyRSAdata", verifyRes.verifyRSAdata);
            xml += XmlUtil.GenNodeStr("encContDigestCompare", verifyRes.encContDigestCompare);
            xml += XmlUtil.GenNodeStr("isSES_Signature", verifyRes.isSES_Signature);

            //国密增加部分
            if (verifyRes.isSES_Signature)
            {
                xml += XmlUtil.GenNodeStr("srcDigest", verifyRes.srcDigest);
                xml += XmlUtil.GenNodeStr("signedValue", verifyRes.signedValue);
            }

            string ret = XmlUtil.GenNodeStr("TG_VerfiyResult", xml, false);

            tgLog.logWrite(verifyRes.tgsVerifyEx);

            tgLog.logWrite(ret);

            return ret;
        }

        /// <summary>
        /// 验签国密SES_Signature
        /// </summary>
        /// <param name="srcDigest"></param>
        /// <param name="signedValue"></param>
        /// <param name="verfiyResMsg"></param>
        /// <returns></returns>
        public static int VerifySES_Signature(byte[] srcDigest, byte[] signedValue, int iOnline, ref string verfiyResMsg)
        {
            int verifyRes = 0;
            string verifyResMsgStr = null;

            #region 验签电子印章

            bool isV5 = false;
            String signInfo = "";

            // The entire signedValue is parsed as one SEQUENCE, and element 0 is itself a SEQUENCE
            // carrying version, seal, time, digest, document property and, in the older layout,
            // the method OID. A structure that doesn't match throws on a cast and ends in the
            // catch below.
            Asn1InputStream stream = new Asn1InputStream(signedValue);
            Asn1Sequence sesSignature = null;
            try
            {
                sesSignature = (Asn1Sequence)stream.ReadObject();

                Asn1Sequence tbsSign = (Asn1Sequence)sesSignature[0];
                Asn1Sequence sealSequence = (Asn1Sequence)tbsSign[1];
                Asn1Object signDate = null;
                // Four or more outer elements select the newer layout. There the time is a
                // GeneralizedTime, the method OID sits at outer index 2 and the signature at index
                // 3. Otherwise the time is a BIT STRING of text, the OID is inner element 6 and
                // the signature is outer element 1.
                isV5 = 4 <= sesSignature.Count;
                if (isV5)
                {
                    signDate = (DerGeneralizedTime)tbsSign[2];
                }
                else
                {
                    signDate = (DerBitString)tbsSign[2];
                }

                DerBitString orignSigndigest = (DerBitString)tbsSign[3];
                DerIA5String docIdentify = (DerIA5String)tbsSign[4];
                DerObjectIdentifier signMethodOid = isV5 ? (DerObjectIdentifier)sesSignature[2] : (DerObjectIdentifier)tbsSign[6];
                DerInteger version = (DerInteger)tbsSign[0];

                // signInfo grows element by element. If a later step throws, the elements added so
                // far are still included in the returned XML.
                signInfo += (XmlUtil.GenNodeStr("Version", version.ToString()));

                signInfo += (XmlUtil.GenNodeStr("HashValue", BitConverter.ToString(orignSigndigest.GetBytes()).Replace("-", string.Empty)));

                // 文档属性回转
                string docObj = "";
                byte[] docIndentifierBytes = docIdentify.GetOctets();
                // Bytes that pass the UTF-8 check, including plain ASCII, are converted to the
                // system code page. Anything else is decoded directly with that code page.
                if (TGUtils.IsUTF8(docIndentifierBytes))
                {
                    docObj = TGUtils.ConvertFormUTF8(docIndentifierBytes);
                }
                else
                {
                    //端默认GBK
                    docObj = Encoding.Default.GetString(docIndentifierBytes);
                }

                signInfo += (XmlUtil.GenNodeStr("DocProperty", docObj));

                // The one OID string serves as both digest and encryption name, so GenSignMethod
                // produces "<digest>With<algorithm>" from a single combined identifier.
                string signMethodStr = TGUtils.GenSignMethod(signMethodOid.Id, signMethodOid.Id);

                signInfo += (XmlUtil.GenNodeStr("SignMethod", signMethodStr));

                DerBitString signValue = null;

                if (isV5)
                {
                    signInfo += (XmlUtil.GenNodeStr("SignTime", TGUtils.FormartDerGeneralizedTime((DerGeneralizedTime)signDate)));
                    signValue = (DerBitString)sesSignature[3];
                }
                else
                {
                    // In the older layout the time is text inside a BIT STRING. It is tried first
                    // as UTCTime and, if that parse throws, as GeneralizedTime. A failure in the
                    // second parse falls through to the outer catch.
                    var timeString = Encoding.UTF8.GetString(((DerBitString)signDate).GetBytes());

                    try
                    {
                        DerUtcTime dateU = new DerUtcTime(timeString);
                        signInfo += XmlUtil.GenNodeStr("SignTime", dateU.ToDateTime().ToLocalTime().ToString(TGUtils.DataTimeFormart));
                    }
                    catch (Exception ex)
                    {
                        tgLog.logWrite(ex);
                        DerGeneralizedTime dateG = new DerGeneralizedTime(timeString);
                        signInfo += XmlUtil.GenNodeStr("SignTime", dateG.ToDateTime().ToLocalTime().ToString(TGUtils.DataTimeFormart));
                    }

                    signValue = (DerBitString)sesSignature[1];
                }

                signInfo += (XmlUtil.GenNodeStr("SignatureValue", BitConverter.ToString(signValue.GetBytes()).Replace("-", string.Empty)));

                // The seal element is re-encoded and loaded into SESeal only to add its details to
                // the XML. The native call below receives its own DER encoding separately.
                CaltaLio.seal.SESeal seal = new CaltaLio.seal.SESeal();
                seal.LoadByAsn1(sealSequence.GetEncoded());
                signInfo += seal.GetXMLStr(false);

                // These are the raw inputs to OES_Verify: the seal element's DER bytes, the
                // document property's unconverted octets, the OID as UTF-8 text, and the time
                // value.
                byte[] sealData = sealSequence.GetDerEncoded();
                byte[] docProperty = docIdentify.GetOctets();
                byte[] signMethod = Encoding.UTF8.GetBytes(signMethodOid.Id);
                // The newer layout passes the complete DER encoding of the GeneralizedTime, with
                // tag and length. The older layout passes only the BIT STRING's content bytes.
                byte[] signDateTime = isV5 ? signDate.GetDerEncoded() : ((DerBitString)signDate).GetBytes();

                //获取oes.dll路径
                string oesDllPath = TGUtils.DllPath + @"\plugins\seal\tgoes";
                string oesDllFullName = oesDllPath + "\\oes.dll";


                // The existence check uses the folder of this assembly. A missing plug-in returns
                // TG_CAN_NOT_FIND_OES_DLL without any native call.
                if (File.Exists(oesDllFullName))
                {
                    //国密OES_Verify接口需要用到当前目录加载ini文件，
                    //当前目录为调用者文件夹，不能用绝对路径替换
                    string whereCurrentFile = Environment.CurrentDirectory;
                    Environment.CurrentDirectory = oesDllPath;
                    try
                    {
                        //验证正确返回0
                        verifyRes = OES_Verify(sealData, sealData.Length, docProperty, docProperty.Length, srcDigest, srcDigest.Length, signMethod, signMethod.Length, signDateTime, signDateTime.Length, signedValue, signedValue.Length, iOnline);
                        if (verifyRes != 0)
                        {
                            // A 4096-byte buffer receives the message. The whole buffer is then
                            // converted from UTF-8, not just the reported length.
                            int errMessageLen = 4096;
                            byte[] errMessage = new byte[errMessageLen];

                            OES_GetErrMessage(verifyRes, ref errMessage[0], ref errMessageLen);

                            verifyResMsgStr = TGUtils.ConvertFormUTF8(errMessage);
                        }
                    }
                    finally
                    {
                        // Restores the caller's working directory, which is shared by the whole
                        // process, once the native call and its message lookup are done or failed.
                        Environment.CurrentDirectory = whereCurrentFile;
                    }
                }
                else
                {
                    verifyRes = TGErrorMsg.TG_CAN_NOT_FIND_OES_DLL.errorCode;
                }
            }
            catch (Exception ex)
            {
                //记录日志
                tgLog.logWrite(ex);

                //验证异常
                verifyRes = TGErrorMsg.TG_GM_SES_SIGNATURE_VERIFY.errorCode;
            }

            #endregion

            // verifyRes is always written. verifyResMsg appears only when a non-zero native result
            // produced a non-empty message.
            signInfo += XmlUtil.GenNodeStr("verifyRes", verifyRes);

            if (!String.IsNullOrEmpty(verifyResMsgStr))
            {
                signInfo += XmlUtil.GenNodeStr("verifyResMsg", verifyResMsgStr);
            }

            // The out string is always one gmSES_Signature element, whatever the outcome. The
            // return value is 0 only when OES_Verify accepted the signature.
            verfiyResMsg = XmlUtil.GenNodeStr("gmSES_Signature", signInfo, false);
            return verifyRes;
        }
    }

}
