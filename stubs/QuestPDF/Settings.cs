/*
 * Stand-in for QuestPDF (not served by the package registry here): the process-wide settings. The
 * licence type is only held; nothing reads it.
 */
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType License { get; set; }
}
