/*
 * Loads the review records into a checkable list, and each row's Tag holds its FinishRecord. Open
 * PDF launches the highlighted row's PDF through the shell. The finish buttons pass the checked
 * records to FinishRecords.Finish, show the lines it logged, and then reload the list from disk so
 * that finished or updated records show as they now are.
 */
namespace PublisherRecovery;
using System.Diagnostics;
using PublisherToPDF;
/// <summary>
/// Lists the review records so each PDF can be opened and checked, then finishes the checked ones,
/// keeping the originals or, after DeleteConfirmationDialog, deleting them.
/// </summary>
sealed class FinishDialog:Form{
 readonly ListView records=new(){Dock=DockStyle.Fill,View=View.Details,CheckBoxes=true,FullRowSelect=true};
 public FinishDialog(){Text="Review & Finish";Size=new(1000,600);StartPosition=FormStartPosition.CenterParent;Font=new("Segoe UI",10F);records.Columns.Add("Original",440);records.Columns.Add("PDF",500);
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50};var open=new GlassButton{Text="Open PDF",AutoSize=true};var keep=new GlassButton{Text="Finish, keep originals",AutoSize=true};var delete=new GlassButton{Text="Finish and delete originals",AutoSize=true};var close=new GlassButton{Text="Close",AutoSize=true,DialogResult=DialogResult.Cancel};
  buttons.Controls.AddRange([open,keep,delete,close]);Controls.Add(records);Controls.Add(new Label{Dock=DockStyle.Top,Height=30,Text="Open and check every page of each PDF, then check the files to finish."});Controls.Add(buttons);CancelButton=close;
  // This acts on the highlighted row, not the checked ones. Shell execute opens the PDF in the
  // default viewer, and a launch error is shown rather than thrown.
  open.Click+=(_,_)=>{if(records.SelectedItems.Count==0){MessageBox.Show(this,"Select a file to open its PDF.");return;}try{Process.Start(new ProcessStartInfo(((FinishRecord)records.SelectedItems[0].Tag).Pdf){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(this,ex.Message);}};
  keep.Click+=(_,_)=>Finish(false);delete.Click+=(_,_)=>Finish(true);Reload();}
 /// <summary>
 /// Items are cleared first, so any read or parse failure in Load leaves the list empty and only
 /// the message explains why.
 /// </summary>
 void Reload(){records.Items.Clear();try{foreach(var r in FinishRecords.Load())records.Items.Add(new ListViewItem([r.Source,r.Pdf]){Tag=r});}catch(Exception ex){MessageBox.Show(this,"Review records could not be read: "+ex.Message);}}
 void Finish(bool deleteOriginals){var chosen=records.CheckedItems.Cast<ListViewItem>().Select(i=>(FinishRecord)i.Tag).ToList();if(chosen.Count==0){MessageBox.Show(this,"Check the files to finish first.");return;}
  // Cancelling the confirmation returns before FinishRecords is called, so nothing is moved or
  // deleted.
  if(deleteOriginals){using var confirm=new DeleteConfirmationDialog(chosen.Count);if(confirm.ShowDialog(this)!=DialogResult.OK)return;}
  // The log is collected as Finish goes, so lines for files finished before an error still appear
  // after its message. Preflight throws before any move, so a refused set shows only the error.
  var log=new List<string>();try{FinishRecords.Finish(chosen,deleteOriginals,log.Add);MessageBox.Show(this,string.Join(Environment.NewLine,log),"Review & Finish");}catch(Exception ex){MessageBox.Show(this,ex.Message+(log.Count>0?Environment.NewLine+string.Join(Environment.NewLine,log):""),"Review & Finish");}Reload();}
}
