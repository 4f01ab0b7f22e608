using System.Collections.Generic;

namespace CaltaLio
{
    //签章信息
    /**\if English
     * @class TGSignInfo
     * @brief signature information.
    \else
     * @class TGSignInfo
     * @brief 签名相关信息.
    \endif
    */
    internal class TGSignInfo
    {
        /**\if English
         * @brief signature's XRef ID
         * @return XRef ID
        \else
         * @brief 返回签名的XRef ID，XRef ID是pdfbox内部生成的唯一标识
         * @return 返回签名的XRef ID
        \endif
         */
        private int xrefId = 0;
        public int XrefId
        {
            get { return xrefId; }
            set { xrefId = value; }
        }

        //签名域的名称
        private string name = "";
        /**\if English
         * @brief get the name of signature field
         * @return signature field name，if the signature is not see on the pdf page, the function will return "".
        \else
         * @brief 返回签名域的名称，只有可见签名的域的名称起到标注此签名的作用，类似于签名的编号
         * @return 返回签名域的名称，如果该签名不可见本函数将返回""
        \endif
         */
        public string Name
        {
            get { return name; }
            set { name = value; } 
        }
        
        //验证结果
        private int verify = 0;
        /**\if English
         * @brief get the signature status 签名状态
		 * @return 1 verification pass验证成功  0 verification failed验证失败
        \else
         * @brief 返回签名状态 
         * @return 1: verification pass验证成功  0: verification failed验证失败
        \endif
         */
        public int Verify
        {
            get { return verify; }
            set { verify = value; } 
        }
        
        //证书CN
        private string certcn = "";
        /**\if English
         * @brief get the issuer name of certificate 签名证书颁发者 
		 * @return return the issuer name if the function succeeded， "" if the function failed 
        \else
         * @brief 返回签名证书颁发者，如果函数失败则返回“”
         * @return 返回签名证书颁发者，返回“”失败
        \endif
         */
        public string CertCN
        {
            get { return certcn; }
            set { certcn = value; } 
        }
        
        //证书SN
        private string certsn = "";
        /**\if English
         * @brief get the serial No. of certificate
		 * @return return the serial NO. if the function succeeded， "" if the function failed
        \else
         * @brief 返回签名证书序列号，如果函数失败则返回“”
         * @return 返回签名证书序列号，返回“”失败
        \endif
         */
        public string CertSN
        {
            get { return certsn; }
            set { certsn = value; } 
        }
        
        //证书b64编码
        private string certb64 = "";
        /**\if English
         * @brief get certificate content encoded by base64 
		 * @return return the cert content if the function succeeded， "" if the function failed 
        \else
         * @brief 返回签名证书b64编码，如果函数失败则返回“”
         * @return 返回签名证书b64编码，返回“”失败
        \endif
         */
        public string CertB64
        {
            get { return certb64; }
            set { certb64 = value; }
        }

        //签章所在的页码
        int pageNo = 0;
        /**\if English
         * @brief the page number on which the signature seal show. only the seal is visible.
        \else
         * @brief 返回签章所在的页码, 只有可见签章有效
         * @return 返回签章所在的页码
        \endif
         */
        public int PageNo
        {
            get { return pageNo; }
            set { pageNo = value; }
        }

        //签章在页面中的位置x，只有在doc有效
        float posx = 0;
        /**\if English
         * @brief the seal left position on the PDF page, the only vaild seal is visible.
        \else
         * @brief 返回签章在页面中的左侧位置，只有可见签章有效
         * @return 返回签章在页面中的左侧位置
        \endif
         */
        public float PosX
        {
            get { return posx; }
            set { posx = value; }
        }

        //签章在页面中的位置y，只有在doc有效，左下角开始计算
        float posy = 0;
        /**\if English
         * @brief the seal bottom position on the PDF page, the only vaild seal is visible.
        \else
         * @brief 返回签章在页面中的底部位置，只有可见签章有效，Y轴正向上，左下角开始计算
         * @return 返回签章在页面中的底部位置
        \endif
         */
        public float PosY
        {
            get { return posy; }
            set { posy = value; }
        }

        //签章的宽度
        float posw = 0;
        /**\if English
         * @brief the seal width(PDF page size). the only vaild seal is visible.返回签章的宽度，只有可见签章有效
        \else
         * @brief 签章的宽度
         * @return 返回签章的宽度
        \endif
         */
        public float PosW
        {
            get { return posw; }
            set { posw = value; }
        }

        //签章的高度
        float posh = 0;
        /**\if English
         * @brief the seal height（PDF page size). the only vaild seal is visible. 签章的高度
        \else
         * @brief 返回签章的高度，只有可见签章有效
         * @return 返回签章的高度
        \endif
         */
        public float PosH
        {
            get { return posh; }
            set { posh = value; }
        }

        //签章的日期
        private string signDate = "";
        /**\if English
         * @brief 签章的时间
        \else
         * @brief get the signature time 签名时间
         * @return return the signature time if the function succeeded， "" if the function failed 
        \endif
         */
        public string SignDate
        {
            get { return signDate; }
            set { signDate = value; }
        }

