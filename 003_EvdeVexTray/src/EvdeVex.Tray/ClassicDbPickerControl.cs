/*
 * Two-stage database picker hosted inside other forms. ConnectAsync opens the common database with
 * the typed host login, then fills the driver list from vcSysSQLDrivers and the customer list from
 * vcSettings. Picking a customer copies that row's host, credentials, database, company, branch
 * and connector into the Till fields, which stay editable. The public read-only properties expose
 * each field's current text so a hosting form can persist it. _customerDbs and _customerDbCombo
 * are filled in the same loop and stay index-aligned, which OnCustomerDbSelected relies on.
 */
using Microsoft.Data.SqlClient;

namespace EvdeVex.Tray;

/// <summary>
/// Reusable two-stage DB picker (connect to GenesisCommon via a host SQL login,
/// then pick from vcSettings[DisplayName]).
/// </summary>
public class ClassicDbPickerControl : UserControl
{
    /// <summary>
    /// True only after the latest ConnectAsync has finished both queries; it is reset at the start
    /// of every attempt.
    /// </summary>
    public bool IsConnected { get; private set; }
    public string CommonHost => _commonHost.Text;
    public string CommonUser => _commonUser.Text;
    public string CommonPswd => _commonPswd.Text;
    public string CommonDbName => _commonDbName.Text;
    public string TillHost => _tillHost.Text;
    public string TillUser => _tillUser.Text;
    public string TillPswd => _tillPswd.Text;
    public string TillDbName => _tillDbName.Text;
    public string Company => _company.Text;
    public string Branch => _branch.Text;
    /// <summary>
    /// Takes the text before the first " - " of the selected driver item, so "MSOLEDBSQL - some
    /// description" yields MSOLEDBSQL. Returns *NONE* when nothing is selected, for example before
    /// connecting.
    /// </summary>
    public string Connector => _driverCombo.SelectedItem?.ToString()?.Split(" - ")[0] ?? "*NONE*";

