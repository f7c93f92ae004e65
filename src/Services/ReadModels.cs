/*
 * Declares immutable row records and one mutable profile aggregate that carry directory and
 * licensing data. SkuRow derives its free seats, shortfall and status text from its seat buckets,
 * and PersonProfile gathers one person's details into collections that callers fill in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Razor.TagHelpers;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

public sealed record UserRow(string Id, string DisplayName, string UserPrincipalName, string Mail, bool Enabled, string JobTitle, string Department, string UserType);

public sealed record GroupRow(string Id, string DisplayName, string Description, string Mail, string Kind);

public sealed record SignInMethod(string Id, string Type, string Name, string Detail, string Collection, bool IsPassword);

/// <summary>
/// The sorted sets and dictionaries compare keys with CurrentCultureIgnoreCase, so names that
/// differ only in case merge into one entry and enumerate alphabetically. The collection properties
/// are get-only, but their contents stay mutable for callers to populate.
/// </summary>
public sealed class PersonProfile
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Upn { get; init; } = "";
    /// <summary>
    /// A plain Dictionary compares keys ordinally and case-sensitively, unlike the sorted
    /// collections below.
    /// </summary>
    public Dictionary<string, string> Account { get; } = new();
    public SortedSet<string> Licences { get; } = new(StringComparer.CurrentCultureIgnoreCase);
    public SortedDictionary<string, bool> Plans { get; } = new(StringComparer.CurrentCultureIgnoreCase);
    public SortedDictionary<string, bool> Groups { get; } = new(StringComparer.CurrentCultureIgnoreCase);
    public SortedSet<string> Roles { get; } = new(StringComparer.CurrentCultureIgnoreCase);
    public SortedSet<string> Methods { get; } = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// Problems is a List, so it keeps insertion order and duplicates.
    /// </summary>
    public List<string> Problems { get; } = new();
}

public sealed record MemberRow(string Id, string DisplayName, string UserPrincipalName, string Type);

/// <summary>One row from subscribedSkus, with a seat count that is actually worth reading — status from the warning and suspended buckets, "unlimited" from the sentinel Microsoft puts on free and trial plans.</summary>
public sealed record SkuRow(string SkuId, string Name, string PartNumber, int Enabled, int Warning, int Suspended, int Used)
{
    /// <summary>A seat count this high is the sentinel for an unlimited plan, not a real seat count.</summary>
    public bool Unlimited => Enabled >= 10000;
    /// <summary>
    /// Warning seats still count as available. With Enabled 10, Warning 2 and Used 15, the total 10
    /// + 2 - 15 is -3, which is clamped to 0.
    /// </summary>
    public int Free => Math.Max(0, Enabled + Warning - Used);
    /// <summary>
    /// This mirrors Free, so at most one of the two is nonzero. With the same numbers, 15 - 10 - 2
    /// gives a Short of 3.
    /// </summary>
    public int Short => Math.Max(0, Used - Enabled - Warning);
    /// <summary>
    /// The first match wins: shortfall, then grace period, then suspended (only when no seats are
    /// enabled), then unlimited. If none applies, the result is an empty string.
    /// </summary>
    public string Status => Short > 0 ? Tr.T("{0} assigned without a working licence", Short)
        : Warning > 0 ? Tr.T("{0} expired, in grace period", Warning)
        : Suspended > 0 && Enabled == 0 ? Tr.T("Suspended")
        : Unlimited ? Tr.T("Free / trial") : "";
}
