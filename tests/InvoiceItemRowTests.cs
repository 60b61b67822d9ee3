/*
 * Checks that an InvoiceItemRow works out its total with VAT and, on an edit, raises
 * PropertyChanged both for the edited property and for Total.
 */
using System.ComponentModel;
using FinSuite.App.ViewModels;

namespace FinSuite.Tests;

public class InvoiceItemRowTests
{
    [Fact]
    public void Total_is_the_line_with_its_vat_and_follows_each_edit()
    {
        // 2 × 150 = 300, plus 21 % gives 363.
        var row = new InvoiceItemRow { Quantity = 2, UnitPrice = 150, VatRate = 21 };
        Assert.Equal(363m, row.Total);

        var changed = new List<string?>();
        row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // 3 × 150 = 450, plus 21 % gives 544.5.
        row.Quantity = 3;

        Assert.Equal(544.5m, row.Total);
        Assert.Contains(nameof(InvoiceItemRow.Quantity), changed);
        Assert.Contains(nameof(InvoiceItemRow.Total), changed);
    }
}
