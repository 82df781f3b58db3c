// What net48 lacks and the program calls; newer frameworks and SDKs have these built in.
namespace PublisherRecovery {
 static class ApplicationConfiguration{internal static void Initialize(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);}}
 sealed class TaskCompletionSource{readonly TaskCompletionSource<bool> source;internal TaskCompletionSource(TaskCreationOptions options)=>source=new(options);internal Task Task=>source.Task;internal bool TrySetResult()=>source.TrySetResult(true);}
 static class Net48{
  internal static async Task WaitAsync(this Task task,CancellationToken token){var cancelled=new TaskCompletionSource<bool>();using(token.Register(()=>cancelled.TrySetCanceled(token)))await await Task.WhenAny(task,cancelled.Task);}
  extension(File){internal static void Move(string from,string to,bool overwrite){if(overwrite&&File.Exists(to))File.Replace(from,to,null);else File.Move(from,to);}}
  // The program's own file: under Mono the process's main module is mono itself.
  extension(Environment){internal static string ProcessPath=>System.Reflection.Assembly.GetEntryAssembly().Location;}
 }
}
namespace System.Runtime.CompilerServices{static class IsExternalInit{}}
