using System;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.IO;
using System.Drawing.Imaging;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;

using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Utilities.IO.Pem;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Date;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.Net;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Pkcs;

using System.Runtime.InteropServices;
using CaltaLio.seal;

namespace CaltaLio
{
    /**\if English
     * @class TGVerify
     * @brief Electronic seal(EDC) SDK initialization function,reading and verifying the seal, this class is internal.
    \else
     * @class TGVerify
     * @brief 电子印章(EDC)SDK初始化功能及读取和验证印章，以及验签字符串合成。
    \endif
     */
    internal class TGVerify
    {
        public static string GetXMLString(iTextSharp.text.pdf.security.PdfPKCS7.TG_VerfiyResult verifyRes)
        {
            string xml = XmlUtil.GenNodeStr("filterSubtype", verifyRes.filterSubtype);
            xml += XmlUtil.GenNodeStr("filterSubtype", verifyRes.filterSubtype);
            xml += XmlUtil.GenNodeStr("verifyResult", verifyRes.verifyResult);
            xml += XmlUtil.GenNodeStr("absentEncContDigestCompare", verifyRes.absentEncContDigestCompare);
            xml += XmlUtil.GenNodeStr("verifyRSAdata", verifyRes.verifyRSAdata);
            xml += XmlUtil.GenNodeStr("encContDigestCompare", verifyRes.encContDigestCompare);
            xml += XmlUtil.GenNodeStr("isSES_Signature", verifyRes.isSES_Signature);
            if (verifyRes.isSES_Signature)
            {
                xml += XmlUtil.GenNodeStr("srcDigest", verifyRes.srcDigest);
                xml += XmlUtil.GenNodeStr("signedValue", verifyRes.signedValue);
            }
            string xmlRet = XmlUtil.GenNodeStr("TG_VerfiyResult", xml, false);
            tgLog.logWrite(verifyRes.tgsVerifyEx);
            tgLog.logWrite(xmlRet);
            return xmlRet;
        }

        [DllImport(@".\plugins\seal\tgoes\oes.dll", EntryPoint = "OES_Verify")]
        private static extern int OES_Verify(byte[] puchSealData, int iSealDataLen, byte[] puchDocProperty, int iDocPropertyLen,
                               byte[] puchDigestData, int iDigestDataLen, byte[] puchSignMethod, int iSignMethodLen,
                               byte[] puchSignDateTime, int iSignDateTimeLen, byte[] puchSignValue, int iSignValueLen, int iOnline);

        [DllImport(@".\plugins\seal\tgoes\oes.dll", EntryPoint = "OES_GetErrMessage")]
        private static extern int OES_GetErrMessage(int errCode, ref byte puchErrMessage, ref int piErrMessageLen);

