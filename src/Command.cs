using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceForgeUltimate;

/// <summary>Runs the Windows tools with their output captured and no window.</summary>
public static class Command
{
    /// <summary>Success is exit code 0. Output is standard output, then standard error where there is any.</summary>
    public static async Task<ToolResult> Run(string file,string arguments,CancellationToken ct){var (code,output,error)=await Start(file,arguments,ct);return new(code==0,code==0?"Command completed.":$"Command failed with exit code {code}.",(output+(string.IsNullOrWhiteSpace(error)?"":System.Environment.NewLine+error)).Trim());}
    /// <summary>
    /// The script goes to PowerShell as UTF-16LE base64, so its quotes stay intact. Standard output
    /// is returned whatever the exit code; only a PowerShell that cannot be started throws.
    /// </summary>
    public static async Task<string> Ps(string script,CancellationToken ct)=>(await Start("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "+System.Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),ct)).Output;
    static async Task<(int Code,string Output,string Error)> Start(string file,string arguments,CancellationToken ct)
    {
        using var p=Process.Start(new ProcessStartInfo(file,arguments){RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true})!;
        var output=p.StandardOutput.ReadToEndAsync(ct);var error=p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        return (p.ExitCode,await output,await error);
    }
}
