namespace PublisherRecovery;
using System.Diagnostics;
using System.Text;
record RecoveryJob(string Source,string Pdf);
static class Recovery{
 internal static string Output(string root)=>Path.Combine(Path.GetFullPath(root),"Converted to PDF");
 /// <summary>
 /// The usual install folders first, then the folders on PATH; null when neither holds soffice.com or soffice.exe.
 /// </summary>
 internal static string? FindLibreOffice(){var installs=new[]{Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86}.Select(Environment.GetFolderPath).Where(f=>f.Length>0).Select(f=>Path.Combine(f,"LibreOffice","program"));var path=(Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator).Where(f=>f.Trim().Length>0);
  foreach(var folder in installs.Concat(path))foreach(var name in new[]{"soffice.com","soffice.exe"}){try{var file=Path.Combine(folder.Trim(),name);if(File.Exists(file))return Path.GetFullPath(file);}catch(ArgumentException){}}return null;}
 /// <summary>
 /// Output folders (new and old names) and "~$" lock files are left out; a folder that can't be read,
 /// the root included, is logged as FAILED and skipped.
 /// </summary>
 internal static List<RecoveryJob> Plan(string root,bool recursive,Action<string> log,CancellationToken token=default){var jobs=new List<RecoveryJob>();
  void Walk(string folder,string output){token.ThrowIfCancellationRequested();string[] files,folders;try{files=Directory.GetFiles(folder);folders=recursive?Directory.GetDirectories(folder):[];}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException||ex is ArgumentException){log($"FAILED {folder}: {ex.Message}");return;}
   foreach(var file in files.OrderBy(f=>f,StringComparer.OrdinalIgnoreCase))if(Path.GetExtension(file).Equals(".pub",StringComparison.OrdinalIgnoreCase)&&!Path.GetFileName(file).StartsWith("~$"))jobs.Add(new(file,Path.Combine(output,Path.ChangeExtension(Path.GetFileName(file),".pdf"))));
   foreach(var sub in folders.OrderBy(f=>f,StringComparer.OrdinalIgnoreCase)){var name=Path.GetFileName(sub);if(!name.Equals("Converted to PDF",StringComparison.OrdinalIgnoreCase)&&!name.Equals("Recovered PDFs",StringComparison.OrdinalIgnoreCase))Walk(sub,Path.Combine(output,name));}}
  Walk(root,Output(root));return jobs;}
 /// <summary>
 /// Converts each job in turn into a fresh temp folder, keeps only a real PDF (moved to the job's path, a
 /// receipt saved for review) and goes on past a failed file. The original is never changed.
 /// </summary>
 internal static async Task Run(List<RecoveryJob> jobs,string exe,Action<string> log,Action<int,string> progress,CancellationToken token,Func<string,string,string,CancellationToken,Task>? converter=null,string? receipts=null,Func<CancellationToken,Task>? authorizeConversions=null,Func<bool,Task>? finishAuthorization=null,Func<int,CancellationToken,Task>? batchPause=null){
  converter??=(input,output,profile,t)=>Convert(exe,input,output,profile,t);var profile=Path.Combine(Path.GetTempPath(),"Recovery-Profile-"+Guid.NewGuid().ToString("N"));int created=0,skipped=0,failed=0,done=0;
  try{foreach(var job in jobs){token.ThrowIfCancellationRequested();if(batchPause!=null)await batchPause(done,token);
    if(IsPdf(job.Pdf)){skipped++;log("SKIPPED "+job.Source);}
    else{if(authorizeConversions!=null)await authorizeConversions(token);var temp=Path.Combine(Path.GetTempPath(),"Recovery-Output-"+Guid.NewGuid().ToString("N"));bool success=false;
     try{Directory.CreateDirectory(temp);await converter(job.Source,temp,profile,token);var made=Path.Combine(temp,Path.ChangeExtension(Path.GetFileName(job.Source),".pdf"));if(!IsPdf(made))throw new IOException("LibreOffice did not make a valid PDF.");
      Directory.CreateDirectory(Path.GetDirectoryName(job.Pdf)!);File.Move(made,job.Pdf,true);FinishRecords.Save(new FinishRecord(job.Source,job.Pdf,FinishRecords.Hash(job.Source),FinishRecords.Hash(job.Pdf)),receipts);success=true;created++;log($"CREATED {job.Source} -> {job.Pdf}");}
     catch(Exception ex)when(ex is not OperationCanceledException){failed++;log($"FAILED {job.Source}: {ex.Message}");}
     finally{try{Directory.Delete(temp,true);}catch(IOException){}if(finishAuthorization!=null)await finishAuthorization(success);}}
    progress(++done,job.Source);}
   log($"DONE Created={created} Skipped={skipped} Failed={failed}");}
  finally{try{if(Directory.Exists(profile))Directory.Delete(profile,true);}catch(IOException){}}}
 static bool IsPdf(string path){if(!File.Exists(path))return false;var head=new byte[4];using var file=File.OpenRead(path);return file.Read(head,0,4)==4&&Encoding.ASCII.GetString(head)=="%PDF";}
 /// <summary>
 /// Runs LibreOffice with the run's own profile folder and ends it when the batch is cancelled.
 /// </summary>
 static async Task Convert(string exe,string input,string output,string profile,CancellationToken token){using var process=Process.Start(new ProcessStartInfo(exe,$"--headless --norestore \"-env:UserInstallation={new Uri(profile).AbsoluteUri}\" --convert-to pdf --outdir \"{output}\" \"{input}\""){UseShellExecute=false,CreateNoWindow=true});
  using(token.Register(()=>{try{process.Kill();}catch(InvalidOperationException){}}))await Task.Run(process.WaitForExit);token.ThrowIfCancellationRequested();}
}
static class FolderQueue{
 static readonly string Store=Path.Combine(RecoverySettings.Folder,"folder-queue.txt");
 internal static List<RecoveryJob> Plan(IEnumerable<string> roots,bool recursive,Action<string> log,CancellationToken token=default)=>roots.SelectMany(root=>Recovery.Plan(root,recursive,log,token)).ToList();
 /// <summary>
 /// Full paths, duplicates dropped; an empty entry or a folder inside another listed folder is refused.
 /// </summary>
 internal static List<string> Validate(IEnumerable<string> folders){var list=new List<string>();foreach(var folder in folders){if(string.IsNullOrWhiteSpace(folder))throw new ArgumentException("Browse to an input folder first.");var full=Path.GetFullPath(folder.Trim());if(full.Length>Path.GetPathRoot(full).Length)full=full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);if(!list.Contains(full,StringComparer.OrdinalIgnoreCase))list.Add(full);}
  foreach(var outer in list)foreach(var inner in list)if(inner.Length>outer.Length&&inner.StartsWith(outer.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException($"{inner} is inside {outer}. Keep only one of them in the list.");return list;}
 internal static void Save(IEnumerable<string> folders)=>RecoverySettings.Write(Store,string.Join(Environment.NewLine,folders));
 internal static List<string> Load()=>File.Exists(Store)?File.ReadAllLines(Store).Where(l=>l.Trim().Length>0).ToList():[];
}
/// <summary>
/// Validates on the first Ensure and again once ten minutes have passed, so a batch does not ask the
/// licence service for every file.
/// </summary>
sealed class AuthorizationLease(Func<CancellationToken,Task> validate,Func<DateTimeOffset>? clock=null){
 DateTimeOffset? validated;
 internal async Task Ensure(CancellationToken token){var now=(clock??(()=>DateTimeOffset.UtcNow))();if(validated!=null&&now-validated<TimeSpan.FromMinutes(10))return;await validate(token);validated=now;}
}
