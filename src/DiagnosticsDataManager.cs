/*
 * Stores diagnostic results as rows of a "DiagnosticResults" table in the data store and reads
 * them back. The constructor hooks base initialization; once the base reports Initialized, the
 * table is created, the known client applications are added, and readiness is signalled through
 * the notification helper. Save, load and cleanup each wait for that signal before touching the
 * store. A condition-change subscription on the store records a lost connection on error and
 * recreates the table when the store runs again, with an async spin lock keeping these updates in
 * sequence. Periodic cleanup deletes rows older than the retention duration.
 */
using System.Data;
using System.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Diagnostics;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Tasks;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Diagnostics.PluginInformation;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Exceptions;
using Newtonsoft.Json;

namespace Torritix.TechHub.DataManager
{
    /// <inheritdoc cref="IDataManager" />
    /// <summary>
    /// Handles essential metadata for Torritix Tech Hub
    /// </summary>
    [Plugin("{cb149472-34f2-4f52-8229-9bcb6f0fc80f}", "Diagnostics Data Manager Plugin", Version = Version, Description = Description)]
    [PluginRequires(Id = "{c073f24f-5935-4be4-a5ad-ae7233b8e554}", Version = "1.0.0.0", AllowDynamicResolving = true)]
    [PluginRequires(Id = "{024189cd-e1fe-49a9-b07e-e0d9ac262945}", Version = "1.0.0.0", AllowDynamicResolving = true)]
    [Publisher(Name = "Torritix Technologies", Website = "https://www.torritix.example", Support = "PluginSupport")]
    [PublishedInterface(typeof(IDataManager))]
	public sealed class DiagnosticsDataManager : BaseDataManager, IDataManager
    {
        private const string Name = "Diagnostics Data Manager Plugin";
        private const string LogId = "DiagData";
        /// <summary>
        /// Used both as the plugin version and as the API version reported by GetAgentPluginInfo.
        /// </summary>
        private const string Version = "1.0.0.0";
        private const string Description = "Provides access to diagnostic data and entity methods";

        // Component state
        private bool _baseInitialized;

        /// <summary>
        /// Passed to AddKnownAppsAsync during base initialization, after the table has been
        /// created.
        /// </summary>
        private readonly List<ClientRequestHandler.ClientApplication> _knownApplications = new List<ClientRequestHandler.ClientApplication>
        {
            new ClientRequestHandler.ClientApplication(new ClientAppId("{11e5e9ad-3d0d-4803-96d4-355499eecaf6}"), "SupportAssist"),
            new ClientRequestHandler.ClientApplication(new ClientAppId("{44285662-71de-47c5-944a-86f7178bad2b}"), "Remediation"),
            new ClientRequestHandler.ClientApplication(new ClientAppId("{0a2ef1f9-ab42-4607-aa3a-edfdbd2d37bf}"), "SampleSubAgent"),
        };

        /// <summary>
        /// Stays null until CreateDiagnosticsTablesAsync finishes. A non-null value is one of the
        /// two readiness conditions, and DiagnosticResultsId throws while it is null.
        /// </summary>
        private RegisteredObject _diagnosticResults;

        /// <summary>
        /// Cleanup removes rows whose Timestamp is at or before the current UTC time minus this
        /// span.
        /// </summary>
        private TimeSpan _retentionDuration = TimeSpan.FromDays(30);

        /// <summary>
        /// Guards the handler's remove-and-re-add sequence so concurrent condition events do not
        /// interleave it.
        /// </summary>
        private readonly object _dataStorePluginAccess = new object();

        /// <summary>
        /// Reports this plugin as initialized only when the base has initialized and the table
        /// reference exists.
        /// </summary>
        private readonly InitializationNotificationSupport _notificationSupport;

        /// <summary>
        /// Serializes condition processing so that updates to _lostDataManagerConnection and table
        /// recreation from two events cannot overlap.
        /// </summary>
        private AsyncSpinLock _asyncSpinLock = new AsyncSpinLock();

        /// <summary>
        /// Set when the store reports an error condition. It is cleared only after the table has
        /// been recreated on a later running condition.
        /// </summary>
        private bool _lostDataManagerConnection;

