/*
 * Edits the single company record the app uses. On every Loaded event it reads the first stored
 * company from Database.Instance, or starts a new one with 14 due days, and copies it into the
 * text boxes. Save_Click writes the trimmed box values back into that same _company object and
 * calls SaveCompany. The ARES button fills the name, DIČ and address boxes from
 * AresService.HledatAsync without saving anything. Logo and stamp picking need a company with a
 * non-zero Id: they copy the chosen image into a media folder under a name built from that Id,
 * store the path and save at once. Database backup does not depend on the form and writes to a
 * file the user chooses.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using FinSuite.App.Data;
using FinSuite.App.Data.Models;
using FinSuite.App.Services;

namespace FinSuite.App.Views.Pages;

public partial class SettingsPage : System.Windows.Controls.Page
{
    /// <summary>
    /// The company being edited, shared by every handler. It stays null until LoadCompany runs, and
    /// after a save it holds the Id returned by SaveCompany, so later saves and media file names
    /// refer to the same record.
    /// </summary>
    private Company? _company;

    // Bindingy do XAML (x:Name)
    // TextBox CompanyName, Ico, Dic, Email, Phone, Website, Street, Zip, City
    // TextBox BankAccountInput, IbanInput, InvoicePrefixInput, DefaultDueDaysInput
    // ComboBox VatModeCombo
    // Image LogoPreview, StampPreview
    // TextBlock LogoEmptyText, StampEmptyText, SaveErrorText

    public SettingsPage()
    {
        InitializeComponent();
        // Loaded can fire again each time the page is shown, so the boxes are reloaded from the
        // database every time and any unsaved edits in them are lost.
        Loaded += (_, _) => LoadCompany();
    }

    private void LoadCompany()
    {
        var companies = Database.Instance.GetCompanies();
        // Only the first stored company is ever edited. When none is stored, a fresh object is
        // used whose due days default to 14, the same fallback Save_Click applies.
        _company = companies.Count > 0 ? companies[0] : new Company { DefaultDueDays = 14 };
        PopulateFields();
    }

    private void PopulateFields()
    {
        if (_company == null) return;

        CompanyName.Text          = _company.Name;
        Ico.Text                  = _company.Ico;
        Dic.Text                  = _company.Dic   ?? "";
        Street.Text               = _company.Street ?? "";
        Zip.Text                  = _company.Zip   ?? "";
        City.Text                 = _company.City  ?? "";
        Email.Text                = _company.Email ?? "";
        Phone.Text                = _company.Phone ?? "";
        Website.Text              = _company.Website ?? "";
        BankAccountInput.Text     = _company.BankAccount ?? "";
        IbanInput.Text            = _company.Iban ?? "";
        // A null prefix is shown as "FA", the same default Save_Click stores when the box is left
        // blank.
        InvoicePrefixInput.Text   = _company.InvoicePrefix ?? "FA";
        DefaultDueDaysInput.Text  = _company.DefaultDueDays.ToString();
        // Index 0 is the "Neplátce DPH" item and index 1 the "Plátce DPH" item in the XAML, so the
        // item order and this mapping must change together.
        VatModeCombo.SelectedIndex = _company.IsVatPayer ? 1 : 0;

        // A missing path, or a file no longer on disk, leaves the placeholder text showing,
        // handled inside LoadImagePreview.
        LoadImagePreview(_company.LogoPath,  LogoPreview,  LogoEmptyText);
        LoadImagePreview(_company.StampPath, StampPreview, StampEmptyText);
    }

    // ── ARES ──────────────────────────────────────────────────────────

    private async void Ares_Click(object sender, RoutedEventArgs e)
    {
        var ico = Ico.Text.Trim();
        if (string.IsNullOrEmpty(ico))
        {
            System.Windows.MessageBox.Show("Zadejte IČO.", "ARES");
            return;
        }

        // The button is disabled while the lookup is awaited so a second click cannot start
        // another one. Being async void, the handler resumes on the UI thread after the await.
        var btn = (System.Windows.Controls.Button)sender;
        btn.IsEnabled = false;
        btn.Content = "⏳";

        var (ok, result, err) = await AresService.HledatAsync(ico);

        btn.IsEnabled = true;
        btn.Content = "🔍 ARES";

        // On failure no field is touched and err is shown as it was returned.
        if (!ok)
        {
            System.Windows.MessageBox.Show(err, "ARES – chyba",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Předvyplníme pole firmy
        CompanyName.Text  = result!.ObchodniJmeno;
        // The name, DIČ and address boxes are overwritten but nothing is saved until Save is
        // pressed. A missing value blanks its box rather than keeping the old text.
        Dic.Text          = result.Dic ?? "";
        Street.Text       = result.Ulice ?? "";
        City.Text         = result.Mesto ?? "";
        Zip.Text          = result.Psc   ?? "";
    }

    // ── Uložení ───────────────────────────────────────────────────────

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Any earlier error is hidden first, so a successful retry does not leave a stale message
        // on screen.
        SaveErrorText.Visibility = Visibility.Collapsed;

        var name = CompanyName.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            SaveErrorText.Text       = "Vyplňte název firmy.";
            SaveErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Blank, non-numeric, too large for int, zero or negative input all fall back to 14. For
        // example "0" and "abc" become 14, while " 30 " becomes 30. The box itself is not
        // rewritten.
        if (!int.TryParse(DefaultDueDaysInput.Text.Trim(), out int dueDays) || dueDays < 1)
            dueDays = 14;

        // Uvedeme do modelu
        if (_company == null) _company = new Company();

        // The existing object is updated in place, so its Id and the LogoPath and StampPath set by
        // the media handlers survive this save.
        _company.Name          = name;
        _company.Ico           = Ico.Text.Trim();
        _company.Dic           = NullIfEmpty(Dic.Text);
        _company.Street        = NullIfEmpty(Street.Text);
        _company.Zip           = NullIfEmpty(Zip.Text);
        _company.City          = NullIfEmpty(City.Text);
        _company.Email         = NullIfEmpty(Email.Text);
        _company.Phone         = NullIfEmpty(Phone.Text);
        _company.Website       = NullIfEmpty(Website.Text);
        _company.BankAccount   = NullIfEmpty(BankAccountInput.Text);
        _company.Iban          = NullIfEmpty(IbanInput.Text);
        // A blank or whitespace-only prefix is stored as "FA" instead of null.
        _company.InvoicePrefix = NullIfEmpty(InvoicePrefixInput.Text) ?? "FA";
        _company.DefaultDueDays = dueDays;
        _company.IsVatPayer    = VatModeCombo.SelectedIndex == 1;

        // The check runs after the model is filled, so it sees the trimmed DIČ. It does not stop
        // the save below.
        if (_company.IsVatPayer && string.IsNullOrEmpty(_company.Dic))
        {
            // Varování – ne blokující
            System.Windows.MessageBox.Show(
                "U plátce DPH doporučujeme vyplnit DIČ.",
                "Upozornění",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        // Storing the returned Id is what lets EnsureCompanySaved later accept logo and stamp
        // picks. Afterwards the main window, if it hosts this page, refreshes its invoice usage.
        _company.Id = Database.Instance.SaveCompany(_company);

        // Refresh invoice usage
        (System.Windows.Window.GetWindow(this) as FinSuite.App.MainWindow)
            ?.RefreshInvoiceUsage();

        System.Windows.MessageBox.Show(
            "Nastavení bylo uloženo.", "FinSuite",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    // ── Logo ──────────────────────────────────────────────────────────

    private void SelectLogo_Click(object sender, RoutedEventArgs e)
    {
        // The Id must exist before CopyMediaFile builds the file name. The path is then saved
        // straight away from the _company object, so unsaved edits in the text boxes are not
        // written by this handler.
        if (!EnsureCompanySaved()) return;
        var file = PickImageFile("Vybrat logo firmy");
        if (file == null) return;
        var copied = CopyMediaFile(file, "logo");
        if (copied == null) return;
        // _company cannot be null here because EnsureCompanySaved returned true.
        _company!.LogoPath = copied;
        Database.Instance.SaveCompany(_company);
        LoadImagePreview(copied, LogoPreview, LogoEmptyText);
        System.Windows.MessageBox.Show("Logo bylo uloženo.", "Logo",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private void RemoveLogo_Click(object sender, RoutedEventArgs e)
    {
        // A company never saved has no logo to remove, and saving it here would store a blank one.
        if (_company == null || _company.Id == 0) return;
        // Only the stored path is cleared and saved; the copied file stays in the media folder.
        _company.LogoPath = null;
        Database.Instance.SaveCompany(_company);
        ClearImagePreview(LogoPreview, LogoEmptyText);
    }

    // ── Razítko ───────────────────────────────────────────────────────

    private void SelectStamp_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCompanySaved()) return;
        var file = PickImageFile("Vybrat razítko / podpis");
        if (file == null) return;
        // This follows the logo flow, but "stamp" in the file name keeps the two images from
        // overwriting each other.
        var copied = CopyMediaFile(file, "stamp");
        if (copied == null) return;
        _company!.StampPath = copied;
        Database.Instance.SaveCompany(_company);
        LoadImagePreview(copied, StampPreview, StampEmptyText);
        System.Windows.MessageBox.Show("Razítko bylo uloženo.", "Razítko",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private void RemoveStamp_Click(object sender, RoutedEventArgs e)
    {
        if (_company == null || _company.Id == 0) return;
        // As with the logo, only the saved path is cleared.
        _company.StampPath = null;
        Database.Instance.SaveCompany(_company);
        ClearImagePreview(StampPreview, StampEmptyText);
    }

    // ── Záloha DB ─────────────────────────────────────────────────────

    private void BackupDatabase_Click(object sender, RoutedEventArgs e)
    {
        // The suggested file name embeds today's date in yyyyMMdd form.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Záloha databáze FinSuite",
            Filter     = "SQLite databáze (*.db)|*.db|Všechny soubory|*.*",
            FileName   = $"finsuite_backup_{DateTime.Today:yyyyMMdd}.db"
        };
        // ShowDialog returns a nullable bool. Anything but true, such as cancel or closing the
        // dialog, leaves without a backup.
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Any exception from BackupDatabase is caught below and shown with its message instead
            // of propagating.
            Database.Instance.BackupDatabase(dlg.FileName);
            System.Windows.MessageBox.Show(
                $"Záloha byla uložena:\n{dlg.FileName}",
                "Záloha databáze",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Zálohu se nepodařilo vytvořit:\n{ex.Message}",
                "Chyba",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────

    private bool EnsureCompanySaved()
    {
        // Id 0 is treated as never saved. The media file name embeds the Id, so this check keeps
        // images from being named with 0.
        if (_company == null || _company.Id == 0)
        {
            System.Windows.MessageBox.Show(
                "Nejprve uložte základní nastavení firmy.", "Logo / Razítko",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    private string? PickImageFile(string title)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = title,
            Filter = "Obrázky (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        if (dlg.ShowDialog() != true) return null;

        var info = new FileInfo(dlg.FileName);
        // The limit is 2 × 1024 × 1024 = 2,097,152 bytes. A file of exactly that size passes; one
        // byte more is refused.
        if (info.Length > 2 * 1024 * 1024)
        {
            System.Windows.MessageBox.Show(
                "Soubor je příliš velký (max. 2 MB).", "Chyba",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return null;
        }
        return dlg.FileName;
    }

    /// <summary>Kopíruje soubor do Dokumenty\FinSuite\media\ a vrátí cílovou cestu.</summary>
    private string? CopyMediaFile(string sourcePath, string fileType)
    {
        try
        {
            // The target is Documents\FinSuite\media. CreateDirectory does nothing when the folder
            // already exists.
            var mediaDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "FinSuite", "media");
            Directory.CreateDirectory(mediaDir);

            var ext      = System.IO.Path.GetExtension(sourcePath).ToLowerInvariant();
            // For company Id 3, type "logo" and source "Firma.PNG", the target is
            // company_3_logo.png. The lower-cased extension means a new pick with the same
            // extension replaces the earlier copy.
            var fileName = $"company_{_company!.Id}_{fileType}{ext}";
            var destPath = System.IO.Path.Combine(mediaDir, fileName);

            System.IO.File.Copy(sourcePath, destPath, overwrite: true);
            return destPath;
        }
        catch (Exception ex)
        {
            // Any copy failure, such as an unreadable source or a locked target, ends here and
            // returns null, which the callers treat as nothing changed.
            System.Windows.MessageBox.Show(
                $"Nepodařilo se uložit soubor:\n{ex.Message}", "Chyba",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return null;
        }
    }

    private static void LoadImagePreview(string? path, System.Windows.Controls.Image imgControl,
                                          System.Windows.Controls.TextBlock emptyText)
    {
        // A missing path, a missing file and a decode failure inside the try all fall through to
        // ClearImagePreview, so the placeholder shows instead of an error.
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource   = new Uri(path, UriKind.Absolute);
                // OnLoad reads the whole file at EndInit and releases it, so CopyMediaFile can
                // later overwrite the same path while it is previewed. Freeze then makes the
                // bitmap read-only.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                imgControl.Source    = bmp;
                imgControl.Visibility = System.Windows.Visibility.Visible;
                emptyText.Visibility  = System.Windows.Visibility.Collapsed;
                return;
            }
            catch { /* skip */ }
        }
        ClearImagePreview(imgControl, emptyText);
    }

    private static void ClearImagePreview(System.Windows.Controls.Image imgControl,
                                           System.Windows.Controls.TextBlock emptyText)
    {
        // The source is cleared as well as hidden, so the control keeps no reference to the
        // removed image.
        imgControl.Source    = null;
        imgControl.Visibility = System.Windows.Visibility.Collapsed;
        emptyText.Visibility  = System.Windows.Visibility.Visible;
    }

    private static string? NullIfEmpty(string? s)
    {
        // The value is trimmed before the test, so " ab " is stored as "ab", while "   " and null
        // become null.
        var v = s?.Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }
}
