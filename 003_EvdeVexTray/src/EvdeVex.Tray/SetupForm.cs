using System.Diagnostics;
using EvdeVex.Core;
using EvdeVex.Core.Api;
using EvdeVex.Core.Bootstrap;
using EvdeVex.Core.Identity;
using EvdeVex.Core.Legacy;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Releases;
using EvdeVex.Core.Security;
using EvdeVex.Core.Settings;
using QRCoder;

namespace EvdeVex.Tray;

/// <summary>
/// First-run Setup wizard: enrolls this machine with Brain Portal (enrollment code,
/// QR pairing or OTP reinstall), bootstraps SQL Server, installs prerequisites,
/// stages the assigned releases and writes the legacy config.
/// </summary>
public class SetupForm : Form
{
	/// <summary>
	/// Modern takes Common/Till connection details from Brain Portal. Classic takes them from the
	/// picker panel and needs Connect before Install.
	/// </summary>
	private enum InstallerMode
	{
		Modern,
		Classic,
	}

	/// <summary>
	/// Values for the Local database section of the legacy config. OnAzure is a flag string written
	/// through as-is.
	/// </summary>
	private readonly record struct LegacyLocalDetails(string Host, string User, string Pswd, string DbName, string OnAzure);

	private readonly TextBox _fastApiUrlBox;
	private readonly TextBox _portalUrlBox;
	private readonly TextBox _enrollmentCodeBox;
	private readonly TextBox _saPasswordBox;
	private readonly ComboBox _machineRoleBox;
	private readonly TextBox _sqlInstallerPathBox;
	private readonly Button _browseButton;
	private readonly Button _installButton;
	private readonly PictureBox _qrBox;
	private readonly Label _pairingStatusLabel;
	private readonly TextBox _logBox;

	// The QR pairing session starts automatically when this form opens -- no separate
	// "Generate" button.
	private readonly System.Windows.Forms.Timer _pairingTimer;
	/// <summary>
	/// Null until a pairing session starts. The poll timer does nothing and the URL box's Leave
	/// handler retries while it stays null.
	/// </summary>
	private string? _pairingSessionId;

	private InstallerMode _installerMode;
	private readonly Button _modernTabButton;
	private readonly Button _classicTabButton;
	private readonly ClassicDbPickerControl _classicPicker;
	private readonly Panel _classicPanel;

	// First-run-only notice, set by CheckForLegacyInstall() -- hidden (and its
	// content blank) when nothing else is installed, since this panel only
	// exists on a true first install anyway.
	private readonly Panel _legacyNoticePanel;
	private readonly Label _legacyNoticeLabel;

	public event EventHandler? SetupCompleted;

	public SetupForm()
	{
		Text = "EvdeVex — Setup (v" + AppVersionInfo.Current + ")";
		Width = 720;
		Height = 560;
		StartPosition = FormStartPosition.CenterScreen;
		// A failed icon extraction is ignored; the form keeps the default icon.
		try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

		_fastApiUrlBox = new TextBox { Text = "https://api.vendor-cloud.example" };
		_portalUrlBox = new TextBox { Text = "https://portal.vendor-cloud.example" };
		_enrollmentCodeBox = new TextBox();
		_saPasswordBox = new TextBox { Text = "<SA_PASSWORD>", UseSystemPasswordChar = true };
		_machineRoleBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
		_sqlInstallerPathBox = new TextBox();
		_browseButton = new Button { Text = "Browse…" };
		_installButton = new Button { Text = "Install" };

		_qrBox = new PictureBox { Width = 140, Height = 140, SizeMode = PictureBoxSizeMode.Zoom };
		_pairingStatusLabel = new Label { Text = "", AutoSize = true, ForeColor = Color.DimGray };
		_logBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
		// Polls pairing status every 3 seconds once a session exists.
		_pairingTimer = new System.Windows.Forms.Timer { Interval = 3000 };
		_modernTabButton = new Button { Text = "Modern Installer", Width = 160, Height = 32 };
		_classicTabButton = new Button { Text = "Classic Installer", Width = 160, Height = 32 };
		_classicPicker = new ClassicDbPickerControl { Left = 12, Top = 8, Visible = false };
		_classicPanel = new Panel { Dock = DockStyle.Top, AutoSize = true, Visible = false };
		_legacyNoticePanel = new Panel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.FromArgb(255, 244, 229), Padding = new Padding(12, 8, 12, 8), Visible = false };
		_legacyNoticeLabel = new Label { AutoSize = true, MaximumSize = new Size(680, 0), ForeColor = Color.FromArgb(138, 90, 0), Font = new Font("Segoe UI", 9f) };

		var layout = new TableLayoutPanel
		{
			Dock = DockStyle.Top,
			ColumnCount = 2,
			AutoSize = true,
			Padding = new Padding(12),
		};
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

		AddRow(layout, "genesis-fast-api URL", _fastApiUrlBox);
		AddRow(layout, "Brain Portal URL\n(for QR registration)", _portalUrlBox);

