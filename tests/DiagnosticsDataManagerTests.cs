/*
 * Runs DiagnosticsDataManager against a SqliteDataStore in a temporary file. The constructor puts
 * the store in the static BaseDataManager.DataStore, so each plugin built in a test picks it up.
 * xUnit builds a new instance for each test, so every test gets its own file, which Dispose closes
 * and deletes. The helpers build items, read the plugin's loaded items back as (id, time, text)
 * tuples, and read rows straight from the store to check what was written.
 */
using System.Data;
using System.Text;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.DataManager;
using Torritix.TechHub.Diagnostics;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Xunit;

// One class: the host's data store hand-in is static, so these run one after another.
public sealed class DiagnosticsDataManagerTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The Guid in the name keeps each test's database file apart.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"diagnostics-{Guid.NewGuid()}.db");
    private readonly SqliteDataStore _store;
    /// <summary>
    /// Taken once, so saved and expected timestamps match; DateTimeOffset equality compares
    /// instants, so a time read back in UTC still matches.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;

    public DiagnosticsDataManagerTests()
    {
        _store = new SqliteDataStore(_file);
        // This must come before any plugin is built, because the base constructor copies the
        // static store when it runs.
        BaseDataManager.DataStore = _store;
    }

    public void Dispose()
    {
        // The connection is closed before the file is deleted.
        _store.Disconnect();
        File.Delete(_file);
    }

    [Fact]
    public async Task StartTurnsInitializedAndRecordsEachKnownAppOnce()
    {
        var initialized = new TaskCompletionSource<InitializationState>();
        var plugin = new DiagnosticsDataManager(new Agent());
        // The handler is attached only after construction, so a notification raised inside the
        // constructor is missed; the test waits for one raised later.
        plugin.InitializationStateNotification += (_, e) => initialized.TrySetResult(e.CurrentState);

        Assert.Equal(InitializationState.Initialized, await initialized.Task.WaitAsync(Timeout));
        // A second plugin is built and loaded so that it can record the same apps again;
        // Assert.Single then shows that each name is kept once.
        await LoadAsync(new DiagnosticsDataManager(new Agent()));
        foreach (var name in new[] { "SupportAssist", "Remediation", "SampleSubAgent" })
        {
            Assert.Single(await RowsAsync("KnownApplications", "Name", name));
        }
    }

    [Fact]
    public async Task SavedItemsOfEveryIdLoadBackWithTimestampsAndValues()
    {
        var plugin = new DiagnosticsDataManager(new Agent());
        await plugin.SaveDiagnosticDatatypeAsync(Guid.NewGuid(), new Arguments(),
            [Item("CPU0", _now, "a"), Item("CPU0", _now.AddSeconds(1), null), Item("GPU0", _now, "b"), Item(null, _now, "c")], default);

        // Both CPU0 items, the null blob and the All item (null id) must load back in the order
        // they were saved.
        Assert.Equal([("CPU0", _now, "a"), ("CPU0", _now.AddSeconds(1), null), ("GPU0", _now, "b"), (null, _now, "c")], await LoadAsync(plugin));
        // Only the All item's row matches its id text, and its Arguments column holds the JSON of
        // Arguments.SerializeArguments.
        var all = Assert.Single(await RowsAsync("DiagnosticResults", "ItemId", ""));
        Assert.Equal("{\"core\":\"0\"}", all.Field<string>("Arguments"));
    }

    [Fact]
    public async Task HostCleanupRemovesItemsOlderThanTheRetention()
    {
        var plugin = new DiagnosticsDataManager(new Agent());
        // The assertion below expects the retention to lie between one and forty days.
        await plugin.SaveDiagnosticDatatypeAsync(Guid.NewGuid(), null, [Item("CPU0", _now.AddDays(-40), "old"), Item("CPU0", _now.AddDays(-1), "new")], default);

        // Without the Cleaner flag this completes without cleaning anything.
        await plugin.RunPeriodicCleanupAsync(default);

        Assert.Equal([("CPU0", _now.AddDays(-1), "new")], await LoadAsync(plugin));
    }

    [Fact]
    public async Task AfterReconnectingToANewDatabaseSavingWorks()
    {
        var plugin = new DiagnosticsDataManager(new Agent());
        // Loading first gives the plugin time to start and make its table before the file is
        // swapped.
        await LoadAsync(plugin);

        _store.Disconnect();
        File.Delete(_file);
        _store.Connect();
        // Attempts 0 to 49 are retried 100 ms apart, so about five seconds in all; a failure on
        // attempt 50 fails the test.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await plugin.SaveDiagnosticDatatypeAsync(Guid.NewGuid(), null, [Item("CPU0", _now, "again")], default);
                break;
            }
            catch (Exception) when (attempt < 50)
            {
                await Task.Delay(100); // the plugin rebuilds its table on the running condition
            }
        }

        Assert.Equal([("CPU0", _now, "again")], await LoadAsync(plugin));
    }

    [Fact]
    public async Task SavingAfterStopIsCancelled()
    {
        var plugin = new DiagnosticsDataManager(new Agent());
        await LoadAsync(plugin);

        plugin.OnStopPlugin();

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            plugin.SaveDiagnosticDatatypeAsync(Guid.NewGuid(), null, [Item("CPU0", _now, "late")], default));
    }

    /// <summary>
    /// A null id gives ItemId.All and null text gives a null blob.
    /// </summary>
    private static DiagnosticsDatatypeItem Item(string id, DateTimeOffset timestamp, string text) => new DiagnosticsDatatypeItem
    {
        ItemId = id is null ? ItemId.All : new ItemId(id),
        Timestamp = timestamp,
        SerializedBlob = text is null ? null : Encoding.UTF8.GetBytes(text),
        PluginId = Guid.NewGuid(),
        PluginVersion = new Version(1, 0),
    };

    private static async Task<List<(string, DateTimeOffset, string)>> LoadAsync(DiagnosticsDataManager plugin) =>
        await plugin.LoadDiagnosticDataAsync(default)
            .Select(i => (i.ItemId.IsAll ? null : i.ItemId.ToString(), i.Timestamp, i.SerializedBlob is null ? null : Encoding.UTF8.GetString(i.SerializedBlob)))
            .ToListAsync().AsTask().WaitAsync(Timeout);

    private async Task<List<DataRow>> RowsAsync(string table, string column, string value)
    {
        var parameter = await _store.CreateParameterAsync(column, value, DbType.String, default);
        // The store reads every column of the named table, so null columns is fine here.
        return (await _store.ReadRecordByReferenceAsync(new RegisteredObject(table), [(parameter, "=")], null, default)).Tables[0].Rows.Cast<DataRow>().ToList();
    }

    private sealed class Agent : IAgent;

    private sealed class Arguments : IDiagnosticArguments
    {
        public IDictionary<string, string> SerializeArguments() => new Dictionary<string, string> { ["core"] = "0" };
    }
}
