// Stand-in for the Torritix Tech Hub SDK: not the real one.
// Only the types and members that src, the example and the other stand-ins use.
using System.Data;
using System.Text.Json;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Sdk.Common
{
    public sealed class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public bool PluginEnabled { get; set; }
        public string PluginApiVersion { get; set; }
    }

    [Flags]
    public enum SupportFlags
    {
        Provider = 1,
        Cleaner = 2,
    }

    public enum InitializationState
    {
        Uninitialized,
        Initialized,
    }

    public sealed class InitializationStateEventArgs : EventArgs
    {
        public InitializationStateEventArgs(InitializationState currentState) => CurrentState = currentState;

        public InitializationState CurrentState { get; }
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public sealed record ClientAppId(string Id)
    {
        public override string ToString() => Id;
    }

    public sealed class ItemId
    {
        private readonly string _id;

        public ItemId(string id) => _id = id;

        /// <summary>Stands for every item of a datatype.</summary>
        public static ItemId All { get; } = new ItemId("");

        public bool IsAll => ReferenceEquals(this, All);

        public override string ToString() => _id;
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    public interface INotifyInitializationState
    {
        event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager
{
    /// <summary>The agent's data store: tables of text columns behind an API.</summary>
    public interface IDataStore
    {
        Task<RegisteredObject> CreateTableReferenceAsync(string name, VersionInfo version, ColumnInfo[] columns,
            CreationDisposition disposition, CancellationToken ct);

        Task<IDbDataParameter> CreateParameterAsync(string column, object value, DbType type, CancellationToken ct);

        Task<int> CreateRecordByReferenceAsync(RegisteredObject table, IDbDataParameter[] values, CancellationToken ct);

        Task<DataSet> ReadRecordByReferenceAsync(RegisteredObject table,
            (IDbDataParameter Parameter, string Operator)[] conditions, string[] columns, CancellationToken ct);

        Task<int> DeleteRecordByReferenceAsync(RegisteredObject table, IDbDataParameter parameter, string @operator,
            IDbDataParameter secondParameter, string secondOperator, string joinOperator, CancellationToken ct);

        Task<DateTimeOffset> ParseDateTimeDbFormatAsync(string value, CancellationToken ct);
    }

    public sealed record ColumnInfo(string Name, Type Type, ColumnConstraint Constraint);

    public enum ColumnConstraint
    {
        NotNull,
        Null,
    }

    public enum CreationDisposition
    {
        CreateNewIfMissing,
    }

    public sealed record VersionInfo(int Major, int Minor, int Build, int Revision);

    /// <summary>A reference to a table of the data store.</summary>
    public sealed record RegisteredObject(string Name);
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Concurrency
{
    /// <summary>An asynchronous lock: one holder at a time; disposing the holder's handle releases it.</summary>
    public sealed class AsyncSpinLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> SpinAsync(TimeSpan timeout, CancellationToken ct)
        {
            if (!await _semaphore.WaitAsync(timeout, ct).ConfigureAwait(false))
            {
                throw new DtpException($"Lock not taken within {timeout}");
            }
            return new Disposable(() => _semaphore.Release());
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class EventHandlerExtensions
    {
        /// <summary>Raises the event when it has handlers.</summary>
        public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T e) => handler?.Invoke(sender, e);
    }

    public static class ArgumentsExtensions
    {
        /// <summary>The serialized arguments as JSON text.</summary>
        public static string FormatSerializedArguments(this IDictionary<string, string> arguments) =>
            JsonSerializer.Serialize(arguments);
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    /// <summary>Runs an action when disposed; a failure of the action goes to the log when one is given.</summary>
    public sealed class Disposable : IDisposable
    {
        private readonly Action _action;
        private readonly Log _log;

        public Disposable(Action action, Log log = null)
        {
            _action = action;
            _log = log;
        }

        public void Dispose()
        {
            try
            {
                _action();
            }
            catch (Exception e) when (_log != null)
            {
                _log.Error(e);
            }
        }
    }

    /// <summary>Writes one line a message to standard error: level, log id, message.</summary>
    public sealed class Log
    {
        private readonly string _id;

        public Log(string id) => _id = id;

        public Log Trace(object message) => Write("TRACE", message);
        public Log Debug(object message) => Write("DEBUG", message);
        public Log Info(object message) => Write("INFO", message);
        public Log Error(object message) => Write("ERROR", message);

        private Log Write(string level, object message)
        {
            Console.Error.WriteLine($"{level} [{_id}] {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Tasks
{
    /// <summary>Tells when an owner is initialized: once its conditions are met and it signals.</summary>
    public sealed class InitializationNotificationSupport
    {
        private readonly object _owner;
        private readonly Log _log;
        private readonly Func<bool>[] _conditions;
        private readonly TaskCompletionSource _started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public InitializationNotificationSupport(object owner, Log log, params Func<bool>[] conditions)
        {
            _owner = owner;
            _log = log;
            _conditions = conditions;
        }

        public event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

        public bool InitializationConditionsMet() => _conditions.All(condition => condition());

        public void SignalInitialization()
        {
            if (!_started.TrySetResult()) return;
            _log?.Trace("Initialized");
            InitializationStateNotification.SafeInvoke(_owner, new InitializationStateEventArgs(InitializationState.Initialized));
        }

        public async Task WaitForStartAsync(CancellationToken ct)
        {
            try
            {
                await _started.Task.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new DtpException("Not initialized within 30 seconds");
            }
        }

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() =>
            new ValueTask<InitializationState>(_started.Task.IsCompleted ? InitializationState.Initialized : InitializationState.Uninitialized);
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message)
        {
        }
    }
}
