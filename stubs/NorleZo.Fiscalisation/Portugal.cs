// Stand-in for the maker's fiscalisation library, which can't be had: Portugal's module
// implementation, with its SAF-T (PT) style audit file export and validation.
using System.IO.Compression;
using System.Xml.Linq;
using NorleZo.Common.Validation;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Storage;

namespace NorleZo.Fiscalisation.Implementation.Portugal
{
    public class TrustedFiscalModulePortugal : TrustedFiscalModuleBase
    {
        public TrustedFiscalModulePortugal(FiscalClient fiscalClient, FiscalStorageProvider fiscalStorageProvider, PrinterDevice printer)
            : base(fiscalClient, fiscalStorageProvider, printer)
        {
        }

        /// <summary>
        /// Portugal's time zone, in which documents are dated; the same on every platform.
        /// </summary>
        public static TimeZoneInfo GetTimeZoneInfoForPlatform(bool useLocalTimeZone) => TimeZoneInfo.FindSystemTimeZoneById("Europe/Lisbon");

        /// <summary>
        /// Writes a zip holding one audit file with an invoice for each document booked from fromDate
        /// to tillDate in Portugal's time; the stream stays open.
        /// </summary>
        public void ExportSaft(Stream stream, string userId, DateTime fromDate, DateTime tillDate, bool isDaily, bool isTestExport)
        {
            var timeZone = GetTimeZoneInfoForPlatform(false);
            var commercialCode = FiscalClient.CompanyIdentification.FirstOrDefault(c => c.Type == CompanyIdentification.IdentificationType.CommercialCode)?.Identification ?? "";
            var invoices = FiscalStorageProvider.DocumentStorageProvider.Documents
                .Select(d => (Stored: d, Booked: TimeZoneInfo.ConvertTime(d.Document.BookDate, timeZone).DateTime))
                .Where(d => d.Booked >= fromDate && d.Booked <= tillDate)
                .Select(d => new XElement("Invoice",
                    new XElement("InvoiceNo", d.Stored.FiscalResponse!.FiscalDocumentNr),
                    new XElement("Hash", d.Stored.FiscalResponse.Signature),
                    new XElement("InvoiceDate", d.Booked.ToString("yyyy-MM-dd")),
                    new XElement("SystemEntryDate", TimeZoneInfo.ConvertTime(d.Stored.FiscalResponse.FiscalTime, timeZone).ToString("yyyy-MM-ddTHH:mm:ss")),
                    d.Stored.Document.Positions.Select((p, i) => new XElement("Line",
                        new XElement("LineNumber", i + 1),
                        new XElement("ProductDescription", p.Caption),
                        new XElement("Quantity", p.Quantity),
                        new XElement("CreditAmount", p.GrossValue))),
                    new XElement("DocumentTotals", new XElement("GrossTotal", d.Stored.Document.Positions.Sum(p => p.GrossValue)))))
                .ToList();
            var auditFile = new XDocument(new XElement("AuditFile",
                new XElement("Header",
                    new XElement("AuditFileVersion", "1.04_01"),
                    new XElement("CompanyID", commercialCode),
                    new XElement("TaxRegistrationNumber", commercialCode),
                    new XElement("StartDate", fromDate.ToString("yyyy-MM-dd")),
                    new XElement("EndDate", tillDate.ToString("yyyy-MM-dd")),
                    new XElement("DateCreated", TimeZoneInfo.ConvertTime(DateTimeOffset.Now, timeZone).ToString("yyyy-MM-dd")),
                    new XElement("UserID", userId),
                    new XElement("Daily", isDaily)),
                new XElement("SourceDocuments", new XElement("SalesInvoices",
                    new XElement("NumberOfEntries", invoices.Count),
                    new XElement("TotalCredit", invoices.Sum(i => (decimal)i.Element("DocumentTotals")!.Element("GrossTotal")!)),
                    invoices))));
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create, true);
            using var entry = archive.CreateEntry($"SAFT_{commercialCode}.xml").Open();
            auditFile.Save(entry);
        }
    }
}

namespace NorleZo.Fiscalisation.Implementation.Portugal.Saft
{
    public static class PortugalSaftValidator
    {
        /// <summary>
        /// One error for each broken rule of a zipped audit file: not a zip or no XML in it, entry
        /// count, totals, line sums, dates outside the period, missing hash.
        /// </summary>
        public static List<ValidationError> ValidateAuditFile(Stream zipStream, TimeZoneInfo timeZoneInfo, FiscalClient? fiscalClient)
        {
            var errors = new List<ValidationError>();
            void Check(bool valid, string text)
            {
                if (!valid) errors.Add(new ValidationError(ErrorLevel.Error, text, "SAF-T"));
            }
            try
            {
                using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
                var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("The archive holds no XML audit file.");
                XElement auditFile;
                using (var xml = entry.Open()) auditFile = XElement.Load(xml);
                var header = auditFile.Element("Header")!;
                var salesInvoices = auditFile.Element("SourceDocuments")!.Element("SalesInvoices")!;
                var invoices = salesInvoices.Elements("Invoice").ToList();
                var startDate = (DateTime)header.Element("StartDate")!;
                var endDate = (DateTime)header.Element("EndDate")!;
                Check((int)salesInvoices.Element("NumberOfEntries")! == invoices.Count, "NumberOfEntries differs from the number of invoices.");
                Check((decimal)salesInvoices.Element("TotalCredit")! == invoices.Sum(i => (decimal)i.Element("DocumentTotals")!.Element("GrossTotal")!), "TotalCredit differs from the sum of the invoices' gross totals.");
                foreach (var invoice in invoices)
                {
                    var invoiceNo = (string?)invoice.Element("InvoiceNo");
                    var invoiceDate = (DateTime)invoice.Element("InvoiceDate")!;
                    Check((decimal)invoice.Element("DocumentTotals")!.Element("GrossTotal")! == invoice.Elements("Line").Sum(l => (decimal)l.Element("CreditAmount")!), $"Invoice {invoiceNo}: GrossTotal differs from the sum of its lines.");
                    Check(invoiceDate >= startDate && invoiceDate <= endDate, $"Invoice {invoiceNo}: InvoiceDate is outside the period.");
                    Check(!string.IsNullOrEmpty((string?)invoice.Element("Hash")), $"Invoice {invoiceNo}: Hash is missing.");
                }
            }
            catch (Exception ex)
            {
                errors.Add(new ValidationError(ErrorLevel.Error, $"Not a readable audit file: {ex.Message}", "SAF-T"));
            }
            return errors;
        }
    }
}
