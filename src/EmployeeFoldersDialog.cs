/*
 * Shows the folders directly inside a parent folder as check boxes, sorted without regard to case.
 * After OK, the caller reads the full paths of the checked ones from Selected.
 */
namespace PublisherRecovery;
using PublisherToPDF;
/// <summary>
/// The folders directly inside a parent, to be checked and added to the queue together.
/// </summary>
sealed class EmployeeFoldersDialog:Form{
 internal readonly CheckedListBox Folders=new(){Dock=DockStyle.Fill,CheckOnClick=true,HorizontalScrollbar=true};
 /// <summary>
 /// CheckedItems keeps list order, so Selected is sorted the same way whatever order the boxes were
 /// checked in.
 /// </summary>
 internal string[] Selected=>Folders.CheckedItems.Cast<string>().ToArray();
 public EmployeeFoldersDialog(string parent){Text="Add employee folders";Size=new(760,520);StartPosition=FormStartPosition.CenterParent;Font=new("Segoe UI",10F);
  // GetDirectories returns full paths one level deep, so every item is already the path the caller
  // needs.
  Folders.Items.AddRange(Directory.GetDirectories(parent).OrderBy(f=>f,StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
  // A parent with no subfolders still opens, with an empty list and a heading that says so.
  var heading=new Label{Dock=DockStyle.Top,Height=40,Text=Folders.Items.Count==0?$"There is no folder inside {parent}.":"Check the employee folders to add to the list."};
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50,FlowDirection=FlowDirection.RightToLeft};var cancel=new GlassButton{Text="Cancel",AutoSize=true,DialogResult=DialogResult.Cancel};buttons.Controls.AddRange([cancel,new GlassButton{Text="OK",AutoSize=true,DialogResult=DialogResult.OK}]);
  Controls.Add(Folders);Controls.Add(heading);Controls.Add(buttons);CancelButton=cancel;}
}
