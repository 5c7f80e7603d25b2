/*
 * Declares the contract between the console start and a product adapter. The adapter gives its
 * display names and its tools as ToolSpec records, fills a ScanSnapshot with Finding records, and
 * runs a tool by its id on an optional finding, returning a ToolResult.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceForgeUltimate;

/// <summary>What a product adapter offers the console start: its names, its tools, a scan and a tool run.</summary>
public interface IProductAdapter
{
    string Product{get;} string Brand{get;} string Tagline{get;} string InventoryTitle{get;}
    IReadOnlyList<ToolSpec> Tools{get;}
    Task<ScanSnapshot> ScanAsync(ForgeSettings settings,CancellationToken ct=default);
    /// <summary>
    /// The target is null when Program was given no usable finding number, so each tool must decide
    /// for itself whether it needs one.
    /// </summary>
    Task<ToolResult> RunAsync(string toolId,Finding? target,ForgeSettings settings,CancellationToken ct=default);
}

public sealed record ToolSpec(string Id,string Title,string Description,bool ChangesService=false,bool RequiresAdmin=false);
public sealed record Finding(string Category,string Title,string Status,string Detail,string Evidence,string Path,string Risk);
public sealed record ToolResult(bool Success,string Message,string Output);
public sealed class ScanSnapshot{public List<Finding> Findings{get;}=new();public string? Error{get;set;}}
public sealed class ForgeSettings{}