		// Enrollment code + pairing status share one row: the code box on top and the
		// live pairing status text beneath it, so the status doesn't need a row of its own.
		var enrollmentRowPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown };
		var enrollmentBoxRow = new FlowLayoutPanel { AutoSize = true };
		_enrollmentCodeBox.Width = 200;
		enrollmentBoxRow.Controls.Add(_enrollmentCodeBox);
		enrollmentRowPanel.Controls.Add(enrollmentBoxRow);
		enrollmentRowPanel.Controls.Add(_pairingStatusLabel);
		AddRow(layout, "Enrollment code\n(or scan the QR ->)", enrollmentRowPanel);
		AddRow(layout, "SA password", _saPasswordBox);
		_machineRoleBox.Items.AddRange(new object[] { "POS", "Backoffice", "Server" });
		// POS is the default. RunInstallAsync also maps any other text, or no selection, to Pos.
		_machineRoleBox.SelectedIndex = 0;
		AddRow(layout, "Machine role", _machineRoleBox);

		var fileRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
		_sqlInstallerPathBox.Width = 280;
		_browseButton.Click += (_, _) => BrowseForInstaller();
		fileRow.Controls.Add(_sqlInstallerPathBox);
		fileRow.Controls.Add(_browseButton);
		AddRow(layout, "SQL Express installer\n(optional — auto-fetched from\nBrain Portal if SQL isn't\nalready installed and this\nis left blank)", fileRow);

		_installButton.Click += async (_, _) => await RunInstallAsync();
		var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
		buttonRow.Controls.Add(_installButton);
		// An empty label fills column 0 so the Install button lines up under the input column.
		layout.RowCount++;
		layout.Controls.Add(new Label(), 0, layout.RowCount - 1);
		layout.Controls.Add(buttonRow, 1, layout.RowCount - 1);

		var qrLayout = new TableLayoutPanel
		{
			Dock = DockStyle.Top,
			ColumnCount = 2,
			AutoSize = true,
		};
		qrLayout.Controls.Add(layout, 0, 0);

		var qrColumn = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12) };
		qrColumn.Controls.Add(new Label { Text = "Scan to register\n(demo installs)", AutoSize = true });
		qrColumn.Controls.Add(_qrBox);
		qrLayout.Controls.Add(qrColumn, 1, 0);

		_pairingTimer.Tick += async (_, _) => await PollPairingStatusAsync();

		// Picker toggle row: Modern (default) / Classic. The same standard Setup path
		// (enroll → stage → install) runs either way — see SetupForm.RunInstallAsync.
		var modeRow = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(12, 12, 12, 0) };
		_modernTabButton.Click += (_, _) => SetInstallerMode(InstallerMode.Modern);
		_classicTabButton.Click += (_, _) => SetInstallerMode(InstallerMode.Classic);
		modeRow.Controls.Add(_modernTabButton);
		modeRow.Controls.Add(_classicTabButton);

		_classicPicker.Left = 12;
		_classicPicker.Top = 8;
		_classicPanel.Controls.Add(_classicPicker);
		_classicPanel.Padding = new Padding(12, 0, 12, 0);

		_legacyNoticePanel.Controls.Add(_legacyNoticeLabel);

		var stackPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
		stackPanel.Controls.Add(_legacyNoticePanel);
		stackPanel.Controls.Add(modeRow);
		stackPanel.Controls.Add(_classicPanel);
		stackPanel.Controls.Add(qrLayout);

		Controls.Add(_logBox);
		Controls.Add(stackPanel);

		// Applies the default mode's panel visibility and button styles; the constructor alone
		// leaves the Modern button unstyled.
		SetInstallerMode(InstallerMode.Modern);

		// Detect a pre-existing, non-EvdeVex install (legacy POS/backoffice
		// machines) and show a notice -- informational only for now; nothing is
		// moved, removed, or converted automatically. We always land here on a
		// true first run (no credential stored), but the detection itself is
		// cheap registry/file-path checks, never a blocking prompt.
		CheckForLegacyInstall();

		// Start the QR pairing session as soon as the form is actually on screen --
		// not in the constructor -- so a slow or unreachable FastApi/Brain Portal can
		// never block or even delay this window from appearing. The registration URL
		// points at the Brain Portal URL entered above, not the FastApi host.
		Shown += async (_, _) => await StartPairingAsync();
		// A FastApi URL typed in after an unreachable one gets its pairing session then.
		_fastApiUrlBox.Leave += async (_, _) => { if (_pairingSessionId is null) await StartPairingAsync(); };
		// Stops polling so no tick touches controls after the form has closed.
		FormClosed += (_, _) => _pairingTimer.Stop();
	}

	/// <summary>
	/// Detection errors are logged and ignored, leaving the notice hidden. It must never stop Setup
	/// from opening.
	/// </summary>
	private void CheckForLegacyInstall()
	{
		IReadOnlyList<LegacyInstallSignal> signals;
		try
		{
			signals = LegacyInstallDetector.Detect();
		}
		catch (Exception ex)
		{
			FileLogger.Log("CheckForLegacyInstall: detection failed, continuing without it: " + ex.Message);
			return;
		}

		// With no signals the panel keeps the Visible = false it was constructed with.
		if (signals.Count == 0) return;

		var detailLines = string.Join("\n", signals.Select(s => "  • " + s.Description + ": " + s.Location));
		_legacyNoticeLabel.Text =
			"⚠ We found signs of an existing Genesis install on this machine:\n" +
			detailLines + "\n\n" +
			"This is a notice only for now — nothing will be changed or removed " +
			"automatically. You can continue with a fresh Setup below; moving an " +
			"existing install over to EvdeVex is a feature we're actively building.";
		_legacyNoticePanel.Visible = true;
		FileLogger.Log($"CheckForLegacyInstall: found {signals.Count} signal(s): {string.Join("; ", signals.Select(s => s.Location))}");
	}

	private void SetInstallerMode(InstallerMode mode)
	{
		_installerMode = mode;
		_classicPanel.Visible = mode == InstallerMode.Classic;
		_classicPicker.Visible = mode == InstallerMode.Classic;

		// WinForms WPF-less way to show which tab is active without adding a
		// full theme/styling framework: the active tab's button goes flat,
		// the inactive one stays a normal raised button.
		_modernTabButton.FlatStyle = mode == InstallerMode.Modern ? FlatStyle.Flat : FlatStyle.Standard;
		_classicTabButton.FlatStyle = mode == InstallerMode.Classic ? FlatStyle.Flat : FlatStyle.Standard;
	}

	/// <summary>
	/// Appends one row: label in column 0, control filling column 1. Rows render in call order.
	/// </summary>
	private static void AddRow(TableLayoutPanel layout, string label, Control control)
	{
		layout.RowCount++;
		layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, layout.RowCount - 1);
		control.Dock = DockStyle.Fill;
		layout.Controls.Add(control, 1, layout.RowCount - 1);
	}

	private void BrowseForInstaller()
	{
		using var dialog = new OpenFileDialog { Filter = "SQL Server installer (*.exe)|*.exe" };
		if (dialog.ShowDialog(this) == DialogResult.OK)
		{
			_sqlInstallerPathBox.Text = dialog.FileName;
		}
	}

	/// <summary>
	/// Writes the same text to the on-screen log and the file log. Use LogGeneric when the screen
	/// should get a simpler message.
	/// </summary>
	private void Log(string message)
	{
		_logBox.AppendText(message + Environment.NewLine);
		FileLogger.Log(message);
	}

	/// <summary>
	/// For messages the user sees unconditionally even when "Debug Logs" is off (the Setup log box
	/// is always visible during Setup) -- keeps the on-screen detail a plain, fleet-user-friendly
	/// summary while the persistent, rotating, 7-day log (only written when Debug Logs is on) keeps
	/// the raw detail available if this ever needs to be diagnosed after the fact.
	/// </summary>
	private void LogGeneric(string uiMessage, string fileDetail)
	{
		_logBox.AppendText(uiMessage + Environment.NewLine);
		FileLogger.Log(fileDetail);
	}

	/// <summary>
	/// Downloads a single requirement-file binary (a .msi/.cab/.exe the web builder uploaded for a
	/// specific customer config setting's install step) to the OS temp directory, preserving the
	/// original filename from its URL so anything in the install chain that checks a filename still
	/// sees what it expects.
	/// </summary>
	private static async Task<string> DownloadRequirementFileAsync(RequirementFileDto requirement)
	{
		// The name comes from the URL's path, so a query string is not part of it. A path ending
		// in '/' falls back to Key + ".exe", e.g. "sql-express-x64.exe". An existing temp file
		// with the same name is overwritten.
		var fileName = Path.GetFileName(new Uri(requirement.FileUrl).LocalPath);
		if (string.IsNullOrWhiteSpace(fileName)) fileName = requirement.Key + ".exe";
		var destPath = Path.Combine(Path.GetTempPath(), fileName);

		using var http = new HttpClient();
		using var response = await http.GetAsync(requirement.FileUrl, HttpCompletionOption.ResponseHeadersRead);
		// A non-success status throws, which RunInstallAsync reports as "Setup failed".
		response.EnsureSuccessStatusCode();

		using var stream = await response.Content.ReadAsStreamAsync();
		using var fileStream = File.Create(destPath);
		await stream.CopyToAsync(fileStream);

		return destPath;
	}

	/// <summary>
	/// Runs once when the form opens. By this point it is already visible (Shown fires
	/// after the form is on screen) -- the StartPairingAsync call itself can still be slow
	/// if genesis-fast-api or Brain Portal is unreachable, so it is awaited and updates
	/// the UI when it completes, never blocking the window from appearing in the first place.
	/// </summary>
	private async Task StartPairingAsync()
	{
		// With no URL no session starts; leaving the URL box later tries again.
		if (string.IsNullOrWhiteSpace(_fastApiUrlBox.Text)) return;

		try
		{
			var client = new FastApiClient(_fastApiUrlBox.Text.Trim());
			var result = await client.StartPairingAsync(CancellationToken.None);
			_pairingSessionId = result.SessionId;

			var url = _portalUrlBox.Text.Trim().TrimEnd('/') + "/register/" + result.SessionId;
			RenderQrCode(url);
			_pairingStatusLabel.Text = "Waiting for phone registration…";
			// The timer starts only after a session id exists, so every tick has one to query.
			_pairingTimer.Start();
		}
		catch (Exception ex)
		{
			// Non-fatal -- the user can still just fill in the enrollment code by hand.
			_pairingStatusLabel.Text = "QR registration unavailable — enter a code manually.";
			Log("Pairing session could not start: " + ex.Message);
		}
	}

	private async Task PollPairingStatusAsync()
	{
		if (_pairingSessionId is null) return;
		try
		{
			var client = new FastApiClient(_fastApiUrlBox.Text.Trim());
			var status = await client.GetPairingStatusAsync(_pairingSessionId, CancellationToken.None);
			// "Completed" without a code, and any other status, keep the timer running.
			if (status.Status == "Completed" && !string.IsNullOrWhiteSpace(status.EnrollmentCode))
			{
				_enrollmentCodeBox.Text = status.EnrollmentCode;
				_pairingStatusLabel.Text = "Registered on phone — code filled in below.";
				_pairingTimer.Stop();
			}
			else if (status.Status == "Expired")
			{
				_pairingStatusLabel.Text = "QR expired — enter a code manually.";
				_pairingTimer.Stop();
			}
		}
		catch
		{
			// Transient; try again on the next tick.
		}
	}

	private void RenderQrCode(string url)
	{
		using var generator = new QRCodeGenerator();
		var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
		// 10 pixels per QR module. The picture box's Zoom mode scales the result into its 140x140
		// area.
		var png = new PngByteQRCode(data).GetGraphic(10);
		using var stream = new MemoryStream(png);
		_qrBox.Image = new Bitmap(stream);
	}

	private async Task RunInstallAsync()
	{
		if (string.IsNullOrWhiteSpace(_fastApiUrlBox.Text))
		{
			MessageBox.Show(this, "genesis-fast-api URL is required.", "EvdeVex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		// Classic mode reads Common/Till from the picker, so Install waits until it has connected.
		if (_installerMode == InstallerMode.Classic && !_classicPicker.IsConnected)
		{
			MessageBox.Show(this, "Click Connect in the Classic Installer panel first — Common/Till need to resolve before Install can run.", "EvdeVex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		_installButton.Enabled = false;
		// Stopped so a late pairing result cannot change the enrollment code while Install is
		// running.
		_pairingTimer.Stop();
		_logBox.Clear();
		try
		{
			// Identity is created on first run, not first enrollment.
			// Idempotent: returns the existing identity untouched on every subsequent
			// run (Setup, Repair, auto-update).
			var genesisUuid = GenesisIdentity.GetOrCreateGenesisUuid();
			Log("GenesisUuid: " + genesisUuid);

			// Captured *before* StageAsync/RemoveLegacyInstall below -- the real,
			// successful install's own launcher/self-update folder is already on
			// disk by then, so re-checking here would always wrongly report "no
			// legacy install to clean up" and silently skip it.
			var hasLegacyInstallToRemove = LegacyInstallCleaner.HasLegacyInstall();

			var api = new FastApiClient(_fastApiUrlBox.Text.Trim());
			var machineInfo = MachineInfoCollector.Collect();

			// No enrollment code entered means this is most likely an already-registered
			// machine reinstalling, so try redeeming an OTP against its stable GenesisUuid
			// instead of failing outright with "no enrollment code".
			EnrollResponseDto enrollment;
			// A blank code means the OTP reinstall path. The OTP is issued and redeemed at once
			// against the stable GenesisUuid.
			if (string.IsNullOrWhiteSpace(_enrollmentCodeBox.Text))
			{
				Log("No enrollment code entered — trying self-service OTP reinstall for this machine's existing identity...");
				try
				{
					var otp = await api.IssueOtpAsync(genesisUuid, CancellationToken.None);
					Log($"OTP issued (expires {otp.ExpiresAt:t}) — redeeming immediately...");
					enrollment = await api.RedeemOtpAsync(genesisUuid, otp.OtpCode, _machineRoleBox.SelectedItem?.ToString(), CancellationToken.None);
					Log("OTP redeemed — this machine's identity was already known to Brain Portal.");
				}
				catch (Exception otpEx)
				{
					MessageBox.Show(this, "This machine isn't already known to Brain Portal (" + otpEx.Message + ") — enter an enrollment code and try again.", "EvdeVex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					_installButton.Enabled = true;
					return;
				}
			}
			else
			{
				Log("Enrolling with Brain Portal...");
				enrollment = await api.EnrollAsync(
					_enrollmentCodeBox.Text.Trim(),
					genesisUuid,
					Environment.MachineName,
					AppVersionInfo.Current,
					machineInfo,
					_machineRoleBox.SelectedItem?.ToString(),
					CancellationToken.None);
			}

			// Saved before the token request, so a token failure still leaves this credential
			// stored.
			SecretStore.Save(new StoredCredential { CredentialId = enrollment.CredentialId, ClientSecret = enrollment.ClientSecret });
			Log("Enrolled. CredentialId: " + enrollment.CredentialId);

			Log("Requesting access token...");
			// Called only to prove the new credential works. The token is not kept here, and a
			// failure aborts Setup.
			await api.GetTokenAsync(enrollment.CredentialId, enrollment.ClientSecret, CancellationToken.None);
			Log("Token acquired.");

			// Must match the role box's item texts. Anything else, including no selection, becomes
			// Pos.
			var role = _machineRoleBox.SelectedItem?.ToString() switch
			{
				"Backoffice" => MachineRole.Backoffice,
				"Server" => MachineRole.Server,
				_ => MachineRole.Pos,
			};
			// Replaces the stored settings with only HostUrl and MachineRole set.
			LocalSettingsStore.Save(new LocalSettings { HostUrl = _fastApiUrlBox.Text.Trim(), MachineRole = role });

			// A Server serves each site relay's GET /releases HTTP request -- HttpListener
			// there binds to all interfaces, so without an inbound firewall allow rule Windows
			// Firewall drops the request regardless of whether the Server's own
			// LocalReleaseRelay is even running. Best-effort, logged, never blocks enrollment.
			if (role == MachineRole.Server)
			{
				Log("Server role selected -- opening this machine's firewall for the site relay...");
				LocalReleaseRelay.TryOpenFirewallPort(RelayEndpoint.ResolvePort(), Log);
			}

			// Stays null in Classic mode or when the fetch fails. A failed fetch is only logged,
			// and Setup goes on with a local SQL bootstrap.
			DbConnectionDto? dbConfig = null;
			if (_installerMode == InstallerMode.Modern)
			{
				try
				{
					dbConfig = await api.GetDbConfigAsync(CancellationToken.None);
					Log(dbConfig is null
						? "Modern Registration: no DB connection registered for this customer yet."
						: "Modern Registration: found this customer's DB connection in Brain Portal.");
				}
				catch (Exception dbConfigEx)
				{
					Log("Modern Registration: GET /releases/db-config FAILED: " + dbConfigEx.Message);
				}
			}

			SqlBootstrapOptions sqlOptions;
			LegacyLocalDetails localDetails;
			// UseExisting counts only with a LocalHost. Missing user, password or name default to
			// "sa", "" and GENESIS-TILL, and the SA password box is not used for this connection.
			if (dbConfig?.LocalMode == "UseExisting" && dbConfig.LocalHost is not null)
			{
				Log("Brain Portal specifies an existing remote Local (Till) database — skipping local SQL Express bootstrap entirely.");
				sqlOptions = new SqlBootstrapOptions { SaPassword = _saPasswordBox.Text };
				localDetails = new LegacyLocalDetails(
					dbConfig.LocalHost,
					dbConfig.LocalUser ?? "sa",
					dbConfig.LocalPassword ?? "",
					dbConfig.LocalDbName ?? "GENESIS-TILL",
					dbConfig.LocalOnAzure);
			}
			else
			{
				Log("Starting SQL Server bootstrap...");
				// The installer is fetched only when the path is blank and no SQL Server is found.
				// If SQL is already installed, the bootstrapper runs with no installer path.
				string? sqlInstallerPath = string.IsNullOrWhiteSpace(_sqlInstallerPathBox.Text) ? null : _sqlInstallerPathBox.Text;
				if (sqlInstallerPath is null)
				{
					var probe = new SqlBootstrapper(new SqlBootstrapOptions { SaPassword = _saPasswordBox.Text }, Log);
					if (!probe.IsSqlInstalled())
					{
						Log("SQL Server not found locally — fetching installer from Brain Portal (key: sql-express-x64)...");
						var sqlRequirement = await api.GetRequirementFileAsync("sql-express-x64", CancellationToken.None);
						sqlInstallerPath = await DownloadRequirementFileAsync(sqlRequirement);
						Log("Downloaded installer to " + sqlInstallerPath);
					}
				}

				sqlOptions = new SqlBootstrapOptions
				{
					SaPassword = _saPasswordBox.Text,
					BundledInstallerPath = sqlInstallerPath,
				};

				var sqlBootstrapper = new SqlBootstrapper(sqlOptions, Log);
				var sqlResult = await sqlBootstrapper.RunAsync(CancellationToken.None);
				Log(sqlResult.SqlWasAlreadyInstalled ? "SQL Server was already present — reused existing instance." : "SQL Server was installed fresh.");
				Log(sqlResult.DatabaseCreated ? "GENESIS-TILL database created." : "GENESIS-TILL database already existed.");
				// A bootstrapped Local database is always localhost as sa, with the typed SA
				// password and OnAzure "N".
				localDetails = new LegacyLocalDetails("localhost", "sa", sqlOptions.SaPassword, sqlOptions.DatabaseName, "N");
			}

			ReleasePromoter.PrepareUpdateStaging();

			Log("Installing other required prerequisites...");
			var prereqInstaller = new PrerequisiteInstaller(api, Log);
			var prereqFailures = new List<PrerequisiteItemResult>();
			// Only PrerequisiteInstallException is tolerated. Any other exception aborts Setup
			// through the outer catch.
			try
			{
				var prereqResult = await prereqInstaller.InstallRequiredAsync(CancellationToken.None);
				var installed = prereqResult.Items.Count(i => i.Status == PrerequisiteStatus.Installed);
				var alreadyPresent = prereqResult.Items.Count(i => i.Status == PrerequisiteStatus.Present);
				Log($"Prerequisites: {installed} installed, {alreadyPresent} already present.");
			}
			catch (PrerequisiteInstallException prereqEx)
			{
				// Dependencies partially installed (or none at all) don't stop this
				// install from fully registering the customer's installed software with
				// Brain Portal. Notify at the end rather than aborting here.
				prereqFailures = prereqEx.Failures.ToList();
				Log($"WARNING: {prereqFailures.Count} prerequisite(s) failed — continuing setup anyway. {prereqEx.Message}");
			}

			var stageResult = await ReleaseStager.StageAsync(api, Log);

			await ApplyLegacyConfigAsync(api, stageResult.Staged, localDetails, dbConfig);

			// Uses the value captured before staging; see the comment there.
			if (hasLegacyInstallToRemove)
			{
				Log("Setup succeeded — removing the old Genesis installation...");

				// Captured *before* RemoveLegacyInstall so the stored credential and
				// local settings can be put back if the cleanup removes them.
				var storedCredentialBefore = SecretStore.Load();
				var localSettingsBefore = LocalSettingsStore.Load();

				LegacyInstallCleaner.RemoveLegacyInstall(Log);

				// Backstop: restores any setup data that went missing during the cleanup.
				var restored = SetupDataGuard.RestoreMissing(
					storedCredentialBefore,
					localSettingsBefore,
					SecretStore.Load,
					SecretStore.Save,
					LocalSettingsStore.Load,
					LocalSettingsStore.Save);
				if (restored.Count > 0)
				{
					Log("WARNING: setup data was removed during legacy cleanup; restored it (" + string.Join(", ", restored) + ").");
				}

				Log("Old Genesis installation removed.");
			}

			Log("Setup complete.");
			// Raised before the summary dialog, so handlers run while the dialog is still to come.
			SetupCompleted?.Invoke(this, EventArgs.Empty);
			if (prereqFailures.Count > 0)
			{
				var detail = string.Join("\n", prereqFailures.Select(f => "  - " + f.DisplayName + ": " + f.Detail));
				MessageBox.Show(this,
					$"EvdeVex setup finished, but {prereqFailures.Count} prerequisite(s) failed to install:\n\n{detail}\n\n" +
					"Everything else completed successfully. Some Genesis features may not work until these are resolved — " +
					"see Repair from the tray menu to retry.",
					"EvdeVex — Setup completed with warnings",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
			}
			else
			{
				MessageBox.Show(this, "EvdeVex setup complete.", "EvdeVex", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			// Closes only on success. On failure the form stays open and finally re-enables
			// Install for a retry.
			Close();
		}
		catch (Exception ex)
		{
			Log("ERROR: " + ex.Message);
			MessageBox.Show(this, "Setup failed: " + ex.Message, "EvdeVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		finally
		{
			_installButton.Enabled = true;
		}
	}

	/// <summary>
	/// Case-insensitive, so a staged "GENOTR" is matched as well.
	/// </summary>
	private static readonly HashSet<string> OtlFamily = new(StringComparer.OrdinalIgnoreCase) { "genOTL", "genOTS", "genOTR", "genOT2" };

	private async Task ApplyLegacyConfigAsync(FastApiClient api, List<StagedRelease> staged, LegacyLocalDetails localDetails, DbConnectionDto? dbConfig)
	{
		var configExists = File.Exists(LegacyConfigWriter.FilePath);
		LogGeneric(
			$"Existing configuration check: found={configExists}",
			$"Existing-config check: path={LegacyConfigWriter.FilePath}, found={configExists}");

		// Decide and back up *before* anything below -- including the OTL-family early
		// return -- so genOTR.exe itself always launches against a known-backed-up config.
		if (configExists)
		{
			// Cancel and ReuseExisting return before the OTL branch and before any write, so the
			// existing file is left exactly as it was.
			var choice = PromptForExistingConfig(LegacyConfigWriter.FilePath);
			if (choice == ExistingConfigChoice.Cancel)
			{
				LogGeneric(
					"Existing configuration prompt was closed without a choice — leaving it untouched.",
					"Existing MSHelp16.cnf prompt cancelled/closed — left as-is: " + LegacyConfigWriter.FilePath);
				return;
			}

			if (choice == ExistingConfigChoice.ReuseExisting)
			{
				LogGeneric(
					"Existing configuration found and kept as-is.",
					"Existing MSHelp16.cnf found and kept as-is: " + LegacyConfigWriter.FilePath);
				return;
			}

			if (choice == ExistingConfigChoice.BackupAndReplace)
			{
				// The backup suffix has one-second resolution. overwrite: false makes a second
				// backup in the same second throw, which fails Setup.
				var backupPath = LegacyConfigWriter.FilePath + $".bak-{DateTime.Now:yyyyMMdd-HHmmss}";
				File.Copy(LegacyConfigWriter.FilePath, backupPath, overwrite: false);
				LogGeneric("Existing configuration backed up.", "Existing MSHelp16.cnf backed up to: " + backupPath);
			}
		}

		// Any OTL-family exe means this method writes no config at all. genOTR writes its own when
		// it is staged and present.
		bool isOtlFamily = staged.Any(s => OtlFamily.Contains(s.ExeName));
		if (isOtlFamily)
		{
			var otr = staged.FirstOrDefault(s => string.Equals(s.ExeName, "genOTR", StringComparison.OrdinalIgnoreCase));
			if (otr is not null && File.Exists(otr.ExecutablePath))
			{
				Log("OTL-family machine — launching genOTR.exe to write its own config...");
				// Started without waiting, so Setup can finish before genOTR has written anything.
				Process.Start(new ProcessStartInfo(otr.ExecutablePath) { UseShellExecute = true });
			}
			else
			{
				Log("OTL-family release assigned, but genOTR.exe itself isn't — skipping legacy config. Assign genOTR so it can generate its own config.");
			}
			return;
		}

		LogGeneric("Writing configuration...", "Writing legacy MSHelp16.cnf (genMacReg format)...");

		// Only logged. The config is written even if the Local connection cannot be verified.
		var localOk = await LegacyDbConnectionValidator.CanConnectAsync(localDetails.Host, localDetails.DbName, localDetails.User, localDetails.Pswd);
		Log(localOk ? "Local database connection verified." : "WARNING: Local database connection could not be verified.");

		// Local password corrections from a previous run's find/fix step -- for the
		// case Brain Portal itself never supplies (or supplies the wrong) password
		// for the Modern path: Common and/or Till.
		var overrides = DbConnectionOverrideStore.Load();
		bool overridesChanged = false;

		// One unified block per database so the find/fix step below corrects the
		// password at its single source for BOTH installer modes.
		string? commonHost, commonDbName, commonUser, commonPswd, commonOnAzure;
		string? tillHost, tillDbName, tillUser, tillPswd, tillOnAzure;
		string company, branch;

		if (_installerMode == InstallerMode.Classic)
		{
			commonHost = _classicPicker.CommonHost;
			commonDbName = _classicPicker.CommonDbName;
			commonUser = _classicPicker.CommonUser;
			commonOnAzure = "N";
			commonPswd = await ResolveWorkingPasswordAsync("Common (GenesisCommon)", commonHost, commonDbName, commonUser,
				overrides?.CommonPassword ?? _classicPicker.CommonPswd);

			tillHost = _classicPicker.TillHost;
			tillDbName = _classicPicker.TillDbName;
			tillUser = _classicPicker.TillUser;
			tillOnAzure = "N";
			tillPswd = await ResolveWorkingPasswordAsync("Till (production)", tillHost, tillDbName, tillUser,
				overrides?.TillPassword ?? _classicPicker.TillPswd);

			company = _classicPicker.Company;
			branch = _classicPicker.Branch;

			// Also true when a stored override differs from the picker's password; in that case it
			// is just saved again.
			if (commonPswd != _classicPicker.CommonPswd || tillPswd != _classicPicker.TillPswd)
			{
				overridesChanged = true;
			}
		}
		else
		{
			// A scope request failure propagates and fails Setup.
			var scope = await api.GetScopeAsync(CancellationToken.None);
			company = scope.Co;
			branch = scope.Branch;

			commonHost = dbConfig?.CommonHost;
			commonDbName = dbConfig?.CommonDbName;
			commonUser = dbConfig?.CommonUser;
			commonOnAzure = dbConfig?.CommonOnAzure ?? "N";
			commonPswd = dbConfig?.CommonPassword;

			tillHost = dbConfig?.TillHost;
			tillDbName = dbConfig?.TillDbName;
			tillUser = dbConfig?.TillUser;
			tillOnAzure = dbConfig?.TillOnAzure ?? "N";
			tillPswd = dbConfig?.TillPassword;

			// Only re-resolved when the server actually supplied connection details to
			// verify -- a blank Common/Till block has no database to connect to (the
			// Till/Local-only UseExisting scenario).
			if (commonHost is not null && commonDbName is not null && commonUser is not null)
			{
				commonPswd = await ResolveWorkingPasswordAsync("Common (GenesisCommon)", commonHost, commonDbName, commonUser,
					overrides?.CommonPassword ?? commonPswd);
				// commonHost is only non-null when dbConfig was non-null.
				if (commonPswd != dbConfig!.CommonPassword) overridesChanged = true;
			}
			if (tillHost is not null && tillDbName is not null && tillUser is not null)
			{
				tillPswd = await ResolveWorkingPasswordAsync("Till (production)", tillHost, tillDbName, tillUser,
					overrides?.TillPassword ?? tillPswd);
				if (tillPswd != dbConfig!.TillPassword) overridesChanged = true;
			}
		}

		if (overridesChanged)
		{
			// Both fields are written together. A database not resolved this run stores its
			// current value, which may be null.
			DbConnectionOverrideStore.Save(new DbConnectionOverride { CommonPassword = commonPswd, TillPassword = tillPswd });
			Log("Saved corrected password(s) locally for future Setup/Repair runs.");
		}

		var legacyPath = LegacyConfigWriter.Write(new LegacyConfigOptions
		{
			LocalHost = localDetails.Host,
			LocalUser = localDetails.User,
			LocalPswd = localDetails.Pswd,
			LocalDbName = localDetails.DbName,
			LocalOnAzure = localDetails.OnAzure,
			CommonHost = commonHost,
			CommonUser = commonUser,
			CommonPswd = commonPswd,
			CommonDbName = commonDbName,
			CommonOnAzure = commonOnAzure,
			TillHost = tillHost,
			TillUser = tillUser,
			TillPswd = tillPswd,
			TillDbName = tillDbName,
			TillOnAzure = tillOnAzure,
			Company = company,
			Branch = branch,
		});

		LogGeneric("Configuration written.", "  -> " + legacyPath);
	}

	/// <summary>
	/// Probes a single database's own SqlConnection with its current username/password
	/// and -- if it fails -- asks the user to type/fix the password in a small prompt,
	/// retrying until it either connects or they decline. A blank password is returned
	/// as-is without probing. <b>Uses EXACTLY the values returned by DB Connections API
	/// (BaseUrl + /releases/db-config) with zero modifications, substitutions, or search
	/// logic added (no localhost/sa/empty-password guessing).</b> No/Cancel return whatever
	/// password is currently on screen unchanged -- validation (and the repair dialog)
	/// is never something that can abort Setup itself, just skip correcting a password
	/// that couldn't be confirmed this time.
	/// </summary>
	private async Task<string?> ResolveWorkingPasswordAsync(string label, string host, string dbName, string user, string? password)
	{
		// A null or empty password is returned without probing, so it never leads to a prompt.
		if (string.IsNullOrEmpty(password)) return password;

		// Ends when the password connects, or when the user answers No or Cancel, or closes the
		// prompt. Each Yes means another probe.
		while (true)
		{
			if (await LegacyDbConnectionValidator.CanConnectAsync(host, dbName, user, password))
			{
				Log(label + " database connection verified.");
				return password;
			}

			Log($"Could not connect to {label} database ({host}/{dbName} as {user}).");
			var answer = MessageBox.Show(
				this,
				$"Could not connect to the {label} database:\n{host} / {dbName} (user: {user})\n\n" +
				"Re-enter the password? (No writes the config anyway; Cancel skips validation)",
				"EvdeVex",
				MessageBoxButtons.YesNoCancel,
				MessageBoxIcon.Warning);
			// No and Cancel both return the password as it stands; neither aborts Setup.
			if (answer != DialogResult.Yes)
			{
				return password;
			}

			using var prompt = new PasswordPromptForm($"Password for {user}@{host} ({label}):");
			if (prompt.ShowDialog(this) != DialogResult.OK)
			{
				return password;
			}
			// An empty entry is still probed on the next pass, unlike the check on entry.
			password = prompt.Password;
		}
	}

	private ExistingConfigChoice PromptForExistingConfig(string path)
	{
		// Gives "Host / DBName" for the section, or "(not present)". Missing keys show as blank,
		// e.g. " / ".
		static string Summarize(List<ConfigSection> sections, string sectionName)
		{
			var section = sections.FirstOrDefault(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase));
			if (section is null) return "(not present)";
			string Get(string key) => section.Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
			return Get("Host") + " / " + Get("DBName");
		}

		var sections = GenesisConfigFile.Read(path);
		using var prompt = new ExistingConfigPromptForm(Summarize(sections, "Common"), Summarize(sections, "Till"));
		// The dialog's own return value is ignored; only prompt.Result decides.
		prompt.ShowDialog(this);
		return prompt.Result;
	}
}
