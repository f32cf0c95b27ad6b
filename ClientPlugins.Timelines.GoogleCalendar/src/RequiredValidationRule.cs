/*
 * A WPF validation rule that fails when the value is null or its string form is empty.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public RequiredValidationRule()
        {
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);
            // Null becomes the empty string, so null and "" both fail, while " " has length 1 and
            // passes.
            if ((value ?? string.Empty).ToString().Length <= 0)
            {
                result = new ValidationResult(false, "This field is required.");
            }
            return result;
        }
    }
}