        /**\if English
         * @brief 签章的唯一标识，暂无
        \else
         * @brief 签名的唯一标识，暂无
        \endif
         */
        private string signId = "";
        public string SignId
        {
            get { return signId; }
            set { signId = value; }
        }

        //签章的验证信息
        private string verifyMsg = "";
        /**\if English
         * @brief 返回签章的验证信息
         * @return 返回签章的验证信息
        \else
         * @brief return the signature verification info
         * @return return the signature verification info
        \endif
         */
        public string VerifyMsg
        {
            get
            {
                GenVerifyMsg();
                return verifyMsg;
            }
        }

        private void GenVerifyMsg()
        {
            verifyMsg = XmlUtil.GenNodeStr("isCovertWholeDoc", isCovertWholeDoc);
            verifyMsg += XmlUtil.GenNodeStr("isSignatureVerify", isSignatureVerify);
            verifyMsg += XmlUtil.GenNodeStr("exceptionMsg", exceptionMsg);
            verifyMsg += gmSES_Signature;
        }

        //签章对应的电子印章名称
        private string sealName = "";
        /**\if English
         * @brief the seal name. 签章对应的印章名称
         * @return if the function succeeded，返回签章的名称，如果函数失败则返回“”
        \else
         * @brief 返回签章对应的印章名称，如果函数失败则返回“”
         * @return 返回签章对应的印章名称，返回“”失败
        \endif
         */
        public string SealName
        {
            get { return sealName; }
            set { sealName = value; }
        }

        /**\if English
         * @brief 
        \else
         * BASE64之后的图片数据，暂无
        \endif
         */
        private string sealDataB64 = "";
        public string SealDataB64
        {
            get { return sealDataB64; }
            set { sealDataB64 = value; }
        }

        public static readonly string TG_SEAL_DATA_TYPE_PNG = "PNG";
        /**\if English
         * @brief 
        \else
         * BASE64之前的表征格式，暂无
        \endif
         */
        private string sealDataType = "";
        public string SealDataType
        {
            get { return sealDataType; }
            set { sealDataType = value; }
        }

        private TGTimeStampInfo timeStamp = null;
        /**\if English
         * @class TGTimeStampInfo
         * @brief Time Stamp information.
        \else
         * @class TGTimeStampInfo
         * @brief 时间戳相关信息.
        \endif
        */
        //时间戳信息
        public class TGTimeStampInfo
        {
            private string signTime = "";
            public string SignTime
            {
                get { return signTime; }
                set { signTime = value; }
            }

            private string certB64 = "";
            /**\if English
             * @brief 返回时间戳证书B64编码
             * @return 返回时间戳证书B64编码
            \else
             * @brief Time Stamp certificate base64
             * @return Time Stamp certificate base64
            \endif
             */
            public string CertB64
            {
                get { return certB64; }
                set { certB64 = value; }
            }

            private bool isRefDoc = false;
            public bool IsRefDoc
            {
                get { return isRefDoc; }
                set { isRefDoc = value; }
            }

            public string ToXmlString()
            {
                string xml = "";
                xml += XmlUtil.GenNodeStr("signTime", signTime);
                xml += XmlUtil.GenNodeStr("certB64", certB64);
                xml += XmlUtil.GenNodeStr("isRefDoc", isRefDoc);
                xml += XmlUtil.GenNodeStr("certDetail", CertHelper.GetCertInfo(certB64), false);
                return xml;
            }
        }

        public TGTimeStampInfo TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        /**\if English
         * @brief >0 云签时间单位（秒），=0 非云签
        \else
         * @brief >0 云签时间单位（秒），=0 非云签
        \endif
         */
        private int isCloud = 0;
        public int IsCloud
        {
            get 
            {
                return isCloud;
            }

            set
            {
                isCloud = value;
            }
        }

        /**\if English
         * @brief 签章类型，该字段与签名类型无关
        \else
         * @brief 签章类型，该字段与签名类型无关
        \endif
         */
        private int sealType = 0;
        public int SealType
        {
            get { return sealType; }
            set { sealType = value; }
        }

        private int signType = 0;
        /**\if English
         * @brief 签名类型
        \else
         * @brief 签名类型
        \endif
         */
        public int SignType
        {
            get { return signType; }
            set {
                signType = value; 
            }
        }

        private bool isMultiSeal = false;
        /**\if English
         * @brief 是否为骑缝章
        \else
         * @brief 是否为骑缝章
        \endif
         */
        public bool IsMultiSeal
        {
            get { return isMultiSeal; }
            set { isMultiSeal = value; }
        }

        private int qfIndex = 0;
        public int QfIndex
        {
            get { return qfIndex; }
            set { qfIndex = value; }
        }

        private string realSignName = "";
        /**\if English
         * @brief 真实签名域的名称
        \else
         * @brief 真实签名域的名称，签章时会生成隐藏签名域
        \endif
         */
        public string RealSignName
        {
            get { return realSignName; }
            set { realSignName = value; }
        }

