/*
 * The user's own firm, one row of the companies table: identity, address, bank details, media
 * paths and the invoice numbering settings.
 */
namespace FinSuite.App.Data.Models;

public class Company
{
    public int     Id                { get; set; }
    public string  Name              { get; set; } = "";
    public string  Ico               { get; set; } = "";
    public string? Dic               { get; set; }
    public string? Street            { get; set; }
    public string? City              { get; set; }
    public string? Zip               { get; set; }
    public string? Email             { get; set; }
    public string? Phone             { get; set; }
    public string? Website           { get; set; }
    public string? BankAccount       { get; set; }
    public string? Iban              { get; set; }
    public string? LogoPath          { get; set; }
    public string? StampPath         { get; set; }
    public string? InvoicePrefix     { get; set; }
    public int     NextInvoiceNumber { get; set; } = 1;
    public int     DefaultDueDays    { get; set; } = 14;
    public bool    IsVatPayer        { get; set; }
}
