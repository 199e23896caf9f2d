/*
 * Shows a fixed-size WinForms dialog that installs, updates or uninstalls the gateway, while an
 * InstallerEngine instance does the actual work. The constructor fixes the mode once. BuildLayout
 * then reads InstallerEngine.IsInstalled to choose the titles and button text, decide which inputs
 * are editable and whether the status-check button appears. Primary_Click and CheckStatus_Click
 * disable the controls and run the engine call through Task.Run, passing a
 * Progress<InstallProgress> that carries the percent and message back to the UI thread. When the
 * call ends they show the outcome, or an error box if it failed. ShowGatewayStatus turns a
 * GatewayStatus into a checklist in the status label, and the _finished flag makes the primary
 * button close the dialog after a success.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace OblaRo.MobileGateway.Setup;

internal sealed class InstallerForm : Form
{
    /// <summary>
    /// Set once in the constructor; decides which inputs are visible, the button text and colour,
    /// and which engine call Primary_Click makes.
    /// </summary>
    private readonly bool _uninstallMode;
    /// <summary>
    /// One engine instance is shared by the install, uninstall and status-check handlers.
    /// </summary>
    private readonly InstallerEngine _engine = new();
    private readonly Label _title = new();
    private readonly Label _description = new();
    private readonly Label _status = new();
    private readonly TextBox _installationCode = new();
    private readonly TextBox _hostname = new();
    private readonly TextBox _siteSecret = new();
    private readonly CheckBox _removeSettings = new();
    private readonly ProgressBar _progress = new();
    private readonly Button _checkStatus = new();
    private readonly Button _primary = new();
    private readonly Button _cancel = new();
    /// <summary>
    /// Set only after a primary operation succeeds; from then on a click on the primary button
    /// closes the form instead of running again.
    /// </summary>
    private bool _finished;

    public InstallerForm(bool uninstallMode)
    {
        _uninstallMode = uninstallMode;
        Text = uninstallMode
            ? "Uninstall OblaRo Mobile Gateway"
            : "OblaRo Mobile Gateway Setup";
        ClientSize = new Size(860, 760);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.FromArgb(246, 248, 252);
        // Child controls that set no font of their own inherit this form-level font.
        Font = new Font("Segoe UI", 10F);
        BuildLayout();
    }

    private void BuildLayout()
    {
        // The side panel is added first and the fill panel is brought to the front below. WinForms
        // docks controls in reverse z-order, so the fill panel is laid out last and takes only the
        // width left of the 275-pixel strip.
        var side = new GradientPanel
        {
            Dock = DockStyle.Left,
            Width = 275,
            StartColor = Color.FromArgb(3, 10, 32),
            EndColor = Color.FromArgb(18, 38, 87)
        };
        Controls.Add(side);

        var logo = new PictureBox
        {
            Size = new Size(145, 145),
            Location = new Point(65, 72),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = LoadBrandImage()
        };
        side.Controls.Add(logo);
        side.Controls.Add(new Label
        {
            Text = "OblaRo",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 27F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(55, 238),
            BackColor = Color.Transparent
        });
        side.Controls.Add(new Label
        {
            Text = "MOBILE GATEWAY",
            ForeColor = Color.FromArgb(85, 190, 255),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(71, 296),
            BackColor = Color.Transparent
        });
        side.Controls.Add(new Label
        {
            Text = "SECURE OUTBOUND TUNNEL\r\nNO ROUTER PORTS",
            ForeColor = Color.FromArgb(174, 188, 218),
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false,
            Size = new Size(245, 46),
            Location = new Point(15, 426),
            BackColor = Color.Transparent
        });

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(42, 34, 38, 25) };
        Controls.Add(content);
        content.BringToFront();

        // Three-way choice: uninstall mode wins; otherwise an existing installation shows as an
        // update and a fresh one as an install.
        _title.Text = _uninstallMode
            ? "Uninstall Mobile Gateway"
            : InstallerEngine.IsInstalled
                ? "Update Mobile Gateway"
                : "Install Mobile Gateway";
        _title.Font = new Font("Segoe UI", 21F, FontStyle.Bold);
        _title.ForeColor = Color.FromArgb(8, 20, 48);
        _title.AutoSize = true;
        _title.Location = new Point(42, 32);
        content.Controls.Add(_title);

        // The attribute may be missing, which gives null and an empty label. Split('+')[0] drops
        // any build-metadata suffix, so "1.4.0+abc" is shown as "Version 1.4.0".
        var version = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        content.Controls.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(version) ? "" : "Version " + version.Split('+')[0],
            ForeColor = Color.FromArgb(28, 84, 224),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(44, 78)
        });

        _description.Text = _uninstallMode
            ? "Removes the tunnel service only. Product Edge and Firebird are not changed."
            : "Secure mobile access to Product Edge without opening router ports.";
        _description.ForeColor = Color.FromArgb(72, 88, 116);
        _description.AutoSize = false;
        _description.Size = new Size(460, 42);
        _description.Location = new Point(43, 107);
        content.Controls.Add(_description);

        var checklist = new Panel
        {
            Location = new Point(43, 150), Size = new Size(497, 126),
            BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle
        };
        content.Controls.Add(checklist);
        string[] checks =
        {
            "Connects only to Product Edge on this computer",
            "No router port forwarding or public IP required",
            "Starts automatically and reconnects by itself",
            "Does not access MSI.DAT, Firebird, or databases"
        };
        // Rows sit 29 pixels apart from y=15, at 15, 44, 73 and 102, so all four fit inside the
        // 126-pixel panel. The fourth row (i == 3) is drawn green and bold.
        for (var i = 0; i < checks.Length; i++)
        {
            checklist.Controls.Add(new Label
            {
                Text = "✓  " + checks[i],
                ForeColor = i == 3 ? Color.FromArgb(28, 125, 80) : Color.FromArgb(24, 42, 75),
                Font = new Font("Segoe UI", 9.2F, i == 3 ? FontStyle.Bold : FontStyle.Regular),
                AutoSize = true,
                Location = new Point(20, 15 + i * 29)
            });
        }

        var codeLabel = new Label
        {
            Text = "One-time installation code",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(42, 58, 84),
            AutoSize = true,
            Location = new Point(44, 291),
            Visible = !_uninstallMode
        };
        content.Controls.Add(codeLabel);
        _installationCode.Location = new Point(44, 315);
        _installationCode.Size = new Size(496, 30);
        // Typed or pasted text is converted to upper case, so the engine always receives the code
        // in capitals.
        _installationCode.CharacterCasing = CharacterCasing.Upper;
        new ToolTip().SetToolTip(_installationCode, InstallerEngine.IsInstalled
            ? "Leave blank to keep the current tunnel"
            : "Paste the 24-character code from Gateway Administration");
        _installationCode.Visible = !_uninstallMode;
        content.Controls.Add(_installationCode);

        var hostnameLabel = new Label
        {
            Text = "Public address (assigned automatically)",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(42, 58, 84),
            AutoSize = true, Location = new Point(44, 359), Visible = !_uninstallMode
        };
        content.Controls.Add(hostnameLabel);
        _hostname.Location = new Point(44, 383); _hostname.Size = new Size(496, 30);
        new ToolTip().SetToolTip(_hostname, "Included in the installation code");
        // On a fresh install the address is read-only and only prefilled from the engine. On an
        // update it can be edited and is passed to InstallAutomatic as the requested hostname.
        _hostname.ReadOnly = !InstallerEngine.IsInstalled;
        _hostname.Text = InstallerEngine.ReadConfiguredHostname();
        _hostname.Visible = !_uninstallMode;
        content.Controls.Add(_hostname);

        var secretLabel = new Label
        {
            Text = "Device approval",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(42, 58, 84),
            AutoSize = true,
            Location = new Point(44, 425),
            Visible = !_uninstallMode
        };
        content.Controls.Add(secretLabel);
        _siteSecret.Location = new Point(44, 449); _siteSecret.Size = new Size(496, 30);
        // Characters are masked with the system password character.
        _siteSecret.UseSystemPasswordChar = true;
        new ToolTip().SetToolTip(_siteSecret, InstallerEngine.IsInstalled
            ? "Leave blank to keep the current device approval"
            : "Configured automatically by the installation code");
        // Follows the same rule as the hostname box: editable only when an installation already
        // exists.
        _siteSecret.ReadOnly = !InstallerEngine.IsInstalled;
        _siteSecret.Visible = !_uninstallMode;
        content.Controls.Add(_siteSecret);
        content.Controls.Add(new Label
        {
            Text = "The Cloudflare key stays encrypted in Supabase and is never included in this installer.",
            ForeColor = Color.FromArgb(22, 128, 82),
            Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
            AutoSize = false, Size = new Size(496, 38),
            Location = new Point(44, 491),
            Visible = !_uninstallMode
        });

        _removeSettings.Text = "Also remove the protected tunnel token";
        _removeSettings.ForeColor = Color.FromArgb(160, 42, 42);
        _removeSettings.AutoSize = true;
        // Placed at the same spot as the installation-code box. Only one of the two is visible in
        // a given mode, so they never overlap on screen.
        _removeSettings.Location = new Point(44, 321);
        _removeSettings.Visible = _uninstallMode;
        content.Controls.Add(_removeSettings);
        _status.Text = _uninstallMode
            ? "Ready to uninstall."
            : "Product Edge must already be running at 127.0.0.1:47831.";
        _status.ForeColor = Color.FromArgb(72, 88, 116);
        _status.AutoSize = false;
        // Tall enough for the five-line checklist that ShowGatewayStatus writes into this label.
        _status.Size = new Size(496, 132); _status.Location = new Point(44, 533);
        content.Controls.Add(_status);

        _progress.Location = new Point(44, 671);
        _progress.Size = new Size(496, 8);
        _progress.Visible = false;
        content.Controls.Add(_progress);

        _checkStatus.Text = "Check status";
        _checkStatus.Size = new Size(132, 42);
        _checkStatus.Location = new Point(44, 692);
        _checkStatus.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        _checkStatus.FlatStyle = FlatStyle.Flat;
        _checkStatus.FlatAppearance.BorderColor = Color.FromArgb(135, 162, 211);
        _checkStatus.BackColor = Color.FromArgb(232, 239, 255);
        _checkStatus.ForeColor = Color.FromArgb(23, 71, 180);
        _checkStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        // Shown only in install mode over an existing installation. After a successful install,
        // Primary_Click also makes it visible.
        _checkStatus.Visible = !_uninstallMode && InstallerEngine.IsInstalled;
        _checkStatus.Click += CheckStatus_Click;
        content.Controls.Add(_checkStatus);

        _cancel.Text = "Cancel";
        _cancel.Size = new Size(105, 42);
        _cancel.Location = new Point(307, 692);
        _cancel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        _cancel.FlatStyle = FlatStyle.Flat;
        _cancel.FlatAppearance.BorderColor = Color.FromArgb(204, 214, 232);
        _cancel.BackColor = Color.White;
        // Cancel is disabled while an operation runs, so the form cannot be closed through it
        // mid-operation.
        _cancel.Click += (_, _) => Close();
        content.Controls.Add(_cancel);

        _primary.Text = _uninstallMode ? "Uninstall" : InstallerEngine.IsInstalled ? "Update" : "Install now";
        _primary.Size = new Size(145, 42);
        _primary.Location = new Point(420, 692);
        _primary.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        _primary.FlatStyle = FlatStyle.Flat;
        _primary.FlatAppearance.BorderSize = 0;
        _primary.BackColor = _uninstallMode ? Color.FromArgb(209, 48, 48) : Color.FromArgb(28, 78, 232);
        _primary.ForeColor = Color.White;
        _primary.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        _primary.Click += Primary_Click;
        content.Controls.Add(_primary);
    }

    /// <summary>
    /// As an async void handler, it catches every exception itself so that failures appear in a
    /// message box and are not left unobserved.
    /// </summary>
    private async void Primary_Click(object? sender, EventArgs eventArgs)
    {
        if (_finished)
        {
            Close();
            return;
        }

        // Every input and button is locked, so the values cannot change and a second operation
        // cannot start while the engine is working.
        _primary.Enabled = false;
        _cancel.Enabled = false;
        _installationCode.Enabled = false;
        _hostname.Enabled = false;
        _siteSecret.Enabled = false;
        _removeSettings.Enabled = false;
        _checkStatus.Enabled = false;
        _progress.Visible = true;
        _progress.Value = 2;

        // Progress<T> is created on the UI thread and captures its synchronization context, so
        // this callback runs on the UI thread even though the engine reports from inside Task.Run.
        // The clamp keeps ProgressBar.Value within its default 0–100 range, where out-of-range
        // values throw.
        var progress = new Progress<InstallProgress>(value =>
        {
            _progress.Value = Math.Clamp(value.Percent, 0, 100);
            _status.Text = value.Message;
        });

        try
        {
            if (_uninstallMode)
            {
                await Task.Run(() => _engine.Uninstall(_removeSettings.Checked, progress));
                _title.Text = "Mobile Gateway was removed";
                _description.Text = "Product Edge and Firebird were not changed.";
            }
            else
            {
                // The field values are copied into locals on the UI thread before Task.Run, so the
                // background lambda works only on strings.
                var installationCode = _installationCode.Text;
                var requestedHostname = _hostname.Text;
                var siteSecret = _siteSecret.Text;
                var result = await Task.Run(() =>
                    _engine.InstallAutomatic(installationCode, requestedHostname, siteSecret, progress));
                // The code and the device secret are cleared after success so they do not stay in
                // the form.
                _installationCode.Clear(); _siteSecret.Clear();
                // When Ready is false the install still counts as successful; only the wording
                // changes, to say that activation continues in the background.
                _title.Text = result.Status.Ready ? "Mobile Gateway is ready" : "Mobile Gateway is installed";
                _description.Text = result.Status.Ready
                    ? "The public address is connected directly to the OblaRo login."
                    : "Cloudflare is activating the public address. The Gateway will keep connecting in the background.";
                ShowGatewayStatus(result.Status);
                _checkStatus.Visible = true;
            }

            // On the success path only the primary button is re-enabled, now as Finish. Cancel and
            // the inputs stay disabled.
            _progress.Value = 100;
            _finished = true;
            _primary.Enabled = true;
            _primary.Text = "Finish";
            _primary.BackColor = Color.FromArgb(22, 142, 87);
        }
        catch (Exception exception)
        {
            // On failure every control is unlocked again so the user can correct the input and
            // retry; the exception message is shown as-is.
            _progress.Visible = false;
            _primary.Enabled = true;
            _cancel.Enabled = true;
            _installationCode.Enabled = true;
            _hostname.Enabled = true;
            _siteSecret.Enabled = true;
            _removeSettings.Enabled = true;
            _checkStatus.Enabled = true;
            _status.Text = "The operation could not be completed.";
            MessageBox.Show(exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs the engine's status verification with the same lock-and-report pattern. The finally
    /// block re-enables the three buttons whether the check succeeds or throws.
    /// </summary>
    private async void CheckStatus_Click(object? sender, EventArgs eventArgs)
    {
        _checkStatus.Enabled = false;
        _primary.Enabled = false;
        _cancel.Enabled = false;
        _progress.Visible = true;
        _progress.Value = 5;
        _status.ForeColor = Color.FromArgb(72, 88, 116);
        _status.Text = "Checking the service, Product Edge, Cloudflare tunnel, public address, and device approval...";
        var progress = new Progress<InstallProgress>(value =>
        {
            _progress.Value = Math.Clamp(value.Percent, 0, 100);
            _status.Text = value.Message;
        });

        try
        {
            var result = await Task.Run(() => _engine.VerifyStatus(progress));
            ShowGatewayStatus(result);
            _title.Text = result.Ready ? "Mobile Gateway is ready" : "Mobile Gateway needs attention";
            _description.Text = result.Ready
                ? "Every required component is working correctly."
                : "Review the item marked below and check again.";
            // A not-ready result resets and hides the bar, so a full bar appears only when every
            // check passes.
            _progress.Value = result.Ready ? 100 : 0;
            _progress.Visible = result.Ready;
        }
        catch (Exception exception)
        {
            _progress.Visible = false;
            _status.ForeColor = Color.FromArgb(185, 28, 28);
            _status.Text = "The Gateway status could not be checked.";
            MessageBox.Show(exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _checkStatus.Enabled = true; _primary.Enabled = true; _cancel.Enabled = true;
        }
    }

    /// <summary>
    /// Builds five checklist lines. The service line needs both ServiceRunning and
    /// GatewayResponding, and the tunnel line needs both TunnelRunning and TunnelConnected. For
    /// example, running but not responding gives "✕  Gateway service running". An empty public
    /// address, or device access that is not enabled, gets a neutral "○" instead of a failure mark.
    /// </summary>
    private void ShowGatewayStatus(GatewayStatus status)
    {
        static string Mark(bool ready) => ready ? "✓" : "✕";
        var lines = new List<string>
        {
            Mark(status.ServiceRunning && status.GatewayResponding) + "  Gateway service running",
            Mark(status.ProductEdgeReady) + "  Product Edge ready",
            Mark(status.TunnelRunning && status.TunnelConnected) + "  Cloudflare tunnel connected"
        };
        lines.Add(status.PublicAddress.Length == 0
            ? "○  Public address not recorded"
            : Mark(status.PublicAddressReachable) + "  https://" + status.PublicAddress);
        lines.Add(status.DeviceAccessEnabled
            ? Mark(status.DeviceAccessConfigured) + "  Device approval configured"
            : "○  Device approval is not enabled");
        _status.Text = string.Join(Environment.NewLine, lines);
        // The colour follows status.Ready as reported by GatewayStatus and is not derived from the
        // marks above.
        _status.ForeColor = status.Ready ? Color.FromArgb(16, 122, 76) : Color.FromArgb(180, 83, 9);
    }

    /// <summary>
    /// Reads the embedded logo and returns null if the resource is absent, in which case the
    /// PictureBox stays empty. Image.FromStream needs its stream for the image's whole lifetime, so
    /// the picture is copied into a new Bitmap, which lets both the stream and the first image be
    /// disposed here.
    /// </summary>
    private static Image? LoadBrandImage()
    {
        using var stream = typeof(InstallerForm).Assembly
            .GetManifestResourceStream("OblaRo.MobileGateway.Setup.brand.png");
        if (stream is null)
        {
            return null;
        }

        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    /// <summary>
    /// Replaces the background paint with a linear gradient. At an angle of 90 degrees it runs from
    /// StartColor at the top to EndColor at the bottom.
    /// </summary>
    private sealed class GradientPanel : Panel
    {
        /// <summary>
        /// Init-only, so the colours can be set only in an object initializer, as BuildLayout does.
        /// </summary>
        public Color StartColor { get; init; } = Color.Black;
        public Color EndColor { get; init; } = Color.DarkBlue;

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle, StartColor, EndColor, 90F);
            eventArgs.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }
}
