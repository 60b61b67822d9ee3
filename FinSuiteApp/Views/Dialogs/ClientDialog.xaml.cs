/*
 * Creates or edits one client of the company whose Id is passed in. With an existing client the
 * boxes are pre-filled and the delete button is shown; otherwise the dialog starts empty. Save
 * builds a fresh Client object from the trimmed inputs and passes it to
 * Database.Instance.SaveClient. Save and delete both end by setting DialogResult to true, which
 * closes a dialog opened with ShowDialog.
 */
using System.Windows;
using FinSuite.App.Data;
using FinSuite.App.Data.Models;
using FinSuite.App.Services;

namespace FinSuite.App.Views.Dialogs;

public partial class ClientDialog : Window
{
    private readonly int    _companyId;
    /// <summary>
    /// This is null when creating a client. Its Id is reused on save, so the saved object carries
    /// the same Id as the edited one.
    /// </summary>
    private readonly Client? _existing;

    public ClientDialog(int companyId, Client? existing = null)
    {
        InitializeComponent();
        _companyId = companyId;
        _existing  = existing;

        if (existing != null)
        {
            TitleLabel.Text = "✏️  Upravit klienta";
            DeleteBtn.Visibility = Visibility.Visible;
            NameInput.Text    = existing.Name;
            IcoInput.Text     = existing.Ico ?? "";
            DicInput.Text     = existing.Dic ?? "";
            EmailInput.Text   = existing.Email ?? "";
            PhoneInput.Text   = existing.Phone ?? "";
            StreetInput.Text  = existing.Street ?? "";
            CityInput.Text    = existing.City ?? "";
            ZipInput.Text     = existing.Zip ?? "";
            NoteInput.Text    = existing.Note ?? "";
        }
    }

    private async void Ares_Click(object sender, RoutedEventArgs e)
    {
        var ico = IcoInput.Text.Trim();
        if (string.IsNullOrEmpty(ico))
        {
            MessageBox.Show("Zadejte IČO.", "ARES");
            return;
        }

        // The button is disabled while the lookup is awaited, so repeated clicks cannot start
        // overlapping lookups.
        AresBtn.IsEnabled = false;
        AresBtn.Content   = "⏳";

        var (ok, result, err) = await AresService.HledatAsync(ico);

        AresBtn.IsEnabled = true;
        AresBtn.Content   = "🔍 ARES";

        // On failure no input is changed.
        if (!ok)
        {
            MessageBox.Show(err, "ARES – chyba", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The lookup overwrites the name, DIČ and address boxes only, and nothing is stored until
        // Save.
        NameInput.Text   = result!.ObchodniJmeno;
        DicInput.Text    = result.Dic ?? "";
        StreetInput.Text = result.Ulice ?? "";
        CityInput.Text   = result.Mesto ?? "";
        ZipInput.Text    = result.Psc ?? "";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A whitespace-only name counts as empty.
        if (string.IsNullOrWhiteSpace(NameInput.Text))
        {
            MessageBox.Show("Název klienta je povinný.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A new object is built, so the client passed in stays unchanged; a new client gets Id 0.
        var client = new Client
        {
            Id        = _existing?.Id ?? 0,
            CompanyId = _companyId,
            Name      = NameInput.Text.Trim(),
            Ico       = NullIfEmpty(IcoInput.Text),
            Dic       = NullIfEmpty(DicInput.Text),
            Email     = NullIfEmpty(EmailInput.Text),
            Phone     = NullIfEmpty(PhoneInput.Text),
            Street    = NullIfEmpty(StreetInput.Text),
            City      = NullIfEmpty(CityInput.Text),
            Zip       = NullIfEmpty(ZipInput.Text),
            Note      = NullIfEmpty(NoteInput.Text)
        };

        Database.Instance.SaveClient(client);
        DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_existing == null) return;
        // Only a Yes answer deletes. Any other answer keeps the dialog open.
        if (MessageBox.Show($"Smazat klienta \"{_existing.Name}\"?", "Potvrzení",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Database.Instance.DeleteClient(_existing.Id);
        DialogResult = true;
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Whitespace-only input becomes null and anything else is trimmed, so " 12345 " is stored as
    /// "12345".
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
