/*
 * Checks LicenseService activation and licence validity against three kinds of endpoint: the
 * license_server.py script, a port with no listener, and a local HttpListener that answers with
 * non-JSON text. An in-memory ILicenseStorage lets each test see whether anything was saved. The
 * last test also checks how DisabledTrialEvaluator maps licence validity to an application mode.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TormeRa.Licensing;

namespace TormeRa.Tests.Licensing;

public class LicenseServiceTests
{
    /// <summary>
    /// Keeps the licence in a field. Load gives an empty StoredLicense when nothing is stored, and
    /// Clear returns to that state.
    /// </summary>
    private sealed class MemoryStorage : ILicenseStorage
    {
        public StoredLicense Stored;
        public StoredLicense Load() => Stored ?? new StoredLicense();
        public void Save(StoredLicense license) => Stored = license;
        public void Clear() => Stored = null;
    }

    /// <summary>
    /// Binding to port 0 lets the system pick an unused port, which is read back and released for
    /// the test to use.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts the licence-server stand-in from stubs/ on a free loopback port.</summary>
    internal static (Process Process, string Url) StartStandIn()
    {
        // Walks up from the test output folder to the script under stubs.
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/license_server.py"));
        int port = FreePort();
        var process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port}") { RedirectStandardOutput = true });
        // ReadLine blocks until the script writes its first line, so requests are sent only after
        // that.
        process.StandardOutput.ReadLine();
        return (process, $"http://127.0.0.1:{port}/");
    }

    [Fact]
    public void ActivationAgainstTheStandIn_IsRefused_AndNothingIsStored()
    {
        var (server, url) = StartStandIn();
        try
        {
            var storage = new MemoryStorage();
            var service = new LicenseService(storage);

            var result = service.ActivateAndStore("ABCD-1234-EFGH", url, 3, "7.5");

            Assert.False(result.IsSuccess);
            Assert.Equal(LicenseActivationStatus.InvalidKey, result.Status);
            Assert.Null(storage.Stored);
            Assert.False(service.HasValidPaidLicense(new StoredLicense { LicenseKey = "ABCD-1234-EFGH" }, url, 3, "7.5"));
        }
        finally
        {
            // Killing the process in finally ends it even when an assert fails.
            server.Kill();
        }
    }

    [Fact]
    public void NoServer_GivesNoInternet()
    {
        // Nothing listens on the chosen port, so the failed connection is reported as NoInternet.
        var result = new LicenseService(new MemoryStorage()).ActivateAndStore("KEY", $"http://127.0.0.1:{FreePort()}/", 3, "7.5");

        Assert.Equal(LicenseActivationStatus.NoInternet, result.Status);
        Assert.False(result.IsSuccess);
    }

    [Fact]
    public void AGarbledAnswer_GivesInvalidResponse()
    {
        using var listener = new HttpListener();
        int port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request on a background task, then closes the response.
        var serve = Task.Run(() =>
        {
            var context = listener.GetContext();
            var bytes = Encoding.UTF8.GetBytes("<html>not json");
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        });
        var storage = new MemoryStorage();

        var result = new LicenseService(storage).ActivateAndStore("KEY", $"http://127.0.0.1:{port}/", 3, "7.5");
        // Waiting lets any exception from the serving task surface in the test.
        serve.Wait();

        Assert.Equal(LicenseActivationStatus.InvalidResponse, result.Status);
        Assert.Null(storage.Stored);
    }

    [Fact]
    public void AStoredLicenceThatWasNeverAccepted_DoesNotMakeTheFullVersion()
    {
        // The licence is put into storage directly, never through activation. Checked against a
        // port with no server, it is not accepted as a paid licence.
        var storage = new MemoryStorage { Stored = new StoredLicense { LicenseKey = "HANDWRITTEN", ActivatedUtc = DateTime.UtcNow } };
        var service = new LicenseService(storage);

        bool valid = service.HasValidPaidLicense(service.LoadStoredLicense(), $"http://127.0.0.1:{FreePort()}/", 3, "7.5");

        Assert.False(valid);
        // The evaluator gives Free for an invalid licence and LicensedPro for a valid one.
        Assert.Equal(ApplicationMode.Free, new DisabledTrialEvaluator().Evaluate(valid).Mode);
        Assert.Equal(ApplicationMode.LicensedPro, new DisabledTrialEvaluator().Evaluate(true).Mode);
    }
}
