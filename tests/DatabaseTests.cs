/*
 * Each test writes through the Database singleton and reads back through it, checking that values
 * round-trip and that a save on an existing id returns that same id. NewCompany and NewInvoice
 * build the starting rows. An invoice gets a fixed client name and, unless a due date is passed,
 * one 14 days after issue. The last test reads a company and an invoice that the module
 * initializer wrote in the older table shape before the database was first opened.
 */
using FinSuite.App.Data;
using FinSuite.App.Data.Models;
using Microsoft.Data.Sqlite;

namespace FinSuite.Tests;

/// <summary>The data jobs, through Database.Instance as the app calls it. Each test works in a
/// company of its own, so the shared database file doesn't mix their rows.</summary>
public class DatabaseTests
{
    private static Database Db => Database.Instance;

    /// <summary>
    /// Returns the id SaveCompany gives the new row; every company made here has the same ICO.
    /// </summary>
    internal static int NewCompany(string name = "Firma") => Db.SaveCompany(new Company { Name = name, Ico = "12345678" });

    /// <summary>
    /// Only builds the object and saves nothing. Without due, the due date is 14 days after issued,
    /// so 5 March 2026 gives 19 March 2026.
    /// </summary>
    internal static Invoice NewInvoice(int companyId, string number, InvoiceStatus status,
        DateTime issued, DateTime? due = null, params InvoiceItem[] items) => new()
    {
        CompanyId  = companyId,
        Number     = number,
        ClientName = "Odběratel",
        IssuedDate = issued,
        DueDate    = due ?? issued.AddDays(14),
        Status     = status,
        Items      = items.ToList(),
    };

    [Fact]
    public void Company_is_saved_and_reloaded_then_updated()
    {
        // No Id is set, so this save creates a row; the later SaveCompany with the loaded object
        // must update that row and return the same id.
        var id = Db.SaveCompany(new Company
        {
            Name = "Účetní s.r.o.", Ico = "12345678", Dic = "CZ12345678", IsVatPayer = true,
            Iban = "CZ65 0800 0000 1920 0014 5399", StampPath = "/tmp/razitko.png", NextInvoiceNumber = 7,
        });

        var saved = Db.GetCompany(id)!;
        Assert.Equal("Účetní s.r.o.", saved.Name);
        Assert.True(saved.IsVatPayer);
        Assert.Equal("CZ65 0800 0000 1920 0014 5399", saved.Iban);
        Assert.Equal("/tmp/razitko.png", saved.StampPath);
        Assert.Equal(7, saved.NextInvoiceNumber);
        // DefaultDueDays was never set, yet it reads back as 14, and LogoPath stays null.
        Assert.Equal(14, saved.DefaultDueDays);
        Assert.Null(saved.LogoPath);

        saved.IsVatPayer = false;
        saved.StampPath = null;
        Assert.Equal(id, Db.SaveCompany(saved));
        var updated = Db.GetCompany(id)!;
        Assert.False(updated.IsVatPayer);
        Assert.Null(updated.StampPath);
        Assert.Contains(Db.GetCompanies(), c => c.Id == id);
        // An id with no row gives null rather than an exception.
        Assert.Null(Db.GetCompany(-1));
    }

    [Fact]
    public void Client_is_saved_edited_and_deleted_and_its_invoice_keeps_the_snapshot()
    {
        var companyId = NewCompany();
        var clientId = Db.SaveClient(new Client { CompanyId = companyId, Name = "Zákazník a.s.", Email = "a@b.cz" });
        // Saving with an existing Id updates the row in place. Fields left out here, such as
        // Email, are written as null, as the next asserts show, not kept from before.
        Assert.Equal(Db.SaveClient(new Client { Id = clientId, CompanyId = companyId, Name = "Zákazník s.r.o." }), clientId);
        var client = Assert.Single(Db.GetClients(companyId));
        Assert.Equal("Zákazník s.r.o.", client.Name);
        Assert.Null(client.Email);

        // The invoice keeps its own copies of the client's name and city, which is what lets them
        // outlive the client.
        var invoice = NewInvoice(companyId, "FA1", InvoiceStatus.Issued, DateTime.Today);
        invoice.ClientId = clientId;
        invoice.ClientName = client.Name;
        invoice.ClientCity = "Brno";
        var invoiceId = Db.SaveInvoice(invoice);

        // Deleting the client leaves the invoice, clears its ClientId and keeps its copied client
        // fields.
        Db.DeleteClient(clientId);
        Assert.Empty(Db.GetClients(companyId));
        var kept = Db.GetInvoice(invoiceId)!;
        Assert.Null(kept.ClientId);
        Assert.Equal("Zákazník s.r.o.", kept.ClientName);
        Assert.Equal("Brno", kept.ClientCity);
    }

