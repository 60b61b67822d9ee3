/*
 * Generates real PDFs with InvoicePdfService.Generate and checks them three ways: the raw bytes
 * for image objects, the pdftotext output for visible text and page breaks, and a pdftoppm render
 * that ZXing reads for the payment QR code. Company always attaches a stamp image, so a PDF with a
 * QR code holds two images and one without holds one. Invoice works out its totals from the items
 * it is given, so the amounts checked follow from the item prices.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using FinSuite.App.Data.Models;
using FinSuite.App.Services;
using SkiaSharp;

namespace FinSuite.Tests;

/// <summary>The PDF job, through InvoicePdfService.Generate and the QuestPDF stand-in. The text is
/// read back with pdftotext, and the QR code from a page that pdftoppm renders (poppler-utils, which
/// .ci/run installs).</summary>
public class InvoicePdfServiceTests
{
    /// <summary>
    /// StampPath points to a new 300 × 150 PNG, so every PDF has at least one image.
    /// </summary>
    private static Company Company(string? iban) => new()
    {
        Name = "Účetní Dvořák s.r.o.", Ico = "12345678", Dic = "CZ12345678", Street = "Dlouhá 12", City = "Brno",
        Zip = "60200", Iban = iban, IsVatPayer = true, StampPath = Png(300, 150),
    };

    /// <summary>
    /// For 200 at 21 % and 50 at 12 %, the item totals are 242 and 56, so TotalWithVat is 298.
    /// </summary>
    private static Invoice Invoice(params InvoiceItem[] items) => new()
    {
        Number = "FA26007", ClientName = "Řezbářství Šťastný", ClientCity = "Žďár", IssuedDate = DateTime.Today,
        DueDate = DateTime.Today.AddDays(14), Status = InvoiceStatus.Paid, BankAccount = "19-2000145399/0800",
        VariableSymbol = "26007", Note = "Děkujeme za včasnou úhradu.",
        Items = items.ToList(),
        TotalWithoutVat = items.Sum(i => i.Quantity * i.UnitPrice),
        TotalVat = items.Sum(i => i.Quantity * i.UnitPrice * i.VatRate / 100m),
        TotalWithVat = items.Sum(i => i.Total),
    };

    /// <summary>
    /// Total is the price with its VAT, so 200 at 21 % gives 242 and -100 at 21 % gives -121.
    /// </summary>
    private static InvoiceItem Item(string text, decimal price, int rate)
        => new() { Description = text, UnitPrice = price, VatRate = rate, Total = price * (1 + rate / 100m) };

    private static string Png(int w, int h)
    {
        using var bitmap = new SKBitmap(w, h);
        bitmap.Erase(SKColors.SteelBlue);
        var path = Path.Combine(Path.GetTempPath(), $"stamp-{Guid.NewGuid():N}.png");
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    private static (string raw, string text) Generate(Invoice invoice, Company company)
    {
        var path = Path.Combine(Path.GetTempPath(), $"faktura-{Guid.NewGuid():N}.pdf");
        InvoicePdfService.Generate(invoice, company, path);
        // -layout keeps the column placement, and "-" sends the text to standard output, with a
        // form feed after each page.
        var psi = new ProcessStartInfo("pdftotext", ["-layout", path, "-"]) { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Latin1 maps every byte to one character, so the binary PDF can be searched as text
        // without decoding errors.
        return (Encoding.Latin1.GetString(File.ReadAllBytes(path)), text);
    }

    /// <summary>Renders the first page with pdftoppm and reads the QR code on it with ZXing.</summary>
    private static string? ReadQr(Invoice invoice, Company company)
    {
        var pdf = Path.Combine(Path.GetTempPath(), $"faktura-{Guid.NewGuid():N}.pdf");
        InvoicePdfService.Generate(invoice, company, pdf);
        // With -singlefile, pdftoppm renders only the first page to the given root name plus
        // ".png", which the next line opens.
        using (var p = Process.Start("pdftoppm", ["-r", "200", "-png", "-singlefile", pdf, pdf])!) p.WaitForExit();
        // Copied to 8-bit gray so that the pixel bytes match the Gray8 format passed to ZXing.
        using var page = SKBitmap.Decode(pdf + ".png").Copy(SKColorType.Gray8);
        var source = new ZXing.RGBLuminanceSource(page.Bytes, page.Width, page.Height,
                                                  ZXing.RGBLuminanceSource.BitmapFormat.Gray8);
        // Gives null when no code is found on the page.
        return new ZXing.BarcodeReaderGeneric { Options = { TryHarder = true } }.Decode(source)?.Text;
    }

    /// <summary>
    /// Counts image objects by their dictionary entry in the raw bytes.
    /// </summary>
    private static int Images(string raw) => Regex.Matches(raw, @"/Subtype /Image").Count;
    /// <summary>
    /// Empty pieces, such as the one after the last form feed, are dropped, so the count is the
    /// number of pages.
    /// </summary>
    private static int Pages(string text) => text.Split('\f', StringSplitOptions.RemoveEmptyEntries).Length;

    [Fact]
    public void Paid_invoice_of_a_vat_payer_shows_its_parts_qr_code_and_stamp()
    {
        var (raw, text) = Generate(Invoice(Item("Řezba – dub", 200, 21), Item("Kniha", 50, 12)),
                                   Company("CZ65 0800 0000 1920 0014 5399"));

        // The stamp plus the QR code.
        Assert.Equal(2, Images(raw));
        Assert.Equal(1, Pages(text));
        foreach (var part in new[]
                 {
                     "FAKTURA", "č. FA26007", "Dodavatel", "Účetní Dvořák s.r.o.", "Odběratel", "Řezbářství Šťastný",
                     "DUZP", "19-2000145399/0800", "IBAN", "CZ65 0800 0000 1920", "Název / popis", "Řezba – dub",
                     "Základ 12 %:", "DPH 21 %:", "Základ celkem:", "Celkem k úhradě:", $"{298m:N2} Kč", "✓ UHRAZENO",
                     "Děkujeme za včasnou úhradu.", "Razítko / podpis", "Generováno aplikací FinSuite Desktop",
                 })
            Assert.Contains(part, text);

        // On a Czech system the QR amount still has a decimal point, as the SPD format asks.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new("cs-CZ");
        try
        {
            // The IBAN appears without spaces, AM is 242 + 56 = 298.00, and the message is built
            // from the invoice number. The culture is restored in finally so that later tests are
            // unaffected.
            Assert.Equal("SPD*1.0*ACC:CZ6508000000192000145399*AM:298.00*CC:CZK*X-VS:26007*MSG:Faktura FA26007*",
                ReadQr(Invoice(Item("Řezba – dub", 200, 21), Item("Kniha", 50, 12)),
                       Company("CZ65 0800 0000 1920 0014 5399")));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void No_iban_or_a_total_of_zero_or_less_gives_no_qr_code()
    {
        // Without an IBAN only the stamp is left.
        var (noIban, _) = Generate(Invoice(Item("Služba", 100, 21)), Company(null));
        Assert.Equal(1, Images(noIban));

        // A price of -100 gives a total of -121, so there is again no QR code.
        var (credit, _) = Generate(Invoice(Item("Dobropis", -100, 21)), Company("CZ6508000000192000145399"));
        Assert.Equal(1, Images(credit));
    }

    [Fact]
    public void Long_item_list_continues_on_new_pages_with_the_table_header_and_footer()
    {
        // Sixty lines take up more than one page. Each page must repeat the table header and the
        // footer, and the last page must hold the last line and the paid mark.
        var items = Enumerable.Range(1, 60).Select(i => Item($"Položka číslo {i}", 10, 21)).ToArray();
        var (_, text) = Generate(Invoice(items), Company(null));

        var pages = text.Split('\f', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(pages.Length > 1);
        Assert.All(pages, page => Assert.Contains("Název / popis", page));
        Assert.All(pages, page => Assert.Contains("Generováno aplikací FinSuite Desktop", page));
        Assert.Contains("Položka číslo 60", pages[^1]);
        Assert.Contains("✓ UHRAZENO", pages[^1]);
    }
}
