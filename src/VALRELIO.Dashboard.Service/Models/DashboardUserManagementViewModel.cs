/*
 * Carries what the user-management page shows: the listed accounts, role names, school name,
 * minimum password length, whether login is optional, the account being edited and one message;
 * lists default to empty, never null.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;

namespace VALRELIO.Dashboard.Service.Models;

public sealed class DashboardUserManagementViewModel {
  public IReadOnlyList<DashboardUserListItem> Users { get; set; } = Array.Empty<DashboardUserListItem>();
  public IReadOnlyList<string> Roles { get; set; } = Array.Empty<string>();
  public string SchoolName { get; set; } = "";
  public int MinPasswordLength { get; set; }
  public bool LoginOptional { get; set; }
  public long? EditUserId { get; set; }
  public string? ErrorMessage { get; set; }
  public string? SuccessMessage { get; set; }
}
