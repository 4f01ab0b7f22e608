/*
 * Pairs an integer error code with its message text in a small value type.
 */
namespace CaltaLio
{
    internal struct ErrorMsgData
    {
        public int errorCode;
        public string errorMsg;
        public ErrorMsgData(int errCode, string errMsg)
        {
            this.errorCode = errCode;
            this.errorMsg = errMsg;
        }
    }
}