    [Fact]
    public void Invoice_is_saved_with_items_in_order_and_an_update_drops_an_item()
    {
        var companyId = NewCompany();
        // The items are out of alphabetical order to show that they come back in list order, with
        // Order numbered 0, 1, 2 by position.
        var invoice = NewInvoice(companyId, "FA2", InvoiceStatus.Draft, new DateTime(2026, 3, 5), null,
            new InvoiceItem { Description = "Třetí", Quantity = 1.5m, UnitPrice = 100, VatRate = 12, Total = 168 },
            new InvoiceItem { Description = "První", UnitPrice = 10, VatRate = 21, Total = 12.1m },
            new InvoiceItem { Description = "Druhá", Unit = "h", UnitPrice = 500, VatRate = 0, Total = 500 });
        invoice.TaxableSupplyDate = new DateTime(2026, 3, 1);
        invoice.PaymentMethod = PaymentMethod.Card;
        invoice.TotalWithVat = 680.1m;
        var id = Db.SaveInvoice(invoice);

        var loaded = Db.GetInvoice(id)!;
        Assert.Equal(["Třetí", "První", "Druhá"], loaded.Items.Select(i => i.Description));
        Assert.Equal([0, 1, 2], loaded.Items.Select(i => i.Order));
        Assert.Equal(1.5m, loaded.Items[0].Quantity);
        Assert.Equal("h", loaded.Items[2].Unit);
        Assert.Equal(new DateTime(2026, 3, 1), loaded.TaxableSupplyDate);
        Assert.Equal(PaymentMethod.Card, loaded.PaymentMethod);
        Assert.Equal(680.1m, loaded.TotalWithVat);

        // The first item is removed before saving again, so the save must delete the missing row
        // and not only update the rest.
        loaded.Items.RemoveAt(0);
        loaded.Status = InvoiceStatus.Paid;
        loaded.PaidDate = DateTime.Today;
        loaded.EmailSentAt = new DateTime(2026, 3, 6, 14, 30, 0);
        Assert.Equal(id, Db.SaveInvoice(loaded));

        var updated = Db.GetInvoice(id)!;
        Assert.Equal(["První", "Druhá"], updated.Items.Select(i => i.Description));
        Assert.Equal(InvoiceStatus.Paid, updated.Status);
        Assert.Equal(DateTime.Today, updated.PaidDate);
        Assert.Equal(new DateTime(2026, 3, 6, 14, 30, 0), updated.EmailSentAt);
        // GetInvoices returns invoice headers without their items, so Items is empty here even
        // though the invoice still has two.
        Assert.Empty(Db.GetInvoices(companyId).Single().Items);

        Db.DeleteInvoice(id);
        Assert.Null(Db.GetInvoice(id));
    }

    [Fact]
    public void Invoice_number_is_unique_per_company_and_its_own_id_is_excluded()
    {
        var a = NewCompany();
        var b = NewCompany();
        // Number checks are per company and case-sensitive. Passing the invoice's own id leaves it
        // out, so an invoice being edited can keep its number.
        var id = Db.SaveInvoice(NewInvoice(a, "FA26001", InvoiceStatus.Issued, DateTime.Today));

        Assert.True(Db.InvoiceNumberExists(a, "FA26001"));
        Assert.False(Db.InvoiceNumberExists(a, "FA26001", id));
        Assert.False(Db.InvoiceNumberExists(a, "fa26001"));
        Assert.False(Db.InvoiceNumberExists(b, "FA26001"));
    }