        private bool isOldSM2Sign = false;
        public bool IsOldSM2Sign
        {
            get { return isOldSM2Sign; }
            set { isOldSM2Sign = value; }
        }

        private bool isSignatureVerify = false;
        /**\if English
         * @brief 本次验签专用，请调用IsCovertWholeDoc接口
        \else
         * @brief 本次验签专用，请调用IsCovertWholeDoc接口
        \endif
         */
        public bool IsSignatureVerify
        {
            get { return isSignatureVerify; }
            set { isSignatureVerify = value; }
        }

        //签章是否覆盖整个文档
        private bool isCovertWholeDoc = false;
        /**\if English
            * @brief 本次验签专用，signToPDF接口也调用此接口
            * @return 签章是否覆盖整个文档
        \else
            * @brief 本次验签专用，signToPDF接口也调用此接口
            * @return 返回签章是否覆盖整个文档
        \endif
            */
        public bool IsCovertWholeDoc
        {
            get { return isCovertWholeDoc; }
            set { isCovertWholeDoc = value; }
        }

        private string exceptionMsg = "";
        /**\if English
         * @brief 验签特定返回值
        \else
         * @brief 验签特定返回值
        \endif
         */
        public string ExceptionMsg
        {
            get { return exceptionMsg; }
            set { exceptionMsg = value; }
        }

        private string gmSES_Signature = "";
        /**\if English
         * @brief 返回verifyMsg时填充gmSES_Signature的值，如果组装verifyMsg时设置isOldSM2Sign=true，将修改verifyMsg中的gmSES_Signature串
        \else
         * @brief 返回verifyMsg时填充gmSES_Signature的值，如果组装verifyMsg时设置isOldSM2Sign=true，将修改verifyMsg中的gmSES_Signature串
        \endif
         */
        public string GmSES_Signature
        {
            get { return gmSES_Signature; }
            set { gmSES_Signature = value; }
        }

        private string signValueObj = "";
        /**\if English
         * @brief signValueObj
        \else
         * @brief signValueObj
        \endif
         */
        public string SignValueObj
        {
            get { return signValueObj; }
            set { signValueObj = value; }
        }

        private List<TGSignListData> signList = null;
        public List<TGSignListData> SignList
        {
            get { return signList; }
            set { signList = value; }
        }

        /**\if English
         * @brief 返回签名区域验证结果
         * @return 返回签名区域验证结果
        \else
         * @brief 返回签名区域验证结果
         * @return 返回签名区域验证结果
        \endif
         */
        public string ToXmlString(int nType = 0)
        {
            string xml = "";
            xml += XmlUtil.GenNodeStr("xrefId", xrefId);
            xml += XmlUtil.GenNodeStr("name", name);
            xml += XmlUtil.GenNodeStr("pageNo", pageNo);
            xml += XmlUtil.GenNodeStr("posx", posx);
            xml += XmlUtil.GenNodeStr("posy", posy);
            xml += XmlUtil.GenNodeStr("posw", posw);
            xml += XmlUtil.GenNodeStr("posh", posh);
            if (1 == nType)
            {
                return xml;
            }
            xml += XmlUtil.GenNodeStr("qfIndex", qfIndex);
            xml += XmlUtil.GenNodeStr("realSignName", realSignName);
            if (1 <= signType && 4 >= signType)
            {
                xml += XmlUtil.GenNodeStr("signType", signType);
            }
            xml += XmlUtil.GenNodeStr("isMultiSeal", isMultiSeal);
            if (false == isMultiSeal)
            {
                xml += XmlUtil.GenNodeStr("verify", verify);
                xml += XmlUtil.GenNodeStr("certcn", certcn);
                xml += XmlUtil.GenNodeStr("certsn", certsn);
                xml += XmlUtil.GenNodeStr("certb64", certb64);
                xml += XmlUtil.GenNodeStr("certDetail", CertHelper.GetCertInfo(certb64), false);
                xml += XmlUtil.GenNodeStr("signDate", signDate);
                xml += XmlUtil.GenNodeStr("signId", signId);
                GenVerifyMsg();
                xml += XmlUtil.GenNodeStr("verifyMsg", verifyMsg, false);
                if (null != timeStamp)
                {
                    xml += XmlUtil.GenNodeStr("timeStamp", timeStamp.ToXmlString(), false);
                }
                xml += XmlUtil.GenNodeStr("isCloud", isCloud);            
                xml += XmlUtil.GenNodeStr("sealType", sealType);
                xml += XmlUtil.GenNodeStr("sealName", sealName);
                xml += XmlUtil.GenNodeStr("sealDataB64", sealDataB64);
                xml += XmlUtil.GenNodeStr("sealDataType", sealDataType);
                xml += XmlUtil.GenNodeStr("isOldSM2Sign", isOldSM2Sign);
            }
            return xml;
        }
    }
}
