/*
 * Keeps all of the app's invoicing data in one SQLite file under the user's Documents folder and
 * exposes it through a single shared Database object. The first access to Instance builds the
 * connection string and runs Migrate, so every later call sees the current schema. Each public
 * method then opens its own short-lived connection through Open, runs parameterized SQL and maps
 * rows to model objects with the Read helpers. Invoices are written together with their line items
 * in one transaction. Status, dates and flags are stored as text or integers, which the Read
 * helpers convert back.
 */
using FinSuite.App.Data.Models;
using Microsoft.Data.Sqlite;

namespace FinSuite.App.Data;

/// <summary>
/// Holds no open connection between calls; the only state it keeps is the connection string, so
/// once Instance exists its methods may be called in any order.
/// </summary>
public class Database
{
    /// <summary>
    /// Created on first use of Instance and kept for the life of the process.
    /// </summary>
    private static Database? _instance;
    /// <summary>
    /// Points at finsuite.db in the app folder; it is set once in the constructor and used by Open
    /// for every connection.
    /// </summary>
    private readonly string  _connStr;

    /// <summary>
    /// The first read constructs the object, which also creates the folder and migrates the schema,
    /// so the first caller pays for that work.
    /// </summary>
    public static Database Instance => _instance ??= new Database();

    private Database()
    {
        // Resolves the per-user Documents folder, so each Windows user gets a separate database.
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FinSuite");
        // Must run before the file is opened, because SQLite creates a missing database file but
        // not its parent folder; the call does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        // Only the data source is given, so the library's default mode applies: the file is opened
        // read-write and created on first run.
        _connStr = $"Data Source={Path.Combine(dir, "finsuite.db")};";
        // Runs before any other method can be reached, so every query can rely on the columns
        // created or added there.
        Migrate();
    }