    [Fact]
    public void Only_issued_invoices_past_their_due_date_become_overdue()
    {
        var companyId = NewCompany();
        // past is 20 days ago, so a due date of past + 5 is 15 days gone, while Today + 5 is not
        // due yet.
        var past = DateTime.Today.AddDays(-20);
        var issuedLate  = Db.SaveInvoice(NewInvoice(companyId, "1", InvoiceStatus.Issued, past, past.AddDays(5)));
        var issuedOnTime = Db.SaveInvoice(NewInvoice(companyId, "2", InvoiceStatus.Issued, past, DateTime.Today.AddDays(5)));
        var draftLate   = Db.SaveInvoice(NewInvoice(companyId, "3", InvoiceStatus.Draft, past, past.AddDays(5)));
        var paidLate    = Db.SaveInvoice(NewInvoice(companyId, "4", InvoiceStatus.Paid, past, past.AddDays(5)));
        // The same late dates in another company show that the update touches only the given
        // companyId.
        var otherCompany = Db.SaveInvoice(NewInvoice(NewCompany(), "5", InvoiceStatus.Issued, past, past.AddDays(5)));

        // Of the four invoices in this company, only the one that is Issued and past due turns
        // Overdue; Draft and Paid stay as they were.
        Db.UpdateOverdueStatuses(companyId);

        Assert.Equal(InvoiceStatus.Overdue, Db.GetInvoice(issuedLate)!.Status);
        Assert.Equal(InvoiceStatus.Issued, Db.GetInvoice(issuedOnTime)!.Status);
        Assert.Equal(InvoiceStatus.Draft, Db.GetInvoice(draftLate)!.Status);
        Assert.Equal(InvoiceStatus.Paid, Db.GetInvoice(paidLate)!.Status);
        Assert.Equal(InvoiceStatus.Issued, Db.GetInvoice(otherCompany)!.Status);
    }

    [Fact]
    public void Dashboard_stats_and_this_years_count_leave_drafts_out_where_they_should()
    {
        var companyId = NewCompany();
        Db.SaveClient(new Client { CompanyId = companyId, Name = "K" });
        var today = DateTime.Today;
        Db.SaveInvoice(NewInvoice(companyId, "1", InvoiceStatus.Draft, today));
        Db.SaveInvoice(NewInvoice(companyId, "2", InvoiceStatus.Issued, today));
        Db.SaveInvoice(NewInvoice(companyId, "3", InvoiceStatus.Overdue, today));
        var paid = NewInvoice(companyId, "4", InvoiceStatus.Paid, today);
        paid.PaidDate = today;
        paid.TotalWithVat = 1210.5m;
        Db.SaveInvoice(paid);
        var paidLastYear = NewInvoice(companyId, "5", InvoiceStatus.Paid, today.AddYears(-1));
        paidLastYear.PaidDate = today.AddYears(-1);
        paidLastYear.TotalWithVat = 99;
        Db.SaveInvoice(paidLastYear);

        // Traced from the rows above: total counts all five invoices, the draft included; clients
        // is the one client; revenue is 1210.5 from this year's paid invoice, without last year's
        // 99; unpaid is 2, the Issued one and the Overdue one. The count for this year is 3
        // (issued, overdue, paid), without the draft and last year's invoice.
        var (total, clients, revenue, unpaid) = Db.GetDashboardStats(companyId);
        Assert.Equal(5, total);
        Assert.Equal(1, clients);
        Assert.Equal(1210.5m, revenue);
        Assert.Equal(2, unpaid);
        Assert.Equal(3, Db.GetInvoiceCountThisYear(companyId));
    }

