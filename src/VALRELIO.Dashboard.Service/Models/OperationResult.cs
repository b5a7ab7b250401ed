namespace VALRELIO.Dashboard.Service.Models;

/// <summary>Outcome of a service action: success flag plus a message.</summary>
public sealed record OperationResult(bool Success, string Message);
