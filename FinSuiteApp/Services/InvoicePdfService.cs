/*
 * Draws one A4 invoice page and writes it to a PDF file with QuestPDF. It starts by reading any
 * logo and stamp images and building a QR payment image. Then it lays out the page as one column:
 * a header, supplier and customer blocks, dates and payment details, an item table, a totals
 * block, an optional note and the stamp, with a footer on every page. Any image that can't be
 * produced comes back as null, and the page leaves that element out instead of failing. Amounts
 * come from the invoice's own totals, except the per-rate VAT lines, which are summed from its
 * items.
 */
using FinSuite.App.Data.Models;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FinSuite.App.Services;

public static class InvoicePdfService
{
    /// <summary>
    /// Images and QR bytes are prepared before the layout starts, so the layout lambdas only read
    /// byte arrays or null. The whole document is built in memory and then written to outputPath by
    /// GeneratePdf at the end.
    /// </summary>
    public static void Generate(Invoice invoice, Company company, string outputPath)
    {
        var qrBytes    = BuildQr(invoice, company);
        var logoBytes  = LoadImage(company.LogoPath);
        var stampBytes = LoadImage(company.StampPath);

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginHorizontal(1.8f, Unit.Centimetre);
                page.MarginVertical(1.5f, Unit.Centimetre);
                page.DefaultTextStyle(t => t.FontSize(9).FontColor("#111827").FontFamily("Segoe UI"));
                page.Content().Column(col =>
                {
                    col.Spacing(10);

                    // Hlavička
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            // A corrective invoice gets its own title, and it also shows the
                            // original invoice number when one is set.
                            var docLabel = invoice.IsCorrectiveInvoice ? "OPRAVNÁ FAKTURA" : "FAKTURA";
                            c.Item().Text(docLabel).Bold().FontSize(24).FontColor("#16A34A");
                            c.Item().Text("č. " + invoice.Number).SemiBold().FontSize(13).FontColor("#374151");
                            if (invoice.IsCorrectiveInvoice && !string.IsNullOrEmpty(invoice.OriginalInvoiceNumber))
                                c.Item().PaddingTop(2).Text("K faktuře: " + invoice.OriginalInvoiceNumber).FontSize(9).FontColor("#6B7280");
                        });

                        // With no logo, the title column's relative width takes the space the
                        // fixed 130-point column would have used.
                        if (logoBytes != null)
                            row.ConstantItem(130).Padding(4).AlignRight().AlignMiddle().Image(logoBytes).FitArea();

                        if (qrBytes != null)
                            row.ConstantItem(88).AlignRight().AlignMiddle().Image(qrBytes).FitArea();
                    });

                    col.Item().LineHorizontal(1).LineColor("#E5E7EB");

                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Dodavatel").SemiBold().FontSize(8).FontColor("#6B7280");
                            c.Item().PaddingTop(4).Text(company.Name).Bold();
                            if (!string.IsNullOrEmpty(company.Street))  c.Item().Text(company.Street);
                            // Trim drops the stray space when Zip is empty or null. For example,
                            // an empty Zip with the city "Brno" gives " Brno", which prints as
                            // "Brno".
                            if (!string.IsNullOrEmpty(company.City))    c.Item().Text((company.Zip + " " + company.City).Trim());
                            if (!string.IsNullOrEmpty(company.Ico))     c.Item().PaddingTop(4).Text("IČO: " + company.Ico);
                            if (!string.IsNullOrEmpty(company.Dic))     c.Item().Text("DIČ: " + company.Dic);
                            if (!string.IsNullOrEmpty(company.Email))   c.Item().Text("E-mail: " + company.Email);
                            if (!string.IsNullOrEmpty(company.Phone))   c.Item().Text("Tel.: " + company.Phone);
                        });

                        row.ConstantItem(12);

                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Odběratel").SemiBold().FontSize(8).FontColor("#6B7280");
                            c.Item().PaddingTop(4).Text(invoice.ClientName).Bold();
                            if (!string.IsNullOrEmpty(invoice.ClientStreet)) c.Item().Text(invoice.ClientStreet);
                            if (!string.IsNullOrEmpty(invoice.ClientCity))   c.Item().Text((invoice.ClientZip + " " + invoice.ClientCity).Trim());
                            if (!string.IsNullOrEmpty(invoice.ClientIco))    c.Item().PaddingTop(4).Text("IČO: " + invoice.ClientIco);
                            if (!string.IsNullOrEmpty(invoice.ClientDic))    c.Item().Text("DIČ: " + invoice.ClientDic);
                            if (!string.IsNullOrEmpty(invoice.ClientEmail))  c.Item().Text("E-mail: " + invoice.ClientEmail);
                        });
                    });

                    col.Item().LineHorizontal(1).LineColor("#E5E7EB");

                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Datum vystavení").FontSize(8).FontColor("#6B7280");
                            c.Item().Text(invoice.IssuedDate.ToString("dd.MM.yyyy")).SemiBold();
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Datum splatnosti").FontSize(8).FontColor("#6B7280");
                            // The due date turns red only when it is before today's date and the
                            // invoice isn't marked Paid, so it depends on when the PDF is
                            // generated.
                            c.Item().Text(invoice.DueDate.ToString("dd.MM.yyyy")).SemiBold()
                             .FontColor(invoice.DueDate < DateTime.Today && invoice.Status != InvoiceStatus.Paid ? "#DC2626" : "#111827");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Variabilní symbol").FontSize(8).FontColor("#6B7280");
                            c.Item().Text(invoice.VariableSymbol ?? "").SemiBold();
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Způsob platby").FontSize(8).FontColor("#6B7280");
                            // Any method other than Cash or Card, including values added to the
                            // enum later, prints as bank transfer.
                            var pm = invoice.PaymentMethod switch
                            {
                                PaymentMethod.Cash => "Hotově",
                                PaymentMethod.Card => "Kartou",
                                _                  => "Převodem"
                            };
                            c.Item().Text(pm).SemiBold();
                        });
                        // Non-VAT payers get four equal columns in this row. VAT payers get a
                        // fifth with the taxable supply date, which falls back to the issue date
                        // when none is set.
                        if (company.IsVatPayer)
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("DUZP").FontSize(8).FontColor("#6B7280");
                                c.Item().Text((invoice.TaxableSupplyDate ?? invoice.IssuedDate).ToString("dd.MM.yyyy")).SemiBold();
                            });
                        }
                    });

                    // The account row depends on the invoice's BankAccount, while the IBAN and the
                    // QR code use the company's IBAN. So a QR code can appear even when this row
                    // is hidden.
                    if (!string.IsNullOrEmpty(invoice.BankAccount))
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Číslo účtu").FontSize(8).FontColor("#6B7280");
                                c.Item().Text(invoice.BankAccount).SemiBold();
                            });
                            if (!string.IsNullOrEmpty(company.Iban))
                            {
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text("IBAN").FontSize(8).FontColor("#6B7280");
                                    c.Item().Text(company.Iban).SemiBold();
                                });
                            }
                            // The two empty items keep the account and IBAN columns narrow. They
                            // take a quarter of the width each when the IBAN is shown, and the
                            // account alone takes a third when it isn't.
                            row.RelativeItem();
                            row.RelativeItem();
                        });
                    }

                    col.Item().LineHorizontal(1).LineColor("#E5E7EB");

                    // Tabulka položek
                    col.Item().Table(table =>
                    {
                        // The relative weights 4 : 1 : 1.5 : 1.5 share whatever width is left
                        // after the fixed 30-point unit column and 40-point VAT column. The order
                        // must match the six header cells and the six cells written per item.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(4);
                            cols.RelativeColumn(1);
                            cols.ConstantColumn(30);
                            cols.RelativeColumn(1.5f);
                            cols.ConstantColumn(40);
                            cols.RelativeColumn(1.5f);
                        });

                        // QuestPDF repeats a table header on each page, so long item lists keep
                        // their column titles.
                        table.Header(header =>
                        {
                            header.Cell().Background("#F3F4F6").Padding(6).Text("Název / popis").SemiBold().FontSize(8).FontColor("#374151");
                            header.Cell().Background("#F3F4F6").Padding(6).AlignRight().Text("Množ.").SemiBold().FontSize(8).FontColor("#374151");
                            header.Cell().Background("#F3F4F6").Padding(6).AlignCenter().Text("MJ").SemiBold().FontSize(8).FontColor("#374151");
                            header.Cell().Background("#F3F4F6").Padding(6).AlignRight().Text("Cena / MJ").SemiBold().FontSize(8).FontColor("#374151");
                            header.Cell().Background("#F3F4F6").Padding(6).AlignCenter().Text("DPH").SemiBold().FontSize(8).FontColor("#374151");
                            header.Cell().Background("#F3F4F6").Padding(6).AlignRight().Text("Celkem").SemiBold().FontSize(8).FontColor("#374151");
                        });

                        // Cells fill row by row, six per item. Adding a column means changing the
                        // column definition, the header and this loop together.
                        foreach (var item in invoice.Items)
                        {
                            table.Cell().BorderBottom(0.5f).BorderColor("#E5E7EB").Padding(6).Text(item.Description);
                            // Whole quantities print without decimals, so 2.0 shows as "2".
                            // Fractional ones such as 1.5 use N2, which gives two decimals in the
                            // current culture's format.
                            table.Cell().BorderBottom(0.5f).BorderColor("#E5E7EB").Padding(6).AlignRight().Text(item.Quantity % 1 == 0 ? ((int)item.Quantity).ToString() : item.Quantity.ToString("N2"));
                            table.Cell().BorderBottom(0.5f).BorderColor("#E5E7EB").Padding(6).AlignCenter().Text(item.Unit);
                            table.Cell().BorderBottom(0.5f).BorderColor("#E5E7EB").Padding(6).AlignRight().Text($"{item.UnitPrice:N2} Kč");
                            table.Cell().BorderBottom(0.5f).BorderColor("#E5E7EB").Padding(6).AlignCenter().Text($"{item.VatRate} %");
                            table.Cell().BorderBottom(0.5f).BorderColor("#E5E7EB").Padding(6).AlignRight().Text($"{item.Total:N2} Kč").SemiBold();
                        }
                    });

                    // Souhrn
                    col.Item().AlignRight().Width(260).Column(c =>
                    {
                        if (company.IsVatPayer)
                        {
                            // Items are grouped by VAT rate in ascending order, with base and VAT
                            // summed per group. For example, 2 × 100 at 21 % and 1 × 50 at 12 %
                            // give 12 % first (base 50, VAT 6) and then 21 % (base 200, VAT 42).
                            var vatGroups = invoice.Items
                                .GroupBy(i => i.VatRate)
                                .OrderBy(q => q.Key)
                                .ToList();
                            foreach (var g in vatGroups)
                            {
                                var baseAmt = g.Sum(i => i.Quantity * i.UnitPrice);
                                var vatAmt  = g.Sum(i => i.Quantity * i.UnitPrice * i.VatRate / 100m);
                                c.Item().Row(r => { r.RelativeItem().Text($"Základ {g.Key} %:").FontColor("#6B7280"); r.ConstantItem(120).AlignRight().Text($"{baseAmt:N2} Kč"); });
                                c.Item().Row(r => { r.RelativeItem().Text($"DPH {g.Key} %:").FontColor("#6B7280"); r.ConstantItem(120).AlignRight().Text($"{vatAmt:N2} Kč"); });
                            }
                            // The overall base and VAT rows appear only when there are at least
                            // two rates. They print the invoice's stored totals, not the group
                            // sums above.
                            if (vatGroups.Count > 1)
                            {
                                c.Item().PaddingTop(2).Row(r => { r.RelativeItem().Text("Základ celkem:").FontColor("#6B7280"); r.ConstantItem(120).AlignRight().Text($"{invoice.TotalWithoutVat:N2} Kč"); });
                                c.Item().Row(r => { r.RelativeItem().Text("DPH celkem:").FontColor("#6B7280"); r.ConstantItem(120).AlignRight().Text($"{invoice.TotalVat:N2} Kč"); });
                            }
                        }

                        c.Item().PaddingTop(4).LineHorizontal(1).LineColor("#D1D5DB");
                        c.Item().PaddingTop(4).Row(r =>
                        {
                            r.RelativeItem().Text("Celkem k úhradě:").Bold().FontSize(11);
                            r.ConstantItem(120).AlignRight().Text($"{invoice.TotalWithVat:N2} Kč").Bold().FontSize(11).FontColor("#16A34A");
                        });
                        // Non-VAT payers see only the total to pay, followed by this statement.
                        if (!company.IsVatPayer)
                            c.Item().PaddingTop(4).Text("Nejsme plátci DPH.").FontSize(9).FontColor("#6B7280").Italic();

                        // This note covers only negative corrective invoices. A zero total also
                        // gets no QR code from BuildQr, but no note is shown for it.
                        if (invoice.IsCorrectiveInvoice && invoice.TotalWithVat < 0)
                            c.Item().PaddingTop(4).Text("Doklad má zápornou částku, QR platba není generována.").FontSize(9).FontColor("#6B7280").Italic();

                        // The paid badge depends only on Status, not on dates or amounts.
                        if (invoice.Status == InvoiceStatus.Paid)
                            c.Item().PaddingTop(6).Background("#F0FDF4").Padding(6).Text("✓ UHRAZENO").SemiBold().FontColor("#16A34A").AlignCenter();
                    });

                    // A note made only of whitespace is treated as missing, so no empty "Poznámka"
                    // heading is printed.
                    if (!string.IsNullOrWhiteSpace(invoice.Note))
                    {
                        col.Item().Column(c =>
                        {
                            c.Item().Text("Poznámka").FontSize(8).FontColor("#6B7280");
                            c.Item().PaddingTop(2).Text(invoice.Note);
                        });
                    }

                    // Razítko / podpis
                    if (stampBytes != null)
                    {
                        // The empty relative item pushes the 140-point stamp block to the right
                        // edge. MaxHeight caps the image at 70 points, and FitArea scales it down
                        // to fit.
                        col.Item().PaddingTop(8).Row(r =>
                        {
                            r.RelativeItem();
                            r.ConstantItem(140).Column(c =>
                            {
                                c.Item().Text("Razítko / podpis").FontSize(8).FontColor("#6B7280");
                                c.Item().PaddingTop(4).MaxHeight(70).Image(stampBytes).FitArea();
                            });
                        });
                    }
                });

                // The footer sits outside the content column, so it is drawn on every page the
                // document spans.
                page.Footer()
                    .AlignCenter()
                    .Text(t =>
                    {
                        t.Span("Generováno aplikací FinSuite Desktop | ").FontSize(7).FontColor("#9CA3AF");
                        t.Span("www.invoicing-vendor.example").FontSize(7).FontColor("#9CA3AF");
                    });
            });
        }).GeneratePdf(outputPath);
    }

    /// <summary>
    /// Returns null for an empty path, a missing file or any read error. Callers then skip the logo
    /// or stamp instead of stopping PDF generation.
    /// </summary>
    private static byte[]? LoadImage(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try { return File.ReadAllBytes(path); }
        catch { return null; }
    }

    /// <summary>
    /// Returns null in three cases: the total is zero or negative, the company IBAN is missing or
    /// blank once spaces are removed, or any step of QR generation throws. The header then drops
    /// the QR column.
    /// </summary>
    private static byte[]? BuildQr(Invoice invoice, Company company)
    {
        if (invoice.TotalWithVat <= 0) return null; // záporný nebo nulový doklad – QR nemá smysl
        try
        {
            // Spaces are stripped because IBANs are often stored in groups of four. An IBAN made
            // only of spaces becomes empty and returns null.
            var iban = company.Iban?.Replace(" ", "");
            if (string.IsNullOrEmpty(iban)) return null;

            // These values fill an SPD payment string whose fields are separated by asterisks. ACC
            // is the compact IBAN, AM is the total with two fractional digits after a decimal point
            // (the invariant culture, since a Czech one would write a comma), and CC is fixed to
            // CZK. X-VS is the variable symbol, or empty when it is null, and MSG is "Faktura "
            // plus the invoice number.
            var amount = invoice.TotalWithVat;
            var vs     = invoice.VariableSymbol ?? "";
            var msg    = "Faktura " + invoice.Number;

            // Formát SPD pro QRPlatba
            var spdString = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"SPD*1.0*ACC:{iban}*AM:{amount:F2}*CC:CZK*X-VS:{vs}*MSG:{msg}*");

            using var generator = new QRCodeGenerator();
            // Error correction level M lets the code still be read if a moderate part of it is
            // damaged. The using declarations dispose the generator objects once the bytes are
            // returned.
            using var qrData    = generator.CreateQrCode(spdString, QRCodeGenerator.ECCLevel.M);
            using var qrCode    = new BitmapByteQRCode(qrData);
            // Each QR module is drawn as 3 pixels, in green on a white background. The resulting
            // image bytes are passed to QuestPDF's Image in the header.
            return qrCode.GetGraphic(3, "#16A34A", "#FFFFFF");
        }
        catch { return null; }
    }
}
