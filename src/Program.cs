/*
 * Routes command-line arguments to one of several modes, checked in a fixed order: applying an
 * update, updater smoke checks, the self-test suite, a UI preview render, and otherwise the normal
 * recovery window. The first matching branch returns, so an earlier flag always wins over a later
 * one. The same file keeps the saved LibreOffice program path, which the settings dialog writes
 * through RecoverySettings. It also defines the settings and help dialogs, which the preview mode
 * renders to PNG files.
 */
using PublisherToPDF;

namespace PublisherRecovery {
 static class Program {
  /// <summary>
  /// Stays null unless "--updated" is followed by a value, and while null the --smoke-health branch
  /// cannot run.
  /// </summary>
  internal static string HealthMarker;
  [STAThread]
  static void Main(string[] args) {
   ApplicationConfiguration.Initialize();
   // Checked before everything else so an update-apply process never reaches any UI; the whole
   // argument array goes to Apply.
   if (args.Length!=0&&args[0]=="--apply-update") {UpdateInstaller.Apply(args);return;}
   // For example, "--updated X --smoke-health" sets the marker to X, and the next check then
   // consumes it.
   if (args.Length>=2&&args[0]=="--updated") HealthMarker=args[1];
   // Acts only when the executable is Owned and sits in a folder whose name starts with "smoke-".
   // A "fail-health" file beside it suppresses the Healthy call, which lets a test simulate an
   // update that never reports health; the method returns either way.
   if (args.Contains("--smoke-health")&&HealthMarker!=null&&UpdateInstaller.Owned(Environment.ProcessPath)&&(Path.GetFileName(Path.GetDirectoryName(Environment.ProcessPath))??"").StartsWith("smoke-")) {if (!File.Exists(Path.Combine(Path.GetDirectoryName(Environment.ProcessPath),"fail-health")))UpdateInstaller.Healthy(HealthMarker);return;}
   // Launched with no arguments inside a smoke- folder, the program writes a "rollback-reopened"
   // marker and exits instead of opening the window, so a test can detect the relaunch.
   if (args.Length==0&&UpdateInstaller.Owned(Environment.ProcessPath)&&(Path.GetFileName(Path.GetDirectoryName(Environment.ProcessPath))??"").StartsWith("smoke-"))  {File.WriteAllText(Path.Combine(Path.GetDirectoryName(Environment.ProcessPath),"rollback-reopened"),"ready");return;}
   // Needs exactly three arguments: the flag, a value passed as Start's first argument, and the
   // path of a manifest JSON file.
   if (args.Length==3&&args[0]=="--smoke-update") {
    // Refuses to run the update flow outside an isolated smoke- directory rather than touch a real
    // install.
    if (!UpdateInstaller.Owned(Environment.ProcessPath)||!(Path.GetFileName(Path.GetDirectoryName(Environment.ProcessPath))??"").StartsWith("smoke-")) throw new IOException("Smoke test requires an isolated update directory.");
    // Case-insensitive matching lets manifest keys in any casing bind to UpdateManifest
    // properties.
    var manifest=System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(args[2]),new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive=true});
    UpdateInstaller.Start(args[1],manifest).GetAwaiter().GetResult();return;
   }
   // Blocks on the async suite because Main is synchronous; RecoveryTests.Run reports through its
   // results file and exit code.
   if (args.Contains("--self-test")) { RecoveryTests.Run().GetAwaiter().GetResult(); return; }
   if (args.Contains("--ui-test")) {
    // Placing the form at -32000,-32000 keeps it off-screen while still letting it render;
    // DoEvents lets layout and painting finish before DrawToBitmap.
    using var form=new RecoveryForm { StartPosition=FormStartPosition.Manual,Location=new Point(-32000,-32000)};
    form.Show(); Application.DoEvents();
    using (var preview=new Bitmap(form.Width,form.Height)) { form.DrawToBitmap(preview,new Rectangle(0,0,form.Width,form.Height)); preview.Save(Path.Combine(AppContext.BaseDirectory,"preview.png")); }
    // The settings dialog gets the detected LibreOffice path, or an empty string when none is
    // found.
    foreach (Form dialog in new Form[] { new SettingsDialog(Recovery.FindLibreOffice()??""), new AboutDialog() })
     using (dialog) {
      dialog.StartPosition=FormStartPosition.Manual;dialog.Location=new Point(-32000,-32000); dialog.Show(); Application.DoEvents();
      using var preview=new Bitmap(dialog.Width,dialog.Height); dialog.DrawToBitmap(preview,new Rectangle(0,0,dialog.Width,dialog.Height));
      // The output name is chosen by dialog type, giving settings-preview.png and
      // about-preview.png.
      preview.Save(Path.Combine(AppContext.BaseDirectory,dialog is SettingsDialog? "settings-preview.png":"about-preview.png"));
     }
    return;
   }
   Application.Run(new RecoveryForm());
  }
 }
 static class RecoveryTests {
  /// <summary>
  /// Builds a uniquely named temp tree, runs each scenario in turn and throws on the first failed
  /// check. The catch replaces the results file with the failure text and sets exit code 1. The
  /// finally deletes the tree only when its full path lies under the temp folder and its name
  /// starts with "Recovery-Test-".
  /// </summary>
  public static async Task Run() {
   var root=Path.Combine(Path.GetTempPath(),"Recovery-Test-"+Guid.NewGuid().ToString("N"));var lines=new List<string>();Directory.CreateDirectory(Path.Combine(root,"Employee1"));
   try {
    var source=Path.Combine(root,"Employee1","good.pub");File.WriteAllText(source,"original"); File.WriteAllText(Path.Combine(root,"Employee1","bad.pub"),"bad original");
    // Adds a .pub inside the output folder and a "~$" lock file; Plan must skip both, leaving only
    // good.pub and bad.pub.
    Directory.CreateDirectory(Recovery.Output(root)); File.WriteAllText(Path.Combine(Recovery.Output(root),"exclude.pub"),"output excluded");File.WriteAllText(Path.Combine(root,"~$lock.pub"),"lock");
    var jobs=Recovery.Plan(root,true,lines.Add);
    if (jobs.Count!=2) throw new Exception("Output and lock exclusion failed");
    // The stub converter writes "%PDF-test" for good.pub and "invalid" for bad.pub. The next check
    // expects good.pdf to exist, bad.pdf to be absent and the source to be unchanged.
    await Recovery.Run(jobs,"unused",lines.Add,(_,_)=>{},default,(input,output,profile,token)=>{File.WriteAllText(Path.Combine(output,Path.ChangeExtension(Path.GetFileName(input),".pdf")),input==source?"%PDF-test":"invalid");return Task.CompletedTask;},Path.Combine(root,"receipts"));
    if (!File.Exists(Path.Combine(Recovery.Output(root),"Employee1","good.pdf"))||File.ReadAllText(source)!="original"||File.Exists(Path.Combine(Recovery.Output(root),"Employee1","bad.pdf"))) throw new Exception("Original preservation or PDF validation failed");
    // Re-runs the job that already converted, with a converter that throws if called; a
    // "Skipped=1" log line proves resume skipped it.
    List<RecoveryJob> retry=[jobs.Single(j=>j.Source==source)];
    await Recovery.Run(retry,"unused",lines.Add,(_,_)=>{},default,(_,_,_,_)=>throw new Exception("Skip invoked converter"));
    if (!lines.Any(l=>l.Contains("Skipped=1"))) throw new Exception("Resume failed");
    string receiptSource=Path.Combine(root,"receipt.pub"),receiptPdf=Path.Combine(Recovery.Output(root),"receipt.pdf");File.WriteAllText(receiptSource,"retained original");
    // The receipt store path is an ordinary file, not a directory. The check below expects a
    // FAILED line for the source and "Failed=1", with both the original and the PDF left in place.
    var brokenStore=Path.Combine(root,"broken-store");File.WriteAllText(brokenStore,"not a directory");var receiptLog=new List<string>();
    List<RecoveryJob> receiptJobs=[new RecoveryJob(receiptSource,receiptPdf)];
    await Recovery.Run(receiptJobs,"unused",receiptLog.Add,(_,_)=>{},default,(input,output,profile,token)=>{File.WriteAllText(Path.Combine(output,"receipt.pdf"),"%PDF-test");return Task.CompletedTask;},brokenStore);
    if (!File.Exists(receiptSource)||!File.Exists(receiptPdf)||!receiptLog.Any(l=>l.StartsWith("FAILED "+receiptSource))||!receiptLog.Any(l=>l.Contains("Failed=1"))) throw new Exception("Receipt failure protection or reporting failed"); lines.Add("PASS Receipt persistence failure is reported and preserves both original and PDF");
    // The lease gets a validator that counts its calls and a clock read from the mutable moment.
    // Two calls at the same moment should validate once; after moving the clock ten minutes, one
    // more validation should run, for a total of 2.
    var moment=DateTimeOffset.UtcNow;int validations=0;var lease=new AuthorizationLease(_=>{validations++;return Task.CompletedTask;},()=>moment);
    await lease.Ensure(default);await lease.Ensure(default);moment=moment.AddMinutes(10);await lease.Ensure(default);
    if (validations!=2) throw new Exception("License validation caching failed"); lines.Add("PASS License authorization validates at startup and every ten minutes, avoiding per-file request storms");
    // passed prefixes "PASS " so each test group can report without knowing the log format.
    Action<string> passed=l=>lines.Add("PASS "+l);FinishTests.Run(root,passed); lines.Add("PASS recursive structure, output exclusion, original preservation, invalid PDF rejection, failure isolation and resume");
    QueueTests.Run(root,passed);SettingsTests.Run(root,passed);ConversionTests.Run(root,passed,lines.Add);LicensingTests.Run(root,passed);UpdateTests.Run(root,passed);DialogTests.Run(root,passed);
    // Two employee roots: the first has a nested Archive folder, an output folder and a legacy
    // "Recovered PDFs" folder, each holding a .pub that must be excluded; a third root does not
    // exist.
    var parent=Path.Combine(root,"Office");var first=Path.Combine(parent,"Alice");var second=Path.Combine(parent,"Bob");
    Directory.CreateDirectory(Path.Combine(first,"Archive"));Directory.CreateDirectory(second);
    File.WriteAllText(Path.Combine(first,"Archive","old.pub"),"alice");File.WriteAllText(Path.Combine(second,"old.pub"),"bob");
    Directory.CreateDirectory(Recovery.Output(first));File.WriteAllText(Path.Combine(Recovery.Output(first),"excluded.pub"),"output");
    Directory.CreateDirectory(Path.Combine(first,"Recovered PDFs"));File.WriteAllText(Path.Combine(first,"Recovered PDFs","legacy.pub"),"output");
    var queued=FolderQueue.Plan(new[]{first,second,Path.Combine(root,"unavailable")},true,lines.Add);
    // Each PDF must land under its own root's "Converted to PDF" folder and mirror subfolders, so
    // first\Archive\old.pub maps to first\Converted to PDF\Archive\old.pdf.
    if (queued.Count!=2||!queued.Any(j=>j.Pdf==Path.Combine(first,"Converted to PDF","Archive","old.pdf"))||!queued.Any(j=>j.Pdf==Path.Combine(second,"Converted to PDF","old.pdf"))) throw new Exception("Employee output isolation failed");
    // Validate must throw IOException for a parent listed with its child; the "accepted" exception
    // is not an IOException, so it escapes to the outer catch.
    try{FolderQueue.Validate(new[]{parent,first});throw new Exception("Overlapping roots accepted");}catch(IOException){}
    // The converter always writes old.pdf, which matches both queued sources' names.
    await Recovery.Run(queued,"unused",lines.Add,(_,_)=>{},default,(input,output,profile,token)=>{File.WriteAllText(Path.Combine(output,"old.pdf"),"%PDF-test");return Task.CompletedTask;},Path.Combine(root,"queue-receipts"));
    if (queued.Any(j=>!File.Exists(j.Pdf)||!File.Exists(j.Source))) throw new Exception("Employee conversion routing failed");
    // The results file is written here only when every check passed.
    lines.Add("PASS Employee queue isolates outputs, preserves nested structure, excludes old/new output folders, rejects overlapping roots and continues past unavailable folders");lines.Add("ALL RECOVERY TESTS PASSED");File.WriteAllLines(Path.Combine(AppContext.BaseDirectory,"test-results.txt"),lines);
   }
   catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"test-results.txt"),"FAILED "+ex);Environment.ExitCode=1;}
   finally{var full=Path.GetFullPath(root);if(full.StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(full).StartsWith("Recovery-Test-"))Directory.Delete(root,true);}
  }
 }
 static class RecoverySettings {
  /// <summary>
  /// The path lives in a per-user local application data folder.
  /// </summary>
  internal static readonly string Store=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LorreRa","libreoffice-path.txt");
  /// <summary>
  /// Returns an empty string when nothing is saved; the trim drops surrounding whitespace and
  /// newlines.
  /// </summary>
  internal static string Load()=>File.Exists(Store)?File.ReadAllText(Store).Trim():"";
  /// <summary>
  /// Because &amp;&amp; binds tighter than ||, this rejects a missing file or any name other than
  /// soffice.com or soffice.exe, ignoring case. The full path is stored.
  /// </summary>
  internal static void Save(string path){ if(!File.Exists(path)||!Path.GetFileName(path).Equals("soffice.com",StringComparison.OrdinalIgnoreCase)&&!Path.GetFileName(path).Equals("soffice.exe",StringComparison.OrdinalIgnoreCase))throw new IOException("Select LibreOffice's soffice.com or soffice.exe program.");Write(Store,Path.GetFullPath(path));}
  /// <summary>
  /// Writes the text to a temp file and moves it over the store, as Save needs; the other stores in
  /// the app's data folder (Folder) are written the same way.
  /// </summary>
  internal static void Write(string store,string text){Directory.CreateDirectory(Path.GetDirectoryName(store)!);var temp=store+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temp,text);File.Move(temp,store,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
  /// <summary>
  /// Declared after Store, so Store is already set when static initialization computes this in
  /// textual order.
  /// </summary>
  internal static readonly string Folder=Path.GetDirectoryName(Store)!;
 }
 sealed class SettingsDialog:Form{
  /// <summary>
  /// Starts as the path passed in and changes only after a successful save.
  /// </summary>
  internal string SelectedPath{get;private set;}
  internal SettingsDialog(string existing){SelectedPath=existing;Text="Publisher Recovery Settings";Size=new Size(780,320);MinimumSize=new Size(650,300);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",11F);
   // Four rows: the intro label, the path box, the action buttons filling the spare height, and a
   // fixed 50-pixel row for save and cancel.
   var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=4};layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,50));Controls.Add(layout);
   layout.Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(700,0),Text="LibreOffice is detected automatically. Choose its program here only if it was installed in a different location.",Margin=new Padding(0,0,0,15)},0,0);
   var path=new TextBox{Dock=DockStyle.Fill,Text=existing};layout.Controls.Add(path,0,1);
   var pathActions=new FlowLayoutPanel{Dock=DockStyle.Fill};var browse=new GlassButton{Text="Browse",AutoSize=true};var detect=new GlassButton{Text="Detect automatically",AutoSize=true};pathActions.Controls.AddRange(new Control[]{browse,detect});layout.Controls.Add(pathActions,0,2);
   // The filter accepts only files named soffice.com or soffice.exe, the same names Save accepts.
   browse.Click+=(_,_)=>{using var dialog=new OpenFileDialog{Filter="LibreOffice program|soffice.com;soffice.exe",Title="Locate LibreOffice program"};if(dialog.ShowDialog(this)==DialogResult.OK)path.Text=dialog.FileName;};
   // A failed detection clears the box and shows a message.
   detect.Click+=(_,_)=>{path.Text=Recovery.FindLibreOffice()??"";if(path.Text.Length==0)MessageBox.Show(this,"LibreOffice was not found. Install it first or browse to its program.");};
   // Cancel's DialogResult closes a modally shown dialog with Cancel without any handler.
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};var save=new GlassButton{Text="Save settings",AutoSize=true};var cancel=new GlassButton{Text="Cancel",AutoSize=true,DialogResult=DialogResult.Cancel};buttons.Controls.AddRange(new Control[]{save,cancel});layout.Controls.Add(buttons,0,3);
   // If Save throws for a bad path, the message is shown and the dialog stays open; otherwise
   // setting OK closes it.
   save.Click+=(_,_)=>{try{RecoverySettings.Save(path.Text.Trim());SelectedPath=Path.GetFullPath(path.Text.Trim());DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(this,ex.Message,"Settings");}};
  }
 }
 sealed class AboutDialog:Form{
  /// <summary>
  /// Shows read-only help text and buttons for the notices file and two external web pages.
  /// </summary>
  internal AboutDialog(){Text="Help & About - LorreRa";Size=new Size(800,600);MinimumSize=new Size(650,450);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",11F);
   var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=2,ColumnCount=1};layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,65));Controls.Add(layout);
   // Multiline and read-only, so users can scroll and copy the text but not edit it.
   var text=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,
    Text="LorreRa 1.1.5\r\nJordan Avery | Mironix | Springfield, ST 00000\r\nsupport@vendor.example | 555.010.0100\r\n\r\nChoose an input folder and click Recover PDFs. Add employee folders individually or select several with Add employee folders. Converted to PDF is created inside each listed folder. The list survives restart. Originals remain intact during recovery.\r\n\r\nReview every PDF page before using Review & Finish. Original deletion is optional and requires typing DELETE exactly. It is permanent. Review records survive restart for the same Windows account.\r\n\r\nSettings lets you locate LibreOffice if automatic detection fails.\r\n\r\nPowered by LibreOffice, separately licensed Free Software from The Document Foundation and contributors. LibreOffice is primarily under MPL 2.0 with other component licenses. The unmodified bundled installer preserves its notices. See ThirdParty/NOTICE.txt for source links; Help > License Information in LibreOffice displays its component licenses. Mironix license limits do not apply to LibreOffice. This product is not endorsed by The Document Foundation."};layout.Controls.Add(text,0,0);
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};var notices=new GlassButton{Text="Third-party notices",AutoSize=true};var libre=new GlassButton{Text="LibreOffice licenses",AutoSize=true};var web=new GlassButton{Text="Mironix website",AutoSize=true};
   buttons.Controls.AddRange(new Control[]{notices,libre,web});layout.Controls.Add(buttons,0,1);
   // Resolves ThirdParty/NOTICE.txt one level above the application folder. A missing file shows a
   // fallback message, and read errors are shown instead of thrown.
   notices.Click+=(_,_)=>{var path=Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"..","ThirdParty","NOTICE.txt"));try{MessageBox.Show(this,File.Exists(path)?File.ReadAllText(path):"Extract the entire package to access ThirdParty/NOTICE.txt. License information is also available at libreoffice.org/licenses/.","Third-party notices");}catch(Exception ex){MessageBox.Show(this,ex.Message);}};
   // Both buttons go through Open, which shows any launch error in a message box.
   libre.Click+=(_,_)=>Open("https://www.libreoffice.org/licenses/");web.Click+=(_,_)=>Open("https://vendor.example/");
  }
  /// <summary>
  /// UseShellExecute hands the URL to the shell so the system's default handler opens it;
  /// exceptions are shown rather than thrown.
  /// </summary>
  private void Open(string url){try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(this,ex.Message);}}}
}