    private readonly TextBox _commonHost = new() { Left = 160, Width = 300 };
    private readonly TextBox _commonUser = new() { Left = 160, Width = 300, Text = "sa" };
    private readonly TextBox _commonPswd = new() { Left = 160, Width = 300, UseSystemPasswordChar = true };
    private readonly TextBox _commonDbName = new() { Left = 160, Width = 300 };
    private readonly Label _commonStatus = new() { Left = 160, Width = 400, ForeColor = Color.Gray };
    private readonly ComboBox _driverCombo = new() { Left = 160, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _customerDbCombo = new() { Left = 160, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _tillHost = new() { Left = 160, Width = 300 };
    private readonly TextBox _tillUser = new() { Left = 160, Width = 300 };
    private readonly TextBox _tillPswd = new() { Left = 160, Width = 300, UseSystemPasswordChar = true };
    private readonly TextBox _tillDbName = new() { Left = 160, Width = 300 };
    private readonly TextBox _company = new() { Left = 160, Width = 300 };
    private readonly TextBox _branch = new() { Left = 160, Width = 300 };

    /// <summary>
    /// Holds one entry per vcSettings row in DisplaySeq order, and entry i backs item i of
    /// _customerDbCombo.
    /// </summary>
    private readonly List<(string DisplayName, string DBHost, string DBDBase, string DefCO, string DefBranch, string DBConnector, string DBUser, string DBPswd)> _customerDbs = new();

    public ClassicDbPickerControl()
    {
        Width = 480;
        Height = 400;

        // Rows are 30 pixels apart, and the Connect row takes 66 so the status label fits 28
        // pixels below the button. Traced: the common rows end at 120, Connect leaves 186, the
        // driver and customer rows reach 246, a 10-pixel gap gives 256, and six Till rows end at
        // 436, replacing the initial height of 400.
        int top = 0;
        AddLabel("GenesisCommon Host:", top);
        Controls.Add(Position(_commonHost, top)); top += 30;
        AddLabel("Common User:", top);
        Controls.Add(Position(_commonUser, top)); top += 30;
        AddLabel("Common Password:", top);
        Controls.Add(Position(_commonPswd, top)); top += 30;
        AddLabel("Common DB Name:", top);
        Controls.Add(Position(_commonDbName, top)); top += 30;

        var connectButton = new Button { Text = "Connect", Left = 160, Top = top, Width = 100 };
        connectButton.Click += async (_, _) => await ConnectAsync();
        Controls.Add(connectButton);
        Controls.Add(Position(_commonStatus, top + 28));
        top += 66;

        AddLabel("SQL Driver:", top);
        Controls.Add(Position(_driverCombo, top)); top += 30;
        AddLabel("Customer DB:", top);
        Controls.Add(Position(_customerDbCombo, top)); top += 30;
        // The handler ignores an index outside the list, such as -1 when nothing is selected.
        _customerDbCombo.SelectedIndexChanged += (_, _) => OnCustomerDbSelected();

        top += 10;
        AddLabel("Till Host:", top); Controls.Add(Position(_tillHost, top)); top += 30;
        AddLabel("Till User:", top); Controls.Add(Position(_tillUser, top)); top += 30;
        AddLabel("Till Password:", top); Controls.Add(Position(_tillPswd, top)); top += 30;
        AddLabel("Till DB Name:", top); Controls.Add(Position(_tillDbName, top)); top += 30;
        AddLabel("Company:", top); Controls.Add(Position(_company, top)); top += 30;
        AddLabel("Branch:", top); Controls.Add(Position(_branch, top)); top += 30;

        Height = top;
    }

    private void AddLabel(string text, int top)
    {
        // Labels sit in a 150-pixel column at the left edge, 3 pixels below their row's top;
        // inputs start at Left 160.
        Controls.Add(new Label { Text = text, Left = 0, Top = top + 3, Width = 150 });
    }

    /// <summary>
    /// Returns the same control after setting Top, so it can be passed straight to Controls.Add.
    /// </summary>
    private static Control Position(Control c, int top)
    {
        c.Top = top;
        return c;
    }

    public async Task ConnectAsync()
    {
        IsConnected = false;
        _commonStatus.Text = "Connecting...";

        // With a 10-second connection timeout, an unreachable host reports failure quickly.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = _commonHost.Text,
            InitialCatalog = _commonDbName.Text,
            UserID = _commonUser.Text,
            Password = _commonPswd.Text,
            ConnectTimeout = 10,
            TrustServerCertificate = true,
        };
        // The Common DB Name is where vcSysSQLDrivers and vcSettings live; the
        // point of this form is to discover which customer DBs live on this
        // server by querying vcSettings there.

        try
        {
            await using var conn = new SqlConnection(builder.ConnectionString);
            // Any failure from here on, whether opening the connection or running either query,
            // lands in the catch below and leaves IsConnected false.
            await conn.OpenAsync();

            // SQLDriver + Description for each driver this SQL instance can use.
            _driverCombo.Items.Clear();
            await using (var cmd = new SqlCommand("SELECT SQLDriver, Description FROM vcSysSQLDrivers ORDER BY SQLDriver", conn))
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    _driverCombo.Items.Add($"{reader.GetString(0)} - {reader.GetString(1)}");
                }
            }
            // Prefers the first driver whose entry begins with MSOLEDBSQL, case-sensitively.
            // Otherwise it takes the first entry, or makes no selection when the table is empty.
            var preferred = _driverCombo.Items.Cast<string>()
                .FirstOrDefault(i => i.StartsWith("MSOLEDBSQL"));
            _driverCombo.SelectedItem = preferred ?? (_driverCombo.Items.Count > 0 ? _driverCombo.Items[0] : null);

            // Both lists are cleared together and appended to in the same loop below, keeping
            // their indexes aligned across reconnects.
            _customerDbs.Clear();
            _customerDbCombo.Items.Clear();
            await using (var cmd = new SqlCommand(
                "SELECT DisplayName, DBHost, DBDBase, DefCO, DefBranch, DBConnector, DBUser, DBPswd " +
                "FROM vcSettings WITH (NOLOCK) ORDER BY DisplaySeq", conn))
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // NULL columns become empty strings, so a sparse row still yields an entry and
                    // blank Till fields.
                    var row = (
                        DisplayName: reader.IsDBNull(0) ? "" : reader.GetString(0),
                        DBHost: reader.IsDBNull(1) ? "" : reader.GetString(1),
                        DBDBase: reader.IsDBNull(2) ? "" : reader.GetString(2),
                        DefCO: reader.IsDBNull(3) ? "" : reader.GetString(3),
                        DefBranch: reader.IsDBNull(4) ? "" : reader.GetString(4),
                        DBConnector: reader.IsDBNull(5) ? "" : reader.GetString(5),
                        DBUser: reader.IsDBNull(6) ? "" : reader.GetString(6),
                        DBPswd: reader.IsDBNull(7) ? "" : reader.GetString(7));
                    _customerDbs.Add(row);
                    // Items read as DisplayName [DefCO-DefBranch], for example Shop [01-02].
                    _customerDbCombo.Items.Add($"{row.DisplayName} [{row.DefCO}-{row.DefBranch}]");
                }
            }

            IsConnected = true;
            _commonStatus.Text = $"Connected — {_customerDbs.Count} customer DB(s) found.";
            _commonStatus.ForeColor = Color.Green;
        }
        catch (Exception ex)
        {
            _commonStatus.Text = $"Failed: {ex.Message}";
            _commonStatus.ForeColor = Color.Red;
        }
    }

    private void OnCustomerDbSelected()
    {
        var idx = _customerDbCombo.SelectedIndex;
        if (idx < 0 || idx >= _customerDbs.Count) return;
        var customerDb = _customerDbs[idx];
        _tillHost.Text = customerDb.DBHost;
        // An empty DBUser falls back to the common login name, while an empty DBPswd is copied as
        // is with no fallback.
        _tillUser.Text = string.IsNullOrEmpty(customerDb.DBUser) ? _commonUser.Text : customerDb.DBUser;
        _tillPswd.Text = customerDb.DBPswd;
        _tillDbName.Text = customerDb.DBDBase;
        _company.Text = customerDb.DefCO;
        _branch.Text = customerDb.DefBranch;
        if (!string.IsNullOrEmpty(customerDb.DBConnector))
        {
            // Selects the first driver item that starts with the stored connector, ignoring case,
            // so msoledbsql selects the MSOLEDBSQL entry. With no match or an empty connector, the
            // current driver choice stays.
            var match = _driverCombo.Items.Cast<string>()
                .FirstOrDefault(i => i.StartsWith(customerDb.DBConnector, StringComparison.OrdinalIgnoreCase));
            if (match != null) _driverCombo.SelectedItem = match;
        }
    }
}