        private readonly CancellationTokenSource _pluginConditionCancellation = new CancellationTokenSource();


        /// <summary>
        /// Wraps the field directly, so no Task is allocated for this synchronous result.
        /// </summary>
        public ValueTask<TimeSpan> GetRetentionDurationAsync()
        {
            return new ValueTask<TimeSpan>(_retentionDuration);
        }

        private void SubscribePluginChangeEvent()
        {
            // Only a store that exposes condition notifications is watched. Any other store never
            // triggers the recovery path.
            if (_dataStore is IFrameworkPluginConditionNotification frameworkPluginCondition)
            {
                _log?.Trace($"SubscribePluginChangeEvent - Registered to plugin change event");

                frameworkPluginCondition.PluginConditionChangeHandler += OnDataManagerPluginRunningConditionChange;
            }
        }

        private void OnDataManagerPluginRunningConditionChange(object sender, EventArgs e)
        {
            _log?.Trace($"OnDataManagerPluginRunningConditionChange - DataManager plugin condition changed...");

            // Removing the handler and adding it back inside the lock leaves a single
            // subscription, so repeated events do not stack handlers.
            lock (_dataStorePluginAccess)
            {
                if (_dataStore is IFrameworkPluginConditionNotification pluginToStop)
                {
                    pluginToStop.PluginConditionChangeHandler -= OnDataManagerPluginRunningConditionChange;
                }

                if (_dataStore is IFrameworkPluginConditionNotification plugin)
                {
                    // Processing is started without being awaited, so the event handler returns at
                    // once and the async work continues on its own.
                    _ = ProcessDataManagerPluginRunningConditionAsync();
                    plugin.PluginConditionChangeHandler += OnDataManagerPluginRunningConditionChange;
                }
            }
        }

        private async Task ProcessDataManagerPluginRunningConditionAsync()
        {
            var ct = _pluginConditionCancellation.Token;
            // The current condition is read before the spin lock is taken. The flag is then
            // checked and changed only while the lock is held.
            var dataManagerPluginCondition = await (_dataStore as IFrameworkPluginConditionNotification)?.CurrentConditionAsync();

            // Waits up to 30 seconds for the lock. The lock is released when this method returns,
            // because the using scope ends there.
            using var _ = await _asyncSpinLock.SpinAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);

            // Example: an error condition sets the flag; a later running condition sees it set,
            // recreates the table, then clears it. If recreation throws, the flag stays true and
            // the next running condition retries. Any other condition leaves the state unchanged.
            if (dataManagerPluginCondition is PluginErrorCondition)
            {
                _log?.Trace($"{nameof(ProcessDataManagerPluginRunningConditionAsync)} - Plugin is in an error condition, ConnectionStatus:{_lostDataManagerConnection} ");
                _lostDataManagerConnection = true;
            }
            else if (dataManagerPluginCondition is PluginRunningCondition)
            {
                _log?.Trace($"{nameof(ProcessDataManagerPluginRunningConditionAsync)} - Plugin is in a running condition, ConnectionStatus:{_lostDataManagerConnection}");
                if (_lostDataManagerConnection)
                {
                    await CreateDiagnosticsTablesAsync(ct);

                    _lostDataManagerConnection = false;
                }
            }
        }

        /// <summary>
        /// Constructor for DataManager
        /// </summary>
        public DiagnosticsDataManager(IAgent agent) : base(LogId, SupportFlags.Provider | SupportFlags.Cleaner, nameof(Diagnostics))
        {
            // Readiness needs both the base-initialized flag and a non-null table reference.
            _notificationSupport = new InitializationNotificationSupport(this, _log,
                () => _baseInitialized,
                () => _diagnosticResults != null);
            // Forwards the helper's state changes to this class's public event.
            _notificationSupport.InitializationStateNotification += (s, e) =>
                InitializationStateNotification.SafeInvoke(s, e);
            // The subscription and state check run off the constructor thread. The explicit check
            // covers a base that was already initialized before the handler was attached.
            Task.Run(async () =>
            {
                base.InitializationStateNotification += (o, s) =>
                {
                    OnBaseInitialized(s.CurrentState);
                };
                if (await base.GetCurrentInitializationStateAsync() == InitializationState.Initialized) OnBaseInitialized(InitializationState.Initialized);
            });
        }

