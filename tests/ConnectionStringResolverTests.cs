/*
 * Checks the order in which FileMngDbConnectionStringResolver picks a connection string for an
 * application. It tries the configuration section named by the application id first, then that
 * application's entry in FileSettings.DBSettings, then DefaultDBSetting, and last the
 * FileMngDBSettings section. Each assertion builds its own in-memory configuration and
 * FileSettings through Resolve.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.Framework.Common.Configs;
using Microsoft.Extensions.Configuration;

namespace Tests;

public class ConnectionStringResolverTests
{
    /// <summary>
    /// A new resolver is built for every call, so no cached result can carry over from one case to
    /// the next.
    /// </summary>
    private static string Resolve(Guid applicationId, Dictionary<string, string> configuration, FileSettings settings) =>
        new FileMngDbConnectionStringResolver(settings, new ConfigurationBuilder().AddInMemoryCollection(configuration).Build()).GetConnectionString(applicationId);

    [Fact]
    public void OwnSectionThenListedEntryThenDefaultThenFileMngSection()
    {
        // app has both its own section and a list entry. listedOnly has only a list entry.
        // unlisted has a section that lacks a ConnectionString key.
        var (app, listedOnly, unlisted) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var configuration = new Dictionary<string, string>
        {
            [$"{app}:ConnectionString"] = "own",
            [$"{unlisted}:MaxFileLength"] = "10",
            ["FileMngDBSettings:ConnectionString"] = "section",
        };
        var listed = new List<DBSettings>
        {
            new() { ApplicationId = app.ToString(), ConnectionString = "listed for app" },
            new() { ApplicationId = listedOnly.ToString().ToUpperInvariant(), ConnectionString = "listed" },
        };
        var full = new FileSettings { DBSettings = listed, DefaultDBSetting = new DBSettings { ConnectionString = "default" } };

        // The own section wins over the list entry "listed for app" for the same application.
        Assert.Equal("own", Resolve(app, configuration, full));
        Assert.Equal("listed", Resolve(listedOnly, configuration, full));
        // unlisted's section holds only MaxFileLength, so the lookup passes over it and reaches
        // the default.
        Assert.Equal("default", Resolve(unlisted, configuration, full));
        // A list without the application's entry and without a default ends there: the section is not read.
        Assert.Null(Resolve(unlisted, configuration, new FileSettings { DBSettings = listed }));
        // An empty list, unlike a list without the application's entry, still lets the default be
        // used.
        Assert.Equal("default", Resolve(unlisted, configuration, new FileSettings { DBSettings = [], DefaultDBSetting = full.DefaultDBSetting }));
        // A whitespace-only default counts as unset, so the FileMngDBSettings section is read.
        Assert.Equal("section", Resolve(unlisted, configuration, new FileSettings { DefaultDBSetting = new DBSettings { ConnectionString = " " } }));
        // With nothing configured anywhere the result is null, not an exception.
        Assert.Null(Resolve(unlisted, new Dictionary<string, string>(), new FileSettings()));
    }
}
