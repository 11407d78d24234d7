/*
 * Data-annotation validator that marks a property as a URL and delegates the actual check to
 * UriLib.ValidateUrl, discarding the error text it returns; FormatErrorMessage simply defers to
 * the base.
 */
using System.ComponentModel.DataAnnotations;

namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// This class is used for validating properties.
    /// </summary>
    public class DataTypeUrlAttribute : DataTypeAttribute
    {
        public DataTypeUrlAttribute() : base(System.ComponentModel.DataAnnotations.DataType.Url)
        {
        }

        public override string FormatErrorMessage(string name)
        {
            return base.FormatErrorMessage(name);
        }

        /// <summary>
        /// The value is cast to string, so a non-string value throws InvalidCastException rather
        /// than returning false.
        /// </summary>
        public override bool IsValid(object value)
        {
            string errorMessage;
            return UriLib.ValidateUrl((string)value, out errorMessage);
        }
    }
}
