/*
 * Starts a throwaway SQLite database file, an FTP server process and a Hangfire job server, then
 * builds the library's service registration over configuration that points at all three. xUnit
 * creates one instance for the whole collection, so every test in it shares the same database, FTP
 * folder and job server. Tests get services through Get, which opens a fresh scope on each call.
 * Dispose takes everything down in an order that lets the temporary folder and database file be
 * deleted.
 */
using System.Diagnostics;
using System.Net.Sockets;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.DB;
using Hangfire;
using Hangfire.AspNetCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>
/// The library as a host builds it: its registration over in-memory settings, the SQL Server stand-in
/// on a fresh SQLite file with the schema and procedures created, and a real FTP server (Debian's
/// python3-pyftpdlib) on 127.0.0.1 serving a temporary folder; background jobs run on a Hangfire
/// server with in-memory storage that builds job classes from the service provider.
/// </summary>
public sealed class ServicesFixture : IDisposable
{
    /// <summary>
    /// Static and new on every run; only this id's section narrows uploads to .png, .pdf, .docx and
    /// .txt and to 1000 bytes, while the FileSettings section holds the wider "*" and 1048576.
    /// </summary>
    public static readonly Guid ApplicationId = Guid.NewGuid();
    private readonly Process _ftpServer;
    private readonly BackgroundJobServer _jobServer;

    public ServicesFixture()
    {
        // A GUID in the name keeps parallel or repeated runs from sharing one database file.
        DatabaseFile = Path.Combine(Path.GetTempPath(), $"fms-{Guid.NewGuid()}.db");
        FtpFolder = Directory.CreateTempSubdirectory("ftp").FullName;
        var ftpPort = FreePort();
        // The -w flag grants write access, -d serves FtpFolder, and -u/-P set the login that the
        // FtpUserName and FtpPassword settings below repeat.
        _ftpServer = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            $"-m pyftpdlib -i 127.0.0.1 -p {ftpPort} -w -d {FtpFolder} -u tester -P secret")
        { RedirectStandardError = true, RedirectStandardOutput = true });
        // Blocks until the server accepts TCP connections, so the first FTP call of a test is not
        // refused while python is still starting.
        WaitForPort(ftpPort);

        Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["TokenProviderSettings:Issuer"] = "issuer",
            ["TokenProviderSettings:Audience"] = "audience",
            ["TokenProviderSettings:Key"] = "key",
            ["FileSettings:DefaultDBSetting:ConnectionString"] = ConnectionString,
            ["FileSettings:FtpHost"] = "127.0.0.1",
            ["FileSettings:FtpPort"] = ftpPort.ToString(),
            ["FileSettings:FtpUserName"] = "tester",
            ["FileSettings:FtpPassword"] = "secret",
            ["FileSettings:FtpFolder"] = "",
            ["FileSettings:StorageProviders:default"] = "FtpStorageProvider",
            ["FileSettings:SupportTypes:0"] = "*",
            ["FileSettings:MaxFileLength"] = "1048576",
            [$"{ApplicationId}:SupportTypes:0"] = ".png",
            [$"{ApplicationId}:SupportTypes:1"] = ".pdf",
            [$"{ApplicationId}:SupportTypes:2"] = ".docx",
            [$"{ApplicationId}:SupportTypes:3"] = ".txt",
            [$"{ApplicationId}:MaxFileLength"] = "1000",
            [$"{ApplicationId}:DownloadUrl"] = "https://files.example/download",
        }).Build();
        // The options callback supplies the database provider; building the connection from
        // ConnectionString ties the registered context to DatabaseFile.
        Services = new ServiceCollection().AddLogging()
            .AddFileManagementService(Configuration, options => options.UseSqlite(new SqlServerStandIn.SqlServerConnection(ConnectionString), true))
            .BuildServiceProvider();
        // Runs synchronously because a constructor cannot await, and the schema and procedures
        // must exist before any test touches the context.
        Get<FileMngDataContext>().CreateDatabaseAsync().GetAwaiter().GetResult();
        // GlobalConfiguration is process-wide; the activator resolves each job class inside its
        // own scope of Services, so jobs get scoped services like a request would.
        GlobalConfiguration.Configuration.UseInMemoryStorage()
            .UseActivator(new AspNetCoreJobActivator(Services.GetRequiredService<IServiceScopeFactory>()));
        // Polling every 200 ms makes scheduled jobs run within a fraction of a second instead of
        // after Hangfire's 15-second default.
        _jobServer = new BackgroundJobServer(new BackgroundJobServerOptions { SchedulePollingInterval = TimeSpan.FromMilliseconds(200) });
    }

    public string DatabaseFile { get; }

    public string ConnectionString => $"Data Source={DatabaseFile}";

    public IConfiguration Configuration { get; }

    public ServiceProvider Services { get; }

    public string FtpFolder { get; }

    /// <summary>
    /// Each call opens a new scope that is not disposed here, so two calls never share a scoped
    /// instance such as the data context.
    /// </summary>
    public T Get<T>() => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public void Dispose()
    {
        // Stops the job server before the provider it resolves jobs from, and kills and awaits the
        // FTP process before deleting the folder it serves.
        _jobServer.Dispose();
        Services.Dispose();
        _ftpServer.Kill();
        _ftpServer.WaitForExit();
        Directory.Delete(FtpFolder, true);
        // Pooled SQLite connections keep the file open; clearing them lets File.Delete remove it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(DatabaseFile);
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick an unused loopback port, which is read back and released for
        // python to bind.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void WaitForPort(int port)
    {
        // Up to 100 attempts 100 ms apart, about ten seconds; the exception then fails fixture
        // construction and with it every test in the collection.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException("The FTP server did not start.");
    }
}

/// <summary>
/// The name matches [Collection(nameof(ServicesFixture))] on test classes, which makes xUnit share
/// one fixture among them and run them one after another.
/// </summary>
[CollectionDefinition(nameof(ServicesFixture))]
public class ServicesCollection : ICollectionFixture<ServicesFixture>
{
}
