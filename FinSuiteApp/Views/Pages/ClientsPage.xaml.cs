/*
 * Lists the clients of the first company in a grid and filters them as the search text changes. It
 * opens ClientDialog to add or edit a client and reloads the list when the dialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FinSuite.App.Data;
using FinSuite.App.Data.Models;
using FinSuite.App.Views.Dialogs;

namespace FinSuite.App.Views.Pages;

public partial class ClientsPage : Page
{
    private int _companyId;
    /// <summary>
    /// Full client list from the last Refresh; the filter and the double-click lookup both work
    /// from it.
    /// </summary>
    private List<Client> _all = new();

    public ClientsPage() { InitializeComponent(); }

    private void Page_Loaded(object sender, RoutedEventArgs e) => Refresh();

    public void Refresh()
    {
        var companies = Database.Instance.GetCompanies();
        // Without a company, the grid is cleared and _companyId keeps its previous value, which
        // starts at 0.
        if (companies.Count == 0) { ClientsGrid.ItemsSource = null; return; }
        _companyId = companies[0].Id;
        _all = Database.Instance.GetClients(_companyId);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Name and e-mail match without regard to case, and IČO by plain substring; for example
        // "ab" finds "ABC s.r.o.". Empty text shows all clients.
        var q = SearchBox.Text.Trim().ToLower();
        var list = string.IsNullOrEmpty(q) ? _all
            : _all.Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (c.Ico?.Contains(q) ?? false)
                || (c.Email?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

        // Rows are anonymous objects with nulls turned into empty strings, plus an invoice count
        // per client taken from the company's invoice list.
        ClientsGrid.ItemsSource = list.Select(c => new
        {
            c.Id,
            Name  = c.Name,
            Ico   = c.Ico ?? "",
            Email = c.Email ?? "",
            Phone = c.Phone ?? "",
            InvoiceCount = Database.Instance.GetInvoices(_companyId).Count(i => i.ClientId == c.Id)
        }).ToList();
    }

    private void AddClient_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ClientDialog(_companyId) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) Refresh();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ClientsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var selected = ClientsGrid.SelectedItem;
        if (selected == null) return;
        // Because the rows are anonymous, the Id is read by reflection and the full Client is
        // looked up in _all.
        int id = (int)selected.GetType().GetProperty("Id")!.GetValue(selected)!;
        var client = _all.FirstOrDefault(c => c.Id == id);
        if (client == null) return;
        var dlg = new ClientDialog(_companyId, client) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) Refresh();
    }
}