        /// <summary>
        /// Get the plugin information
        /// </summary>
        /// <returns>Information so it can be loaded</returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            // Static description built from the constants; the plugin is always reported as
            // enabled.
            return new AgentPluginInfo
            {
                PluginName = Name,
                PluginGuid = PluginInformation.Diagnostics.DataManager.Guid,
                PluginVersion = Version,
                PluginDescription = Description,
                PluginEnabled = true,
                PluginApiVersion = Version
            };
        }

        /// <summary>
        /// Called when starting the plugin, typically at application launch
        /// </summary>
        public void OnStartPlugin()
        {
            _log.Trace($"{nameof(OnStartPlugin)}: Starting...");
            // The Disposable logs "Started" when the scope ends, which here is immediately, since
            // the method has no other work.
            using var _ = new Disposable(() => _log.Trace($"{nameof(OnStartPlugin)}: Started"), _log);
        }

        /// <summary>
        /// Called when stopping the plugin, typically at application close
        /// </summary>
        public void OnStopPlugin()
        {
            _log.Trace($"{nameof(OnStopPlugin)}: Stopping...");
            using var _ = new Disposable(() => _log.Trace($"{nameof(OnStopPlugin)}: Stopped"), _log);
            // After cancelling and disposing, the field is set to null, so a second stop call does
            // nothing through the null-conditional calls.
            _tokenSource?.Cancel();
            _tokenSource?.Dispose();
            _tokenSource = null;
        }

        /// <summary>
        /// Callback for when this plugin completes initialization
        /// </summary>
        /// <param name="state">The initialization state</param>
        private void OnBaseInitialized(InitializationState state)
        {
            // Every state other than Initialized is ignored, so the flag only ever becomes true
            // here.
            if (state != InitializationState.Initialized) return;

            _baseInitialized = state == InitializationState.Initialized;
            try
            {
                // These blocking waits run in order. The table reference must exist before
                // readiness can be signalled, and the condition subscription is added last, so
                // recovery only starts after the first creation. A failure or cancellation in
                // either wait is caught below, and readiness is then not signalled from here.
                CreateDiagnosticsTablesAsync(_tokenSource.Token).Wait(_tokenSource.Token);
                AddKnownAppsAsync(_knownApplications, _tokenSource.Token).Wait(_tokenSource.Token);
                // Checks that both the base flag and the table reference are set before
                // signalling.
                if (_notificationSupport.InitializationConditionsMet())
                {
                    _notificationSupport.SignalInitialization();
                }

                SubscribePluginChangeEvent();
            }
            catch (Exception e)
            {
                _log.Error("An exception occurred while initializing DiagnosticsDataManager").Debug(e);
            }
        }

        /// <inheritdoc />
        public async Task SaveDiagnosticDatatypeAsync(Guid datatypeId, Metadata.IDiagnosticArguments diagnosticArguments,
            IEnumerable<IDiagnosticsDatatypeItem> items, CancellationToken cancellationToken)
        {
            using var linkedTokenSource = LinkToken(cancellationToken);

            // Waiting for readiness means no write is attempted before the table reference exists.
            await _notificationSupport.WaitForStartAsync(linkedTokenSource.Token);
            // The whole item list is serialized to indented JSON for this trace line on every
            // save.
            _log.Trace("SaveDiagnosticDatatypeAsync: Saving items: " + JsonConvert.SerializeObject(items, Formatting.Indented));
            // The row count returned by the helper is discarded.
            await CreateDiagnosticDatatypeAsync(datatypeId, diagnosticArguments, items, linkedTokenSource.Token);
        }
        

        /// <inheritdoc />
        public async IAsyncEnumerable<IDiagnosticsDatatypeItem> LoadDiagnosticDataAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            using var linkedTokenSource = LinkToken(cancellationToken);

            await _notificationSupport.WaitForStartAsync(linkedTokenSource.Token);

            //Check for existing diagnostic information
            _log.Trace("LoadDiagnosticDataAsync: Restoring diagnostic data...");

            // No condition: the rows of every ItemId, the all-items id ("") included, are read.
            var values = Array.Empty<(IDbDataParameter, string)>();
            // An empty parameter array with a null condition reads back every row of the table.
            var records = await _dataStore.ReadRecordByReferenceAsync(DiagnosticResultsId(), values, null, linkedTokenSource.Token);
            var storedData = records.Tables[0];
            // A missing, empty or null-first-row table ends the enumeration with no items.
            if (storedData?.Rows is null || storedData.Rows.Count == 0 || storedData.Rows[0] is null)
            {
                yield break;
            }
            foreach (DataRow row in storedData.Rows)
            {
                var item = new DiagnosticsDatatypeItem
                {
                    ItemId = string.IsNullOrWhiteSpace(row.Field<string>("ItemId")) ? ItemId.All : new ItemId(row.Field<string>("ItemId")),
                    Timestamp = await _dataStore.ParseDateTimeDbFormatAsync(row.Field<string>("Timestamp"), cancellationToken)
                };
                var value = row.Field<string>("Value");
                // An empty Value, which the save path writes for a null blob, becomes null again.
                // Any other text is Base64-decoded.
                item.SerializedBlob = !string.IsNullOrWhiteSpace(value) ? ParseByteArrayValue(value) : null;

                // Cancellation is checked once per row, just before that row is handed to the
                // consumer.
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                yield return item;
            }
        }

        /// <summary>
        /// Perform periodic cleanup of database tables
        /// </summary>
        /// <param name="ct">Cancellation token</param>
        protected override async Task PeriodicCleanupAsync(CancellationToken ct)
        {
            var ready = false;
            // Retries until readiness is reached, and only a DtpException is logged and retried.
            // Any other exception from the wait leaves the method.
            do
            {
                try
                {
                    await _notificationSupport.WaitForStartAsync(ct);
                    ready = true;
                }
                catch (DtpException e)
                {
                    _log.Info($"{nameof(DiagnosticsDataManager)} not ready for cleanup: {e}");
                }
            } while (!ready);
            _log.Trace($"{nameof(PeriodicCleanupAsync)} from {nameof(DiagnosticsDataManager)}.");
            // Example: with the 30-day default, a run at 12:00 UTC on some day removes rows
            // stamped at or before 12:00 UTC thirty days earlier.
            var expiryDateTime = DateTimeOffset.UtcNow.Subtract(_retentionDuration);

            var parameter =
                await _dataStore.CreateParameterAsync("Timestamp", expiryDateTime, DbType.DateTimeOffset, ct);
            try
            {
                // Delete failures are logged and not rethrown, so one failed cleanup does not end
                // the method with an exception.
                var removedCount = await _dataStore.DeleteRecordByReferenceAsync(DiagnosticResultsId(), parameter, "<=", null, null, null, ct);
                _log.Debug($"Removed {removedCount} result(s) created before or on {expiryDateTime}");
            }
            catch (Exception e)
            {
                _log.Error($"{nameof(PeriodicCleanupAsync)} failed").Debug(e);
            }
        }

        #region INotifyInitializationState

        /// <inheritdoc />
        public event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

        /// <inheritdoc />
        public async ValueTask<InitializationState> GetCurrentInitializationStateAsync()
        {
            return await _notificationSupport.GetCurrentInitializationStateAsync();
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Create new entries and/or update diagnostic datatype in DiagnosticResultsCache table related entry
        /// </summary>
        /// <param name="datatypeId">Diagnostics datatype id</param>
        /// <param name="diagnosticArguments">Diagnostic arguments</param>
        /// <param name="items">Diagnostic data to store</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>number of rows affected</returns>
        private async Task<int> CreateDiagnosticDatatypeAsync(Guid datatypeId, Metadata.IDiagnosticArguments diagnosticArguments, IEnumerable<IDiagnosticsDatatypeItem> items, CancellationToken cancellationToken)
        {
            // Returns the sum of rows reported by each insert. For example, three items that
            // insert one row each give 3. An empty item sequence performs no insert and returns 0.
            using var linkedTokenSource = LinkToken(cancellationToken);

            linkedTokenSource.Token.ThrowIfCancellationRequested();

            var rowsAffected = 0;

            // The datatype and arguments parameters are built once and shared by every row's
            // parameter list.
            var paramDatatypeId = await _dataStore.CreateParameterAsync("DatatypeId", datatypeId, DbType.Guid, cancellationToken);

            // Null arguments are stored as a database null, since Arguments is the only nullable
            // column.
            var paramArguments = await _dataStore.CreateParameterAsync("Arguments", diagnosticArguments is not null ? diagnosticArguments.SerializeArguments().FormatSerializedArguments().ToString() : null, DbType.String, cancellationToken);

            foreach (var item in items)
            {
                var data = new List<IDbDataParameter>
                {
                    paramDatatypeId,
                    await _dataStore.CreateParameterAsync("ItemId", item.ItemId.IsAll ? "" : item.ItemId.ToString(), DbType.String, cancellationToken),
                    await _dataStore.CreateParameterAsync("Timestamp", item.Timestamp, DbType.DateTimeOffset, cancellationToken),
                    await _dataStore.CreateParameterAsync("Value", item.SerializedBlob != null ? Convert.ToBase64String(item.SerializedBlob) : "", DbType.String, cancellationToken),
                    paramArguments,
                    await _dataStore.CreateParameterAsync("PluginId", item.PluginId, DbType.Guid, cancellationToken),
                    await _dataStore.CreateParameterAsync("PluginVersion", item.PluginVersion.ToString(), DbType.String, cancellationToken),
                };

                // One insert is issued per item, and each item's count is added to the running
                // total.
                rowsAffected += await _dataStore.CreateRecordByReferenceAsync(DiagnosticResultsId(), data.ToArray(), linkedTokenSource.Token);
            }

            return rowsAffected;
        }

        /// <summary>
        /// Create the diagnostic results table
        /// </summary>
        /// <param name="ct">Cancellation token</param>
        private async Task CreateDiagnosticsTablesAsync(CancellationToken ct)
        {
            // The Disposable writes the "Created" trace when the method's scope ends.
            using var _ = new Disposable(() => _log.Trace("Created diagnostic tables"));
            _log.Trace("Creating diagnostic tables");
            // Column names here must match the parameter names used by the insert, read and delete
            // calls.
            var columns = new[]
            {
                new ColumnInfo("DatatypeId", typeof(Guid), ColumnConstraint.NotNull),
                new ColumnInfo("ItemId", typeof(string), ColumnConstraint.NotNull),
                new ColumnInfo("Value", typeof(string), ColumnConstraint.NotNull),
                new ColumnInfo("Timestamp", typeof(DateTimeOffset), ColumnConstraint.NotNull),
                new ColumnInfo("Arguments", typeof(string), ColumnConstraint.Null),
                new ColumnInfo("PluginId", typeof(Guid), ColumnConstraint.NotNull),
                new ColumnInfo("PluginVersion", typeof(string), ColumnConstraint.NotNull)
            };
            // The CreateNewIfMissing disposition is what lets the recovery path call this again
            // after the store returns to a running condition.
            _diagnosticResults =
                await _dataStore.CreateTableReferenceAsync("DiagnosticResults", new VersionInfo(0, 0, 0, 4), columns, CreationDisposition.CreateNewIfMissing, ct);
        }

        private RegisteredObject DiagnosticResultsId()
        {
            // Every store call goes through this accessor, so using the table before creation
            // fails with a NullReferenceException that names the field.
            return _diagnosticResults ?? throw new NullReferenceException(nameof(_diagnosticResults));
        }

        // Utility method to reduce verbosity
        private static byte[] ParseByteArrayValue(string s) => !Convert.IsDBNull(s) ? Convert.FromBase64String(s) : null;
        
        #endregion
    }
}
