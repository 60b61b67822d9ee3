/*
 * Builds one invoice with a 21 %, a 12 % and a 0 % line and passes it, through ExportData, to the
 * ISDOC, Pohoda and Money S3 exporters, each of which returns XML text. The tests parse that text
 * and check the document kind, the VAT breakdown, the date format and which optional elements
 * appear. Company(vatPayer) decides whether the supplier has a DIC and pays VAT. Each test then
 * changes a fresh Invoice() to reach the corrective, cash and client-DIC cases.
 */
using System.Text;
using System.Xml.Linq;
using FinSuite.App.Data.Models;
using FinSuite.App.Services;

namespace FinSuite.Tests;

/// <summary>The three export jobs, with the export record built as InvoiceDialog.BuildExportData
/// builds it.</summary>
public class ExportServiceTests
{
    /// <summary>
    /// Every ISDOC element sits in this namespace, so each lookup is qualified with it.
    /// </summary>
    private static readonly XNamespace Isdoc = "urn:cz:isvs:isdoc:schemas:InvoiceType:v5.2";

    private static Company Company(bool vatPayer) => new()
    {
        Name = "Dodavatel s.r.o.", Ico = "12345678", Dic = vatPayer ? "CZ12345678" : null,
        Street = "Dlouhá 12", City = "Brno", Zip = "60200", BankAccount = "19-2000145399/0800", IsVatPayer = vatPayer,
    };

    /// <summary>
    /// The line bases are 2 × 100 = 200 at 21 %, 3 × 10 = 30 at 12 % and 1 × 300 = 300 at 0 %; the
    /// expected export sums below are traced from these.
    /// </summary>
    private static Invoice Invoice() => new()
    {
        Number = "FA26007", IssuedDate = new DateTime(2026, 3, 5), DueDate = new DateTime(2026, 3, 19),
        ClientName = "Řezbářství Šťastný", ClientIco = "87654321", ClientStreet = "Úzká 3", ClientCity = "Žďár",
        ClientZip = "59101", VariableSymbol = "26007", TotalWithoutVat = 530, TotalVat = 57.3m, TotalWithVat = 587.3m,
        Items =
        [
            new() { Description = "Řezba – dub", Quantity = 2, UnitPrice = 100, VatRate = 21, Total = 242 },
            new() { Description = "Kniha", Quantity = 3, UnitPrice = 10, VatRate = 12, Total = 33.6m },
            new() { Description = "Doprava", Quantity = 1, UnitPrice = 300, VatRate = 0, Total = 300 },
        ],
    };

    /// <summary>
    /// Null address parts become empty strings, and a missing invoice bank account falls back to
    /// the company's, then to an empty string.
    /// </summary>
    private static InvoiceExportData ExportData(Invoice inv, Company company) => new(
        inv.Number, inv.IssuedDate, inv.DueDate, inv.TaxableSupplyDate,
        company.Name, company.Ico, company.Dic,
        company.Street ?? "", company.City ?? "", company.Zip ?? "",
        inv.ClientName, inv.ClientIco ?? "", inv.ClientDic,
        inv.ClientStreet ?? "", inv.ClientCity ?? "", inv.ClientZip ?? "", inv.ClientEmail,
        inv.Items.Select(i => new InvoiceItemExport(
            i.Description, i.Quantity, i.Unit, i.UnitPrice, i.VatRate, i.Total)).ToList(),
        inv.TotalWithoutVat, inv.TotalVat, inv.TotalWithVat,
        inv.BankAccount ?? company.BankAccount ?? "",
        inv.VariableSymbol!, inv.PaymentMethod,
        company.IsVatPayer, inv.IsCorrectiveInvoice);

    [Fact]
    public void Isdoc_has_the_document_type_tax_subtotals_and_bank_details()
    {
        var doc = XDocument.Parse(ExportService.ToIsdoc(ExportData(Invoice(), Company(true))));
        var root = doc.Root!;
        // Document type 1 is what a normal invoice gets here, whether or not the supplier pays
        // VAT; the corrective invoice below gets 2.
        Assert.Equal("1", root.Element(Isdoc + "DocumentType")!.Value);
        // There is one TaxSubtotal per rate, in ascending order. The last one, at 21 %, has a
        // taxable amount of 2 × 100 = 200.00, written with two decimals.
        Assert.Equal(["0", "12", "21"], root.Descendants(Isdoc + "TaxSubtotal")
            .Select(t => t.Element(Isdoc + "TaxCategory")!.Element(Isdoc + "Percent")!.Value));
        Assert.Equal("200.00", root.Descendants(Isdoc + "TaxSubtotal").Last().Element(Isdoc + "TaxableAmount")!.Value);
        var details = root.Descendants(Isdoc + "Details").Single();
        // The account 19-2000145399/0800 is split at the slash into the account ID and the bank
        // code.
        Assert.Equal("19-2000145399", details.Element(Isdoc + "ID")!.Value);
        Assert.Equal("0800", details.Element(Isdoc + "BankCode")!.Value);
        Assert.Equal("26007", details.Element(Isdoc + "VariableSymbol")!.Value);

        var nonPayer = XDocument.Parse(ExportService.ToIsdoc(ExportData(Invoice(), Company(false)))).Root!;
        Assert.Equal("1", nonPayer.Element(Isdoc + "DocumentType")!.Value);

        var corrective = Invoice();
        corrective.IsCorrectiveInvoice = true;
        // Cash with an empty variable symbol must leave out all three bank elements and give
        // PaymentMeansCode 10.
        corrective.PaymentMethod = PaymentMethod.Cash;
        corrective.VariableSymbol = "";
        var credit = XDocument.Parse(ExportService.ToIsdoc(ExportData(corrective, Company(false)))).Root!;
        Assert.Equal("2", credit.Element(Isdoc + "DocumentType")!.Value);
        var cashDetails = credit.Descendants(Isdoc + "Details").Single();
        Assert.Null(cashDetails.Element(Isdoc + "ID"));
        Assert.Null(cashDetails.Element(Isdoc + "BankCode"));
        Assert.Null(cashDetails.Element(Isdoc + "VariableSymbol"));
        Assert.Equal("10", credit.Descendants(Isdoc + "PaymentMeansCode").Single().Value);
    }

