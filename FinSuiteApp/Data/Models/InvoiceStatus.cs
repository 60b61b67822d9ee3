/*
 * Stored in invoices.status by member name, so the names must not change.
 */
namespace FinSuite.App.Data.Models;

public enum InvoiceStatus { Draft, Issued, Paid, Overdue, Cancelled }
