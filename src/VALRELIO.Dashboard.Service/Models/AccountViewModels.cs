/*
 * Plain mutable models for a login form and a password-change page. The credential strings start
 * empty rather than null, while the return target and the messages stay nullable.
 */
using System.Security.Claims;

namespace VALRELIO.Dashboard.Service.Models;

public sealed class LoginViewModel {
  public string LoginName { get; set; } = "";
  public string Password { get; set; } = "";
  public string? ReturnUrl { get; set; }
  public string? ErrorMessage { get; set; }

  public bool LoginOptional { get; set; }
}

public sealed class ChangePasswordViewModel {
  public string? ErrorMessage { get; set; }
  public string? SuccessMessage { get; set; }
  public int MinPasswordLength { get; set; }
}
