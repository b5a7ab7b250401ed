/*
 * Record pairing file bytes with a name and content type; its equality compares the byte array by
 * reference.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record DocumentDownload(
    string FileName,
    string ContentType,
    byte[] Content);
