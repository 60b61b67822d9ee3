/*
 * Builds three XML exports of one issued invoice from an InvoiceExportData snapshot: an ISDOC 5.2
 * document, a POHODA dataPack and a MoneyS3 MoneyData file, each returned as a string. Each public
 * method stands alone and keeps no state between calls. It reads the invoice's header fields,
 * party details, Items and precomputed totals, then assembles the whole tree with LINQ to XML in
 * one constructor expression. The ISDOC path groups items by whatever VAT rates occur. The POHODA
 * and MoneyS3 paths sort items only into the rates 0, 12 and 21. Every amount goes through F for
 * two-decimal invariant text, and PartyElement builds the ISDOC supplier and customer blocks.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using FinSuite.App.Data.Models;

namespace FinSuite.App.Services;

/// <summary>
/// Has no fields; the static constructor is the only shared setup, so the three exports can be
/// called in any order.
/// </summary>
public static class ExportService
{
    /// <summary>
    /// Runs once before the first member is used. It registers the code-page encodings with
    /// Encoding, so names such as windows-1250, which .NET does not provide by default, can be
    /// resolved through Encoding.GetEncoding in this process.
    /// </summary>
    static ExportService()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
    #region ISDOC 5.2

    /// <summary>
    /// Exportuje fakturu ve formátu ISDOC 5.2.
    /// </summary>
    public static string ToIsdoc(InvoiceExportData inv)
    {
        // Every ISDOC element, including those made in PartyElement, is created in this namespace,
        // so the root declares it as the default and the children carry no prefix.
        XNamespace ns = "urn:cz:isvs:isdoc:schemas:InvoiceType:v5.2";

        // The tax point falls back to the issue date when no separate taxable supply date is set;
        // MoneyS3 and POHODA apply the same fallback.
        var taxDate = (inv.TaxableSupplyDate ?? inv.IssuedDate).ToString("yyyy-MM-dd");
        // A corrective invoice negates the original's lines, so it is a credit note ("2") from
        // payer and non-payer alike; any other invoice is "1", the non-payer's included.
        var documentType = inv.IsCorrectiveInvoice ? "2" : "1";

        // Yields one TaxSubtotal per distinct VatRate in ascending order; an invoice with no items
        // yields none, leaving TaxTotal with only its TaxAmount.
        var taxSubtotals = inv.Items
            .GroupBy(i => i.VatRate)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // VAT is summed from unrounded line amounts and rounded only when F formats it.
                // For example, items 2 × 100.00 and 1 × 50.00 at rate 21 give TaxableAmount 250.00
                // and TaxAmount 52.50. The TaxTotal amount itself comes from inv.TotalVat and not
                // from these sums.
                var lineSum = g.Sum(i => i.Quantity * i.UnitPrice);
                var vatAmt = g.Sum(i => i.Quantity * i.UnitPrice * i.VatRate / 100m);
                // The scheme depends only on whether the rate is positive, so a zero-rate group
                // gets "AE", and the invoice lines below use the same test.
                return new XElement(ns + "TaxSubtotal",
                    new XElement(ns + "TaxableAmount", F(lineSum)),
                    new XElement(ns + "TaxAmount", F(vatAmt)),
                    new XElement(ns + "TaxCategory",
                        new XElement(ns + "Percent", g.Key),
                        new XElement(ns + "VATScheme", g.Key > 0 ? "VAT" : "AE")
                    )
                );
            });

        // Bank from BankAccount field "123456789/0100"
        string? accountId = null, bankCode = null;
        // An account is parsed only for bank transfers. For cash, card or an empty account string,
        // both parts stay null and the Details block leaves out ID and BankCode.
        if (!string.IsNullOrEmpty(inv.BankAccount) && inv.PaymentMethod == PaymentMethod.BankTransfer)
        {
            // Without a slash, as in "123456789", the whole trimmed string becomes accountId and
            // bankCode stays null. Text after a second slash is dropped, since only parts[0] and
            // parts[1] are read.
            var parts = inv.BankAccount.Split('/');
            accountId = parts[0].Trim();
            if (parts.Length > 1) bankCode = parts[1].Trim();
        }

        // The conditional expressions below return null for absent optional values, and LINQ to
        // XML skips null content, so those elements disappear rather than appearing empty.
        XDocument doc = new(
            new XDeclaration("1.0", "utf-8", null),
            new XElement(ns + "Invoice",
                new XAttribute("version", "5.2"),
                new XElement(ns + "DocumentType", documentType),
                new XElement(ns + "ID", inv.Number),
                new XElement(ns + "UUID", Guid.NewGuid().ToString()),
                new XElement(ns + "IssueDate", inv.IssuedDate.ToString("yyyy-MM-dd")),
                new XElement(ns + "TaxPointDate", taxDate),
                new XElement(ns + "DueDate", inv.DueDate.ToString("yyyy-MM-dd")),
                new XElement(ns + "LocalCurrencyCode", "CZK"),

                // Supplier
                new XElement(ns + "AccountingSupplierParty",
                    PartyElement(ns, inv.CompanyName, inv.CompanyIco, inv.CompanyDic,
                                 inv.CompanyStreet, inv.CompanyCity, inv.CompanyZip)),

                // Customer
                new XElement(ns + "AccountingCustomerParty",
                    PartyElement(ns, inv.ClientName, inv.ClientIco, inv.ClientDic,
                                 inv.ClientStreet, inv.ClientCity, inv.ClientZip)),

                // Lines
                new XElement(ns + "InvoiceLines",
                    inv.Items.Select((item, i) => new XElement(ns + "InvoiceLine",
                        new XElement(ns + "ID", i + 1),
                        new XElement(ns + "InvoicedQuantity", F(item.Quantity)),
                        new XElement(ns + "UnitCode", item.Unit),
                        new XElement(ns + "LineExtensionAmount", F(item.Quantity * item.UnitPrice)),
                        new XElement(ns + "Item",
                            new XElement(ns + "Description", item.Description),
                            new XElement(ns + "ClassifiedTaxCategory",
                                new XElement(ns + "Percent", item.VatRate),
                                new XElement(ns + "VATScheme", item.VatRate > 0 ? "VAT" : "AE")
                            )
                        )
                    ))
                ),

                // Tax totals
                new XElement(ns + "TaxTotal",
                    new XElement(ns + "TaxAmount", F(inv.TotalVat)),
                    taxSubtotals
                ),

                // Legal totals
                new XElement(ns + "LegalMonetaryTotal",
                    new XElement(ns + "TaxExclusiveAmount", F(inv.TotalWithoutVat)),
                    new XElement(ns + "TaxInclusiveAmount", F(inv.TotalWithVat)),
                    new XElement(ns + "PayableAmount", F(inv.TotalWithVat))
                ),

                // Payment
                new XElement(ns + "PaymentMeans",
                    new XElement(ns + "Payment",
                        new XElement(ns + "PaidAmount", F(inv.TotalWithVat)),
                        new XElement(ns + "PaymentMeansCode",
                            inv.PaymentMethod switch
                            {
                                PaymentMethod.Cash => "10",
                                PaymentMethod.Card => "48",
                                _ => "42"
                            }
                        )
                    ),
                    new XElement(ns + "Details",
                        new XElement(ns + "PaymentDueDate", inv.DueDate.ToString("yyyy-MM-dd")),
                        accountId != null ? new XElement(ns + "ID", accountId) : null,
                        bankCode != null ? new XElement(ns + "BankCode", bankCode) : null,
                        !string.IsNullOrEmpty(inv.VariableSymbol)
                            ? new XElement(ns + "VariableSymbol", inv.VariableSymbol) : null
                    )
                )
            )
        );

        // The result differs between calls even for identical input, because the UUID element
        // comes from a fresh Guid.NewGuid each time.
        return doc.ToString();
    }

    #endregion

    #region POHODA XML 2.0

    /// <summary>
    /// Exportuje fakturu ve formátu POHODA XML 2.0.
    /// </summary>
    public static string ToPohoda(InvoiceExportData inv)
    {
        // All three namespaces are declared on dataPack with the prefixes dat, inv and typ, so
        // nested elements use those prefixes instead of repeating xmlns attributes.
        XNamespace dat = "http://www.stormware.cz/schema/version_2/data.xsd";
        XNamespace invNs = "http://www.stormware.cz/schema/version_2/invoice.xsd";
        XNamespace typ = "http://www.stormware.cz/schema/version_2/type.xsd";

        var taxDate = (inv.TaxableSupplyDate ?? inv.IssuedDate).ToString("yyyy-MM-dd");

        // The summary sorts items into buckets by exact rate. An item at any rate other than 0, 12
        // or 21 lands in no bucket, yet its line still reports rateVAT "none". For example, 3 ×
        // 10.00 at rate 12 gives lowSum 30.00, lowVat 3.60 and priceLowSum 33.60.
        var noneSum = inv.Items.Where(i => i.VatRate == 0).Sum(i => i.Quantity * i.UnitPrice);
        var lowSum = inv.Items.Where(i => i.VatRate == 12).Sum(i => i.Quantity * i.UnitPrice);
        // The multipliers 0.12m and 0.21m are fixed to match the filters, so each bucket's VAT
        // does not depend on the item's own VatRate field.
        var lowVat = inv.Items.Where(i => i.VatRate == 12).Sum(i => i.Quantity * i.UnitPrice * 0.12m);
        var highSum = inv.Items.Where(i => i.VatRate == 21).Sum(i => i.Quantity * i.UnitPrice);
        var highVat = inv.Items.Where(i => i.VatRate == 21).Sum(i => i.Quantity * i.UnitPrice * 0.21m);

        // Any method other than Cash or Card, BankTransfer included, maps to the transfer wording;
        // MoneyS3 uses the same mapping.
        var paymentType = inv.PaymentMethod switch
        {
            PaymentMethod.Cash => "hotově",
            PaymentMethod.Card => "kartou",
            _ => "převodem"
        };

        // The header checks VariableSymbol only for null, so an empty string still writes an empty
        // symVar, whereas ISDOC drops it. Each item writes payVAT false, adds priceVAT only for a
        // positive rate, and takes priceSum from item.Total instead of recomputing it. The
        // partner's ico and dic appear only when non-empty.
        XDocument doc = new(
            new XDeclaration("1.0", "windows-1250", null),
            new XElement(dat + "dataPack",
                new XAttribute("version", "2.0"),
                new XAttribute("id", "FinSuite"),
                new XAttribute("application", "FinSuite Desktop"),
                new XAttribute(XNamespace.Xmlns + "dat", dat),
                new XAttribute(XNamespace.Xmlns + "inv", invNs),
                new XAttribute(XNamespace.Xmlns + "typ", typ),
                new XElement(dat + "dataPackItem",
                    new XAttribute("id", inv.Number),
                    new XAttribute("version", "2.0"),
                    new XElement(invNs + "invoice",
                        new XAttribute("version", "2.0"),
                        new XElement(invNs + "invoiceHeader",
                            new XElement(invNs + "invoiceType", "issuedInvoice"),
                            new XElement(invNs + "number",
                                new XElement(typ + "numberRequested", inv.Number)
                            ),
                            new XElement(invNs + "date", inv.IssuedDate.ToString("yyyy-MM-dd")),
                            new XElement(invNs + "dateDue", inv.DueDate.ToString("yyyy-MM-dd")),
                            new XElement(invNs + "dateTax", taxDate),
                            new XElement(invNs + "paymentType", paymentType),
                            new XElement(invNs + "accounting",
                                new XElement(typ + "ids", "3FV")
                            ),
                            inv.VariableSymbol != null
                                ? new XElement(invNs + "symVar", inv.VariableSymbol) : null,
                            new XElement(invNs + "partnerIdentity",
                                new XElement(typ + "address",
                                    new XElement(typ + "company", inv.ClientName),
                                    new XElement(typ + "street", inv.ClientStreet),
                                    new XElement(typ + "city", inv.ClientCity),
                                    new XElement(typ + "zip", inv.ClientZip),
                                    !string.IsNullOrEmpty(inv.ClientIco)
                                        ? new XElement(typ + "ico", inv.ClientIco) : null,
                                    !string.IsNullOrEmpty(inv.ClientDic)
                                        ? new XElement(typ + "dic", inv.ClientDic) : null
                                )
                            )
                        ),
                        new XElement(invNs + "invoiceDetail",
                            inv.Items.Select(item => new XElement(invNs + "invoiceItem",
                                new XElement(invNs + "text", item.Description),
                                new XElement(invNs + "quantity", F(item.Quantity)),
                                new XElement(invNs + "unit", item.Unit),
                                new XElement(invNs + "payVAT", "false"),
                                new XElement(invNs + "rateVAT",
                                    item.VatRate == 12 ? "low" :
                                    item.VatRate == 21 ? "high" : "none"),
                                new XElement(invNs + "homeCurrency",
                                    new XElement(typ + "unitPrice", F(item.UnitPrice)),
                                    new XElement(typ + "price", F(item.Quantity * item.UnitPrice)),
                                    item.VatRate > 0
                                        ? new XElement(typ + "priceVAT", F(item.Quantity * item.UnitPrice * item.VatRate / 100m)) : null,
                                    new XElement(typ + "priceSum", F(item.Total))
                                )
                            ))
                        ),
                        new XElement(invNs + "invoiceSummary",
                            new XElement(invNs + "homeCurrency",
                                new XElement(typ + "priceNone", F(noneSum)),
                                new XElement(typ + "priceLow", F(lowSum)),
                                new XElement(typ + "priceLowVAT", F(lowVat)),
                                new XElement(typ + "priceLowSum", F(lowSum + lowVat)),
                                new XElement(typ + "priceHigh", F(highSum)),
                                new XElement(typ + "priceHighVAT", F(highVat)),
                                new XElement(typ + "priceHighSum", F(highSum + highVat)),
                                new XElement(typ + "priceRound", F(0))
                            )
                        )
                    )
                )
            )
        );

        // Returns the windows-1250 declaration and the tree as indented text, since ToString alone
        // leaves the declaration out and a reader of the windows-1250 file would assume UTF-8; the
        // Encoding registration in the static constructor is what lets the declared code page be
        // obtained by name.
        return doc.Declaration + Environment.NewLine + doc.ToString();
    }

    #endregion

    #region MoneyS3 XML Import

    /// <summary>
    /// Exportuje fakturu ve formátu MoneyS3 XML pro import do Money S3 / Response.
    /// </summary>
    public static string ToMoneyS3(InvoiceExportData inv)
    {
        // Repeats the POHODA bucketing exactly, so rates outside 0, 12 and 21 are missing from
        // Castky and SouhrnDPH here too.
        var noneSum = inv.Items.Where(i => i.VatRate == 0).Sum(i => i.Quantity * i.UnitPrice);
        var lowSum = inv.Items.Where(i => i.VatRate == 12).Sum(i => i.Quantity * i.UnitPrice);
        var lowVat = inv.Items.Where(i => i.VatRate == 12).Sum(i => i.Quantity * i.UnitPrice * 0.12m);
        var highSum = inv.Items.Where(i => i.VatRate == 21).Sum(i => i.Quantity * i.UnitPrice);
        var highVat = inv.Items.Where(i => i.VatRate == 21).Sum(i => i.Quantity * i.UnitPrice * 0.21m);
        // The VAT-payer flag plays no part in this format; only the corrective flag picks the
        // kind.
        var invoiceType = inv.IsCorrectiveInvoice ? "D" : "N"; // N = normal, D = credit note

        var paymentType = inv.PaymentMethod switch
        {
            PaymentMethod.Cash => "hotově",
            PaymentMethod.Card => "kartou",
            _ => "převodem"
        };

        // Elements carry no namespace, and dates use the day.month.year pattern. DatUcPr always
        // takes the issue date, while PlnenoDPH takes the tax point. Both ICO elements are written
        // even when empty, but DIC and EMail appear only when non-empty. Items carry quantity,
        // unit price and rate but no line totals. Castky and SouhrnDPH repeat the same bucket
        // figures, and Celkem comes from inv.TotalWithVat instead of their sum.
        XDocument doc = new(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("MoneyData",
                new XElement("SeznamFaktVyd",
                    new XElement("FaktVyd",
                        new XElement("Doklad", inv.Number),
                        inv.VariableSymbol != null
                            ? new XElement("VarSymbol", inv.VariableSymbol) : null,
                        new XElement("Popis", $"Faktura {inv.Number}"),
                        new XElement("Druh", invoiceType),
                        new XElement("Vystaveno", inv.IssuedDate.ToString("dd.MM.yyyy")),
                        new XElement("DatUcPr", inv.IssuedDate.ToString("dd.MM.yyyy")),
                        new XElement("PlnenoDPH", (inv.TaxableSupplyDate ?? inv.IssuedDate).ToString("dd.MM.yyyy")),
                        new XElement("Splatno", inv.DueDate.ToString("dd.MM.yyyy")),
                        new XElement("Uhrada", paymentType),
                        new XElement("MojeFirma",
                            new XElement("Nazev", inv.CompanyName),
                            new XElement("ICO", inv.CompanyIco),
                            !string.IsNullOrEmpty(inv.CompanyDic)
                                ? new XElement("DIC", inv.CompanyDic) : null
                        ),
                        new XElement("DodOdb",
                            new XElement("ObchNazev", inv.ClientName),
                            new XElement("ObchAdresa",
                                new XElement("Ulice", inv.ClientStreet),
                                new XElement("Misto", inv.ClientCity),
                                new XElement("PSC", inv.ClientZip),
                                new XElement("Stat", "Česká republika")
                            ),
                            new XElement("ICO", inv.ClientIco),
                            !string.IsNullOrEmpty(inv.ClientDic)
                                ? new XElement("DIC", inv.ClientDic) : null,
                            !string.IsNullOrEmpty(inv.ClientEmail)
                                ? new XElement("EMail", inv.ClientEmail) : null
                        ),
                        new XElement("SeznamPolozek",
                            inv.Items.Select(item => new XElement("Polozka",
                                new XElement("Popis", item.Description),
                                new XElement("PocetMJ", F(item.Quantity)),
                                new XElement("Cena", F(item.UnitPrice)),
                                new XElement("CenaTyp", "0"),
                                new XElement("SazbaDPH", item.VatRate.ToString())
                            ))
                        ),
                        new XElement("Castky",
                            new XElement("Celkem", F(inv.TotalWithVat)),
                            new XElement("Zaklad0", F(noneSum)),
                            new XElement("Zaklad12", F(lowSum)),
                            new XElement("DPH12", F(lowVat)),
                            new XElement("Zaklad21", F(highSum)),
                            new XElement("DPH21", F(highVat))
                        ),
                        new XElement("SouhrnDPH",
                            new XElement("Zaklad0", F(noneSum)),
                            new XElement("Zaklad12", F(lowSum)),
                            new XElement("DPH12", F(lowVat)),
                            new XElement("Zaklad21", F(highSum)),
                            new XElement("DPH21", F(highVat))
                        )
                    )
                )
            )
        );

        return doc.ToString();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Always writes the ico as the PartyIdentification ID, even when it is empty, and always fixes
    /// the country code to CZ. PartyTaxScheme is added whenever dic is not null, so an empty string
    /// still produces the block, unlike the IsNullOrEmpty checks in the other formats.
    /// </summary>
    private static XElement PartyElement(
        XNamespace ns, string name, string ico, string? dic,
        string street, string city, string zip) =>
        new(ns + "Party",
            new XElement(ns + "PartyIdentification", new XElement(ns + "ID", ico)),
            new XElement(ns + "PartyName", new XElement(ns + "Name", name)),
            new XElement(ns + "PostalAddress",
                new XElement(ns + "StreetName", street),
                new XElement(ns + "CityName", city),
                new XElement(ns + "PostalZone", zip),
                new XElement(ns + "Country", new XElement(ns + "IdentificationCode", "CZ"))
            ),
            dic != null
                ? new XElement(ns + "PartyTaxScheme",
                    new XElement(ns + "CompanyID", dic),
                    new XElement(ns + "TaxScheme", "VAT"))
                : null
        );

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator and adds no group separators whatever
    /// the user's locale, and F2 always gives exactly two decimals; for example 1234.5 becomes
    /// "1234.50", and a negative amount keeps its leading minus.
    /// </summary>
    private static string F(decimal d) =>
        d.ToString("F2", CultureInfo.InvariantCulture);

    #endregion
}