        public static int VerifySES_Signature(byte[] srcDigest, byte[] signedValue, int iOnline, ref string verfiyResMsg)
        {
            int verfiyRes = 0;
            string errMsg = null;
            bool is4Ver = false;
            string xml = "";
            Asn1InputStream aIn = new Asn1InputStream(signedValue);
            Asn1Sequence riginalData = null;
            try
            {
                riginalData = (Asn1Sequence)aIn.ReadObject();
                Asn1Sequence sequence = (Asn1Sequence)riginalData[0];
                Asn1Sequence toBeSignedEx = (Asn1Sequence)sequence[1];

                Asn1Object tBSSignTime = null;
                is4Ver = (4 <= riginalData.Count);
                if (is4Ver)
                {
                    tBSSignTime = (DerGeneralizedTime)sequence[2];
                }
                else
                {
                    tBSSignTime = (DerBitString)sequence[2];
                }
                DerBitString tBSDocHashValue = (DerBitString)sequence[3];
                DerIA5String tBSDocProperty = (DerIA5String)sequence[4];
                DerObjectIdentifier signMethodOid = null;
                if (is4Ver)
                {
                    signMethodOid = (DerObjectIdentifier)riginalData[2];
                }
                else
                {
                    signMethodOid = (DerObjectIdentifier)sequence[6];
                }

                DerInteger Version = (DerInteger)sequence[0];
                xml += XmlUtil.GenNodeStr("Version", Version.ToString());
                xml += XmlUtil.GenNodeStr("HashValue", BitConverter.ToString(tBSDocHashValue.GetBytes()).Replace("-", String.Empty));
                string DocPropertyStr = "";
                byte[] utf8Bytes = tBSDocProperty.GetOctets();
                if (TGUtils.IsUTF8(utf8Bytes))
                {
                    DocPropertyStr = TGUtils.ConvertFormUTF8(utf8Bytes);
                }
                else
                {
                    DocPropertyStr = Encoding.Default.GetString(utf8Bytes);
                }
                xml += XmlUtil.GenNodeStr("DocProperty", DocPropertyStr);

                string signMethod = TGUtils.GenSignMethod(signMethodOid.Id, signMethodOid.Id);
                xml += XmlUtil.GenNodeStr("SignMethod", signMethod);
                DerBitString signatureValue = null;
                if (is4Ver)
                {
                    xml += XmlUtil.GenNodeStr("SignTime", TGUtils.FormartDerGeneralizedTime((DerGeneralizedTime)tBSSignTime));
                    signatureValue = (DerBitString)riginalData[3];
                }
                else
                {
                    string tmpDateTimeString = Encoding.UTF8.GetString(((DerBitString)tBSSignTime).GetBytes());
                    try
                    {
                        DerUtcTime tmp = new DerUtcTime(tmpDateTimeString);
                        xml += XmlUtil.GenNodeStr("SignTime", tmp.ToDateTime().ToLocalTime().ToString(TGUtils.DataTimeFormart));
                    }
                    catch (Exception ex2)
                    {
                        tgLog.logWrite(ex2);
                        DerGeneralizedTime tmp = new DerGeneralizedTime(tmpDateTimeString);
                        xml += XmlUtil.GenNodeStr("SignTime", tmp.ToDateTime().ToLocalTime().ToString(TGUtils.DataTimeFormart));
                    }
                    signatureValue = (DerBitString)riginalData[1];
                }
                xml += XmlUtil.GenNodeStr("SignatureValue", BitConverter.ToString(signatureValue.GetBytes()).Replace("-", String.Empty));

                SESeal sESeal = new SESeal();
                sESeal.LoadByAsn1(toBeSignedEx.GetEncoded());
                xml += sESeal.GetXMLStr(false);

                byte[] bESealData = toBeSignedEx.GetDerEncoded();
                byte[] bDocProperty = tBSDocProperty.GetOctets();
                byte[] bSignMethod = Encoding.UTF8.GetBytes(signMethodOid.Id);
                byte[] bSignDateTime = is4Ver ? ((DerGeneralizedTime)tBSSignTime).GetDerEncoded() : ((DerBitString)tBSSignTime).GetBytes();

                string strPath = "";
                string strFile = "";

                strPath = TGUtils.DllPath + @"\plugins\seal\tgoes";
                strFile = strPath + @"\oes.dll";
                if (File.Exists(strFile))
                {
                    string oldDir = Environment.CurrentDirectory;
                    Environment.CurrentDirectory = strPath;

                    verfiyRes = OES_Verify(bESealData, bESealData.Length, bDocProperty, bDocProperty.Length,
                                           srcDigest, srcDigest.Length, bSignMethod, bSignMethod.Length, bSignDateTime, bSignDateTime.Length,
                                           signedValue, signedValue.Length, iOnline);

                    if (0 != verfiyRes)
                    {
                        int msgLen = 1024 * 4;
                        byte[] msg = new byte[msgLen];
                        OES_GetErrMessage(verfiyRes, ref msg[0], ref msgLen);
                        errMsg = TGUtils.ConvertFormUTF8(msg);
                    }
                    Environment.CurrentDirectory = oldDir;
                }
                else
                {
                    verfiyRes = TGErrorMsg.TG_CAN_NOT_FIND_OES_DLL.errorCode;
                }
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
                verfiyRes = TGErrorMsg.TG_GM_SES_SIGNATURE_VERIFY.errorCode;
            }
            xml += XmlUtil.GenNodeStr("verifyRes", verfiyRes);
            if (!string.IsNullOrEmpty(errMsg))
            {
                xml += XmlUtil.GenNodeStr("verifyResMsg", errMsg);
            }
            verfiyResMsg = XmlUtil.GenNodeStr("gmSES_Signature", xml, false);
            return verfiyRes;
        }
    }
}
