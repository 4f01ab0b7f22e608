/*
 * Holds everything known about one PDF signature: field name, signer certificate, page and
 * rectangle, seal image, an optional timestamp and verification flags. Callers fill it through
 * plain properties. ToXmlString turns it into a flat run of XML elements via XmlUtil.GenNodeStr.
 * With nType 1 that run stops after identity and position. Otherwise signer, seal and verification
 * details follow, unless the entry is a multi-seal. The verification part is rebuilt by
 * GenVerifyMsg every time it is read or written out, so it always reflects the current flag and
 * message values.
 */
using System.Collections.Generic;
using iTextSharp.text.pdf;

namespace CaltaLio
{
    /// <summary>
    /// 签名信息类
    /// </summary>
    class TGSignInfo
    {
        /// <summary>
        /// 签章类型-图片
        /// </summary>
        public static readonly string TG_SEAL_DATA_TYPE_PNG = "PNG";

        //签名域名称
        private string name = "";
        //签名证书
        private string certcn = "";        
        //签名证书序列号
        private string certsn = "";
        //签名证书B64字符串
        private string certb64 = "";
        //签名时间
        private string signDate = "";
        //签名记录ID
        private string signId = "";
        //校验信息
        private string verifyMsg = "";
        //签章名称
        private string sealName = "";
        //签章数据B64字符串
        private string sealDataB64 = "";
        //签章数据类型
        private string sealDataType = "";
        //签名人名称--国密离线验签sdk必须传入签名人名称
        private string realSignName = "";

        //私有字段
        //签名记录REFID
        private int xrefId;
        //签名记录状态
        private int verify;
        //签名所在页
        private int pageNo;
        //签名位置
        private float posx;
        /// <summary>
        /// posx, posy, posw and posh together give the signature rectangle on pageNo. ToXmlString
        /// writes them exactly as stored, with no unit conversion.
        /// </summary>
        private float posy;
        private float posw;
        private float posh;
        //签名时间戳
        private TGTimeStampInfo timeStamp;
        //是否为云签名
        private int isCloud;
        //签章类型
        private int sealType;
        //签名方式
        private int signType;
        //是否为多次签章
        private bool isMultiSeal;
        //签名附加签名档索引号
        private int qfIndex;
        //是否为姓签名方法加签
        private bool isOldSM2Sign;
        //是否验签
        private bool isSignatureVerify = false;
        //是否覆盖文档
        private bool isCovertWholeDoc = false;

        //异常消息
        private string exceptionMsg = "";
        //国密sesSignature
        private string gmSES_Signature = "";
        //exts:signValue
        private string signValueObj = "";

        /// <summary>
        /// 时间戳内部类
        /// </summary>
        public class TGTimeStampInfo
        {
            //签名时间
            private string signTime = "";
            //签名证书b64
            private string certB64 = "";
            //isRefDoc
            private bool isRefDoc = false;

            /// <summary>
            /// 签名时间
            /// </summary>
            public string SignTime
            {
                get { return signTime; }
                set { signTime = value; }
            }

            /// <summary>
            /// 签名证书base64字符串
            /// </summary>
            public string CertB64
            {
                get { return certB64; }
                set { certB64 = value; }
            }

            /// <summary>
            /// isRefDoc
            /// </summary>
            public bool IsRefDoc
            {
                get { return isRefDoc; }
                set { isRefDoc = value; }
            }

            /// <summary>
            /// Writes the four timestamp elements as siblings with no enclosing element.
            /// TGSignInfo.ToXmlString supplies that wrapper by placing this output inside a
            /// timeStamp node.
            /// </summary>
            public string ToXmlString()
            {
                string info = "";
                info += XmlUtil.GenNodeStr("signTime", signTime);
                info += XmlUtil.GenNodeStr("certB64", certB64);
                info += XmlUtil.GenNodeStr("isRefDoc", isRefDoc);
                // certDetail is not stored; it is recomputed from certB64 through
                // CertHelper.GetCertInfo on every call. It is the one node here written with the
                // extra false argument.
                info += XmlUtil.GenNodeStr("certDetail", CertHelper.GetCertInfo(certB64), false);
                return info;
            }
        }

