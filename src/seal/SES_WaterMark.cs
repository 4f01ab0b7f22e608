/*
 * Describes an optional text or image watermark with color, opacity, size and rotation, loaded
 * from an XML element and exposed through read-only properties. LoadByXML is the only way to set
 * values. It turns IsUseWM on only when every required field for the chosen type was read.
 * GetWaterMarkInfo renders the enabled settings as XML child nodes and renders nothing otherwise.
 * SES_ESPictrueInfo creates and loads an instance when it is given a watermark element.
 */
namespace CaltaLio.seal
{
    using System;
    using System.Xml;

    internal class SES_WaterMark
    {
        /// <summary>
        /// Defaults to the text type; red, green and blue default to 0 and opacity to 0x80, which
        /// is 128.
        /// </summary>
        private int type = SES_WM_TYPE_Text;
        private int red = 0;
        private int green = 0;
        private int blue = 0;
        private string content = "";
        private string imgPath = "";
        private int wmOpacity = 0x80;
        /// <summary>
        /// Stays false until a load succeeds; every load resets it first.
        /// </summary>
        private bool isUseWM = false;
        private int width = 0;
        private int height = 0;
        private int rotate = 0;
        /// <summary>
        /// Type codes compared with the parsed type value: 1 selects the text fields, 2 selects the
        /// image path.
        /// </summary>
        public static readonly int SES_WM_TYPE_Text = 1;
        public static readonly int SES_WM_TYPE_Img = 2;
        public static readonly string Key_Type = "type";
        public static readonly string Key_Content = "content";
        public static readonly string Key_ImgPath = "imgPath";
        public static readonly string Key_Red = "red";
        public static readonly string Key_Green = "green";
        public static readonly string Key_Blue = "blue";
        public static readonly string Key_WmOpacity = "wmOpacity";
        public static readonly string Key_Width = "width";
        public static readonly string Key_Height = "height";
        public static readonly string Key_Rotate = "rotate";

        public int Type
        {
            get
            {
                return this.type;
            }
        }

        public string Content
        {
            get
            {
                return this.content;
            }
        }

        public string ImgPath
        {
            get
            {
                return this.imgPath;
            }
        }

        public int Red
        {
            get
            {
                return this.red;
            }
        }

        public int Green
        {
            get
            {
                return this.green;
            }
        }

        public int Blue
        {
            get
            {
                return this.blue;
            }
        }

        public int WmOpacity
        {
            get
            {
                return this.wmOpacity;
            }
        }

        public bool IsUseWM
        {
            get
            {
                return this.isUseWM;
            }
        }

        public int Width
        {
            get
            {
                return this.width;
            }
        }

        public int Height
        {
            get
            {
                return this.height;
            }
        }

        public int Rotate
        {
            get
            {
                return this.rotate;
            }
        }

        /// <summary>
        /// Returns bare child nodes with no wrapping element, and an empty string when the
        /// watermark is off. Width, height and rotate are not written, so this output does not
        /// carry them.
        /// </summary>
        public string GetWaterMarkInfo()
        {
            string xml = "";
            if (this.isUseWM)
            {
                xml = xml + XmlUtil.GenNodeStr(Key_Type, this.type);
                xml = xml + XmlUtil.GenNodeStr(Key_Content, this.content);
                xml = xml + XmlUtil.GenNodeStr(Key_ImgPath, this.imgPath);
                xml = xml + XmlUtil.GenNodeStr(Key_Red, this.red);
                xml = xml + XmlUtil.GenNodeStr(Key_Green, this.green);
                xml = xml + XmlUtil.GenNodeStr(Key_Blue, this.blue);
                xml = xml + XmlUtil.GenNodeStr(Key_WmOpacity, this.wmOpacity);
            }
            return xml;
        }

        /// <summary>
        /// width, height, rotate and wmOpacity are optional and keep their current values when
        /// missing, while type is required. Type 1 needs content and all three colour values, type
        /// 2 needs imgPath, and any other type fails.
        /// </summary>
        public bool LoadByXML(XmlElement wmEle)
        {
            bool isOk = true;
            try
            {
                this.isUseWM = false;
                string str = null;
                if (wmEle == null)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_WATERMARK_ERR);
                }
                // Convert.ToInt32 throws on non-numeric text, and the catch turns that into a
                // false result.
                str = XmlUtil.GetElementText(wmEle, Key_Width);
                if (!string.IsNullOrEmpty(str))
                {
                    this.width = Convert.ToInt32(str);
                }
                str = XmlUtil.GetElementText(wmEle, Key_Height);
                if (!string.IsNullOrEmpty(str))
                {
                    this.height = Convert.ToInt32(str);
                }
                str = XmlUtil.GetElementText(wmEle, Key_Rotate);
                if (!string.IsNullOrEmpty(str))
                {
                    this.rotate = Convert.ToInt32(str);
                }
                str = XmlUtil.GetElementText(wmEle, Key_WmOpacity);
                if (!string.IsNullOrEmpty(str))
                {
                    this.wmOpacity = Convert.ToInt32(str);
                }
                str = XmlUtil.GetElementText(wmEle, Key_Type);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_WATERMARK_ERR);
                }
                this.type = Convert.ToInt32(str);
                // Fields of the type not chosen are left as they were, so content or imgPath from
                // an earlier load can remain.
                if (SES_WM_TYPE_Text == this.type)
                {
                    str = XmlUtil.GetElementText(wmEle, Key_Content);
                    if (string.IsNullOrEmpty(str))
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_WATERMARK_ERR);
                    }
                    this.content = str;
                    str = XmlUtil.GetElementText(wmEle, Key_Red);
                    if (string.IsNullOrEmpty(str))
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_WATERMARK_ERR);
                    }
                    this.red = Convert.ToInt32(str);
                    str = XmlUtil.GetElementText(wmEle, Key_Green);
                    if (string.IsNullOrEmpty(str))
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_WATERMARK_ERR);
                    }
                    this.green = Convert.ToInt32(str);
                    str = XmlUtil.GetElementText(wmEle, Key_Blue);
                    if (string.IsNullOrEmpty(str))
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_WATERMARK_ERR);
                    }
                    this.blue = Convert.ToInt32(str);
                }
                else if (SES_WM_TYPE_Img == this.type)
                {
                    str = XmlUtil.GetElementText(wmEle, Key_ImgPath);
                    if (string.IsNullOrEmpty(str))
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_WATERMARK_ERR);
                    }
                    this.imgPath = str;
                }
                else
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_WATERMARK_ERR);
                }
            }
            catch (Exception exception)
            {
                tgLog.logWrite(exception);
                isOk = false;
            }
            // Enabling only on success means that a partly read element leaves the watermark off,
            // even though some fields were already updated.
            this.isUseWM = isOk;
            return isOk;
        }
    }
}
