/*
 * Rejects a bound value that is null or whose string form is empty, with the wizard view's
 * EmptyFields message; any other value passes.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var returnValue = new ValidationResult(true, null);
            // Null becomes an empty string so ToString cannot throw, and null fails the same way;
            // whitespace such as " " still passes.
            if (value == null)
                value = string.Empty;
            if (value.ToString().Length <= 0)
            {
                returnValue = new ValidationResult(false, Wizard.AddGoogleCalendarTimelineView.EmptyFields);
            }
            return returnValue;
        }
    }
}