        /// <summary>
        /// xrefId
        /// </summary>
        public int XrefId
        {
            get { return xrefId; }
            set { xrefId = value; }
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// 验证结果
        /// </summary>
        public int Verify
        {
            get { return verify; }
            set { verify = value; }
        }

        /// <summary>
        /// 证书CN
        /// </summary>
        public string CertCN
        {
            get { return certcn; }
            set { certcn = value; }
        }

        /// <summary>
        /// 证书序列号
        /// </summary>
        public string CertSN
        {
            get { return certsn; }
            set { certsn = value; }
        }

        /// <summary>
        /// 证书base64
        /// </summary>
        public string CertB64
        {
            get { return certb64; }
            set { certb64 = value; }
        }

        /// <summary>
        /// 签名所在页
        /// </summary>
        public int PageNo
        {
            get { return pageNo; }
            set { pageNo = value; }
        }

        public float PosX
        {
            get { return posx; }
            set { posx = value; }
        }

        public float PosY
        {
            get { return posy; }
            set { posy = value; }
        }

        public float PosW
        {
            get { return posw; }
            set { posw = value; }
        }

        public float PosH
        {
            get { return posh; }
            set { posh = value; }
        }

        public string SignDate
        {
            get { return signDate; }
            set { signDate = value; }
        }

        public string SignId
        {
            get { return signId; }
            set { signId = value; }
        }

        /// <summary>
        /// There is no setter. Each read calls GenVerifyMsg first, so the value always matches the
        /// current isCovertWholeDoc, isSignatureVerify, exceptionMsg and gmSES_Signature. Those
        /// properties are the only way to change it.
        /// </summary>
        public string VerifyMsg
        {
            get 
            {
                GenVerifyMsg();
                return verifyMsg; 
            }
        }

        /// <summary>
        /// May stay null. ToXmlString then leaves out the timeStamp node entirely instead of
        /// writing an empty one.
        /// </summary>
        public TGTimeStampInfo TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        public int IsCloud
        {
            get { return isCloud; }
            set { isCloud = value; }
        }

        public int SealType
        {
            get { return sealType; }
            set { sealType = value; }
        }

        public string SealName
        {
            get { return sealName; }
            set { sealName = value; }
        }

        public string SealDataB64
        {
            get { return sealDataB64; }
            set { sealDataB64 = value; }
        }

        public string SealDataType
        {
            get { return sealDataType; }
            set { sealDataType = value; }
        }

        /// <summary>
        /// Only values from 1 to 4 reach the XML. Anything else, including the default 0, is
        /// silently left out.
        /// </summary>
        public int SignType
        {
            get { return signType; }
            set { signType = value; }
        }
        
        /// <summary>
        /// 是否为多次签章
        /// </summary>
        public bool IsMultiSeal
        {
            // When true, ToXmlString stops after the position and common nodes: no verify result,
            // certificate, dates, verification message, timestamp or seal data.
            get { return isMultiSeal; }
            set { isMultiSeal = value; }
        }

        /// <summary>
        /// 签名附加签名档索引号
        /// </summary>
        public int QfIndex
        {
            get { return qfIndex; }
            set { qfIndex = value; }
        }

        /// <summary>
        /// 签名人名称--国密离线验签sdk必须传入签名人名称
        /// </summary>
        public string RealSignName
        {
            // Written by ToXmlString for every nType other than 1, whether or not the entry is a
            // multi-seal.
            get { return realSignName; }
            set { realSignName = value; }
        }

        /// <summary>
        /// 是姓签名方法加签
        /// </summary>
        public bool IsOldSM2Sign
        {
            get { return isOldSM2Sign; }
            set { isOldSM2Sign = value; }
        }
 
        /// <summary>
        /// 是否验签
        /// </summary>
        public bool IsSignatureVerify
        {
            get { return isSignatureVerify; }
            set { isSignatureVerify = value; }
        }

        /// <summary>
        /// 是否覆盖文档
        /// </summary>
        public bool IsCovertWholeDoc
        {
            get { return isCovertWholeDoc; }
            set { isCovertWholeDoc = value; }
        }

        /// <summary>
        /// 异常消息
        /// </summary>
        public string ExceptionMsg
        {
            // Becomes the exceptionMsg child inside verifyMsg; the default empty string still
            // produces the element.
            get { return exceptionMsg; }
            set { exceptionMsg = value; }
        }

        /// <summary>
        /// 国密sesSignature
        /// </summary>
        public string GmSES_Signature
        {
            // Appended raw by GenVerifyMsg, not passed through GenNodeStr. Whatever markup it
            // holds lands directly inside the verifyMsg node.
            get { return gmSES_Signature; }
            set { gmSES_Signature = value; }
        }

        /// <summary>
        /// exts:signValue
        /// </summary>
        public string SignValueObj
        {
            get { return signValueObj; }
            set { signValueObj = value; }
        }

        //签名附加签名档信息
        List<TGSignListData> signList;

        /// <summary>
        /// 签名附加签名档信息
        /// </summary>
        public List<TGSignListData> SignList
        {
            get { return signList; }
            set { signList = value; }
        }

        /// <summary>
        /// Assigns verifyMsg afresh on the first line instead of appending, so repeated calls from
        /// the getter and from ToXmlString never pile up duplicate content. Element order is fixed:
        /// isCovertWholeDoc, isSignatureVerify, exceptionMsg, then the gmSES_Signature text.
        /// </summary>
        private void GenVerifyMsg()
        {
            verifyMsg = XmlUtil.GenNodeStr("isCovertWholeDoc", isCovertWholeDoc);
            verifyMsg += XmlUtil.GenNodeStr("isSignatureVerify", isSignatureVerify);
            verifyMsg += XmlUtil.GenNodeStr("exceptionMsg", exceptionMsg);
            verifyMsg += gmSES_Signature;
        }

        /// <summary>
        /// Returns sibling elements without a root; the caller supplies the enclosing node. Order
        /// is fixed: xrefId, name, pageNo and the four position values come first. Then, unless
        /// stopped, qfIndex, realSignName, optional signType and isMultiSeal. Last come the
        /// single-seal details. Example: nType 1 yields exactly seven elements, xrefId through
        /// posh. The default 0 with isMultiSeal false yields everything.
        /// </summary>
        public string ToXmlString(int nType = 0)
        {
            string info = "";
            info += XmlUtil.GenNodeStr("xrefId", xrefId);
            info += XmlUtil.GenNodeStr("name", name);
            info += XmlUtil.GenNodeStr("pageNo", pageNo);
            info += XmlUtil.GenNodeStr("posx", posx);
            info += XmlUtil.GenNodeStr("posy", posy);
            info += XmlUtil.GenNodeStr("posw", posw);
            info += XmlUtil.GenNodeStr("posh", posh);
                        
            // nType 1 is the position-only view and returns before any certificate or verification
            // work, so CertHelper and GenVerifyMsg are never called in that case.
            if (1 == nType)
            {
                return info;
            }
            
            info += XmlUtil.GenNodeStr("qfIndex", qfIndex);
            info += XmlUtil.GenNodeStr("realSignName", realSignName);
            // Both bounds are inclusive. signType 4 is written, while 5 or 0 produce no signType
            // element at all.
            if (1 <= signType && 4 >= signType)
            {
                info += XmlUtil.GenNodeStr("signType", signType);
            }
            info += XmlUtil.GenNodeStr("isMultiSeal", isMultiSeal);
            
            // Everything in this block describes a single signer. A multi-seal entry skips it and
            // ends after isMultiSeal.
            if (!isMultiSeal)
            {
                info += XmlUtil.GenNodeStr("verify", verify);
                info += XmlUtil.GenNodeStr("certcn", certcn);
                info += XmlUtil.GenNodeStr("certsn", certsn);
                info += XmlUtil.GenNodeStr("certb64", certb64);
                // Derived from certb64 on each call through CertHelper.GetCertInfo. It is written
                // with the extra false argument, as are verifyMsg and timeStamp below.
                info += XmlUtil.GenNodeStr("certDetail", CertHelper.GetCertInfo(certb64), false);
                info += XmlUtil.GenNodeStr("signDate", signDate);                
                info += XmlUtil.GenNodeStr("signId", signId);
                // Refreshed here rather than reading the cached field, so the embedded
                // verification message always matches the current flags even if the VerifyMsg
                // property was never read.
                GenVerifyMsg();
                info += XmlUtil.GenNodeStr("verifyMsg", verifyMsg, false);

                if (null != timeStamp)
                {
                    // The nested timestamp output has no root of its own; this call gives it the
                    // timeStamp wrapper.
                    info += XmlUtil.GenNodeStr("timeStamp", timeStamp.ToXmlString(), false);
                }

                info += XmlUtil.GenNodeStr("isCloud", isCloud);
                info += XmlUtil.GenNodeStr("sealType", sealType);
                info += XmlUtil.GenNodeStr("sealName", sealName);
                info += XmlUtil.GenNodeStr("sealDataB64", sealDataB64);
                info += XmlUtil.GenNodeStr("sealDataType", sealDataType);
                // The seal and cloud nodes are written even when still at their defaults (0 or
                // empty string), so consumers always see the same element set for single-seal
                // entries.
                info += XmlUtil.GenNodeStr("isOldSM2Sign", isOldSM2Sign);
            }
            return info;
        }
    }    
}
