/*
 * One editable line in InvoiceDialog's item grid. Every input raises PropertyChanged for itself
 * and for Total, so the grid's "Celkem" cell and the dialog's totals follow each edit. A new row
 * starts at the invoice_items defaults; the dialog sets only its VAT rate.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FinSuite.App.ViewModels;

public class InvoiceItemRow : INotifyPropertyChanged
{
    private string  _description = "";
    private decimal _quantity    = 1;
    private string  _unit        = "ks";
    private decimal _unitPrice;
    private int     _vatRate;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string  Description { get => _description; set => Set(ref _description, value); }
    public decimal Quantity    { get => _quantity;    set => Set(ref _quantity, value); }
    public string  Unit        { get => _unit;        set => Set(ref _unit, value); }
    public decimal UnitPrice   { get => _unitPrice;   set => Set(ref _unitPrice, value); }
    public int     VatRate     { get => _vatRate;     set => Set(ref _vatRate, value); }

    /// <summary>
    /// The line with its VAT, e.g. 2 × 150 at 21 % gives 363.
    /// </summary>
    public decimal Total => Quantity * UnitPrice * (1 + VatRate / 100m);

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Total)));
    }
}
