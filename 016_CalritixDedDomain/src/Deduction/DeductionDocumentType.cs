/*
 * Case document kinds stored as a byte; a default zero names none.
 */
namespace Calritix.Ded.Domain.Deduction;

public enum DeductionDocumentType : byte
{
    IncomingDocument = 1,
    OutgoingDocument = 2,
    PaymentReceipt = 3
}
