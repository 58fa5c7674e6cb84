using System.Globalization;
using System.Windows.Controls;

namespace DraftManager.Views;

public static class LicenseValidityUi
{
    /// <summary>"prefix 31.12.2027" for a date it can read; the text as it came otherwise.</summary>
    public static void SetLicenseLine(TextBlock target, string prefix, string? validUntil)
    {
        target.Text = prefix + (DateTime.TryParse(validUntil, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("bg-BG"))
            : string.IsNullOrWhiteSpace(validUntil) ? "—" : validUntil);
    }
}
