/*
 * Runs before any test: Database and LicenseManager keep their files under the user's Documents
 * folder, so HOME is pointed at a fresh temporary folder first. A database file in the older shape
 * (tables without the columns that only Migrate's ALTER list adds) is left there with a few rows,
 * so that Database.Instance, on its first use, migrates it as it would a user's older file.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FinSuite.Tests;

internal static class TestSetup
{
    public const string OldCompanyName = "Stará firma s.r.o.";
    public const string OldInvoiceNumber = "FA-OLD-1";

    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "finsuite-tests-" + Guid.NewGuid().ToString("N"));
        // Documents is $HOME/Documents here, and GetFolderPath gives "" for a folder that doesn't
        // exist, so it is made first.
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", home);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FinSuite");
        Directory.CreateDirectory(dir);

        using var conn = new SqliteConnection($"Data Source={Path.Combine(dir, "finsuite.db")};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE companies (
                id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, ico TEXT NOT NULL DEFAULT '',
                dic TEXT, street TEXT, city TEXT, zip TEXT, email TEXT, phone TEXT);
            CREATE TABLE clients (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                company_id INTEGER NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
                name TEXT NOT NULL, ico TEXT, dic TEXT, street TEXT, city TEXT, zip TEXT, email TEXT,
                phone TEXT, note TEXT, created_at TEXT NOT NULL DEFAULT (datetime('now')));
            CREATE TABLE invoices (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                company_id INTEGER NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
                client_id INTEGER REFERENCES clients(id) ON DELETE SET NULL,
                number TEXT NOT NULL, client_name TEXT NOT NULL DEFAULT '', client_ico TEXT,
                client_dic TEXT, client_street TEXT, client_city TEXT, client_zip TEXT,
                client_email TEXT, issued_date TEXT NOT NULL, due_date TEXT NOT NULL,
                status TEXT NOT NULL DEFAULT 'Draft', payment_method TEXT NOT NULL DEFAULT 'BankTransfer',
                bank_account TEXT, variable_symbol TEXT, note TEXT,
                total_without_vat REAL NOT NULL DEFAULT 0, total_vat REAL NOT NULL DEFAULT 0,
                total_with_vat REAL NOT NULL DEFAULT 0, created_at TEXT NOT NULL DEFAULT (datetime('now')));
            CREATE TABLE invoice_items (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                invoice_id INTEGER NOT NULL REFERENCES invoices(id) ON DELETE CASCADE,
                ord INTEGER NOT NULL DEFAULT 0, description TEXT NOT NULL,
                quantity REAL NOT NULL DEFAULT 1, unit TEXT NOT NULL DEFAULT 'ks',
                unit_price REAL NOT NULL DEFAULT 0, vat_rate INTEGER NOT NULL DEFAULT 21,
                total REAL NOT NULL DEFAULT 0);
            INSERT INTO companies (name, ico) VALUES ($company, '11223344');
            INSERT INTO invoices (company_id, number, client_name, issued_date, due_date, status, total_with_vat)
                VALUES (last_insert_rowid(), $number, 'Odběratel', '2020-03-01', '2020-03-15', 'Issued', 121);
            INSERT INTO invoice_items (invoice_id, description, unit_price, total)
                VALUES (last_insert_rowid(), 'Služba', 100, 121);
            """;
        cmd.Parameters.AddWithValue("$company", OldCompanyName);
        cmd.Parameters.AddWithValue("$number", OldInvoiceNumber);
        cmd.ExecuteNonQuery();
    }
}
