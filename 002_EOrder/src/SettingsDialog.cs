using System.Drawing;

namespace EOrder;

/// <summary>
/// A settings dialog: labelled rows, „Запиши“ and „Отказ“. „Запиши“ answers OK only when TrySave
/// has written the settings.
/// </summary>
internal abstract class SettingsDialog : Form
{
    private readonly TableLayoutPanel _grid = new() { ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };

    protected SettingsDialog(string title, FormStartPosition startPosition)
    {
        Text = title;
        Icon = AppIcons.Clone();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = startPosition;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font("Segoe UI", 9F);
        Controls.Add(_grid);
    }

    protected void AddRow(string label, Control editor)
    {
        _grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        _grid.Controls.Add(editor);
    }

    /// <summary>Adds the buttons under the rows; call it after the last AddRow.</summary>
    protected void AddButtons()
    {
        var ok = new Button { Text = "Запиши", AutoSize = true };
        ok.Click += (_, _) =>
        {
            if (TrySave())
                DialogResult = DialogResult.OK;
        };
        var cancel = new Button { Text = "Отказ", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        _grid.Controls.Add(buttons);
        _grid.SetColumnSpan(buttons, 2);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>Takes the fields and saves; on failure it tells the user and returns false.</summary>
    protected abstract bool TrySave();

    protected bool SaveOrWarn(Action save, string failure)
    {
        try
        {
            save();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, failure + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
