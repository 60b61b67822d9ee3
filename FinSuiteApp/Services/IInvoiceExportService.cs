/*
 * Defines how one invoice, carried as the immutable InvoiceExportData record with its
 * InvoiceItemExport lines, is turned into PDF or ISDOC XML; the totals travel as ready-made fields
 * and are not derived from the items by these types.
 */
using FinSuite.App.Data.Models;

namespace FinSuite.App.Services;

/// <summary>
/// Služba pro export faktur do PDF a XML formátů.
/// </summary>
public interface IInvoiceExportService
{
    /// <summary>
    /// Returns the whole PDF as an in-memory byte array and leaves saving or sending to the caller;
    /// whether a QR code is added depends on which method is called, not on a field.
    /// </summary>
    Task<byte[]> ExportToPdfAsync(InvoiceExportData invoice);

    /// <summary>
    /// Generuje PDF fakturu s QR kódem SPD (Short Payment Descriptor).
    /// SPD je standardní formát QR kódu používaný v České republice pro platby.
    /// </summary>
    Task<byte[]> ExportToPdfWithQrAsync(InvoiceExportData invoice);
    /// <summary>
    /// Produces ISDOC XML as bytes from the record it is given.
    /// </summary>
    Task<byte[]> ExportToIsdocXmlAsync(InvoiceExportData invoice);
    /// <summary>
    /// Receives no InvoiceExportData, so the invoice it exports must come from state the
    /// implementation holds; it returns no content.
    /// </summary>
    Task ExportCurrentInvoiceToIsdocAsync(string filePath);
}

/// <summary>
/// DTO pro export faktury.
/// </summary>
public record InvoiceExportData(
    // Základní informace
    string Number,
    DateTime IssuedDate,
    DateTime DueDate,
    DateTime? TaxableSupplyDate,

    // Firma (dodavatel)
    string CompanyName,
    string CompanyIco,
    string? CompanyDic,
    string CompanyStreet,
    string CompanyCity,
    string CompanyZip,

    // Klient (odběratel)
    string ClientName,
    string? ClientIco,
    string? ClientDic,
    string? ClientStreet,
    string? ClientCity,
    string? ClientZip,
    string? ClientEmail,

    // Položky
    List<InvoiceItemExport> Items,

    // Součty
    decimal TotalWithoutVat,
    decimal TotalVat,
    decimal TotalWithVat,

    // Platební údaje
    string BankAccount,
    string VariableSymbol,
    PaymentMethod PaymentMethod,

    // Flags
    bool IsVatPayer,
    bool IsCorrectiveInvoice
);

/// <summary>
/// DTO pro položku faktury.
/// </summary>
public record InvoiceItemExport(
    string Description,
    decimal Quantity,
    string Unit,
    decimal UnitPrice,
    int VatRate,
    decimal Total
);
