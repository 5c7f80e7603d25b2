/*
 * Builds a service inventory from PowerShell CIM queries and runs per-service tools through
 * sc.exe, PowerShell and Explorer. ScanAsync turns each service into a Finding whose Path holds
 * the service name encoded by Encode. RunAsync later reads that Path back with Decode, applies the
 * protected-name guard, and dispatches to a helper by tool id. Start-mode changes share one backup
 * file per service under the data directory: Configure writes it only before the first change, and
 * RestoreStart consumes it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceForgeUltimate;

public sealed class ProductAdapter : IProductAdapter
{
    /// <summary>
    /// Names are compared case-insensitively, so "rpcss" also matches. ScanAsync tags these
    /// services, and RunAsync refuses every state-changing tool on them except start.
    /// </summary>
    static readonly HashSet<string> Protected = new(System.StringComparer.OrdinalIgnoreCase)
    { "RpcSs","DcomLaunch","Power","PlugPlay","EventLog","Winmgmt","Schedule","ProfSvc","LSM","SamSs","CryptSvc","BFE","mpssvc" };
    public string Product=>"ServiceForge Ultimate"; public string Brand=>"SERVICEFORGE"; public string Tagline=>"Windows service state, accounts, start modes, processes, failures and guarded recovery controls"; public string InventoryTitle=>"SERVICE CONTROL & RECOVERY";

    /// <summary>
    /// A new array is built on each access. The ids here must match the switch cases in RunAsync,
    /// or the tool falls through to "Unknown tool.".
    /// </summary>
    public IReadOnlyList<ToolSpec> Tools=>new[]{
        new ToolSpec("query-config","Query selected configuration","Reads service configuration, dependencies, security descriptor, and failure recovery using sc.exe."),
        new ToolSpec("export-config","Export selected configuration","Writes the selected service's query evidence to the ServiceForge data folder."),
        new ToolSpec("query-triggers","Query service triggers","Reads trigger-start configuration, required privileges, SID type and preferred NUMA node where supported."),
        new ToolSpec("process-evidence","Inspect service binary","Reports the selected service binary path, SHA-256 and Authenticode status when Windows exposes an existing file."),
        new ToolSpec("failure-events","Export selected failure events","Writes recent Service Control Manager events that mention the selected service."),
        new ToolSpec("start","Start selected service","Requests a normal start for the selected service.",true,true),
        new ToolSpec("stop","Stop selected service","Requests a normal stop. ServiceForge blocks a protected core-service list.",true,true),
        new ToolSpec("restart","Restart selected service","Stops and starts the selected non-protected service with timeout checks.",true,true),
        new ToolSpec("pause","Pause selected service","Requests pause only for a selected non-protected service that accepts pause control.",true,true),
        new ToolSpec("continue","Continue selected service","Requests continue only for a selected non-protected paused service.",true,true),
        new ToolSpec("automatic","Set Automatic start","Backs up the original start mode, then changes the selected service to Automatic.",true,true),
        new ToolSpec("delayed","Set Automatic (Delayed Start)","Backs up the original start mode, then changes the selected service to delayed automatic.",true,true),
        new ToolSpec("manual","Set Manual start","Backs up the original start mode, then changes the selected service to demand/manual.",true,true),
        new ToolSpec("disable","Disable selected service","Backs up the original start mode, then disables the selected service. Protected services are blocked.",true,true),
        new ToolSpec("restore-start-mode","Restore original start mode","Restores the selected service start mode recorded before ServiceForge first changed it.",true,true),
        new ToolSpec("recovery","Configure restart recovery","Configures two restart attempts after failure, then no action, with a one-day reset window.",true,true),
        new ToolSpec("open-binary","Open service binary folder","Opens Explorer at the selected service executable when its local path can be resolved."),
        new ToolSpec("open-services","Open Services console","Opens the official Windows Services management console.")
    };

    public async Task<ScanSnapshot> ScanAsync(ForgeSettings settings, CancellationToken ct=default)
    {
        var snap=new ScanSnapshot();
        // Parse accepts both an array and a single object, so a machine that returns exactly one
        // service still yields one item.
        try{string json=await Command.Ps("Get-CimInstance Win32_Service|Select-Object Name,DisplayName,State,Status,StartMode,StartName,PathName,ProcessId,ExitCode,ServiceSpecificExitCode,Description,DesktopInteract|ConvertTo-Json -Compress",ct);
            foreach(var item in Parse(json))
            { ct.ThrowIfCancellationRequested(); string name=S(item,"Name","Unknown"),state=S(item,"State","Unknown"),mode=S(item,"StartMode","Unknown"); int pid=I(item,"ProcessId"),exit=I(item,"ExitCode"); bool core=Protected.Contains(name); string risk=exit!=0?"Review":core?"Info":"Normal",status=exit!=0?"Exit code "+exit:state;
                // A pid of 0 skips the lookup. A process that has exited or cannot be opened
                // leaves memory empty instead of failing the scan. Example: a working set of
                // 52428800 bytes shows as "50.0 MB".
                string memory=""; if(pid>0) try{using var p=Process.GetProcessById(pid);memory=$" • {p.WorkingSet64/1048576.0:0.0} MB";}catch{}
                snap.Findings.Add(new Finding("Services",S(item,"DisplayName",name),core?status+" • Protected":status,$"{mode} • PID {pid}{memory}","Account: "+S(item,"StartName","Unknown")+" • "+S(item,"Description","No description"),Encode(name),risk));}
            // Gathers up to 100 System-log events from the last 7 days with the listed Service
            // Control Manager failure ids. They are not tied to a particular service here.
            var eventsJson=await Command.Ps("Get-WinEvent -FilterHashtable @{LogName='System';Id=7000,7001,7009,7011,7022,7023,7024,7031,7034;StartTime=(Get-Date).AddDays(-7)} -MaxEvents 100|Select-Object TimeCreated,Id,LevelDisplayName,ProviderName,Message|ConvertTo-Json -Compress",ct);
            foreach(var ev in Parse(eventsJson))
                snap.Findings.Add(new Finding("Recent failures",$"Event {I(ev,"Id")}","Service event",S(ev,"TimeCreated","Unknown time"),OneLine(S(ev,"Message","No message")),"System event log","Review"));
            snap.Findings.Add(new Finding("Protection","Protected core-service guard","Enabled",Protected.Count.ToString(),"ServiceForge refuses Stop, Restart, or Disable for its explicit core Windows service list.",string.Join(", ",Protected.Order()),"Normal"));
        }catch(System.Exception ex){snap.Error=ex.Message;}
        return snap;
    }

    public async Task<ToolResult> RunAsync(string toolId,Finding? target,ForgeSettings settings,CancellationToken ct=default)
    {
        try{
            // A missing target, or a Path without the SERVICE:: prefix, decodes to "", which the
            // next checks reject.
            string name=Decode(target?.Path);
            // Handled before the name check because the Services console needs no selected
            // service.
            if(toolId=="open-services") return OpenServices();
            if(string.IsNullOrWhiteSpace(name))return new(false,"Select a service finding first.","");
            // The "or" chain is one pattern applied to toolId. Read-only tools, start and
            // open-binary therefore still run on protected services.
            if(Protected.Contains(name)&&toolId is "stop" or "restart" or "delayed" or "disable"or "pause"or "continue"or "recovery"or "automatic"or "manual"or "restore-start-mode")return new(false,$"ServiceForge blocked {toolId} for protected core service {name}.","");
            // For "recovery", reset is 86400 seconds, which is one day. The actions are a restart
            // after 60000 ms, a second restart after 60000 ms, then an empty action with delay 0.
            return toolId switch{"query-config"=>await Query(name,ct),"export-config"=>await Export(name,ct),"query-triggers"=>await QueryExtended(name,ct),"process-evidence"=>await ProcessEvidence(name,ct),"failure-events"=>await FailureEvents(name,ct),"start"=>await Sc("start",name,"",ct),"stop"=>await Sc("stop",name,"",ct),"restart"=>await Restart(name,ct),"pause"=>await Sc("pause",name,"",ct),"continue"=>await Sc("continue",name,"",ct),"automatic"=>await Configure(name,"auto",ct),"delayed"=>await Configure(name,"delayed-auto",ct),"manual"=>await Configure(name,"demand",ct),"disable"=>await Configure(name,"disabled",ct),"restore-start-mode"=>await RestoreStart(name,ct),"recovery"=>await Sc("failure",name,"reset= 86400 actions= restart/60000/restart/60000/\"\"/0",ct),"open-binary"=>await OpenBinary(name,ct),_=>new(false,"Unknown tool.","")};
        }catch(System.Exception ex){return new(false,ex.Message,"");}
    }

    /// <summary>
    /// The four sc queries run one after another. Each output is labelled with its verb, and
    /// Success is true only if all four succeed.
    /// </summary>
    static async Task<ToolResult> Query(string service,CancellationToken ct){var output=new List<string>();bool ok=true;foreach(var part in new[]{"qc","qfailure","enumdepend","sdshow"}){var r=await Sc(part,service,"",ct);output.Add("["+part+"]\r\n"+r.Output);ok&=r.Success;}return new(ok,ok?"Service configuration queried.":"Some service configuration queries failed.",string.Join("\r\n",output));}
    /// <summary>
    /// The output is written even when some queries failed. The timestamped name keeps earlier
    /// exports, for example "Spooler-20240101-120000.txt" built from Safe(service).
    /// </summary>
    static async Task<ToolResult> Export(string service,CancellationToken ct){var result=await Query(service,ct);Directory.CreateDirectory(Exports);string file=Path.Combine(Exports,Safe(service)+"-"+System.DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt");await File.WriteAllTextAsync(file,result.Output,ct);return new(result.Success,result.Success?"Service configuration exported.":"Exported partial configuration with query failures.",file+System.Environment.NewLine+result.Output);}
    /// <summary>
    /// The four extended queries are all collected, but the returned Success is true whatever each
    /// sc call reported.
    /// </summary>
    static async Task<ToolResult> QueryExtended(string service,CancellationToken ct){var output=new List<string>();foreach(var part in new[]{"qtriggerinfo","qprivs","qsidtype","qpreferrednode"}){var r=await Sc(part,service,"",ct);output.Add("["+part+"]\r\n"+r.Output);}return new(true,"Extended service configuration queried.",string.Join("\r\n",output));}
    /// <summary>
    /// Single quotes are doubled so the name stays inside the PowerShell single-quoted literal. The
    /// path is the quoted prefix if there is one, otherwise a leading token ending in .exe.
    /// Example: "\"C:\Program Files\X\x.exe\" -k" resolves to C:\Program Files\X\x.exe. Hash and
    /// signature are read only when that path exists.
    /// </summary>
    static async Task<ToolResult> ProcessEvidence(string service,CancellationToken ct){string escaped=service.Replace("'","''");string script="$s=Get-CimInstance Win32_Service|Where-Object Name -eq '"+escaped+"';$raw=$s.PathName;$p=if($raw -match '^\\s*\"([^\"]+)\"'){$matches[1]}elseif($raw -match '^\\s*([^ ]+\\.exe)'){$matches[1]}else{$null};if($p -and (Test-Path $p)){$h=Get-FileHash -Algorithm SHA256 -LiteralPath $p;$a=Get-AuthenticodeSignature -LiteralPath $p;[pscustomobject]@{Service=$s.Name;Account=$s.StartName;RawPath=$raw;File=$p;SHA256=$h.Hash;Signature=$a.Status;Signer=$a.SignerCertificate.Subject}|Format-List}else{[pscustomobject]@{Service=$s.Name;Account=$s.StartName;RawPath=$raw;File='Not directly resolvable'}|Format-List}";var output=await Command.Ps(script,ct);return string.IsNullOrWhiteSpace(output)?new(false,"Windows returned no service binary evidence.",""):new(true,"Service binary evidence collected.",output.Trim());}
    /// <summary>
    /// Matches up to 1000 Service Control Manager events from 30 days by finding the service name
    /// as literal text in the message. The file is written even when nothing matched, and the
    /// returned Output is the file path.
    /// </summary>
    static async Task<ToolResult> FailureEvents(string service,CancellationToken ct){string escaped=service.Replace("'","''");string output=await Command.Ps("Get-WinEvent -FilterHashtable @{LogName='System';ProviderName='Service Control Manager';StartTime=(Get-Date).AddDays(-30)} -MaxEvents 1000|Where-Object Message -match ([regex]::Escape('"+escaped+"'))|Select TimeCreated,Id,LevelDisplayName,Message|Format-List",ct);Directory.CreateDirectory(Exports);string file=Path.Combine(Exports,Safe(service)+"-failures-"+System.DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt");await File.WriteAllTextAsync(file,output,ct);return new(true,string.IsNullOrWhiteSpace(output)?"No matching readable failure events were found.":"Service failure events exported.",file);}
    static async Task<ToolResult> Configure(string service,string mode,CancellationToken ct)
    {
        Directory.CreateDirectory(StartBackups);
        string backup=Path.Combine(StartBackups,Safe(service)+".txt");
        // The backup is written only when none exists, so repeated changes keep the start type
        // seen before the first change. From sc qc output such as "START_TYPE : 3 DEMAND_START",
        // the text after the first colon is split and only the first token "3" is stored. If no
        // value is found, nothing is changed.
        if(!File.Exists(backup)){var query=await Sc("qc",service,"",ct);var line=query.Output.Split('\n').FirstOrDefault(x=>x.Contains("START_TYPE",System.StringComparison.OrdinalIgnoreCase));var value=line?.Split(':',2).Last().Trim().Split(' ',System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();if(string.IsNullOrWhiteSpace(value))return new(false,"Could not back up the original service start mode; no change was made.",query.Output);await File.WriteAllTextAsync(backup,value,ct);}
        // Reached only after a backup exists, either written now or kept from an earlier change.
        return await Sc("config",service,"start= "+mode,ct);
    }
    /// <summary>
    /// Only codes 2, 3 and 4 map back to sc modes. Any other stored value, such as 0 or 1, is
    /// refused. A delayed-auto service is stored as 2 and so comes back as "auto". The backup is
    /// deleted only after sc succeeds, so a failed restore can be retried.
    /// </summary>
    static async Task<ToolResult> RestoreStart(string service,CancellationToken ct){string backup=Path.Combine(StartBackups,Safe(service)+".txt");if(!File.Exists(backup))return new(false,"No original ServiceForge start-mode backup exists for this service.","");string original=(await File.ReadAllTextAsync(backup,ct)).Trim();string mode=original switch{"2"=>"auto","3"=>"demand","4"=>"disabled",_=>""};if(mode=="")return new(false,"The saved start mode is not supported for automatic restoration: "+original,"");var result=await Sc("config",service,"start= "+mode,ct);if(result.Success)File.Delete(backup);return result;}
    /// <summary>
    /// Uses the same path extraction as ProcessEvidence. An empty result fails File.Exists, so
    /// Explorer is opened only for an existing file.
    /// </summary>
    static async Task<ToolResult> OpenBinary(string service,CancellationToken ct){string escaped=service.Replace("'","''");string path=(await Command.Ps("$s=Get-CimInstance Win32_Service|Where Name -eq '"+escaped+"';$r=$s.PathName;if($r -match '^\\s*\"([^\"]+)\"'){$matches[1]}elseif($r -match '^\\s*([^ ]+\\.exe)'){$matches[1]}",ct)).Trim();if(!File.Exists(path))return new(false,"The service executable path could not be resolved to a local file.","");Process.Start(new ProcessStartInfo("explorer.exe","/select,\""+path+"\""){UseShellExecute=true});return new(true,"Service binary selected in Explorer.","");}
    /// <summary>
    /// A failed stop is returned without trying to start. The status is polled up to 20 times at
    /// 500 ms intervals, about 10 seconds in all. Start is then requested whether or not STOPPED
    /// was seen.
    /// </summary>
    static async Task<ToolResult> Restart(string service,CancellationToken ct){var stop=await Sc("stop",service,"",ct);if(!stop.Success)return stop;for(int i=0;i<20;i++){ct.ThrowIfCancellationRequested();await Task.Delay(500,ct);if((await Sc("query",service,"",ct)).Output.Contains("STOPPED",System.StringComparison.OrdinalIgnoreCase))break;}return await Sc("start",service,"",ct);}
    /// <summary>
    /// The name is wrapped in double quotes. The extra arguments, such as "start= auto", follow it
    /// unchanged.
    /// </summary>
    static Task<ToolResult> Sc(string verb,string service,string extra,CancellationToken ct)=>Command.Run("sc.exe",$"{verb} \"{service}\" {extra}",ct);
    static ToolResult OpenServices(){Process.Start(new ProcessStartInfo("services.msc"){UseShellExecute=true});return new(true,"Services console opened.","");}
    static string Encode(string name)=>"SERVICE::"+System.Uri.EscapeDataString(name);
    /// <summary>
    /// Strips the 9-character "SERVICE::" prefix and unescapes the rest. Example:
    /// "SERVICE::My%20Svc" gives "My Svc". Anything without the prefix, or null, gives "".
    /// </summary>
    static string Decode(string? value)=>value?.StartsWith("SERVICE::")==true?System.Uri.UnescapeDataString(value[9..]):"";
    /// <summary>
    /// Keeps letters, digits, '-', '.' and '_' and replaces everything else with '_'. Example: "My
    /// Svc$1" becomes "My_Svc_1". Different names can therefore share one export or backup file.
    /// </summary>
    static string Safe(string value)=>string.Concat(value.Select(c=>char.IsLetterOrDigit(c)||c=='-'||c=='.'||c=='_'?c:'_'));
    static string Exports=>Path.Combine(SettingsStore.DataDirectory,"ServiceExports");
    static string StartBackups=>Path.Combine(SettingsStore.DataDirectory,"StartModeBackups");
    static string OneLine(string value)=>value.Replace('\r',' ').Replace('\n',' ').Trim();
    /// <summary>
    /// A missing property or a JSON null returns the fallback. Any other value, including numbers,
    /// is returned as its text.
    /// </summary>
    static string S(JsonElement e,string p,string f)=>e.TryGetProperty(p,out var v)&&v.ValueKind!=JsonValueKind.Null?v.ToString():f;
    /// <summary>
    /// Missing, null or non-integer values all become 0, which ScanAsync reads as no process and no
    /// exit code.
    /// </summary>
    static int I(JsonElement e,string p)=>e.TryGetProperty(p,out var v)&&int.TryParse(v.ToString(),out var i)?i:0;
    /// <summary>
    /// Clone copies each element out of the document so it stays usable after the JsonDocument is
    /// disposed when enumeration ends.
    /// </summary>
    static IEnumerable<JsonElement> Parse(string json){if(string.IsNullOrWhiteSpace(json))yield break;using var doc=JsonDocument.Parse(json);if(doc.RootElement.ValueKind==JsonValueKind.Array)foreach(var e in doc.RootElement.EnumerateArray())yield return e.Clone();else if(doc.RootElement.ValueKind==JsonValueKind.Object)yield return doc.RootElement.Clone();}
}
