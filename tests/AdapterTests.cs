/*
 * Exercises the adapter through IProductAdapter only. The constructor points the host state and
 * the XDG data folder at a new temporary folder. Because .NET reads LocalApplicationData from
 * XDG_DATA_HOME on Unix, and SettingsStore rereads it at each access, exports and backups land in
 * that folder. The variables are process-wide, so running the tests one at a time keeps them from
 * mixing.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace ServiceForgeUltimate;

/// <summary>
/// Each job through a new ProductAdapter as Program joins it, on the stubs/ stand-in (first on PATH),
/// with a state file and a data folder of each test's own. One class, so the tests run one at a time.
/// </summary>
public sealed class AdapterTests
{
    readonly IProductAdapter adapter=new ProductAdapter(); readonly ForgeSettings settings=new();
    public AdapterTests(){string dir=Directory.CreateTempSubdirectory("serviceforge-").FullName;System.Environment.SetEnvironmentVariable("SERVICEFORGE_HOST_STATE",Path.Combine(dir,"host.json"));System.Environment.SetEnvironmentVariable("XDG_DATA_HOME",dir);}
    /// <summary>
    /// Rescans on each call, so the finding reflects the latest state. Single throws unless exactly
    /// one finding has that SERVICE:: path.
    /// </summary>
    async Task<Finding> Service(string name)=>(await adapter.ScanAsync(settings)).Findings.Single(f=>f.Path=="SERVICE::"+name);
    Task<ToolResult> Run(string toolId,Finding? target)=>adapter.RunAsync(toolId,target,settings);

    [Fact]
    public async Task ScanListsServicesRecentFailuresAndTheGuard()
    {
        var snap=await adapter.ScanAsync(settings); Assert.Null(snap.Error);
        // RpcSs is expected to come first, with the protected status and the Info risk.
        var rpc=snap.Findings[0]; Assert.Equal(("Remote Procedure Call (RPC)","Running • Protected","Info","SERVICE::RpcSs"),(rpc.Title,rpc.Status,rpc.Risk,rpc.Path));
        Assert.StartsWith("Account: NT AUTHORITY\\NetworkService • ",rpc.Evidence);
        Assert.Matches(@"^Auto • PID [1-9]\d* • \d+\.\d MB$",snap.Findings[1].Detail); Assert.Equal(("Running","Normal"),(snap.Findings[1].Status,snap.Findings[1].Risk));
        Assert.Equal(("Exit code 1067","Manual • PID 0","Review"),(snap.Findings[2].Status,snap.Findings[2].Detail,snap.Findings[2].Risk));
        Assert.Equal(new[]{"Event 7034","Event 7000"},snap.Findings.Where(f=>f.Category=="Recent failures").Select(f=>f.Title));
        // The last finding is the Protection entry, with Detail "13" and a comma-separated list of
        // names in Path.
        var guard=snap.Findings[^1]; Assert.Equal(("Protection","13"),(guard.Category,guard.Detail)); Assert.Contains("RpcSs",guard.Path.Split(", "));
    }

    [Fact]
    public async Task ScanReportsAPowerShellThatCannotStart()
    {
        // With PATH emptied, powershell.exe cannot be found, so starting it throws. The adapter
        // must turn that into Error rather than let it escape. The finally block restores PATH for
        // the later tests.
        string path=System.Environment.GetEnvironmentVariable("PATH")!; System.Environment.SetEnvironmentVariable("PATH","/nonexistent");
        try{Assert.NotNull((await adapter.ScanAsync(settings)).Error);}finally{System.Environment.SetEnvironmentVariable("PATH",path);}
    }

    [Fact]
    public async Task QueriesLabelEachSection()
    {
        var spooler=await Service("Spooler"); var config=await Run("query-config",spooler);
        // The output uses CRLF line ends. Bracketed section labels are kept and "[SC]" status
        // lines are dropped, leaving the four sections in order.
        Assert.True(config.Success); Assert.Equal(new[]{"[qc]","[qfailure]","[enumdepend]","[sdshow]"},config.Output.Split("\r\n").Where(l=>l.StartsWith('[')&&!l.StartsWith("[SC]")));
        Assert.Contains("START_TYPE         : 2   AUTO_START",config.Output); Assert.Contains("SERVICE_NAME: Fax",config.Output);
        // The with expression copies the finding under a service name that does not exist, and the
        // query must then fail.
        Assert.False((await Run("query-config",spooler with{Path="SERVICE::Removed"})).Success);
        var triggers=await Run("query-triggers",spooler); Assert.True(triggers.Success); Assert.Contains("[qtriggerinfo]\r\n[SC] QueryServiceConfig2 SUCCESS",triggers.Output); Assert.Contains("NETWORK EVENT",triggers.Output); Assert.Contains("[qpreferrednode]",triggers.Output);
        var fax=await Run("query-triggers",await Service("Fax")); Assert.True(fax.Success); Assert.Contains("FAILED 1168",fax.Output);
    }

    [Fact]
    public async Task ExportConfigWritesTheQueryUnderTheDataFolder()
    {
        // The first output line is the written file's path, and the rest is its content.
        var result=await Run("export-config",await Service("Spooler")); string file=result.Output.Split(System.Environment.NewLine)[0];
        Assert.True(result.Success); Assert.StartsWith(Path.Combine(SettingsStore.DataDirectory,"ServiceExports","Spooler-"),file);
        // The content starts after the path and one newline. For example, a 40-character path with
        // "\n" starts the content at index 41.
        Assert.Equal(result.Output[(file.Length+System.Environment.NewLine.Length)..],File.ReadAllText(file)); Assert.Contains("BINARY_PATH_NAME",File.ReadAllText(file));
    }

    [Fact]
    public async Task ProcessEvidenceHashesTheBinaryThatOpenBinaryFinds()
    {
        var spooler=await Service("Spooler"); var evidence=await Run("process-evidence",spooler);
        // Takes the single line that begins with the name and a space, then splits only at the
        // first colon so a drive path keeps its own colon.
        string Field(string name)=>evidence.Output.Split('\n').Single(l=>l.StartsWith(name+" ")).Split(':',2)[1].Trim();
        // ToHexString gives uppercase hex, so the reported SHA256 must be uppercase too.
        Assert.True(evidence.Success); Assert.Equal(System.Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Field("File")))),Field("SHA256")); Assert.Equal("NotSigned",Field("Signature"));
        Assert.True((await Run("open-binary",spooler)).Success);
        Assert.False((await Run("open-binary",await Service("RpcSs"))).Success);
    }

    [Fact]
    public async Task FailureEventsExportsTheEventsThatNameTheService()
    {
        var found=await Run("failure-events",await Service("Spooler"));
        // The output is the path of the exported file, which must hold only events that name
        // Spooler.
        Assert.Equal("Service failure events exported.",found.Message); Assert.Contains("terminated unexpectedly.",File.ReadAllText(found.Output)); Assert.DoesNotContain("Fax",File.ReadAllText(found.Output));
        var none=await Run("failure-events",await Service("RpcSs"));
        // With no match, the file is still written and is empty.
        Assert.Equal(("No matching readable failure events were found.",""),(none.Message,File.ReadAllText(none.Output)));
    }

    [Fact]
    public async Task ControlsChangeTheServiceState()
    {
        var spooler=await Service("Spooler");
        foreach(var (tool,state) in new[]{("stop","Stopped"),("start","Running"),("pause","Paused"),("continue","Running")})
        {Assert.True((await Run(tool,spooler)).Success,tool); spooler=await Service("Spooler"); Assert.Equal(state,spooler.Status);}
        Assert.True((await Run("restart",spooler)).Success);
        // The second " • " field of Detail is "PID n", so a restart must change the process id.
        var after=await Service("Spooler"); Assert.Equal("Running",after.Status); Assert.NotEqual(spooler.Detail.Split(" • ")[1],after.Detail.Split(" • ")[1]);
        var stopped=await Run("pause",await Service("Fax")); Assert.False(stopped.Success); Assert.Contains("FAILED 1062",stopped.Output);
    }

    [Fact]
    public async Task StartModesAreBackedUpOnceAndRestored()
    {
        var fax=await Service("Fax"); string backup=Path.Combine(SettingsStore.DataDirectory,"StartModeBackups","Fax.txt");
        Assert.Equal("No original ServiceForge start-mode backup exists for this service.",(await Run("restore-start-mode",fax)).Message);
        foreach(var (tool,startType) in new[]{("automatic",@"2   AUTO_START\r?\n"),("delayed",@"2   AUTO_START  \(DELAYED\)"),("disable","4   DISABLED"),("manual","3   DEMAND_START")})
        {Assert.True((await Run(tool,fax)).Success,tool); Assert.Equal("3",File.ReadAllText(backup)); Assert.Matches("START_TYPE         : "+startType,(await Run("query-config",fax)).Output);}
        Assert.True((await Run("disable",fax)).Success); Assert.True((await Run("restore-start-mode",fax)).Success);
        // Restoring brings back demand start and deletes the backup.
        Assert.Contains("START_TYPE         : 3   DEMAND_START",(await Run("query-config",fax)).Output); Assert.False(File.Exists(backup));
    }

    [Fact]
    public async Task RecoveryRestartsTwiceWithADayReset()
    {
        var spooler=await Service("Spooler"); Assert.True((await Run("recovery",spooler)).Success);
        // 86400 seconds is one day. Two RESTART actions of 60000 ms must come directly before the
        // [enumdepend] label, so there are exactly two.
        Assert.Matches(@"RESET_PERIOD \(in seconds\) +: 86400\s+FAILURE_ACTIONS +: RESTART -- Delay = 60000 milliseconds\.\s+RESTART -- Delay = 60000 milliseconds\.\s+\[enumdepend\]",(await Run("query-config",spooler)).Output);
    }

    [Fact]
    public async Task RefusalsReachNoTool()
    {
        // open-services needs no finding.
        Assert.True((await Run("open-services",null)).Success);
        Assert.Equal("Select a service finding first.",(await Run("stop",null)).Message);
        var rpc=await Service("RpcSs"); Assert.Equal("ServiceForge blocked stop for protected core service RpcSs.",(await Run("stop",rpc)).Message);
        // Start is not blocked for the protected service, so the tool's own FAILED 1056 reaches
        // the output.
        Assert.Contains("FAILED 1056",(await Run("start",rpc)).Output);
        Assert.Equal("Unknown tool.",(await Run("uninstall",rpc)).Message);
    }
}
