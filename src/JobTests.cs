/*
 * Exercises the folder queue, settings, real conversion, licensing, updates and two dialogs
 * against files under root. Tests that change per-user state read it first and put it back in a
 * finally block or check it afterwards: the saved queue, the settings store, the licence key and
 * RECOVERY_SERVER. LicensingTests.Serve answers HTTP on loopback, and since Updates.Server reads
 * RECOVERY_SERVER, vendor URLs reach that listener. UpdateTests reuses it, then starts copies of
 * the running program as separate processes and polls their folders for the outcome.
 */
namespace PublisherRecovery;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using static FinishTests;
// The tests beside RecoveryTests and FinishTests, in FinishTests' style: each Run throws at the first
// failed check and calls passed once per group that succeeded. Async calls run through Task.Run, since
// the dialogs the tests create leave a Windows Forms synchronization context that nothing pumps.
static class QueueTests{
 /// <summary>
 /// The user's saved queue is read first so that the finally block below can restore it after the
 /// test overwrites it.
 /// </summary>
 internal static void Run(string root,Action<string> passed){var found=FolderQueue.Load();string[] queue=[Path.Combine(root,"Alice"),Path.Combine(root,"Bob")];
  // SequenceEqual also checks order, so Load must return the folders in the order they were saved.
  try{FolderQueue.Save(queue);Assert(FolderQueue.Load().SequenceEqual(queue),"Saved folder queue not loaded back");}finally{FolderQueue.Save(found);}
  // The empty second entry must raise ArgumentException. The Exception thrown when Validate passes
  // is not caught here, so it fails the test.
  try{FolderQueue.Validate([queue[0],""]);throw new Exception("Empty input folder accepted");}catch(ArgumentException){}
  passed("Folder queue survives restart and refuses an empty input folder");}
}
static class SettingsTests{
 /// <summary>
 /// Both files are empty and only their names differ. The settings store's current text, or null
 /// when it is absent, is kept so the finally block can restore it or delete the file.
 /// </summary>
 internal static void Run(string root,Action<string> passed){string other=Path.Combine(root,"soffice.bin"),office=Path.Combine(root,"soffice.com");File.WriteAllText(other,"");File.WriteAllText(office,"");var found=File.Exists(RecoverySettings.Store)?File.ReadAllText(RecoverySettings.Store):null;
  // Saving a path named soffice.bin must throw IOException before soffice.com is saved and read
  // back.
  try{try{RecoverySettings.Save(other);throw new Exception("Another program saved as LibreOffice");}catch(IOException){}RecoverySettings.Save(office);Assert(RecoverySettings.Load()==office,"LibreOffice setting not saved");}
  finally{if(found==null)File.Delete(RecoverySettings.Store);else RecoverySettings.Write(RecoverySettings.Store,found);}
  passed("Settings save only soffice.com or soffice.exe");}
}
static class ConversionTests{
 /// <summary>
 /// Without an installed LibreOffice the test only notes that it was skipped and still counts as
 /// passing, because passed is not called and nothing throws.
 /// </summary>
 internal static void Run(string root,Action<string> passed,Action<string> note){var exe=Recovery.FindLibreOffice();if(exe==null){note("Actual LibreOffice conversion not tested: LibreOffice is not installed.");return;}
  var folder=Path.Combine(root,"LibreOffice");Directory.CreateDirectory(folder);File.Copy(Path.Combine(AppContext.BaseDirectory,"TestData","reg-txt1.pub"),Path.Combine(folder,"reg-txt1.pub"));var log=new List<string>();
  // Receipts go under root, so the review records for this run stay out of the user's review
  // store.
  Task.Run(()=>Recovery.Run(FolderQueue.Plan([folder],true,log.Add),exe,log.Add,(_,_)=>{},default,receipts:Path.Combine(root,"libreoffice-receipts"))).GetAwaiter().GetResult();
  // The PDF is expected in the Output subfolder of the input folder, and its first bytes must read
  // %PDF. The failure message carries every log line joined by " | ".
  var pdf=Path.Combine(Recovery.Output(folder),"reg-txt1.pdf");Assert(File.Exists(pdf)&&File.ReadAllText(pdf).StartsWith("%PDF"),"LibreOffice conversion failed: "+string.Join(" | ",log));
  passed("LibreOffice converts a real Publisher file to PDF with "+exe);}
}
static class LicensingTests{
 /// <summary>
 /// The key saved before the test is kept so the check below can prove a refused activation wrote
 /// nothing.
 /// </summary>
 internal static void Run(string root,Action<string> passed){var saved=Licensing.LoadKey();
  using(Serve(403,"{\"ok\":false,\"message\":\"Refused by the test service\"}")){
   // With a 403, Ask throws IOException with the body's message. RequireValid throws IOException
   // even when no key is saved, because Validate refuses an empty key first. Trial wraps the
   // refusal in TrialLimitException.
   Refused<IOException>(()=>Licensing.Activate("TEST-KEY",default));Refused<IOException>(()=>Licensing.RequireValid(default));Refused<TrialLimitException>(()=>Licensing.Trial("trial-recover",default));}
  Assert(Licensing.LoadKey()==saved,"A refused key was saved");passed("Activation, licence and trial checks stop when the service refuses, and no key is saved");}
 /// <summary>
 /// The call succeeds only by throwing T. Any other exception escapes to the caller, and a call
 /// that completes throws the failure below.
 /// </summary>
 static void Refused<T>(Func<Task> call)where T:Exception{try{Task.Run(call).GetAwaiter().GetResult();}catch(T){return;}throw new Exception("A refused licence or trial request passed");}
 /// <summary>
 /// Answers every request on 127.0.0.1 with status and body, and points RECOVERY_SERVER at it until disposed.
 /// </summary>
 internal static IDisposable Serve(int status,string body){var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();var port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
  // Binding a probe listener to port 0 lets the system choose a free port, which is released for
  // the HttpListener. The old RECOVERY_SERVER value is kept for restoring.
  var listener=new HttpListener();listener.Prefixes.Add($"http://127.0.0.1:{port}/");listener.Start();var previous=Environment.GetEnvironmentVariable("RECOVERY_SERVER");Environment.SetEnvironmentVariable("RECOVERY_SERVER",$"http://127.0.0.1:{port}");
  // Every request, whatever its path or method, gets the same status and body until the listener
  // is closed.
  Task.Run(async()=>{while(listener.IsListening){var context=await listener.GetContextAsync();var data=Encoding.UTF8.GetBytes(body);context.Response.StatusCode=status;context.Response.OutputStream.Write(data,0,data.Length);context.Response.Close();}});
  // Disposing restores RECOVERY_SERVER before closing the listener, so later requests go back to
  // the URLs the code names.
  return new Served(()=>{Environment.SetEnvironmentVariable("RECOVERY_SERVER",previous);listener.Close();});}
 sealed class Served(Action dispose):IDisposable{public void Dispose()=>dispose();}
}
static class UpdateTests{
 internal static void Run(string root,Action<string> passed){
  // Version.Parse compares each part as a number, so 1.10.0 is newer than 1.9.0 (as text it would
  // sort lower), and equal versions are not newer.
  Assert(Updates.IsNewer(new(){Version="1.10.0"},"1.9.0")&&!Updates.IsNewer(new(){Version="1.1.5"},"1.1.5"),"Versions compared as text");
  var download=Path.Combine(root,"update.exe");
  // Serve answers the download URL with its fixed body, so Download must fail the SHA-256 check
  // with IOException. Reaching the throw inside the try means the mismatch was accepted.
  using(LicensingTests.Serve(200,"not the release")){try{Task.Run(()=>Updates.Download(new(){DownloadUrl=Updates.Server("https://mironix.com/update.exe"),Sha256=new string('0',64)},download)).GetAwaiter().GetResult();throw new Exception("Download with another SHA-256 accepted");}catch(IOException){}}
  Assert(!File.Exists(download),"Refused download kept");passed("Updates compare versions and refuse a download whose SHA-256 differs");
  // Two smoke installs run side by side, the second with a "fail-health" file, so it must roll back.
  var program=Environment.ProcessPath;var original=File.ReadAllBytes(program);byte[] updated=[..original,..Encoding.ASCII.GetBytes("update")];
  // Each smoke folder gets a copy of every file beside the running program, so the copy can start
  // on its own. The second folder also gets an empty fail-health file.
  string Smoke(string name,bool failHealth){var folder=Path.Combine(root,name);Directory.CreateDirectory(folder);foreach(var file in Directory.GetFiles(Path.GetDirectoryName(program)!))File.Copy(file,Path.Combine(folder,Path.GetFileName(file)));if(failHealth)File.WriteAllText(Path.Combine(folder,"fail-health"),"");
   // The download is the program's bytes with six bytes appended, and the JSON beside it holds
   // that file's real SHA-256.
   var update=Path.Combine(root,name+"-download","PublisherRecovery.exe");Directory.CreateDirectory(Path.GetDirectoryName(update)!);File.WriteAllBytes(update,updated);File.WriteAllText(update+".json",$"{{\"sha256\":\"{FinishRecords.Hash(update)}\"}}");
   // This waits only for the process started here, so the result is checked below by polling and
   // not at this point.
   using(var step=Process.Start(new ProcessStartInfo(Path.Combine(folder,Path.GetFileName(program)),$"--smoke-update \"{update}\" \"{update}.json\""){UseShellExecute=false})!)step.WaitForExit();return folder;}
  // A finished install leaves the expected bytes at the program's path and no .previous file,
  // because Apply deletes the kept copy after both success and rollback.
  string healthy=Smoke("smoke-healthy",false),failed=Smoke("smoke-failed",true);bool Installed(string folder,byte[] expected)=>File.ReadAllBytes(Path.Combine(folder,Path.GetFileName(program))).SequenceEqual(expected)&&!File.Exists(Path.Combine(folder,Path.GetFileName(program)+".previous"));
  // The check polls every half second for up to 120 seconds. The healthy folder must end with the
  // appended bytes, and the failed folder must end with the original bytes and a rollback-reopened
  // file.
  var until=DateTime.UtcNow.AddSeconds(120);while(!(Installed(healthy,updated)&&Installed(failed,original)&&File.Exists(Path.Combine(failed,"rollback-reopened")))){Assert(DateTime.UtcNow<until,"Smoke update did not install, or did not roll back when unhealthy");Thread.Sleep(500);}
  passed("Update installs over the program when healthy and puts the previous one back and reopens it when not");}
}
static class DialogTests{
 /// <summary>
 /// The run log holds one CREATED line and one FAILED line, so a dialog that lists more than FAILED
 /// lines fails the comparison.
 /// </summary>
 internal static void Run(string root,Action<string> passed){var logs=Path.Combine(root,"Logs");Directory.CreateDirectory(logs);File.WriteAllLines(Path.Combine(logs,"20260101-000000-run.log"),["CREATED a.pub -> a.pdf","FAILED b.pub: not converted"]);
  using(var dialog=new PublisherToPDF.FailedFilesDialog(logs))Assert(dialog.Failures.Items.Cast<string>().SequenceEqual(["FAILED b.pub: not converted"]),"Failed files dialog lists other lines");
  var parent=Path.Combine(root,"Employees");Directory.CreateDirectory(Path.Combine(parent,"Alice"));Directory.CreateDirectory(Path.Combine(parent,"Bob"));
  // Subfolders are sorted without regard to case, so index 1 is Bob. Checking it must make
  // Selected return only Bob's full path.
  using(var dialog=new EmployeeFoldersDialog(parent)){dialog.Folders.SetItemChecked(1,true);Assert(dialog.Selected.SequenceEqual([Path.Combine(parent,"Bob")]),"Checked employee folder not selected");}
  passed("Failed files dialog lists only FAILED lines; employee folders dialog selects the checked folders");}
}
