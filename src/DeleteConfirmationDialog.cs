/*
 * A modal confirmation dialog for permanently deleting a given number of original files. The
 * destructive button stays disabled until the text box holds exactly DELETE. Confirmed is the
 * single check used both to enable that button and by callers after the dialog closes. A
 * TextChanged handler keeps the button state in step with the typed text. Cancel is wired as the
 * form's cancel button.
 */
#pragma warning disable CA1416
using System.Drawing;
using System.Windows.Forms;
using PublisherToPDF;

namespace PublisherRecovery;

internal sealed class DeleteConfirmationDialog : Form
{
    /// <summary>
    /// Uses case-sensitive ordinal string equality, so "delete", "Delete" or "DELETE " with a
    /// trailing space all leave this false.
    /// </summary>
    internal bool Confirmed => ConfirmationText.Text == "DELETE";
    internal readonly TextBox ConfirmationText = new() { Dock = DockStyle.Top, ForeColor = Color.Firebrick };
    /// <summary>
    /// Starts disabled. Its OK result closes a modal dialog only once Confirmed has enabled it.
    /// </summary>
    internal readonly GlassButton ConfirmButton = new() { Text = "Delete originals", AutoSize = true, Enabled = false, DialogResult = DialogResult.OK };
    public DeleteConfirmationDialog(int count)
    {
        Text = "Confirm permanent deletion"; StartPosition = FormStartPosition.CenterParent; Font = new("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        var layout = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 1, RowCount = 4 };
        // Gives each of the four rows an auto-size style so the rows fit their content instead of
        // splitting the height.
        for (int row = 0; row < layout.RowCount; row++) layout.RowStyles.Add(new(SizeType.AutoSize));
        // A maximum width of 580 with height 0 makes the warning wrap at 580 pixels while growing
        // vertically as needed.
        var warning = new Label { AutoSize = true, MaximumSize = new(580, 0), Font = new(Font, FontStyle.Bold), Margin = new(0, 0, 0, 15), Text = $"Are you sure you want to permanently delete {count} original Publisher file(s)?\r\nThis cannot be undone. The files are NOT sent to the Recycle Bin.\r\nConfirm you checked every PDF page." };
        var prompt = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0, 0, 0, 12) };
        prompt.Controls.Add(new Label { Text = "Type", AutoSize = true });
        prompt.Controls.Add(new Label { Text = "DELETE", AutoSize = true, ForeColor = Color.Firebrick, Font = new(Font, FontStyle.Bold) });
        prompt.Controls.Add(new Label { Text = "exactly to continue.", AutoSize = true });
        ConfirmationText.Font = new(Font, FontStyle.Bold); ConfirmationText.Margin = new(0, 0, 0, 15);
        ConfirmButton.Font = new(Font, FontStyle.Bold); ConfirmButton.ForeColor = Color.Firebrick;
        var cancel = new GlassButton { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Top, WrapContents = false };
        buttons.Controls.AddRange([cancel, ConfirmButton]);
        // Re-evaluated on every edit, so the button disables again if the text is changed away
        // from DELETE after matching.
        ConfirmationText.TextChanged += (_, _) => ConfirmButton.Enabled = Confirmed;
        layout.Controls.Add(warning, 0, 0); layout.Controls.Add(prompt, 0, 1); layout.Controls.Add(ConfirmationText, 0, 2); layout.Controls.Add(buttons, 0, 3);
        // Setting CancelButton makes Escape close the dialog with the Cancel result.
        Controls.Add(layout); CancelButton = cancel;
    }
}
#pragma warning restore CA1416
