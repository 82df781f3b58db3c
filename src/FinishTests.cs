/*
 * Self-test that creates fixture files under a "finish-tests" folder in root and drives
 * FinishRecords through several scenarios. These cover finishing, folder cleanup, confirmation,
 * blocked cases and deletion. Each scenario reports success through the passed callback, and a
 * failed check throws with its reason. Scenarios share one folder and record store and depend on
 * running in order. The nested cleanup check also verifies the keep-folder fixture's folder once
 * its extra file is removed. The final scenario re-finishes the first fixture from its persisted
 * record.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PublisherRecovery;

internal static class FinishTests
{
    internal static void Run(string root, Action<string> passed)
    {
        string folder = Path.Combine(root, "finish-tests"), store = Path.Combine(folder, "records");
        Directory.CreateDirectory(folder);
        // Writes a source file and a matching PDF under "Recovered PDFs", hashes both and saves
        // the record. Later edits to either file therefore no longer match the stored hashes.
        FinishRecord Fixture(string name)
        {
            string source = Path.Combine(folder, name); File.WriteAllText(source, "original " + name);
            string pdf = Path.Combine(folder, "Recovered PDFs", name + ".pdf"); Directory.CreateDirectory(Path.GetDirectoryName(pdf)!); File.WriteAllText(pdf, "%PDF-test " + name);
            var item = new FinishRecord(source, pdf, FinishRecords.Hash(source), FinishRecords.Hash(pdf));
            FinishRecords.Save(item, store); return item;
        }
        var retained = Fixture("retained.pub");
        // The false argument keeps the original, and the lambda discards progress messages.
        FinishRecords.Finish([retained], false, _ => { }, store);
        Assert(File.Exists(retained.Source) && File.Exists(FinishRecords.Target(retained)) && !File.Exists(retained.Pdf), "Finish should move PDF and retain original");
        Assert(FinishRecords.Load(store).Single().Pdf == FinishRecords.Target(retained), "Moved receipt path not persisted");
        // The Recovered PDFs folder must be deleted once moving the only PDF leaves it empty.
        Assert(!Directory.Exists(Path.GetDirectoryName(retained.Pdf)), "Empty converted folder retained");
        passed("Review finish moves PDF, retains original by default and removes empty Recovered PDFs folder");

        // An unrelated file is placed beside the PDF, so finishing must leave both the file and
        // its folder in place.
        var keepFolder = Fixture("keep-folder.pub"); string keep = Path.Combine(Path.GetDirectoryName(keepFolder.Pdf)!, "keep.txt"); File.WriteAllText(keep, "leave this file");
        // keep.txt is removed after the check so the nested scenario can find the folder empty.
        FinishRecords.Finish([keepFolder], false, _ => { }, store); Assert(File.Exists(keep), "Cleanup removed an unselected file"); File.Delete(keep);
        // Moves the PDF into a subfolder and re-saves the record with the new path, so the store
        // points at the nested location.
        var nested = Fixture("nested.pub"); string extra = Path.Combine(Path.GetDirectoryName(nested.Pdf)!, "nested", "nested.pub.pdf"); Directory.CreateDirectory(Path.GetDirectoryName(extra)!); File.Move(nested.Pdf, extra); nested = nested with { Pdf = extra }; FinishRecords.Save(nested, store);
        FinishRecords.Finish([nested], false, _ => { }, store);
        // Both the nested subfolder and its now-empty parent must be gone, showing cleanup walks
        // upward through empty folders.
        Assert(!Directory.Exists(Path.GetDirectoryName(extra)) && !Directory.Exists(Path.GetDirectoryName(keepFolder.Pdf)), "Empty nested output folders retained");
        passed("Cleanup preserves remaining files and removes empty nested converted folders");

        // The dialog is never shown; assigning Text still raises TextChanged, so the button state
        // can be checked directly.
        using (var dialog = new DeleteConfirmationDialog(10))
        {
            Assert(!dialog.ConfirmButton.Enabled, "Delete confirmation enabled initially");
            dialog.ConfirmationText.Text = "delete"; Assert(!dialog.Confirmed && !dialog.ConfirmButton.Enabled, "Lowercase confirmation accepted");
            dialog.ConfirmationText.Text = "DELETE"; Assert(dialog.Confirmed && dialog.ConfirmButton.Enabled, "Exact confirmation not accepted");
            Assert(dialog.ConfirmationText.ForeColor == Color.Firebrick && dialog.ConfirmationText.Font.Bold, "Delete text lacks bold red styling");
        }
        passed("Delete confirmation requires exact DELETE and uses bold red text");

        // Appending after Fixture hashed the files makes the source in the first case, and the PDF
        // in the second, differ from their records.
        var changed = Fixture("changed.pub"); File.AppendAllText(changed.Source, " new edits"); Blocks([changed]);
        var changedPdf = Fixture("changed-pdf.pub"); File.AppendAllText(changedPdf.Pdf, " altered"); Blocks([changedPdf]); Assert(File.Exists(changed.Source) && File.Exists(changedPdf.Source), "Changed originals lost");
        passed("Changed originals or PDFs block finishing and deletion");

        // The two sources differ only in letter case, so their final names collide on a
        // case-insensitive file system.
        var duplicate = Fixture("duplicate.pub"); var differentCase = Fixture("duplicate.PUB"); Blocks([duplicate, differentCase]);
        // The destination is pre-filled, and its content is read back to confirm the blocked
        // finish did not overwrite it.
        var existing = Fixture("existing.pub"); File.WriteAllText(FinishRecords.Target(existing), "%PDF-existing"); Blocks([existing]); Assert(File.ReadAllText(FinishRecords.Target(existing)) == "%PDF-existing", "Existing PDF overwritten");
        passed("Duplicate final names and existing destination PDFs blocked without overwriting");

        var deleted = Fixture("delete-test.pub");
        // True requests deletion of the original after the PDF is moved.
        FinishRecords.Finish([deleted], true, _ => { }, store);
        Assert(!File.Exists(deleted.Source) && File.Exists(FinishRecords.Target(deleted)), "Confirmed deletion lost PDF or retained selected original");
        Assert(!FinishRecords.Load(store).Any(r => r.Source == deleted.Source), "Deleted review entry retained");
        passed("Explicit deletion removes only the selected unchanged original after PDF move");
        // The stored record now carries the moved PDF path checked earlier, so this deletion must
        // verify against the already-moved file.
        FinishRecords.Finish(FinishRecords.Load(store).Where(r => r.Source == retained.Source).ToList(), true, _ => { }, store);
        Assert(!File.Exists(retained.Source) && File.Exists(FinishRecords.Target(retained)), "Already moved PDF cannot be finished later");
        passed("Persisted moved record supports later verified original deletion");
    }
    internal static void Assert(bool ok, string reason) { if (!ok) throw new Exception(reason); }
    /// <summary>
    /// A normal return from Preflight is turned into a generic exception that the IOException catch
    /// does not swallow. Only an IOException counts as a correct block, and other exception types
    /// propagate.
    /// </summary>
    internal static void Blocks(List<FinishRecord> records) { try { FinishRecords.Preflight(records); throw new Exception("Unsafe finish accepted"); } catch (IOException) { } }
}