    /// <summary>
    /// Returns a new connection that is already open; the caller owns it and disposes it with
    /// using.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var c = conn.CreateCommand();
        c.CommandText = "PRAGMA foreign_keys = ON;";
        c.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Creates any missing table, then tries to add each column that newer code reads, so fresh and
    /// older database files end up with the same columns.
    /// </summary>
    private void Migrate()
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // IF NOT EXISTS makes this batch do nothing for tables already present, so an existing
        // table keeps its old shape; columns listed only here never reach older files.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS companies (
                id                   INTEGER PRIMARY KEY AUTOINCREMENT,
                name                 TEXT    NOT NULL,
                ico                  TEXT    NOT NULL DEFAULT '',
                dic                  TEXT,
                street               TEXT,
                city                 TEXT,
                zip                  TEXT,
                email                TEXT,
                phone                TEXT,
                website              TEXT,
                bank_account         TEXT,
                logo_path            TEXT,
                invoice_prefix       TEXT,
                next_invoice_number  INTEGER NOT NULL DEFAULT 1,
                default_due_days     INTEGER NOT NULL DEFAULT 14
            );

            CREATE TABLE IF NOT EXISTS clients (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                company_id  INTEGER NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
                name        TEXT    NOT NULL,
                ico         TEXT,
                dic         TEXT,
                street      TEXT,
                city        TEXT,
                zip         TEXT,
                email       TEXT,
                phone       TEXT,
                note        TEXT,
                created_at  TEXT    NOT NULL DEFAULT (datetime('now'))
            );

            CREATE TABLE IF NOT EXISTS invoices (
                id                INTEGER PRIMARY KEY AUTOINCREMENT,
                company_id        INTEGER NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
                client_id         INTEGER REFERENCES clients(id) ON DELETE SET NULL,
                number            TEXT    NOT NULL,
                client_name       TEXT    NOT NULL DEFAULT '',
                client_ico        TEXT,
                client_dic        TEXT,
                client_street     TEXT,
                client_city       TEXT,
                client_zip        TEXT,
                client_email      TEXT,
                issued_date       TEXT    NOT NULL,
                due_date          TEXT    NOT NULL,
                paid_date         TEXT,
                status            TEXT    NOT NULL DEFAULT 'Draft',
                payment_method    TEXT    NOT NULL DEFAULT 'BankTransfer',
                bank_account      TEXT,
                variable_symbol   TEXT,
                note              TEXT,
                total_without_vat REAL    NOT NULL DEFAULT 0,
                total_vat         REAL    NOT NULL DEFAULT 0,
                total_with_vat    REAL    NOT NULL DEFAULT 0,
                created_at        TEXT    NOT NULL DEFAULT (datetime('now'))
            );

            CREATE TABLE IF NOT EXISTS invoice_items (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                invoice_id  INTEGER NOT NULL REFERENCES invoices(id) ON DELETE CASCADE,
                ord         INTEGER NOT NULL DEFAULT 0,
                description TEXT    NOT NULL,
                quantity    REAL    NOT NULL DEFAULT 1,
                unit        TEXT    NOT NULL DEFAULT 'ks',
                unit_price  REAL    NOT NULL DEFAULT 0,
                vat_rate    INTEGER NOT NULL DEFAULT 21,
                total       REAL    NOT NULL DEFAULT 0
            );
            """;
        cmd.ExecuteNonQuery();

        // ── Migrace pro existující databáze (přidání chybějících sloupců) ─────
        string[] alters = [
            "ALTER TABLE companies ADD COLUMN bank_account TEXT;",
            "ALTER TABLE companies ADD COLUMN logo_path TEXT;",
            "ALTER TABLE companies ADD COLUMN invoice_prefix TEXT;",
            "ALTER TABLE companies ADD COLUMN next_invoice_number INTEGER NOT NULL DEFAULT 1;",
            "ALTER TABLE companies ADD COLUMN default_due_days INTEGER NOT NULL DEFAULT 14;",
            "ALTER TABLE companies ADD COLUMN website TEXT;",
            "ALTER TABLE companies ADD COLUMN iban TEXT;",
            "ALTER TABLE companies ADD COLUMN is_vat_payer INTEGER NOT NULL DEFAULT 0;",
            "ALTER TABLE companies ADD COLUMN stamp_path TEXT;",
            "ALTER TABLE invoices ADD COLUMN paid_date TEXT;",
            "ALTER TABLE invoices ADD COLUMN taxable_supply_date TEXT;",
            "ALTER TABLE invoices ADD COLUMN is_corrective INTEGER NOT NULL DEFAULT 0;",
            "ALTER TABLE invoices ADD COLUMN original_invoice_id INTEGER;",
            "ALTER TABLE invoices ADD COLUMN original_invoice_number TEXT;",
            "ALTER TABLE invoices ADD COLUMN email_sent_at TEXT;",
        ];
        // Several statements name columns that the CREATE TABLE text above already has, such as
        // bank_account, so on a fresh database they fail as duplicates and are skipped. iban,
        // is_vat_payer, stamp_path and the newer invoice columns are not in the CREATE text and
        // exist only because this loop adds them, so a new column needs an entry here to reach
        // existing databases.
        foreach (var sql in alters)
        {
            // SQLite has no ADD COLUMN IF NOT EXISTS, so each statement runs on its own command
            // and the catch takes any exception, letting the remaining statements still run.
            try { using var a = conn.CreateCommand(); a.CommandText = sql; a.ExecuteNonQuery(); }
            catch { /* sloupec již existuje */ }
        }
    }

    // ── Companies ─────────────────────────────────────────────────────────────

    public List<Company> GetCompanies()
    {
        // Returns every company ordered by id, which is creation order; an empty table gives an
        // empty list.
        using var conn = Open();
        using var c    = conn.CreateCommand();
        c.CommandText  = "SELECT * FROM companies ORDER BY id";
        using var r    = c.ExecuteReader();
        var list = new List<Company>();
        while (r.Read()) list.Add(ReadCompany(r));
        return list;
    }

    /// <summary>
    /// Returns null when no row has the given id.
    /// </summary>
    public Company? GetCompany(int id)
    {
        using var conn = Open();
        using var c    = conn.CreateCommand();
        c.CommandText  = "SELECT * FROM companies WHERE id = $id";
        c.Parameters.AddWithValue("$id", id);
        using var r    = c.ExecuteReader();
        return r.Read() ? ReadCompany(r) : null;
    }

    /// <summary>
    /// Upserts by id: Id 0 means a new row, and any other value updates that row. The result comes
    /// from the SELECT at the end of the batch, so callers can store the id back on the model.
    /// </summary>
    public int SaveCompany(Company c)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        if (c.Id == 0)
        {
            // ExecuteScalar runs both statements and returns the first column of the first result
            // row, which here is last_insert_rowid() from this same connection.
            cmd.CommandText = """
                INSERT INTO companies (name,ico,dic,street,city,zip,email,phone,website,
                                       bank_account,iban,logo_path,stamp_path,invoice_prefix,next_invoice_number,default_due_days,is_vat_payer)
                VALUES ($n,$ico,$dic,$st,$ci,$zp,$em,$ph,$wb,$ba,$iban,$lp,$sp,$ip,$nin,$dd,$vp);
                SELECT last_insert_rowid();
                """;
        }
        else
        {
            // SELECT $id echoes the caller's id, so the method returns c.Id even when no row had
            // that id and nothing was updated.
            cmd.CommandText = """
                UPDATE companies SET name=$n,ico=$ico,dic=$dic,street=$st,city=$ci,zip=$zp,
                  email=$em,phone=$ph,website=$wb,bank_account=$ba,iban=$iban,logo_path=$lp,stamp_path=$sp,
                  invoice_prefix=$ip,next_invoice_number=$nin,default_due_days=$dd,is_vat_payer=$vp
                WHERE id=$id;
                SELECT $id;
                """;
            cmd.Parameters.AddWithValue("$id", c.Id);
        }
        // Parameters shared by both branches are added after the SQL is chosen. Name and Ico are
        // bound as they are, while the optional text fields map null to DBNull.Value so the column
        // stores SQL NULL.
        cmd.Parameters.AddWithValue("$n",    c.Name);
        cmd.Parameters.AddWithValue("$ico",  c.Ico);
        cmd.Parameters.AddWithValue("$dic",  (object?)c.Dic  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$st",   (object?)c.Street   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ci",   (object?)c.City     ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$zp",   (object?)c.Zip      ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$em",   (object?)c.Email    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ph",   (object?)c.Phone    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$wb",   (object?)c.Website  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ba",   (object?)c.BankAccount ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$iban", (object?)c.Iban         ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lp",   (object?)c.LogoPath    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sp",   (object?)c.StampPath   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ip",   (object?)c.InvoicePrefix ?? DBNull.Value);
        // next_invoice_number and default_due_days are stored exactly as set on the model; this
        // method does not advance the counter.
        cmd.Parameters.AddWithValue("$nin",  c.NextInvoiceNumber);
        cmd.Parameters.AddWithValue("$dd",   c.DefaultDueDays);
        // SQLite has no boolean type, so the flag is stored as 1 or 0, and ReadCompany turns any
        // non-zero value back into true.
        cmd.Parameters.AddWithValue("$vp",   c.IsVatPayer ? 1 : 0);
        // Convert.ToInt32 is needed because SQLite returns integer results as long.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Maps a companies row by column name, so the column order in the table does not matter. It
    /// reads iban, stamp_path and is_vat_payer, which exist only after Migrate's ALTER statements
    /// have run. ico has a NOT NULL empty default, so it is read without a null check.
    /// </summary>
    private static Company ReadCompany(SqliteDataReader r) => new()
    {
        Id                 = r.GetInt32(r.GetOrdinal("id")),
        Name               = r.GetString(r.GetOrdinal("name")),
        Ico                = r.GetString(r.GetOrdinal("ico")),
        Dic                = r.IsDBNull(r.GetOrdinal("dic"))              ? null : r.GetString(r.GetOrdinal("dic")),
        Street             = r.IsDBNull(r.GetOrdinal("street"))           ? null : r.GetString(r.GetOrdinal("street")),
        City               = r.IsDBNull(r.GetOrdinal("city"))             ? null : r.GetString(r.GetOrdinal("city")),
        Zip                = r.IsDBNull(r.GetOrdinal("zip"))              ? null : r.GetString(r.GetOrdinal("zip")),
        Email              = r.IsDBNull(r.GetOrdinal("email"))            ? null : r.GetString(r.GetOrdinal("email")),
        Phone              = r.IsDBNull(r.GetOrdinal("phone"))            ? null : r.GetString(r.GetOrdinal("phone")),
        Website            = r.IsDBNull(r.GetOrdinal("website"))          ? null : r.GetString(r.GetOrdinal("website")),
        BankAccount        = r.IsDBNull(r.GetOrdinal("bank_account"))     ? null : r.GetString(r.GetOrdinal("bank_account")),
        Iban               = r.IsDBNull(r.GetOrdinal("iban"))             ? null : r.GetString(r.GetOrdinal("iban")),
        LogoPath           = r.IsDBNull(r.GetOrdinal("logo_path"))        ? null : r.GetString(r.GetOrdinal("logo_path")),
        StampPath          = r.IsDBNull(r.GetOrdinal("stamp_path"))       ? null : r.GetString(r.GetOrdinal("stamp_path")),
        InvoicePrefix      = r.IsDBNull(r.GetOrdinal("invoice_prefix"))   ? null : r.GetString(r.GetOrdinal("invoice_prefix")),
        NextInvoiceNumber  = r.GetInt32 (r.GetOrdinal("next_invoice_number")),
        DefaultDueDays     = r.GetInt32 (r.GetOrdinal("default_due_days")),
        IsVatPayer         = r.GetInt32 (r.GetOrdinal("is_vat_payer")) != 0,
    };

    // ── Clients ───────────────────────────────────────────────────────────────

    public List<Client> GetClients(int companyId)
    {
        // Lists only one company's clients, sorted by name with SQLite's default binary collation,
        // which compares code points, so upper-case names sort before lower-case ones.
        using var conn = Open();
        using var c    = conn.CreateCommand();
        c.CommandText  = "SELECT * FROM clients WHERE company_id=$cid ORDER BY name";
        c.Parameters.AddWithValue("$cid", companyId);
        using var r    = c.ExecuteReader();
        var list = new List<Client>();
        while (r.Read()) list.Add(ReadClient(r));
        return list;
    }

    /// <summary>
    /// Follows the same pattern as SaveCompany: Id 0 inserts a row and any other value updates it,
    /// and the method returns the row id.
    /// </summary>
    public int SaveClient(Client cl)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        if (cl.Id == 0)
        {
            cmd.CommandText = """
                INSERT INTO clients (company_id,name,ico,dic,street,city,zip,email,phone,note)
                VALUES ($cid,$n,$ico,$dic,$st,$ci,$zp,$em,$ph,$no);
                SELECT last_insert_rowid();
                """;
        }
        else
        {
            // The UPDATE does not touch company_id or created_at, so a saved client keeps the
            // company and timestamp it was created with.
            cmd.CommandText = """
                UPDATE clients SET name=$n,ico=$ico,dic=$dic,street=$st,city=$ci,
                  zip=$zp,email=$em,phone=$ph,note=$no WHERE id=$id;
                SELECT $id;
                """;
            cmd.Parameters.AddWithValue("$id", cl.Id);
        }
        cmd.Parameters.AddWithValue("$cid", cl.CompanyId);
        cmd.Parameters.AddWithValue("$n",   cl.Name);
        cmd.Parameters.AddWithValue("$ico", (object?)cl.Ico    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dic", (object?)cl.Dic    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$st",  (object?)cl.Street ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ci",  (object?)cl.City   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$zp",  (object?)cl.Zip    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$em",  (object?)cl.Email  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ph",  (object?)cl.Phone  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$no",  (object?)cl.Note   ?? DBNull.Value);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// With foreign keys on, deleting a client sets client_id to NULL on its invoices rather than
    /// deleting them. Those invoices still carry the client's name and address in their own client_
    /// columns.
    /// </summary>
    public void DeleteClient(int id)
    {
        using var conn = Open();
        using var c    = conn.CreateCommand();
        c.CommandText  = "DELETE FROM clients WHERE id=$id";
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// created_at is filled by SQLite's datetime('now') default, which is UTC text in
    /// year-month-day hour:minute:second form that DateTime.Parse reads.
    /// </summary>
    private static Client ReadClient(SqliteDataReader r) => new()
    {
        Id        = r.GetInt32(r.GetOrdinal("id")),
        CompanyId = r.GetInt32(r.GetOrdinal("company_id")),
        Name      = r.GetString(r.GetOrdinal("name")),
        Ico       = r.IsDBNull(r.GetOrdinal("ico"))    ? null : r.GetString(r.GetOrdinal("ico")),
        Dic       = r.IsDBNull(r.GetOrdinal("dic"))    ? null : r.GetString(r.GetOrdinal("dic")),
        Street    = r.IsDBNull(r.GetOrdinal("street")) ? null : r.GetString(r.GetOrdinal("street")),
        City      = r.IsDBNull(r.GetOrdinal("city"))   ? null : r.GetString(r.GetOrdinal("city")),
        Zip       = r.IsDBNull(r.GetOrdinal("zip"))    ? null : r.GetString(r.GetOrdinal("zip")),
        Email     = r.IsDBNull(r.GetOrdinal("email"))  ? null : r.GetString(r.GetOrdinal("email")),
        Phone     = r.IsDBNull(r.GetOrdinal("phone"))  ? null : r.GetString(r.GetOrdinal("phone")),
        Note      = r.IsDBNull(r.GetOrdinal("note"))   ? null : r.GetString(r.GetOrdinal("note")),
        CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
    };

    // ── Invoices ──────────────────────────────────────────────────────────────

    public List<Invoice> GetInvoices(int companyId, int? year = null)
    {
        // Returns invoice headers only, newest issue date first; line items are read only by
        // GetInvoice.
        using var conn = Open();
        using var c    = conn.CreateCommand();
        // issued_date is stored as yyyy-MM-dd text, so strftime('%Y', ...) yields the four-digit
        // year as text. The year parameter must be bound as text too, because an integer never
        // compares equal to a text value in SQLite.
        c.CommandText  = year.HasValue
            ? "SELECT * FROM invoices WHERE company_id=$cid AND strftime('%Y',issued_date)=$y ORDER BY issued_date DESC"
            : "SELECT * FROM invoices WHERE company_id=$cid ORDER BY issued_date DESC";
        c.Parameters.AddWithValue("$cid", companyId);
        if (year.HasValue) c.Parameters.AddWithValue("$y", year.Value.ToString());
        using var r = c.ExecuteReader();
        var list = new List<Invoice>();
        while (r.Read()) list.Add(ReadInvoice(r));
        return list;
    }

    /// <summary>
    /// Loads the header and then its items on the same connection. When the id is unknown it
    /// returns null without querying items.
    /// </summary>
    public Invoice? GetInvoice(int id)
    {
        using var conn = Open();
        Invoice? inv   = null;
        // The using block disposes the first reader before the item query starts.
        using (var c   = conn.CreateCommand())
        {
            c.CommandText = "SELECT * FROM invoices WHERE id=$id";
            c.Parameters.AddWithValue("$id", id);
            using var r = c.ExecuteReader();
            if (r.Read()) inv = ReadInvoice(r);
        }
        if (inv == null) return null;

        using var ci = conn.CreateCommand();
        // ord holds the position written by SaveInvoice, so ordering by it restores the item order
        // the user saved.
        ci.CommandText = "SELECT * FROM invoice_items WHERE invoice_id=$id ORDER BY ord";
        ci.Parameters.AddWithValue("$id", id);
        using var ri = ci.ExecuteReader();
        while (ri.Read()) inv.Items.Add(ReadItem(ri));
        return inv;
    }

    /// <summary>
    /// Counts the company's non-draft invoices issued in the current calendar year, where the year
    /// is taken from the local clock.
    /// </summary>
    public int GetInvoiceCountThisYear(int companyId)
    {
        using var conn = Open();
        using var c    = conn.CreateCommand();
        c.CommandText  = "SELECT COUNT(*) FROM invoices WHERE company_id=$cid AND strftime('%Y',issued_date)=$y AND status != 'Draft'";
        c.Parameters.AddWithValue("$cid", companyId);
        c.Parameters.AddWithValue("$y",   DateTime.Today.Year.ToString());
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>
    /// Writes the header and replaces all line items in one transaction, then returns the invoice
    /// id. If any statement throws, the transaction is disposed without Commit and SQLite rolls it
    /// back, so neither a header without items nor a half-written item list is left.
    /// </summary>
    public int SaveInvoice(Invoice inv)
    {
        using var conn = Open();
        using var txn  = conn.BeginTransaction();
        int invId;

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = txn;
            // Id 0 inserts a new invoice. Otherwise the row with inv.Id is updated, and company_id
            // and created_at keep their stored values.
            if (inv.Id == 0)
            {
                cmd.CommandText = """
                    INSERT INTO invoices (company_id,client_id,number,client_name,client_ico,client_dic,
                      client_street,client_city,client_zip,client_email,issued_date,due_date,paid_date,
                      status,payment_method,bank_account,variable_symbol,note,
                      total_without_vat,total_vat,total_with_vat,taxable_supply_date,
                      is_corrective,original_invoice_id,original_invoice_number,email_sent_at)
                    VALUES ($cid,$cli,$no,$cn,$ci,$cd,$cst,$cct,$cz,$ce,$id,$dd,$pd,
                            $st,$pm,$ba,$vs,$note,$twov,$tv,$twv,$tsd,$ic,$oid,$oin,$esa);
                    SELECT last_insert_rowid();
                    """;
            }
            else
            {
                cmd.CommandText = """
                    UPDATE invoices SET client_id=$cli,number=$no,client_name=$cn,client_ico=$ci,
                      client_dic=$cd,client_street=$cst,client_city=$cct,client_zip=$cz,client_email=$ce,
                      issued_date=$id,due_date=$dd,paid_date=$pd,status=$st,payment_method=$pm,
                      bank_account=$ba,variable_symbol=$vs,note=$note,
                      total_without_vat=$twov,total_vat=$tv,total_with_vat=$twv,taxable_supply_date=$tsd,
                      is_corrective=$ic,original_invoice_id=$oid,original_invoice_number=$oin,
                      email_sent_at=$esa
                    WHERE id=$invId;
                    SELECT $invId;
                    """;
                // The row key uses $invId because AddInvoiceParams already binds $id to the issue
                // date.
                cmd.Parameters.AddWithValue("$invId", inv.Id);
            }
            AddInvoiceParams(cmd, inv);
            // The item rows below are linked to this id, for new and updated invoices alike.
            invId = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // Deleting all existing items and inserting the current list makes the stored items match
        // inv.Items exactly, including removed and reordered ones; item ids therefore change on
        // every save.
        using (var del = conn.CreateCommand())
        {
            del.Transaction  = txn;
            del.CommandText  = "DELETE FROM invoice_items WHERE invoice_id=$id";
            del.Parameters.AddWithValue("$id", invId);
            del.ExecuteNonQuery();
        }

        // Pairs each item with its zero-based index so that ord follows the list order; an empty
        // Items list leaves the invoice with no items.
        foreach (var (item, i) in inv.Items.Select((x, i) => (x, i)))
        {
            using var ci    = conn.CreateCommand();
            ci.Transaction  = txn;
            ci.CommandText  = """
                INSERT INTO invoice_items (invoice_id,ord,description,quantity,unit,unit_price,vat_rate,total)
                VALUES ($iid,$ord,$desc,$qty,$unit,$up,$vr,$tot)
                """;
            ci.Parameters.AddWithValue("$iid",  invId);
            ci.Parameters.AddWithValue("$ord",  i);
            ci.Parameters.AddWithValue("$desc", item.Description);
            ci.Parameters.AddWithValue("$qty",  item.Quantity);
            ci.Parameters.AddWithValue("$unit", item.Unit);
            ci.Parameters.AddWithValue("$up",   item.UnitPrice);
            ci.Parameters.AddWithValue("$vr",   item.VatRate);
            // item.Total is stored as given; this method does not recompute it from quantity and
            // unit price, nor does it recompute the invoice totals from the items.
            ci.Parameters.AddWithValue("$tot",  item.Total);
            ci.ExecuteNonQuery();
        }

        // Nothing written above is visible to other connections until this commit.
        txn.Commit();
        return invId;
    }

    /// Vrátí true pokud číslo faktury už existuje pro danou firmu (mimo fakturu s id excludeId).
    public bool InvoiceNumberExists(int companyId, string number, int excludeId = 0)
    {
        // The check is per company, so two companies may use the same number, and the comparison
        // is exact and case-sensitive. The default excludeId of 0 matches no AUTOINCREMENT row, so
        // a new invoice is compared against all rows. When editing, pass the invoice's own id so
        // it does not match itself.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            SELECT COUNT(*) FROM invoices
            WHERE company_id=$cid AND number=$no AND id != $excl
            """;
        cmd.Parameters.AddWithValue("$cid",  companyId);
        cmd.Parameters.AddWithValue("$no",   number);
        cmd.Parameters.AddWithValue("$excl", excludeId);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    public void DeleteInvoice(int id)
    {
        using var conn = Open();
        using var c    = conn.CreateCommand();
        c.CommandText  = "DELETE FROM invoices WHERE id=$id";
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    // ── Zálohování ────────────────────────────────────────────────────────────

    /// Zkopíruje databázi do daného souboru pomocí SQLite Backup API.
    public void BackupDatabase(string destPath)
    {
        // Because the source comes from Open, it is this app's database file. The backup API
        // copies every page into dst and replaces whatever database dst held, and opening dst
        // creates the file if it does not exist. Without pooling, disposing dst closes the backup
        // file, so it is not held open after this returns.
        using var src = Open();
        using var dst = new SqliteConnection($"Data Source={destPath};Pooling=False;");
        dst.Open();
        src.BackupDatabase(dst);
    }

    // ── Stavy faktur ──────────────────────────────────────────────────────────

    /// Aktualizuje stav faktur na "Po splatnosti" pokud jsou nezaplaceny
    /// a datum splatnosti již proběhlo.
    public void UpdateOverdueStatuses(int companyId)
    {
        // Only Issued invoices change; Draft, Paid and already Overdue rows are left alone, and
        // nothing here moves an invoice back. Both sides are yyyy-MM-dd text, so < orders them as
        // dates, and an invoice due today is not yet overdue. date('now') gives today's date in
        // UTC.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE invoices
            SET status = 'Overdue'
            WHERE company_id = $cid
              AND status = 'Issued'
              AND due_date < date('now')
            """;
        cmd.Parameters.AddWithValue("$cid", companyId);
        cmd.ExecuteNonQuery();
    }

    // ── Dashboard stats ───────────────────────────────────────────────────────

    public (int total, int clients, decimal revenueThisMonth, int unpaid)
        GetDashboardStats(int companyId)
    {
        // Runs four scalar queries on one connection and returns them as a tuple: all invoices of
        // any status, clients, the with-VAT sum of invoices paid in the current local month, and
        // invoices still Issued or Overdue.
        using var conn = Open();

        using var c1   = conn.CreateCommand();
        c1.CommandText = "SELECT COUNT(*) FROM invoices WHERE company_id=$cid";
        c1.Parameters.AddWithValue("$cid", companyId);
        int total = Convert.ToInt32(c1.ExecuteScalar());

        using var c2   = conn.CreateCommand();
        c2.CommandText = "SELECT COUNT(*) FROM clients WHERE company_id=$cid";
        c2.Parameters.AddWithValue("$cid", companyId);
        int clients = Convert.ToInt32(c2.ExecuteScalar());

        // Formats the local month as yyyy-MM to match strftime('%Y-%m', paid_date), since
        // paid_date is stored as yyyy-MM-dd.
        string month   = DateTime.Today.ToString("yyyy-MM");
        using var c3   = conn.CreateCommand();
        // COALESCE turns the NULL that SUM gives over no rows into 0. Without it ExecuteScalar
        // would return DBNull, and Convert.ToDecimal would throw.
        c3.CommandText = "SELECT COALESCE(SUM(total_with_vat),0) FROM invoices WHERE company_id=$cid AND status='Paid' AND strftime('%Y-%m',paid_date)=$m";
        c3.Parameters.AddWithValue("$cid", companyId);
        c3.Parameters.AddWithValue("$m",   month);
        // The sum comes back as a double from the REAL column and is converted to decimal here.
        decimal rev = Convert.ToDecimal(c3.ExecuteScalar());

        using var c4   = conn.CreateCommand();
        // The unpaid count covers only these two statuses, so drafts and paid invoices are
        // excluded. Running UpdateOverdueStatuses first changes only how the count splits between
        // the two statuses, not the total.
        c4.CommandText = "SELECT COUNT(*) FROM invoices WHERE company_id=$cid AND status IN ('Issued','Overdue')";
        c4.Parameters.AddWithValue("$cid", companyId);
        int unpaid = Convert.ToInt32(c4.ExecuteScalar());

        return (total, clients, rev, unpaid);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static Invoice ReadInvoice(SqliteDataReader r) => new()
    {
        Id            = r.GetInt32(r.GetOrdinal("id")),
        CompanyId     = r.GetInt32(r.GetOrdinal("company_id")),
        ClientId      = r.IsDBNull(r.GetOrdinal("client_id")) ? null : r.GetInt32(r.GetOrdinal("client_id")),
        Number        = r.GetString(r.GetOrdinal("number")),
        ClientName    = r.GetString(r.GetOrdinal("client_name")),
        ClientIco     = r.IsDBNull(r.GetOrdinal("client_ico"))    ? null : r.GetString(r.GetOrdinal("client_ico")),
        ClientDic     = r.IsDBNull(r.GetOrdinal("client_dic"))    ? null : r.GetString(r.GetOrdinal("client_dic")),
        ClientStreet  = r.IsDBNull(r.GetOrdinal("client_street")) ? null : r.GetString(r.GetOrdinal("client_street")),
        ClientCity    = r.IsDBNull(r.GetOrdinal("client_city"))   ? null : r.GetString(r.GetOrdinal("client_city")),
        ClientZip     = r.IsDBNull(r.GetOrdinal("client_zip"))    ? null : r.GetString(r.GetOrdinal("client_zip")),
        ClientEmail   = r.IsDBNull(r.GetOrdinal("client_email"))  ? null : r.GetString(r.GetOrdinal("client_email")),
        IssuedDate    = DateTime.Parse(r.GetString(r.GetOrdinal("issued_date"))),
        DueDate       = DateTime.Parse(r.GetString(r.GetOrdinal("due_date"))),
        PaidDate      = r.IsDBNull(r.GetOrdinal("paid_date"))     ? null : DateTime.Parse(r.GetString(r.GetOrdinal("paid_date"))),
        Status        = Enum.Parse<InvoiceStatus>(r.GetString(r.GetOrdinal("status"))),
        PaymentMethod = Enum.Parse<PaymentMethod>(r.GetString(r.GetOrdinal("payment_method"))),
        BankAccount    = r.IsDBNull(r.GetOrdinal("bank_account"))         ? null : r.GetString(r.GetOrdinal("bank_account")),
        VariableSymbol = r.IsDBNull(r.GetOrdinal("variable_symbol"))      ? null : r.GetString(r.GetOrdinal("variable_symbol")),
        Note          = r.IsDBNull(r.GetOrdinal("note"))          ? null : r.GetString(r.GetOrdinal("note")),
        TotalWithoutVat = (decimal)r.GetDouble(r.GetOrdinal("total_without_vat")),
        TotalVat        = (decimal)r.GetDouble(r.GetOrdinal("total_vat")),
        TotalWithVat    = (decimal)r.GetDouble(r.GetOrdinal("total_with_vat")),
        TaxableSupplyDate     = r.IsDBNull(r.GetOrdinal("taxable_supply_date"))
                                    ? null : DateTime.Parse(r.GetString(r.GetOrdinal("taxable_supply_date"))),
        IsCorrectiveInvoice   = r.GetInt32(r.GetOrdinal("is_corrective")) != 0,
        OriginalInvoiceId     = r.IsDBNull(r.GetOrdinal("original_invoice_id"))     ? null : r.GetInt32(r.GetOrdinal("original_invoice_id")),
        OriginalInvoiceNumber = r.IsDBNull(r.GetOrdinal("original_invoice_number"))  ? null : r.GetString(r.GetOrdinal("original_invoice_number")),
        EmailSentAt           = r.IsDBNull(r.GetOrdinal("email_sent_at"))
                                    ? null : DateTime.Parse(r.GetString(r.GetOrdinal("email_sent_at"))),
        CreatedAt     = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
    };

    /// <summary>
    /// Quantities and money are kept in REAL columns, so they are read as double and cast to
    /// decimal. vat_rate is a whole-number percentage.
    /// </summary>
    private static InvoiceItem ReadItem(SqliteDataReader r) => new()
    {
        Id          = r.GetInt32(r.GetOrdinal("id")),
        InvoiceId   = r.GetInt32(r.GetOrdinal("invoice_id")),
        Order       = r.GetInt32(r.GetOrdinal("ord")),
        Description = r.GetString(r.GetOrdinal("description")),
        Quantity    = (decimal)r.GetDouble(r.GetOrdinal("quantity")),
        Unit        = r.GetString(r.GetOrdinal("unit")),
        UnitPrice   = (decimal)r.GetDouble(r.GetOrdinal("unit_price")),
        VatRate     = r.GetInt32(r.GetOrdinal("vat_rate")),
        Total       = (decimal)r.GetDouble(r.GetOrdinal("total")),
    };

    /// <summary>
    /// Binds every invoice column that the INSERT and UPDATE share, so both statements must keep
    /// using these parameter names.
    /// </summary>
    private static void AddInvoiceParams(SqliteCommand cmd, Invoice inv)
    {
        cmd.Parameters.AddWithValue("$cid",  inv.CompanyId);
        cmd.Parameters.AddWithValue("$cli",  (object?)inv.ClientId     ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$no",   inv.Number);
        cmd.Parameters.AddWithValue("$cn",   inv.ClientName);
        cmd.Parameters.AddWithValue("$ci",   (object?)inv.ClientIco   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cd",   (object?)inv.ClientDic   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cst",  (object?)inv.ClientStreet ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cct",  (object?)inv.ClientCity  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cz",   (object?)inv.ClientZip   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ce",   (object?)inv.ClientEmail ?? DBNull.Value);
        // Dates are bound as yyyy-MM-dd text with no time part. The strftime filters, the
        // date('now') comparison and DateTime.Parse in ReadInvoice all rely on this form.
        cmd.Parameters.AddWithValue("$id",   inv.IssuedDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$dd",   inv.DueDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$pd",   (object?)( inv.PaidDate?.ToString("yyyy-MM-dd")) ?? DBNull.Value);
        // Status and payment method are stored as enum member names, and ReadInvoice parses them
        // back with Enum.Parse, which throws on a name that is not a member. The SQL in this class
        // also compares against the literal names Draft, Issued, Overdue and Paid, so renaming
        // those members changes what existing rows and queries match.
        cmd.Parameters.AddWithValue("$st",   inv.Status.ToString());
        cmd.Parameters.AddWithValue("$pm",   inv.PaymentMethod.ToString());
        cmd.Parameters.AddWithValue("$ba",   (object?)inv.BankAccount   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$vs",   (object?)inv.VariableSymbol ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$note", (object?)inv.Note          ?? DBNull.Value);
        // Totals are stored as the caller computed them; nothing here derives them from the items.
        cmd.Parameters.AddWithValue("$twov", inv.TotalWithoutVat);
        cmd.Parameters.AddWithValue("$tv",   inv.TotalVat);
        cmd.Parameters.AddWithValue("$twv",  inv.TotalWithVat);
        cmd.Parameters.AddWithValue("$tsd",  (object?)(inv.TaxableSupplyDate?.ToString("yyyy-MM-dd")) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ic",   inv.IsCorrectiveInvoice ? 1 : 0);
        cmd.Parameters.AddWithValue("$oid",  (object?)inv.OriginalInvoiceId    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$oin",  (object?)inv.OriginalInvoiceNumber ?? DBNull.Value);
        // EmailSentAt keeps its time of day, in the same layout that SQLite's datetime() produces.
        cmd.Parameters.AddWithValue("$esa",  (object?)(inv.EmailSentAt?.ToString("yyyy-MM-dd HH:mm:ss")) ?? DBNull.Value);
    }
}