    [Fact]
    public void Invoices_are_listed_for_one_year_newest_first()
    {
        var companyId = NewCompany();
        // The dates straddle the new year: A falls in 2025, while B and C fall in 2026.
        Db.SaveInvoice(NewInvoice(companyId, "A", InvoiceStatus.Issued, new DateTime(2025, 12, 31)));
        Db.SaveInvoice(NewInvoice(companyId, "B", InvoiceStatus.Issued, new DateTime(2026, 1, 2)));
        Db.SaveInvoice(NewInvoice(companyId, "C", InvoiceStatus.Issued, new DateTime(2026, 6, 1)));

        // With a year given, only that year's invoices come back, newest issue date first; without
        // one, every year is listed in the same order.
        Assert.Equal(["C", "B"], Db.GetInvoices(companyId, 2026).Select(i => i.Number));
        Assert.Equal(["C", "B", "A"], Db.GetInvoices(companyId).Select(i => i.Number));
    }

    [Fact]
    public void Backup_gives_a_file_that_opens_with_the_same_rows()
    {
        var companyId = NewCompany("Zálohovaná firma");
        Db.SaveInvoice(NewInvoice(companyId, "ZAL-1", InvoiceStatus.Issued, DateTime.Today, null,
            new InvoiceItem { Description = "Položka", UnitPrice = 1 }));
        var path = Path.Combine(Path.GetTempPath(), $"finsuite-backup-{Guid.NewGuid():N}.db");

        Db.BackupDatabase(path);

        // Read-only, so the check cannot change the copy; Pooling=False, so the file is let go
        // when the connection is disposed.
        using var conn = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
        conn.Open();
        foreach (var table in new[] { "companies", "clients", "invoices", "invoice_items" })
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM {table}";
            // Each table's count in the copy must equal what the live database reports through its
            // getters over every company, including the migrated one and those made by other
            // tests. Items are counted through GetInvoice, because GetInvoices returns no items.
            var expected = table switch
            {
                "companies" => Db.GetCompanies().Count,
                "invoices"  => Db.GetCompanies().Sum(c => Db.GetInvoices(c.Id).Count),
                "clients"   => Db.GetCompanies().Sum(c => Db.GetClients(c.Id).Count),
                _           => Db.GetCompanies().Sum(c => Db.GetInvoices(c.Id).Sum(i => Db.GetInvoice(i.Id)!.Items.Count)),
            };
            Assert.Equal(expected, Convert.ToInt32(cmd.ExecuteScalar()));
        }
        using var name = conn.CreateCommand();
        // Looks up this test's own invoice by its company id, to show that the copy holds that
        // exact row and not just matching counts.
        name.CommandText = "SELECT number FROM invoices WHERE company_id = $cid";
        name.Parameters.AddWithValue("$cid", companyId);
        Assert.Equal("ZAL-1", name.ExecuteScalar());
    }

    [Fact]
    public void Migrate_keeps_the_rows_of_an_older_file_and_adds_the_new_columns()
    {
        // This company was written by TestSetup before the database was first opened, so finding
        // it shows the migration kept the old rows.
        var company = Db.GetCompanies().Single(c => c.Name == TestSetup.OldCompanyName);
        Assert.Equal("11223344", company.Ico);
        // Columns added by the migration read back as defaults: not a VAT payer, no IBAN,
        // numbering from 1 and 14 due days.
        Assert.False(company.IsVatPayer);
        Assert.Null(company.Iban);
        Assert.Equal(1, company.NextInvoiceNumber);
        Assert.Equal(14, company.DefaultDueDays);

        var header = Db.GetInvoices(company.Id).Single();
        var invoice = Db.GetInvoice(header.Id)!;
        Assert.Equal(TestSetup.OldInvoiceNumber, invoice.Number);
        Assert.False(invoice.IsCorrectiveInvoice);
        Assert.Null(invoice.TaxableSupplyDate);
        Assert.Null(invoice.EmailSentAt);
        // The old REAL value 121 reads back as the decimal 121, and the new columns read as false
        // or null.
        Assert.Equal(121m, invoice.TotalWithVat);
        Assert.Equal("Služba", Assert.Single(invoice.Items).Description);

        // The added columns take writes too.
        company.Iban = "CZ6508000000192000145399";
        company.IsVatPayer = true;
        Db.SaveCompany(company);
        Assert.True(Db.GetCompany(company.Id)!.IsVatPayer);
    }
}
