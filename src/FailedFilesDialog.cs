namespace PublisherToPDF;
/// <summary>
/// The FAILED lines of the run logs in a folder, newest run first (log names begin with the run's time).
/// </summary>
sealed class FailedFilesDialog:Form{
 internal readonly ListBox Failures=new(){Dock=DockStyle.Fill,HorizontalScrollbar=true};
 public FailedFilesDialog(string logFolder){Text="Failed files";Size=new(900,500);StartPosition=FormStartPosition.CenterParent;Font=new("Segoe UI",10F);
  var logs=Directory.Exists(logFolder)?Directory.GetFiles(logFolder,"*.log").OrderByDescending(Path.GetFileName,StringComparer.Ordinal):Enumerable.Empty<string>();
  foreach(var log in logs){using var reader=new StreamReader(new FileStream(log,FileMode.Open,FileAccess.Read,FileShare.ReadWrite));for(string? line;(line=reader.ReadLine())!=null;)if(line.StartsWith("FAILED"))Failures.Items.Add(line);}
  if(Failures.Items.Count==0)Failures.Items.Add(Directory.Exists(logFolder)?"No failed files in the run logs.":"No run logs yet.");
  var close=new GlassButton{Text="Close",Dock=DockStyle.Bottom,Height=40,DialogResult=DialogResult.Cancel};Controls.Add(Failures);Controls.Add(close);CancelButton=close;}
}
