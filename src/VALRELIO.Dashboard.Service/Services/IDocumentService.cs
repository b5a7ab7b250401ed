/*
 * Declares document access: one call returns document lists grouped under an int key, the other
 * returns one document for download, or null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VALRELIO.Dashboard.Service.Models;

namespace VALRELIO.Dashboard.Service.Services
{
    public interface IDocumentService
    {
        Task<System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.IReadOnlyList<StudentDocumentInfo>>> GetStudentDocumentsAsync(CancellationToken cancellationToken);

        Task<DocumentDownload?> GetDocumentForDownloadAsync(int documentId, CancellationToken cancellationToken);
    }
}
