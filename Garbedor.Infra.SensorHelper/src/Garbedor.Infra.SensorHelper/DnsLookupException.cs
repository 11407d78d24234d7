/*
 * Thrown when an address cannot be resolved; the error code is kept as a property and in Data.
 */
using System;

namespace Garbedor.Infra.SensorHelper
{
    public class AddressNotFoundException : Exception
    {
        public int ErrorCode { get; set; }

        public AddressNotFoundException(int errorCode) : base("Host name not found")
        {
            this.ErrorCode = errorCode;
            Data.Add("ErrorCode", errorCode);
        }
    }
}
