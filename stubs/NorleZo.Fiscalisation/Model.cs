// Stand-in for the maker's fiscalisation library, which can't be had: the models of documents, fiscal
// responses, audit log entries and receipts.
using NorleZo.Common.Validation;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Model.Document;

namespace NorleZo.Fiscalisation.Model
{
    public class FiscalResponse
    {
        public Guid DocumentGuid { get; set; }
        public int FiscalDocumentNr { get; set; }
        public DateTimeOffset FiscalTime { get; set; }
        public string? Signature { get; set; }
        public List<DocumentValidationError> ValidationErrors { get; set; } = new List<DocumentValidationError>();
        public bool HasErrors => ValidationErrors.Count > 0;
        public bool Cancelled { get; set; }
        public int ReprintCount { get; set; }
    }

    public class User
    {
        public string? Id { get; set; }
        public string? Caption { get; set; }
    }

    public enum ReprintType
    {
        Copy
    }

    public enum PaperState
    {
        Ok
    }
}

namespace NorleZo.Fiscalisation.Model.Document
{
    public enum DocumentType
    {
        NullReceipt,
        Receipt
    }

    public enum DocumentLevel
    {
        Header,
        Position,
        Payment
    }

    public class Document
    {
        public Guid UniqueClientId { get; set; }
        public Guid DocumentGuid { get; set; }
        public string? DocumentId { get; set; }
        public DocumentType DocumentType { get; set; }
        public DateTimeOffset BookDate { get; set; }
        public User? User { get; set; }
        public List<Position> Positions { get; set; } = new List<Position>();
        public List<Payment> Payments { get; set; } = new List<Payment>();
    }

    public class Position
    {
        public string? Caption { get; set; }
        public decimal Quantity { get; set; }
        public decimal GrossValue { get; set; }
    }

    public class Payment
    {
        public string? Caption { get; set; }
        public decimal Amount { get; set; }
    }

    public record DocumentValidationError(ErrorLevel ErrorLevel, DocumentLevel DocumentLevel, string Text, string Source) : ValidationError(ErrorLevel, Text, Source);

    /// <summary>
    /// A document with its response; two are equal when their document guid is.
    /// </summary>
    public class StoredDocument
    {
        public Document Document { get; set; } = new Document();
        public FiscalResponse? FiscalResponse { get; set; }

        public override bool Equals(object? obj) => obj is StoredDocument other && other.Document.DocumentGuid == Document.DocumentGuid;
        public override int GetHashCode() => Document.DocumentGuid.GetHashCode();
    }

    public record StoredDocumentFull(Document Document, FiscalResponse? FiscalResponse, FiscalClient FiscalClient);
}

namespace NorleZo.Fiscalisation.Model.AuditLog
{
    public class AuditLogEntry
    {
        public Guid UniqueClientId { get; set; }
        public DateTime Time { get; set; }
        public User? User { get; set; }
        public string? Text { get; set; }
        public string? Signature { get; set; }
    }
}

namespace NorleZo.Fiscalisation.Model.Receipts
{
    public class ReceiptMetaData
    {
        public Guid? DocumentGuid { get; set; }
        public string? FileName { get; set; }
    }
}

namespace NorleZo.Fiscalisation.Model.ClientStatus
{
    /// <summary>
    /// Receives the clients' status; nothing calls a member of it.
    /// </summary>
    public interface IClientStatusReporter
    {
    }

    public class ClientStatusReporter : IClientStatusReporter
    {
    }
}
