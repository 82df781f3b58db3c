namespace PublisherRecovery;
using System.Diagnostics;
using System.Text.Json;
sealed class UpdateManifest{public string Version{get;set;}="";public string Notes{get;set;}="";public string DownloadUrl{get;set;}="";public string Sha256{get;set;}="";}
static class Updates{
 internal static readonly HttpClient Http=new(){Timeout=TimeSpan.FromMinutes(2)};
 /// <summary>
 /// The one place that reads the RECOVERY_SERVER setting: when set (such as http://127.0.0.1:8765), it
 /// replaces the scheme and host of a vendor URL; unset, the URL stays as the code names it.
 /// </summary>
 internal static string Server(string url){var server=Environment.GetEnvironmentVariable("RECOVERY_SERVER");return string.IsNullOrWhiteSpace(server)?url:server.TrimEnd('/')+new Uri(url).PathAndQuery;}
 internal static async Task<UpdateManifest> Check(string url){using var response=await Http.GetAsync(Server(url));response.EnsureSuccessStatusCode();return JsonSerializer.Deserialize<UpdateManifest>(await response.Content.ReadAsStringAsync(),new JsonSerializerOptions{PropertyNameCaseInsensitive=true})!;}
 internal static bool IsNewer(UpdateManifest manifest,string current)=>Version.Parse(manifest.Version)>Version.Parse(current);
 internal static async Task Download(UpdateManifest manifest,string path){using(var response=await Http.GetAsync(manifest.DownloadUrl,HttpCompletionOption.ResponseHeadersRead)){response.EnsureSuccessStatusCode();using var file=File.Create(path);await response.Content.CopyToAsync(file);}Verify(path,manifest);}
 /// <summary>
 /// A download whose SHA-256 differs from the manifest's is deleted.
 /// </summary>
 internal static void Verify(string path,UpdateManifest manifest){if(!FinishRecords.Hash(path).Equals((manifest.Sha256??"").Trim(),StringComparison.OrdinalIgnoreCase)){File.Delete(path);throw new IOException("The update download failed its SHA-256 check.");}}
}
/// <summary>
/// Installs a verified download over the running program: the download, started with --apply-update,
/// replaces the program once it has closed, and puts the previous file back unless the new one reports
/// its marker healthy in time.
/// </summary>
static class UpdateInstaller{
 internal static readonly string Store=Path.Combine(RecoverySettings.Folder,"Updates");
 internal static bool Owned(string path){var full=Path.GetFullPath(path);return new[]{Path.GetTempPath(),RecoverySettings.Folder}.Any(folder=>full.StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));}
 /// <summary>
 /// The program's dependency assemblies are copied beside the download, which can't start without them.
 /// </summary>
 internal static Task Start(string download,UpdateManifest manifest)=>Task.Run(()=>{Updates.Verify(download,manifest);string folder=Path.GetDirectoryName(Path.GetFullPath(download))!,own=Path.GetDirectoryName(Environment.ProcessPath)!;
  if(!string.Equals(folder,own,StringComparison.OrdinalIgnoreCase))foreach(var dll in Directory.GetFiles(own,"*.dll"))File.Copy(dll,Path.Combine(folder,Path.GetFileName(dll)),true);
  using var current=Process.GetCurrentProcess();Process.Start(new ProcessStartInfo(download,$"--apply-update \"{Environment.ProcessPath}\" {current.Id} {Guid.NewGuid():N}"){UseShellExecute=false})?.Dispose();});
 internal static void Apply(string[] args){string target=args[1],kept=target+".previous",healthy=Path.Combine(Store,args[3]);
  try{using var previous=Process.GetProcessById(int.Parse(args[2]));previous.WaitForExit();}catch(ArgumentException){}
  File.Copy(target,kept,true);File.Copy(Environment.ProcessPath,target,true);
  using var started=Process.Start(new ProcessStartInfo(target,$"--updated {args[3]} --smoke-health"){UseShellExecute=false})!;
  for(var until=DateTime.UtcNow.AddSeconds(30);!File.Exists(healthy)&&DateTime.UtcNow<until;)Thread.Sleep(250);
  if(File.Exists(healthy)){File.Delete(healthy);File.Delete(kept);return;}
  try{if(!started.HasExited){started.Kill();started.WaitForExit();}}catch(InvalidOperationException){}
  File.Copy(kept,target,true);File.Delete(kept);Process.Start(new ProcessStartInfo(target){UseShellExecute=false})?.Dispose();}
 internal static void Healthy(string marker){Directory.CreateDirectory(Store);File.WriteAllText(Path.Combine(Store,marker),"healthy");}
}
