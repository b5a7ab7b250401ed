/*
 * Immutable metadata for one student document; CreatedAt may be null when no creation time is
 * known.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record StudentDocumentInfo(
    int DocumentId,
    string Title,
    string FileName,
    long FileSize,
    bool IsInternal,
    DateTime? CreatedAt);
