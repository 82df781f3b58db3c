namespace PublisherRecovery;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
record FinishRecord(string Source,string Pdf,string SourceHash,string PdfHash);
/// <summary>
/// Review records, one file per original in the store folder, so they survive restart.
/// </summary>
static class FinishRecords{
 static readonly string DefaultStore=Path.Combine(RecoverySettings.Folder,"Review");
 internal static string Hash(string path)=>Hash(File.ReadAllBytes(path));
 static string Hash(byte[] data){using var sha=SHA256.Create();return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
 static string RecordFile(FinishRecord record,string? store)=>Path.Combine(store??DefaultStore,Hash(Encoding.UTF8.GetBytes(record.Source))+".json");
 internal static void Save(FinishRecord record,string? store=null)=>RecoverySettings.Write(RecordFile(record,store),JsonSerializer.Serialize(record));
 internal static List<FinishRecord> Load(string? store=null){store??=DefaultStore;return Directory.Exists(store)?Directory.GetFiles(store,"*.json").Select(f=>JsonSerializer.Deserialize<FinishRecord>(File.ReadAllText(f))!).OrderBy(r=>r.Source,StringComparer.OrdinalIgnoreCase).ToList():[];}
 internal static string Target(FinishRecord record)=>Path.ChangeExtension(record.Source,".pdf");
 static bool Same(string a,string b)=>string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Refuses the whole set before anything is touched: a missing or changed original or PDF, two records
 /// with one final name, or another file already at a final name.
 /// </summary>
 internal static void Preflight(IEnumerable<FinishRecord> records){foreach(var r in records){var target=Target(r);
   if(!File.Exists(r.Source)||!Hash(r.Source).Equals(r.SourceHash,StringComparison.OrdinalIgnoreCase))throw new IOException($"The original changed or is missing since it was converted: {r.Source}");
   if(!File.Exists(r.Pdf)||!Hash(r.Pdf).Equals(r.PdfHash,StringComparison.OrdinalIgnoreCase))throw new IOException($"The PDF changed or is missing since it was converted: {r.Pdf}");
   if(File.Exists(target)&&!Same(target,r.Pdf))throw new IOException($"A file already exists at {target}");}
  var duplicate=records.GroupBy(Target,StringComparer.OrdinalIgnoreCase).FirstOrDefault(g=>g.Count()>1);if(duplicate!=null)throw new IOException($"Two selected files would both become {duplicate.Key}");}
 /// <summary>
 /// Moves each PDF beside its original (deleting the original only when asked), then removes the folders
 /// the PDF left that are now empty.
 /// </summary>
 internal static void Finish(List<FinishRecord> records,bool deleteOriginals,Action<string> log,string? store=null){Preflight(records);foreach(var r in records){var target=Target(r);
   if(!Same(target,r.Pdf))File.Move(r.Pdf,target);
   if(deleteOriginals){File.Delete(r.Source);File.Delete(RecordFile(r,store));log($"FINISHED {target}, original deleted: {r.Source}");}else{Save(r with{Pdf=target},store);log($"FINISHED {target}, original kept: {r.Source}");}
   for(var folder=Path.GetDirectoryName(r.Pdf);folder!=null&&Directory.Exists(folder)&&!Directory.EnumerateFileSystemEntries(folder).Any();folder=Path.GetDirectoryName(folder))Directory.Delete(folder);}}
}
