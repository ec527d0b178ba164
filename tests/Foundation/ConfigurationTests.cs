/*
 * Tests SettingsProvider and AppConfigFactory against a settings file in a fresh temp folder. A
 * TestEnv stands in place of process environment variables. Separate providers over the same
 * folder act as writer and reader, showing that values persist through .config.json and that the
 * environment wins over the file. Other tests cover corrupt, half-written and out-of-range input.
 */
using ConfigurationSupport;
using DateTimeSupport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests.Foundation;

public sealed class ConfigurationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("foundation-config-").FullName;
    private readonly TestEnv _env = new();

    /// <summary>
    /// Each test instance gets its own folder, and the whole folder is removed afterwards.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private SettingsProvider NewProvider() => new(_dir, NullLogger.Instance, SystemTimeSource.Instance, _env);

    [Fact]
    public void Settings_AreWrittenToTheFileAndReadBack_AndTheEnvironmentOverridesThem()
    {
        var writer = NewProvider();
        writer.TrySetConfigValue(Settings.FrameWebUrl, "http://127.0.0.1:1");
        writer.TrySetConfigValue(Settings.ChunkPrefetchToMemoryCount, 5);
        writer.TrySetConfigValue(Settings.MacOsSmbClientCaching, true);

        // The second provider shares only the folder, so it can see only what the first one wrote
        // to disk.
        var reader = NewProvider();
        Assert.True(File.Exists(Path.Combine(_dir, ".config.json")));
        Assert.True(reader.TryLoadConfigFile());
        Assert.Equal("http://127.0.0.1:1", reader.TryGetConfigValueAsString(Settings.FrameWebUrl));
        Assert.Equal(5, reader.TryGetConfigValueAsInt(Settings.ChunkPrefetchToMemoryCount, validate: true));
        Assert.True(reader.TryGetConfigValueAsBool(Settings.MacOsSmbClientCaching));

        // The existing reader picks up the environment value without a reload, and that value wins
        // over the one in the file.
        _env.SetEnv(Settings.FrameWebUrl, "http://127.0.0.1:2");
        Assert.Equal("http://127.0.0.1:2", reader.TryGetConfigValueAsString(Settings.FrameWebUrl));

        // Writing null clears the stored value, so the reader then gets null.
        writer.TrySetConfigValue<object?>(Settings.ChunkPrefetchToMemoryCount, null);
        Assert.Null(reader.TryGetConfigValueAsInt(Settings.ChunkPrefetchToMemoryCount));
    }

    [Fact]
    public async Task SettingAValue_WhileAnotherWriterHasTheFileHalfWritten_KeepsTheOtherSettings()
    {
        var provider = NewProvider();
        provider.TrySetConfigValue(Settings.FrameWebUrl, "http://127.0.0.1:1");
        var whole = File.ReadAllText(provider.SettingsFilePath);
        // Cuts the file off at the host, leaving invalid JSON, as if another writer were midway.
        // The task restores the full text after 300 ms.
        File.WriteAllText(provider.SettingsFilePath, whole[..whole.IndexOf("127.0.0.1")]);
        var otherWriter = Task.Run(async () =>
        {
            await Task.Delay(300);
            File.WriteAllText(provider.SettingsFilePath, whole);
        });

        // This write overlaps the truncated state. The asserts below show it ends with FrameWebUrl
        // kept alongside the new value instead of a file holding only its own setting.
        provider.TrySetConfigValue(Settings.ChunkPrefetchToMemoryCount, 5);
        await otherWriter;

        Assert.Equal("http://127.0.0.1:1", provider.TryGetConfigValueAsString(Settings.FrameWebUrl));
        Assert.Equal(5, provider.TryGetConfigValueAsInt(Settings.ChunkPrefetchToMemoryCount));
    }

    [Fact]
    public void TryLoadConfigFile_SetsACorruptFileAside()
    {
        var provider = NewProvider();
        File.WriteAllText(provider.SettingsFilePath, "{ not json");

        // A corrupt file fails to load and is moved aside rather than deleted. A .config.*.json
        // backup keeps the original text.
        Assert.False(provider.TryLoadConfigFile());

        Assert.False(File.Exists(provider.SettingsFilePath));
        var backup = Assert.Single(Directory.GetFiles(_dir, ".config.*.json"));
        Assert.Equal("{ not json", File.ReadAllText(backup));
    }

    [Fact]
    public void AppConfigFactory_BuildsFromTheEnvironment()
    {
        _env.SetEnv(Settings.ParentProcessId, "42");
        _env.SetEnv(Settings.SocketPath, Path.Combine(_dir, "service.sock"));
        _env.SetEnv(Settings.FrameApiUrl, "http://127.0.0.1:5000");
        _env.SetEnv(Settings.RootLogLevel, "warning");
        _env.SetEnv(Settings.ChunkPrefetchToDiskCount, "99999");
        var factory = new AppConfigFactory(NewProvider(), _env, _dir, _dir, _dir, "key", SystemTimeSource.Instance);

        var config = factory.Build();

        Assert.Equal(42, config.ParentProcessId);
        // The websocket URL comes from FrameApiUrl: http becomes ws and
        // /mounted-storage-ws/websocket is appended to host and port.
        Assert.Equal("ws://127.0.0.1:5000/mounted-storage-ws/websocket", config.FrameApiWebsocketUrl);
        Assert.Equal(LogLevel.Warning, config.LogLevel);
        // ChunkPrefetchToMemoryCount is not set, so its default of 2 applies.
        Assert.Equal(2UL, config.ChunkPrefetchToMemoryCount);
        Assert.Equal(15UL, config.ChunkPrefetchToDiskCount); // out of range: the default applies

        // An invalid process id is not replaced by a default the way the prefetch count is; Build
        // throws ArgumentException.
        _env.SetEnv(Settings.ParentProcessId, "not a number");
        Assert.Throws<ArgumentException>(() => factory.Build());
    }
}
