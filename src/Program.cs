/*
 * Builds one adapter with empty settings and dispatches on the first argument. Both scan and run
 * start a fresh scan, so a finding number given to run indexes the order of that scan.
 */
using System.Threading.Tasks;

namespace ServiceForgeUltimate;

/// <summary>
/// Console start: "scan" (the default) prints the findings numbered from 1, "tools" lists the tools,
/// and "run tool-id [n]" runs a tool on finding n of a new scan.
/// </summary>
static class Program
{
    static async Task<int> Main(string[] args)
    {
        IProductAdapter adapter=new ProductAdapter(); var settings=new ForgeSettings(); string verb=args.Length>0?args[0]:"scan";
        if(verb=="tools"){foreach(var t in adapter.Tools)System.Console.WriteLine($"{t.Id} - {t.Title}{(t.ChangesService?" [changes service]":"")}{(t.RequiresAdmin?" [requires admin]":"")}\n    {t.Description}");return 0;}
        // Any verb except scan, and run without a tool id, ends here with exit code 2. For
        // example, a lone "run" fails the args.Length check.
        if(verb!="scan"&&(verb!="run"||args.Length<2)){System.Console.Error.WriteLine("Usage: scan | tools | run <tool-id> [n]");return 2;}
        var snap=await adapter.ScanAsync(settings);
        if(verb=="run")
        { var target=args.Length>2&&int.TryParse(args[2],out int n)&&n>=1&&n<=snap.Findings.Count?snap.Findings[n-1]:null;
            var result=await adapter.RunAsync(args[1],target,settings);
            // The exit code is 0 when the tool succeeded and 1 when it did not.
            System.Console.WriteLine(result.Message); if(result.Output!="")System.Console.WriteLine(result.Output); return result.Success?0:1;}
        System.Console.WriteLine($"{adapter.Brand} - {adapter.Product}\n{adapter.Tagline}\n\n{adapter.InventoryTitle}");
        // The header is printed before the error check, so a failed scan still shows it before
        // exiting with 1.
        if(snap.Error!=null){System.Console.Error.WriteLine("Scan failed: "+snap.Error);return 1;}
        // Numbering starts at 1 through ++i, matching the n-1 index that run uses.
        int i=0; foreach(var f in snap.Findings)System.Console.WriteLine($"\n{++i}. [{f.Category}] {f.Title} - {f.Status} ({f.Risk})\n    {f.Detail}\n    {f.Evidence}\n    {f.Path}");
        return 0;
    }
}
