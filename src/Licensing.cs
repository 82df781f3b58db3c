/*
 * Sends licence and trial requests as JSON that always include this machine's name, posted to a
 * service URL that Updates.Server can reroute. Activate writes the key to the store only after the
 * service passes it. RequireValid checks whatever key is saved. Trial turns any failure except
 * cancellation into TrialLimitException. LicenseDialog lets the user activate a key and shows the
 * saved key's state.
 */
namespace PublisherRecovery;
using System.Text;
using System.Text.Json;
using PublisherToPDF;
/// <summary>
/// Carries the message of whatever error stopped the trial request.
/// </summary>
sealed class TrialLimitException(string message):Exception(message);
/// <summary>
/// The licence and trial checks, answered by the vendor's services for this machine. Only an answer
/// {"ok": true} passes; no key, no answer, a refusal or any error throws.
/// </summary>
static class Licensing{
 static readonly string Store=Path.Combine(RecoverySettings.Folder,"license-key.txt");
 /// <summary>
 /// A missing store reads as an empty key, and Trim drops the trailing whitespace or newline a
 /// hand-edited file might have.
 /// </summary>
 internal static string LoadKey()=>File.Exists(Store)?File.ReadAllText(Store).Trim():"";
 internal static Task RequireValid(CancellationToken token)=>Validate(LoadKey(),token);
 /// <summary>
 /// The key is saved only after the licence service accepts it.
 /// </summary>
 internal static async Task Activate(string key,CancellationToken token){key=key.Trim();await Validate(key,token);RecoverySettings.Write(Store,key);}
 /// <summary>
 /// An empty key is refused here with IOException, before any request is sent.
 /// </summary>
 static async Task Validate(string key,CancellationToken token){if(key.Length==0)throw new IOException("Enter a licence key. Without one, Recovery runs as a trial.");await Ask("license",new(){["key"]=key},token);}
 /// <summary>
 /// Refusals, network errors and bad answers all become TrialLimitException. Cancellation passes
 /// through unchanged.
 /// </summary>
 internal static async Task Trial(string action,CancellationToken token){try{await Ask("trial",new(){["action"]=action},token);}catch(Exception ex)when(ex is not OperationCanceledException){throw new TrialLimitException(ex.Message);}}
 /// <summary>
 /// This adds to the caller's dictionary and overwrites any machine entry it already held.
 /// </summary>
 static async Task Ask(string service,Dictionary<string,string> request,CancellationToken token){request["machine"]=Environment.MachineName;
  // The body is read even on an error status, so the service's own refusal message can be shown.
  using var response=await Updates.Http.PostAsync(Updates.Server("https://mironix.com/api/publisher-to-pdf/"+service),new StringContent(JsonSerializer.Serialize(request),Encoding.UTF8,"application/json"),token);var text=await response.Content.ReadAsStringAsync();
  // A body that isn't JSON leaves answer at its default Undefined kind, so the check below fails
  // and the generic message is used.
  JsonElement answer=default;try{answer=JsonDocument.Parse(text).RootElement;}catch(JsonException){}
  // Both the status and the body must agree: 200 with {"ok": false} throws, and so does 403 with
  // {"ok": true}.
  if(response.IsSuccessStatusCode&&answer.ValueKind==JsonValueKind.Object&&answer.TryGetProperty("ok",out var ok)&&ok.ValueKind==JsonValueKind.True)return;
  // With the test's 403 body the message is "Refused by the test service". A non-JSON 502 gives
  // "The license service refused (502)."
  throw new IOException(answer.ValueKind==JsonValueKind.Object&&answer.TryGetProperty("message",out var message)?message.GetString():$"The {service} service refused ({(int)response.StatusCode}).");}
}
sealed class LicenseDialog:Form{
 readonly Label status=new(){Dock=DockStyle.Top,Height=60};readonly TextBox key=new(){Dock=DockStyle.Top};
 public LicenseDialog(){Text="License";Size=new(640,260);StartPosition=FormStartPosition.CenterParent;Font=new("Segoe UI",11F);Padding=new(20);ShowStatus(Licensing.LoadKey());
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50};var activate=new GlassButton{Text="Activate key",AutoSize=true};var close=new GlassButton{Text="Close",AutoSize=true,DialogResult=DialogResult.Cancel};buttons.Controls.AddRange([activate,close]);
  // Controls docked to the same edge are laid out from the last added, so from the top the order
  // is the status, the Licence key label, then the text box.
  Controls.Add(key);Controls.Add(new Label{Dock=DockStyle.Top,Height=30,Text="Licence key"});Controls.Add(status);Controls.Add(buttons);CancelButton=close;
  // The button stays disabled while the request runs, so a second click can't start another
  // activation. The status is rebuilt from the stored key, so it shows what was actually saved.
  activate.Click+=async(_,_)=>{activate.Enabled=false;try{await Licensing.Activate(key.Text,default);ShowStatus(Licensing.LoadKey());MessageBox.Show(this,"The licence key is activated.","License");}catch(Exception ex){MessageBox.Show(this,ex.Message,"License");}finally{activate.Enabled=true;}};}
 /// <summary>
 /// Only the last four characters are shown. For ABCD-1234 that is 1234, and Math.Max shows all of
 /// a key shorter than four.
 /// </summary>
 void ShowStatus(string saved)=>status.Text=saved.Length==0?"No licence key is saved: Recovery runs as a trial.":$"Licensed: a key ending in {saved.Substring(Math.Max(0,saved.Length-4))} is saved for this machine.";
}
