/*
 * Issues and checks signed license keys and keeps the client's active license in a JSON file under
 * the user's Documents folder. A key holds a plan prefix, a base-36 expiry date and two hash
 * groups, and ends in an HMAC-SHA256 tag that Verify recomputes over the first four groups.
 * LicenseManager is built once, on first access. It loads the stored license, re-verifying any
 * unexpired Pro key, and otherwise writes and uses a Free license. Its properties take limits from
 * Plans and derive read-only state from the expiry date, and Activate replaces the stored license
 * only after a key verifies.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FinSuite.Licensing;

public enum LicensePlan { Free, Pro }

/// <summary>
/// Null in MaxInvoicesPerYear means no yearly cap, and null PriceCzk means the plan has no price.
/// </summary>
public record PlanInfo(string Label, int MaxCompanies, int? MaxInvoicesPerYear, int? PriceCzk);

public static class Plans
{
    // 36500 dní znamená prakticky neomezenou licenci
    public const int UnlimitedDays = 36500;

    public static readonly Dictionary<LicensePlan, PlanInfo> All = new()
    {
        [LicensePlan.Free] = new PlanInfo("Free", 1, 50, null),
        [LicensePlan.Pro]  = new PlanInfo("Pro",  10, null, 2490),
    };

    /// <summary>
    /// The three-letter prefix is the first key group, and FromPrefix maps it back; an unknown text
    /// gives null rather than an exception.
    /// </summary>
    public static string Prefix(LicensePlan plan) => plan switch
    {
        LicensePlan.Free => "FRE",
        LicensePlan.Pro  => "PRO",
        _ => throw new ArgumentOutOfRangeException(),
    };

    public static LicensePlan? FromPrefix(string prefix) => prefix switch
    {
        "FRE" => LicensePlan.Free,
        "PRO" => LicensePlan.Pro,
        _ => null,
    };
}

public record LicenseData(
    LicensePlan Plan,
    string Key,
    DateOnly ActivatedAt,
    DateOnly ExpiresAt,
    string Customer);

// ── Key generátor / verifikátor ───────────────────────────────────────────
public static class LicenseKeyGenerator
{
    /// <summary>
    /// Sign uses these bytes as the HMAC key, so keys only verify where they were generated with
    /// the same bytes.
    /// </summary>
    private static readonly byte[] Secret =
        Encoding.UTF8.GetBytes("REPLACE_WITH_LICENSE_SIGNING_SECRET");

    /// <summary>Vygenerovat klíč.</summary>
    public static string Generate(LicensePlan plan, int validDays, string customer = "")
    {
        // Expiry counts from today's local date, so validDays of Plans.UnlimitedDays gives about a
        // hundred years.
        var expires = DateOnly.FromDateTime(DateTime.Today.AddDays(validDays));
        // The date becomes an eight-digit number such as yyyyMMdd, which always fits in six
        // base-36 digits.
        var dateB36 = ToBase36(int.Parse(expires.ToString("yyyyMMdd")));
        // The plan name, expiry and customer only shape these hex groups; Verify cannot read the
        // customer back out of them.
        var md5     = MD5Hash($"{plan.ToString().ToLower()}|{expires:yyyy-MM-dd}|{customer}").ToUpper();
        var prefix  = Plans.Prefix(plan);
        // The tag covers the prefix, date and both hash groups, so changing any of them breaks
        // verification. Only four hex characters of the HMAC are kept.
        var sig     = Sign($"{prefix}-{dateB36}-{md5[..4]}-{md5[4..8]}")[..4];
        return $"{prefix}-{dateB36}-{md5[..4]}-{md5[4..8]}-{sig}";
    }

    /// <summary>Verifikovat klíč.</summary>
    public static (bool ok, LicenseData? data, string? error) Verify(string key)
    {
        // Sign emits uppercase hex, so the input is uppercased to let lowercase keys match.
        key = key.Trim().ToUpper();
        var parts = key.Split('-');

        if (parts.Length != 5)
            return (false, null, "Neplatný formát klíče (očekáváno: XXX-XXXXXX-XXXX-XXXX-XXXX).");

        var (prefix, dateB36, part1, part2, sig) = (parts[0], parts[1], parts[2], parts[3], parts[4]);

        var plan = Plans.FromPrefix(prefix);
        if (plan == null)
            return (false, null, $"Neznámý typ klíče '{prefix}'. Platné: FRE, PRO.");

        // Ověřit podpis
        var expected = Sign($"{prefix}-{dateB36}-{part1}-{part2}")[..4];
        // The signature is checked before the date is decoded, so only signed date groups reach
        // FromBase36.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(sig), Encoding.UTF8.GetBytes(expected)))
            return (false, null, "Neplatný klíč — podpis nesedí.");

        // Dekódovat datum
        DateOnly expires;
        try
        {
            // A decoded number with fewer than eight digits makes the slicing throw, and an
            // impossible month or day makes DateOnly throw. The catch reports both as an invalid
            // date.
            var dateStr = FromBase36(dateB36).ToString();
            expires = new DateOnly(
                int.Parse(dateStr[..4]),
                int.Parse(dateStr[4..6]),
                int.Parse(dateStr[6..8]));
        }
        catch { return (false, null, "Neplatné datum v klíči."); }

        // A key is still valid on its expiry day and rejected from the next day on.
        if (DateOnly.FromDateTime(DateTime.Today) > expires)
            return (false, null, $"Licence vypršela dne {expires:dd.MM.yyyy}.");

        // The activation date is today, and the customer is left empty because the key does not
        // carry it.
        var data = new LicenseData(plan.Value, key, DateOnly.FromDateTime(DateTime.Today), expires, "");
        return (true, data, null);
    }

    private static string Sign(string payload)
    {
        var hash = HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(payload));
        // Hex of the full 32-byte HMAC is cut to 8 characters, and callers take the first 4 of
        // those.
        return Convert.ToHexString(hash)[..8];
    }

    private static string MD5Hash(string input)
        => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

    private static string ToBase36(int n)
    {
        const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        var result = "";
        // Repeated division by 36 prepends remainders. For example, 37 gives "11", which is padded
        // to "000011".
        while (n > 0) { result = chars[n % 36] + result; n /= 36; }
        return result.PadLeft(6, '0');
    }

    /// <summary>
    /// This inverts ToBase36: "000011" folds to 0·36…+1·36+1 = 37. Leading zeros add nothing.
    /// </summary>
    private static int FromBase36(string s)
        => s.ToUpper().Aggregate(0, (acc, c) => acc * 36 + "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(c));
}

// ── Správce licence v klientské aplikaci ──────────────────────────────────
public class LicenseManager
{
    private static readonly string LicenseFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "FinSuite", "license.json");

    private static LicenseManager? _instance;
    public static LicenseManager Instance => _instance ??= new LicenseManager();

    private LicenseData _data;

    private LicenseManager()
    {
        // A missing, unreadable or rejected file falls back to a Free license, which InitFree also
        // saves.
        _data = Load() ?? InitFree();
    }

    // ── Veřejné vlastnosti ─────────────────────────────────────────────────

    public LicensePlan Plan       => _data.Plan;
    public DateOnly    ExpiresAt  => _data.ExpiresAt;
    public bool IsFree  => _data.Plan == LicensePlan.Free;
    public bool IsPro   => _data.Plan == LicensePlan.Pro;

    /// <summary>
    /// A Free license never counts as expired, whatever its stored date.
    /// </summary>
    public bool IsExpired =>
        !IsFree && DateOnly.FromDateTime(DateTime.Today) > _data.ExpiresAt;

    /// <summary>Vypršelá licence → RO mód.</summary>
    public bool IsReadOnly => IsExpired;

    /// <summary>
    /// The 32850-day threshold sits 3650 days below Plans.UnlimitedDays, so a key made with
    /// UnlimitedDays reads as unlimited for about ten years.
    /// </summary>
    public bool IsUnlimited =>
        IsFree
            ? true   // Free plán nikdy nevyprší
            : _data.ExpiresAt.DayNumber -
              DateOnly.FromDateTime(DateTime.Today).DayNumber > 32850; // ~90 let

    public int MaxCompanies => Plans.All[_data.Plan].MaxCompanies;
    public string PlanLabel => Plans.All[_data.Plan].Label;
    public int? MaxInvoicesPerYear => Plans.All[_data.Plan].MaxInvoicesPerYear;
    /// <summary>
    /// Free returns int.MaxValue so the ≤14 and ≤7 day checks below never trigger for it. An
    /// expired Pro license clamps to 0.
    /// </summary>
    public int DaysRemaining =>
        IsFree ? int.MaxValue
        : Math.Max(0, _data.ExpiresAt.DayNumber -
                      DateOnly.FromDateTime(DateTime.Today).DayNumber);

    /// <summary>Lze přidat další firmu?</summary>
    public bool CanAddCompany(int currentCount) =>
        !IsReadOnly && currentCount < MaxCompanies;

    /// <summary>Lze vystavit další fakturu?</summary>
    public bool CanAddInvoice(int invoicesThisYear) =>
        !IsReadOnly &&
        (MaxInvoicesPerYear == null || invoicesThisYear < MaxInvoicesPerYear);

    /// <summary>Popis aktuálního limitu faktury pro uživatele.</summary>
    public string InvoiceLimitText(int invoicesThisYear)
    {
        if (MaxInvoicesPerYear == null)
            return "Neomezeno";
        return $"{invoicesThisYear} / {MaxInvoicesPerYear} faktur letos";
    }

    /// <summary>Vrátit na Free plán.</summary>
    public void ResetToFree() => _data = InitFree();

    /// <summary>Aktivovat licenci klíčem. Vrátí (ok, zpráva).</summary>
    public (bool ok, string message) Activate(string key)
    {
        var (ok, data, error) = LicenseKeyGenerator.Verify(key);
        // On failure, the current license and the file are left unchanged.
        if (!ok)
            return (false, error!);

        _data = data! with { Customer = "" };
        // The license is saved before the message is built, so a failed write throws after _data
        // has already changed.
        Save(_data);
        var msg = IsUnlimited
            ? $"Licence aktivována: {PlanLabel} — neomezená"
            : $"Licence aktivována: {PlanLabel} (platná do {ExpiresAt:dd.MM.yyyy})";
        return (true, msg);
    }

    /// <summary>Zobrazitelný stav licence.</summary>
    public string StatusText()
    {
        // The order matters: Free is tested first because IsExpired is always false for it, and
        // expiry is tested before the day counts.
        if (IsFree)      return "Free — max 50 faktur/rok";
        if (IsExpired)   return "Licence vypršela — pouze čtení";
        if (IsUnlimited) return "Pro — neomezená";
        if (DaysRemaining <= 14) return $"Pro — vyprší za {DaysRemaining} dní";
        return "Pro — aktivní";
    }

    /// <summary>CSS barva pro badge: green / orange / red / blue.</summary>
    public string StatusColor()
    {
        // Read-only shows red first, then a Pro license with seven days or fewer shows orange,
        // then Free shows blue, and anything else shows green.
        if (IsReadOnly) return "#dc2626";
        if (DaysRemaining <= 7) return "#f59e0b";
        if (IsFree) return "#3b82f6";
        return "#16a34a";
    }

    // ── Privátní metody ───────────────────────────────────────────────────

    private static LicenseData InitFree()
    {
        var today  = DateOnly.FromDateTime(DateTime.Today);
        var farFuture = today.AddDays(36500);
        var data = new LicenseData(LicensePlan.Free, "FREE", today, farFuture, "");
        // Writing the file means the next start loads this Free record instead of creating a new
        // one.
        Save(data);
        return data;
    }

    private static LicenseData? Load()
    {
        if (!File.Exists(LicenseFile)) return null;
        try
        {
            var data = JsonSerializer.Deserialize<LicenseData>(File.ReadAllText(LicenseFile));
            // A record that deserializes but fails MatchesKey is treated like a missing file.
            return data != null && MatchesKey(data) ? data : null;
        }
        catch { return null; }
    }

    private static bool MatchesKey(LicenseData data)
    {
        if (!Plans.All.ContainsKey(data.Plan)) return false;
        if (data.Plan == LicensePlan.Free) return true;
        // Vypršelá licence přechází do režimu jen pro čtení a nic neodemyká
        if (DateOnly.FromDateTime(DateTime.Today) > data.ExpiresAt) return true;
        if (string.IsNullOrEmpty(data.Key)) return false;
        // The stored plan and expiry must both match what the key itself encodes; ActivatedAt and
        // Customer are not compared.
        var (ok, verified, _) = LicenseKeyGenerator.Verify(data.Key);
        return ok && verified != null
            && verified.Plan == data.Plan
            && verified.ExpiresAt == data.ExpiresAt;
    }

    private static void Save(LicenseData data)
    {
        // Creates the FinSuite folder on first save, before the write that would otherwise fail.
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile)!);
        File.WriteAllText(LicenseFile,
            JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }
}
