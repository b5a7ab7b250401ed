/*
 * Immutable records carry display data for a lists page (sections holding tables of string rows),
 * an occupancy page (totals beside a row list) and cancellation mailing (recipients and a send
 * outcome).
 */
using System;
using System.Collections.Generic;

namespace VALRELIO.Dashboard.Service.Models;

public sealed record ListsPageViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    IReadOnlyList<ListSectionViewModel> Sections);

public sealed record ListSectionViewModel(
    string Key,
    string Title,
    string Subtitle,
    IReadOnlyList<ListTableViewModel> Tables);

/// <summary>
/// Each row is a list of cell strings; Id defaults to empty when omitted.
/// </summary>
public sealed record ListTableViewModel(
    string Title,
    string Meta,
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    string Id = "");

public sealed record OccupancyPageViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    int OfferingCount,
    int OverbookedCount,
    int FullCount,
    int FreeCount,
    IReadOnlyList<OccupancyRowViewModel> Rows);

/// <summary>
/// HasValidEmail is stored as its own value and is not computed from Email here.
/// </summary>
public sealed record CancellationRecipientRow(
    int StudentId,
    string StudentName,
    string SchoolClass,
    string Email,
    bool HasValidEmail);

/// <summary>
/// Sent, Failed and Skipped are separate counts reported next to the overall Success flag.
/// </summary>
public sealed record CancellationSendResult(
    bool Success,
    string Message,
    int Sent,
    int Failed,
    int Skipped);
