/*
 * Prepares process-wide settings before the first window opens: it registers code page encodings
 * and sets the QuestPDF licence type used for PDF generation.
 */
using System.Text;
using System.Windows;
using QuestPDF.Infrastructure;
using QuestPDF.Fluent;

namespace FinSuite.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Register code page encodings
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        QuestPDF.Settings.License = LicenseType.Community;
        base.OnStartup(e);
    }
}
