/*
 * One line of an invoice, one row of the invoice_items table; Order is its position on the
 * invoice and Total the line with its VAT.
 */
namespace FinSuite.App.Data.Models;

public class InvoiceItem
{
    public int     Id          { get; set; }
    public int     InvoiceId   { get; set; }
    public int     Order       { get; set; }
    public string  Description { get; set; } = "";
    public decimal Quantity    { get; set; } = 1;
    public string  Unit        { get; set; } = "ks";
    public decimal UnitPrice   { get; set; }
    public int     VatRate     { get; set; } = 21;
    public decimal Total       { get; set; }
}