    [Fact]
    public void Pohoda_file_saved_in_windows_1250_loads_with_its_czech_text_and_vat_buckets()
    {
        var xml = ExportService.ToPohoda(ExportData(Invoice(), Company(true)));
        var path = Path.Combine(Path.GetTempPath(), $"pohoda-{Guid.NewGuid():N}.xml");
        // Saving in windows-1250 and loading through the XML declaration shows that the declared
        // encoding lets the Czech letters decode back unchanged.
        File.WriteAllText(path, xml, Encoding.GetEncoding("windows-1250"));

        var doc = XDocument.Load(path);
        XNamespace inv = "http://www.stormware.cz/schema/version_2/invoice.xsd";
        XNamespace typ = "http://www.stormware.cz/schema/version_2/type.xsd";
        Assert.Equal("Řezbářství Šťastný", doc.Descendants(typ + "company").Single().Value);
        // Rates come out in item order under Pohoda's names: 21 % is high, 12 % is low and 0 % is
        // none.
        Assert.Equal(["high", "low", "none"], doc.Descendants(inv + "rateVAT").Select(e => e.Value));
        Assert.Equal("Řezba – dub", doc.Descendants(inv + "text").First().Value);
        var summary = doc.Descendants(inv + "invoiceSummary").Single();
        string Sum(string name) => summary.Descendants(typ + name).Single().Value;
        // Traced from the lines: none is 300.00; low is 30.00 with VAT 30 × 12 % = 3.60 and a sum
        // of 33.60; high is 200.00 with VAT 200 × 21 % = 42.00 and a sum of 242.00.
        Assert.Equal("300.00", Sum("priceNone"));
        Assert.Equal("30.00", Sum("priceLow"));
        Assert.Equal("3.60", Sum("priceLowVAT"));
        Assert.Equal("33.60", Sum("priceLowSum"));
        Assert.Equal("200.00", Sum("priceHigh"));
        Assert.Equal("42.00", Sum("priceHighVAT"));
        Assert.Equal("242.00", Sum("priceHighSum"));
    }

    [Fact]
    public void MoneyS3_has_its_kind_czech_dates_and_optional_dic_and_email()
    {
        // A normal invoice is kind N, and its dates use dd.MM.yyyy. A VAT payer's DIC appears
        // under MojeFirma, while a client without a DIC or an email gets neither element under
        // DodOdb.
        var normal = XDocument.Parse(ExportService.ToMoneyS3(ExportData(Invoice(), Company(true)))).Root!;
        var fakt = normal.Descendants("FaktVyd").Single();
        Assert.Equal("N", fakt.Element("Druh")!.Value);
        Assert.Equal("05.03.2026", fakt.Element("Vystaveno")!.Value);
        Assert.Equal("19.03.2026", fakt.Element("Splatno")!.Value);
        Assert.Equal("CZ12345678", fakt.Element("MojeFirma")!.Element("DIC")!.Value);
        Assert.Null(fakt.Element("DodOdb")!.Element("DIC"));
        Assert.Null(fakt.Element("DodOdb")!.Element("EMail"));

        var corrective = Invoice();
        corrective.IsCorrectiveInvoice = true;
        corrective.ClientDic = "CZ87654321";
        corrective.ClientEmail = "rezbar@example.cz";
        corrective.TaxableSupplyDate = new DateTime(2026, 3, 1);
        // The corrective invoice is kind D, and its taxable supply date of 1 March 2026 shows as
        // PlnenoDPH. The non-payer supplier loses its DIC, while the client's DIC and email now
        // appear.
        var credit = XDocument.Parse(ExportService.ToMoneyS3(ExportData(corrective, Company(false)))).Root!
            .Descendants("FaktVyd").Single();
        Assert.Equal("D", credit.Element("Druh")!.Value);
        Assert.Equal("01.03.2026", credit.Element("PlnenoDPH")!.Value);
        Assert.Null(credit.Element("MojeFirma")!.Element("DIC"));
        Assert.Equal("CZ87654321", credit.Element("DodOdb")!.Element("DIC")!.Value);
        Assert.Equal("rezbar@example.cz", credit.Element("DodOdb")!.Element("EMail")!.Value);
    }
}
