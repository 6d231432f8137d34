/*
 * Fails a bound value whose string form is null, empty or whitespace, with the localized
 * required-field message.
 */
using System.Windows.Controls;
using Britetec.Properties;

namespace Britetec.Tools
{
    /// <inheritdoc />
    public sealed class NotEmptyValidationRule : ValidationRule
    {
        /// <inheritdoc />
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Null becomes an empty string first, so it fails instead of throwing; "0" passes.
            return string.IsNullOrWhiteSpace((value ?? string.Empty).ToString())
                ? new ValidationResult(false, Resources.FieldIsRequired)
                : ValidationResult.ValidResult;
        }
    }
}
