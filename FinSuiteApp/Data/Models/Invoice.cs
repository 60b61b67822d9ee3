/*
 * One invoice with a snapshot of its client's details, its dates, status, payment data, totals and
 * line items. GetInvoices fills the header only; GetInvoice also fills Items.
 */
namespace FinSuite.App.Data.Models;

/// <summary>
/// Keeps the client's name, IČO, DIČ, address and e-mail as its own fields beside the optional
/// ClientId. CreateCorrective_Click copies them from the original invoice, not from a Client. A
/// corrective invoice gets IsCorrectiveInvoice true and points back to its original by both Id and
/// Number.
/// </summary>
public class Invoice
{
    public int            Id                    { get; set; }
    public int            CompanyId             { get; set; }
    /// <summary>
    /// May be null, while ClientName and the other Client fields still hold the details shown on
    /// the invoice.
    /// </summary>
    public int?           ClientId              { get; set; }
    public string         Number                { get; set; } = "";
    public string         ClientName            { get; set; } = "";
    public string?        ClientIco             { get; set; }
    public string?        ClientDic             { get; set; }
    public string?        ClientStreet          { get; set; }
    public string?        ClientCity            { get; set; }
    public string?        ClientZip             { get; set; }
    public string?        ClientEmail           { get; set; }
    public DateTime       IssuedDate            { get; set; }
    public DateTime       DueDate               { get; set; }
    /// <summary>
    /// Set to today when the invoice is marked paid and cleared when it goes back to Issued;
    /// cancelling leaves it unchanged.
    /// </summary>
    public DateTime?      PaidDate              { get; set; }
    public InvoiceStatus  Status                { get; set; } = InvoiceStatus.Draft;
    public PaymentMethod  PaymentMethod         { get; set; } = PaymentMethod.BankTransfer;
    public string?        BankAccount           { get; set; }
    public string?        VariableSymbol        { get; set; }
    public string?        Note                  { get; set; }
    public decimal        TotalWithoutVat       { get; set; }
    public decimal        TotalVat              { get; set; }
    public decimal        TotalWithVat          { get; set; }
    public DateTime?      TaxableSupplyDate     { get; set; }
    /// <summary>
    /// When true, the invoices page disables creating a further corrective invoice from this one.
    /// </summary>
    public bool           IsCorrectiveInvoice   { get; set; }
    public int?           OriginalInvoiceId     { get; set; }
    public string?        OriginalInvoiceNumber { get; set; }
    public DateTime?      EmailSentAt           { get; set; }
    public DateTime       CreatedAt             { get; set; }
    public List<InvoiceItem> Items              { get; set; } = new();
}
