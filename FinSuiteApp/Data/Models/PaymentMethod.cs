/*
 * Stored in invoices.payment_method by member name, so the names must not change.
 */
namespace FinSuite.App.Data.Models;

public enum PaymentMethod { BankTransfer, Cash, Card }
