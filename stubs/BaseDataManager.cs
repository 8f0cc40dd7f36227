// Stand-in for the Tech Hub SDK's base class of data managers: not the real one.
// The host hands the data store in through DataStore before it creates a data manager.
using System.Data;
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;

namespace Torritix.TechHub.Sdk.Common.Utilities.BaseClasses
{
    public abstract class BaseDataManager
    {
        /// <summary>The data store that the host hands to the data managers it creates next.</summary>
        public static IDataStore DataStore { get; set; }

        protected readonly Log _log;
        protected readonly IDataStore _dataStore;
        protected CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private readonly SupportFlags _flags;
        private readonly InitializationState _state;

        protected BaseDataManager(string logId, SupportFlags flags, string name)
        {
            _log = new Log(logId);
            _flags = flags;
            _dataStore = DataStore;
            if (_dataStore is null) return;
            _state = InitializationState.Initialized;
            InitializationStateNotification.SafeInvoke(this, new InitializationStateEventArgs(_state));
        }

        public event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => new ValueTask<InitializationState>(_state);

        /// <summary>The host runs the periodic cleanup through this on its schedule.</summary>
        public Task RunPeriodicCleanupAsync(CancellationToken ct) =>
            _flags.HasFlag(SupportFlags.Cleaner) ? PeriodicCleanupAsync(ct) : Task.CompletedTask;

        protected abstract Task PeriodicCleanupAsync(CancellationToken ct);

        /// <summary>A source cancelled with ct, or once the plugin stopped and dropped its token source.</summary>
        protected CancellationTokenSource LinkToken(CancellationToken ct) =>
            CancellationTokenSource.CreateLinkedTokenSource(ct, _tokenSource?.Token ?? new CancellationToken(true));

        /// <summary>Records each application once in the KnownApplications table.</summary>
        protected async Task AddKnownAppsAsync(IEnumerable<ClientRequestHandler.ClientApplication> apps, CancellationToken ct)
        {
            var columns = new[]
            {
                new ColumnInfo("AppId", typeof(string), ColumnConstraint.NotNull),
                new ColumnInfo("Name", typeof(string), ColumnConstraint.NotNull),
            };
            var table = await _dataStore.CreateTableReferenceAsync("KnownApplications", new VersionInfo(0, 0, 0, 1), columns,
                CreationDisposition.CreateNewIfMissing, ct);
            foreach (var app in apps)
            {
                var appId = await _dataStore.CreateParameterAsync("AppId", app.Id.ToString(), DbType.String, ct);
                var known = await _dataStore.ReadRecordByReferenceAsync(table, new[] { (appId, "=") }, null, ct);
                if (known.Tables[0].Rows.Count > 0) continue;
                var name = await _dataStore.CreateParameterAsync("Name", app.Name, DbType.String, ct);
                await _dataStore.CreateRecordByReferenceAsync(table, new[] { appId, name }, ct);
            }
        }
    }
}
