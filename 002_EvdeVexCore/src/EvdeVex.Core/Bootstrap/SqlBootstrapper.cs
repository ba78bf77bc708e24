/*
 * Prepares a local SQL Server for the application through RunAsync. It checks the registry for the
 * instance and runs a bundled silent SQL Express install when the instance is missing. It then
 * makes sure the Windows service is running, makes the sa login work with the configured password,
 * and creates the configured database if DB_ID finds none. The order matters: each connection
 * needs the running service, and the database step connects as sa, so it needs the repaired login.
 * Every progress message goes both to the returned result's Log and to the optional callback, and
 * failures surface as exceptions rather than flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace EvdeVex.Core.Bootstrap
{
    /// <summary>
    /// Init-only settings. SaPassword must be given at construction, and InstanceName serves as the
    /// registry value name, the installer's /INSTANCENAME and the Windows service name.
    /// </summary>
    public class SqlBootstrapOptions
    {
        public required string SaPassword { get; init; }
        public string DatabaseName { get; init; } = "GENESIS-TILL";
        public string InstanceName { get; init; } = "MSSQLSERVER";

        /// <summary>
        /// Full path to the SQL Express installer to run if SQL Server isn't already present.
        /// Required when SQL needs installing; may be null otherwise.
        /// </summary>
        public string? BundledInstallerPath { get; init; }
    }

    /// <summary>
    /// Returned only when every step succeeds, because any failing step throws. DatabaseCreated is
    /// false when the database already existed.
    /// </summary>
    public class SqlBootstrapResult
    {
        public bool SqlWasAlreadyInstalled { get; set; }
        public bool SqlInstallPerformed { get; set; }
        public bool DatabaseCreated { get; set; }
        public List<string> Log { get; } = new();
    }

    /// <summary>
    /// Ensures SQL Server is present, running, reachable as sa, and that the '{DatabaseName}'
    /// database exists.
    ///
    /// Does NOT install SSMS or .NET runtimes.
    ///
    /// Assumes the default MSSQLSERVER instance unless another instance name is configured.
    /// </summary>
    public class SqlBootstrapper
    {
        private readonly SqlBootstrapOptions _opts;
        private readonly Action<string> _log;

        private const string SqlUser = "sa";

        public SqlBootstrapper(SqlBootstrapOptions opts, Action<string>? log = null)
        {
            _opts = opts;
            // A missing callback becomes a no-op, so Log can call _log unconditionally.
            _log = log ?? (_ => { });
        }

        /// <summary>
        /// For the default options this looks for a value named MSSQLSERVER under either Instance
        /// Names\SQL key, then for a Services\MSSQLSERVER key. Only a string value counts as a hit
        /// in the first two checks.
        /// </summary>
        public bool IsSqlInstalled()
        {
            // Check the instance name under both the native and the WOW6432Node registry paths,
            // then fall back to looking for the service key
            using var underInstanceNames = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            if (underInstanceNames?.GetValue(_opts.InstanceName) is string)
                return true;

            using var underWow6432InstanceNames = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            if (underWow6432InstanceNames?.GetValue(_opts.InstanceName) is string)
                return true;

            using var serviceKey = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{_opts.InstanceName}");
            return serviceKey is not null;
        }

        public async Task<SqlBootstrapResult> RunAsync(CancellationToken ct = default)
        {
            var result = new SqlBootstrapResult();

            // This single registry check decides whether the installer runs at all. An existing
            // instance is used as-is, whatever its configuration.
            result.SqlWasAlreadyInstalled = IsSqlInstalled();

            if (result.SqlWasAlreadyInstalled)
            {
                Log(result, "SQL Server already installed — skipping install, using existing instance.");
            }
            else
            {
                Log(result, "SQL Server not found — installing SQL Express.");
                await InstallSqlExpressAsync(result, ct);
                // Set only after InstallSqlExpressAsync returns, which happens only when the
                // installer exited with code 0.
                result.SqlInstallPerformed = true;
            }

            await EnsureServiceRunningAsync(result, ct);
            await EnsureSaLoginAsync(result, ct);
            result.DatabaseCreated = await EnsureDatabaseExistsAsync(result, ct);

            return result;
        }

        private async Task InstallSqlExpressAsync(SqlBootstrapResult result, CancellationToken ct)
        {
            // Checked before anything is launched, so a missing installer fails fast with the path
            // in the message.
            if (string.IsNullOrWhiteSpace(_opts.BundledInstallerPath) || !File.Exists(_opts.BundledInstallerPath))
                throw new InvalidOperationException(
                    $"SQL Express installer not found at '{_opts.BundledInstallerPath}'. " +
                    "A bundled SQL Express installer path is required when SQL Server isn't already present.");

            // The sa password sits inside double quotes on the command line, so it passes through
            // EscapeForCommandLine first.
            var args =
                "/Q /ACTION=Install /FEATURES=SQLENGINE " +
                $"/INSTANCENAME={_opts.InstanceName} /SECURITYMODE=SQL /SAPWD=\"{EscapeForCommandLine(_opts.SaPassword)}\" " +
                "/SQLSYSADMINACCOUNTS=\"BUILTIN\\Administrators\" /SQLSVCACCOUNT=\"NT AUTHORITY\\SYSTEM\" " +
                "/TCPENABLED=1 /NPENABLED=1 /IACCEPTSQLSERVERLICENSETERMS=1 /ENU=TRUE " +
                "/UPDATEENABLED=FALSE /USEMICROSOFTUPDATE=FALSE /SUPPRESSPRIVACYSTATEMENTNOTICE=TRUE " +
                "/SkipRules=RebootRequiredCheck " +
                "/IndicateProgress=FALSE /HideConsole";

            Log(result, $"Running SQL Express installer: {_opts.BundledInstallerPath}");
            // The check above guarantees a non-empty, existing path here.
            var exitCode = await RunProcessAsync(_opts.BundledInstallerPath!, args, ct);

            if (exitCode != 0)
                throw new InvalidOperationException($"SQL Express install failed with exit code {exitCode}.");

            Log(result, "SQL Express install completed.");
        }

        private async Task EnsureServiceRunningAsync(SqlBootstrapResult result, CancellationToken ct)
        {
            // The service is looked up under the instance name, which for the default instance is
            // MSSQLSERVER.
            using var sc = new ServiceController(_opts.InstanceName);
            try
            {
                sc.Refresh();

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    Log(result, $"{_opts.InstanceName} service already running.");
                    return;
                }

                Log(result, $"Starting {_opts.InstanceName} service...");
                sc.Start();
                // WaitForStatus blocks, so it runs on a pool thread and gives up after 60 seconds.
                // The token can cancel it only before the wait begins.
                await Task.Run(() => sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60)), ct);
                Log(result, $"{_opts.InstanceName} service is running.");
            }
            catch (InvalidOperationException ex)
            {
                // ServiceController throws this both when the service doesn't exist at all and
                // when it exists but a wait/start gets interrupted — message should disambiguate
                throw new InvalidOperationException(
                    $"Could not find or start the '{_opts.InstanceName}' service. If SQL Server uses a non-default instance name, this needs a different lookup (known gap, matches Custom.iss.txt's own MSSQLSERVER-only assumption).", ex);
            }
        }

        /// <summary>
        /// When sa can't connect, this sets LoginMode to mixed in the instance's registry key. It
        /// then enables sa and resets its password over a Windows-authenticated connection,
        /// restarts the service if the mode changed, and tests sa again.
        /// </summary>
        private async Task EnsureSaLoginAsync(SqlBootstrapResult result, CancellationToken ct)
        {
            // Fast path — skip repair if sa already works
            if (await CanConnectAsSaAsync(ct))
            {
                Log(result, "sa login already works — skipping repair.");
                return;
            }

            Log(result, "Repairing sa login (enabling + setting password, ensuring mixed-mode auth)...");

            // Find the instance ID, trying both the normal 64-bit view and the WOW6432Node view
            using var instanceKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL")
                                    ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            // The data stored under the instance name is the instance ID, which locates that
            // instance's own MSSQLServer key below.
            var instanceId = instanceKey?.GetValue(_opts.InstanceName) as string
                             ?? throw new InvalidOperationException("Could not determine the SQL Server instance ID.");

            var mssqlServerKeyPath = $@"SOFTWARE\Microsoft\Microsoft SQL Server\{instanceId}\MSSQLServer";
            var restartRequired = false;

            using (var mssqlKey = Registry.LocalMachine.OpenSubKey(mssqlServerKeyPath, writable: true)
                                  ?? Registry.LocalMachine.OpenSubKey($@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server\{instanceId}\MSSQLServer", writable: true))
            {
                // LoginMode 2 is mixed mode, without which SQL logins such as sa can't
                // authenticate. A missing value counts as not 2. If neither key opens, mssqlKey is
                // null and nothing is written, yet restartRequired is still set.
                if ((mssqlKey?.GetValue("LoginMode") as int?) != 2)
                {
                    mssqlKey?.SetValue("LoginMode", 2, RegistryValueKind.DWord);
                    restartRequired = true;
                }
            }

            // Windows authentication is used here because sa can't log in yet. The ALTER LOGIN
            // statements need a caller allowed to alter logins.
            await using var conn = new SqlConnection(IntegratedConnectionString());
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            // The password becomes an N'' literal with single quotes doubled, e.g. ab'c becomes
            // N'ab''c'. CHECK_POLICY and CHECK_EXPIRATION are off so the Windows password policy
            // can't reject or expire it.
            cmd.CommandText = $"ALTER LOGIN [sa] ENABLE; ALTER LOGIN [sa] WITH PASSWORD = N'{EscapeSqlLiteral(_opts.SaPassword)}', CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF;";
            await cmd.ExecuteNonQueryAsync(ct);

            // SQL Server reads the authentication mode only at service start, so the service is
            // restarted after the registry write for sa logins to succeed.
            if (restartRequired)
            {
                Log(result, $"Mixed-mode auth was just enabled — restarting {_opts.InstanceName} service.");
                using var sc = new ServiceController(_opts.InstanceName);
                // The restart can take longer than 60s on slower machines — a timeout here
                // doesn't mean the change failed, so try to bring the service back up rather
                // than just surfacing the timeout
                try
                {
                    // Each wait can take up to 60 seconds and blocks the calling thread, and the
                    // cancellation token isn't consulted during the restart.
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                }
                catch (System.ServiceProcess.TimeoutException ex)
                {
                    // Only a timeout is handled here. Any other error from Stop or Start
                    // propagates unchanged.
                    Log(result, $"Service restart timed out ({ex.Message}) — attempting to bring it back up before failing.");
                    try
                    {
                        // Refresh() re-queries the real status — ServiceController's cached
                        // .Status property only updates on explicit method calls
                        sc.Refresh();
                        // A service that reached Running on its own after the timeout counts as
                        // recovered without another Start.
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                        }
                        Log(result, $"{_opts.InstanceName} recovered to Running after the restart timeout.");
                    }
                    catch (Exception recoverEx)
                    {
                        // The original timeout is kept as the inner exception, and the recovery
                        // failure's message is appended to the text.
                        throw new InvalidOperationException(
                            $"Enabling mixed-mode auth required a service restart that timed out, and recovery also failed -- {_opts.InstanceName} may currently be stopped. Check the service manually. {recoverEx.Message}", ex);
                    }
                }
            }

            // Verify before declaring success
            if (!await CanConnectAsSaAsync(ct))
                throw new InvalidOperationException("SQL Server was reachable but the sa login still could not authenticate after repair.");

            // Reached only after a real sa connection succeeded on this second attempt.
            Log(result, "sa login validated.");
        }

        /// <summary>
        /// Returns true only when this call created the database. It connects as sa, so it relies
        /// on EnsureSaLoginAsync having run.
        /// </summary>
        private async Task<bool> EnsureDatabaseExistsAsync(SqlBootstrapResult result, CancellationToken ct)
        {
            await using var conn = new SqlConnection(SaConnectionString());
            await conn.OpenAsync(ct);

            await using var exists = conn.CreateCommand();
            // DB_ID returns NULL, read back as DBNull, when no database has that name. The name
            // goes in as a parameter.
            exists.CommandText = "SELECT DB_ID(@name)";
            exists.Parameters.AddWithValue("@name", _opts.DatabaseName);

            var alreadyThere = await exists.ExecuteScalarAsync(ct);
            if (alreadyThere is not null && alreadyThere is not DBNull)
            {
                Log(result, $"Database '{_opts.DatabaseName}' already exists.");
                return false;
            }

            Log(result, $"Creating database '{_opts.DatabaseName}'...");
            await using var create = conn.CreateCommand();
            // CREATE DATABASE takes no parameter for the name, so the name is bracket-quoted with
            // each ] doubled, e.g. a]b becomes [a]]b].
            create.CommandText = $"CREATE DATABASE [{_opts.DatabaseName?.Replace("]", "]]")}]";
            await create.ExecuteNonQueryAsync(ct);
            Log(result, $"Database '{_opts.DatabaseName}' created.");
            return true;
        }

        /// <summary>
        /// Any connection failure, such as a wrong password, a disabled login or an unreachable
        /// server, yields false. Once the token is cancelled the filter no longer matches, so the
        /// exception propagates instead.
        /// </summary>
        private async Task<bool> CanConnectAsSaAsync(CancellationToken ct)
        {
            try
            {
                await using var conn = new SqlConnection(SaConnectionString());
                await conn.OpenAsync(ct);
                return true;
            }
            catch when (!ct.IsCancellationRequested)
            {
                return false;
            }
        }

        private string SaConnectionString()
            => new SqlConnectionStringBuilder { DataSource = "localhost", UserID = SqlUser, Password = _opts.SaPassword, ConnectTimeout = 15, TrustServerCertificate = true }.ConnectionString;

        private static string IntegratedConnectionString()
            => "Server=localhost;Integrated Security=True;Connection Timeout=30;TrustServerCertificate=True;";

        /// <summary>
        /// Doubles single quotes so the value can sit inside an N'...' literal.
        /// </summary>
        private static string EscapeSqlLiteral(string value) => value.Replace("'", "''");

        // Escapes a value for use inside double quotes on a Windows command line, following
        // the standard CRT/CommandLineToArgvW argument-parsing convention: backslashes only
        // need escaping when they immediately precede a double quote (either a literal one
        // from the value, or the closing quote we're about to append) — a run of backslashes
        // anywhere else passes through as-is.
        private static string EscapeForCommandLine(string value)
        {
            var sb = new StringBuilder();
            // Counts a run of backslashes not yet written, because how many to emit depends on the
            // character that follows the run.
            var backslashesPending = 0;

            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashesPending++;
                    continue;
                }

                if (c == '"')
                {
                    // A quote terminates the run of backslashes before it — they must be
                    // doubled, plus one more to escape the quote itself
                    sb.Append('\\', (backslashesPending * 2) + 1);
                    // e.g. the input a\"b gives a\\\"b: the one backslash becomes two, plus one
                    // that escapes the quote.
                    sb.Append('"');
                }
                else
                {
                    // Not a quote — preceding backslashes are literal and stay as-is
                    sb.Append('\\', backslashesPending);
                    // e.g. the input c:\dir\x keeps its single backslashes because each one is
                    // followed by a letter.
                    sb.Append(c);
                }

                backslashesPending = 0;
            }

            // Trailing backslashes would otherwise escape the closing quote we append —
            // double them so they stay literal
            sb.Append('\\', backslashesPending * 2);

            // e.g. the input c:\dir\ comes back as c:\dir\\, so the quote appended after it still
            // closes the argument.
            return sb.ToString();
        }

        /// <summary>
        /// Every message goes to both sinks, so the returned result holds the same history the
        /// callback saw.
        /// </summary>
        private void Log(SqlBootstrapResult result, string message)
        {
            result.Log.Add(message);
            _log(message);
        }

        /// <summary>
        /// Starts the process without a window and returns a task completed from the Exited event
        /// with the exit code. On cancellation the process is killed, and the task then completes
        /// with the killed process's exit code rather than as cancelled.
        /// </summary>
        private static Task<int> RunProcessAsync(string fileName, string arguments, CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<int>();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            // The handler owns the Process: it reads the exit code, then disposes it.
            // EnableRaisingEvents is set so that this event fires at all.
            process.Exited += (_, _) =>
            {
                tcs.TrySetResult(process.ExitCode);
                process.Dispose();
            };

            // Checked after the handler is wired but before Start, so a token that is already
            // cancelled throws without launching anything.
            ct.ThrowIfCancellationRequested();

            try
            {
                process.Start();
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 740)
            {
                // Native error 740 is the Windows elevation-required error. With UseShellExecute
                // off, Process.Start can't raise an elevation prompt, so the caller is told to run
                // as administrator.
                throw new InvalidOperationException(
                    "Installing SQL Server requires administrator rights. Right-click Setup (or EvdeVex) and choose 'Run as administrator', then try again.", ex);
            }

            // Errors from HasExited or Kill are ignored, for example when the process exits
            // between the two calls.
            var registration = ct.Register(() =>
            {
                try
                {
                    if (!process.HasExited)
                        process.Kill();
                }
                catch
                {
                }
            });
            // Disposes the token registration once the task finishes, so a later cancellation no
            // longer triggers the kill callback.
            tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);

            return tcs.Task;
        }
    }
}
