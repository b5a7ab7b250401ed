/*
 * Immutable user-list row, with flags marking the current user and the last admin.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record DashboardUserListItem(
  long Id,
  string LoginName,
  string DisplayName,
  string Role,
  DateTime? UpdatedAt,
  bool IsCurrentUser,
  bool IsLastAdmin);
