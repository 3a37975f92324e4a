/*
 * Two WPF binding validation rules: one accepts only a bare email address, the other rejects null,
 * empty or whitespace-only input.
 */
using System.Windows.Controls;

namespace Frija.src
{
    public class EmailValidation : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            try
            {
                // MailAddress throws on a malformed address, and a null value throws in ToString;
                // the catch maps both to the failure message.
                var addr = new System.Net.Mail.MailAddress(value.ToString());
                if (addr.Address == value.ToString())
                {
                    return ValidationResult.ValidResult;
                } else
                {
                    return new ValidationResult(false, "Correct email format required");
                }
            }
            catch
            {
                return new ValidationResult(false, "Correct email format required");
            }
        }
    }

    public class NotEmptyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Null is mapped to null before the check, so null, "" and "   " all fail with
            // Required.
            if (string.IsNullOrWhiteSpace((value == null) ? null : value.ToString()))
            {
                return new ValidationResult(false, "Required");
            }
            return ValidationResult.ValidResult;
        }
    }
}
