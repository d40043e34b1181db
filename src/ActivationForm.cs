/*
 * Shows a modal key-entry dialog, sends the typed key to the licence manager's online activation
 * on a pool thread, and hands the answer back to the UI thread through BeginInvoke. Run creates,
 * centres and disposes the form and returns true only when the dialog ends with OK. Done sets OK
 * once the licence manager allows running; otherwise it shows why and re-enables the button for
 * another try.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

/// <summary>Asks for a licence key and activates it online; closes with OK once the licence allows running.</summary>
internal sealed class ActivationForm : Form
{
    private readonly LicenseManager _license;
    private readonly Font _font = Theme.Ui(9f, FontStyle.Regular);
    private readonly TextBox _key = new TextBox { Width = 380, BackColor = Theme.PanelStrong, ForeColor = Theme.Bright };
    private readonly Button _activate = new Button { Text = "Activate" };
    private readonly Label _result = Line("", Theme.Secondary);

    private ActivationForm(LicenseManager license, string note)
    {
        _license = license;
        Text = "Activate LoveCraft RAM Guard";
        Icon = AppChrome.Icon;
        Font = _font;
        BackColor = Theme.Window;
        ForeColor = Theme.Bright;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        Theme.Style(_activate, ButtonStyle.Primary);
        _activate.Click += OnActivate;
        AcceptButton = _activate;
        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(16)
        };
        // The optional note goes above the prompt in amber; a null or empty note adds nothing.
        if (!string.IsNullOrEmpty(note)) layout.Controls.Add(Line(note, Theme.Amber));
        layout.Controls.Add(Line("Enter your LoveCraft RAM Guard license key:", Theme.Bright));
        layout.Controls.Add(_key);
        layout.Controls.Add(_activate);
        layout.Controls.Add(_result);
        Controls.Add(layout);
    }

    public static bool Run(IWin32Window owner, LicenseManager license, string note)
    {
        using (var f = new ActivationForm(license, note))
        {
            // Without an owner there is no parent to centre on, so the dialog centres on the
            // screen.
            f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            return f.ShowDialog(owner) == DialogResult.OK;
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The font is disposed only on explicit disposal, after the base class has released the
        // controls that use it.
        if (disposing) _font.Dispose();
    }

    private void OnActivate(object sender, EventArgs e)
    {
        // The text is read here on the UI thread because the pool thread below must not touch
        // controls.
        string key = _key.Text;
        _activate.Enabled = false;
        _result.Text = "Checking the key...";
        ThreadPool.QueueUserWorkItem(delegate
        {
            LicenseResult r;
            // Any exception becomes a failed result that carries its message, so Done still runs
            // and re-enables the button.
            try { r = _license.ActivateOnline(key); }
            catch (Exception ex) { r = new LicenseResult { Message = ex.Message }; }
            try { BeginInvoke(new Action<LicenseResult>(Done), r); }
            catch (InvalidOperationException) { } // the dialog was closed meanwhile
        });
    }

    private void Done(LicenseResult r)
    {
        // Success is judged by the licence manager's state rather than by r.Ok; setting
        // DialogResult closes the modal dialog.
        if (_license.AllowsRunning)
        {
            DialogResult = DialogResult.OK;
            return;
        }
        // A result without a message falls back to its code, and a thrown exception's message is
        // shown as it is.
        _result.Text = string.IsNullOrEmpty(r.Message) ? "The key was not accepted (" + r.Code + ")." : r.Message;
        _activate.Enabled = true;
        _key.Focus();
    }

    private static Label Line(string text, Color color)
    {
        return new Label { Text = text, ForeColor = color, AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(3, 6, 3, 3) };
    }
}
