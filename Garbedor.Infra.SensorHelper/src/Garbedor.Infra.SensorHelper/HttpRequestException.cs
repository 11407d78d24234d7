/*
 * Lets HttpRequest abort a step while carrying a result code and a numeric error code, which
 * ExecuteRequest copies into the result. The two-argument constructor sets ErrorCode to 0.
 */
using System;

namespace Garbedor.Infra.SensorHelper
{
    public class HttpRequestException : Exception
    {
        public HttpRequestResultCode ResultCode { get; private set; }
        public int ErrorCode { get; private set; }

        public HttpRequestException(string resultMessage, HttpRequestResultCode resultCode)
            : base(resultMessage)
        {
            this.ResultCode = resultCode;
            this.ErrorCode = 0;
        }

        public HttpRequestException(string resultMessage, HttpRequestResultCode resultCode, int errorCode)
            : base(resultMessage)
        {
            this.ResultCode = resultCode;
            this.ErrorCode = errorCode;
        }
    }
}
