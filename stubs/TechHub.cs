// Stand-in for the Torritix Tech Hub common types: not the real ones.
// Only the types and members that src, the example and the other stand-ins use.
using Torritix.TechHub.Diagnostics;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

namespace Torritix.TechHub.Common
{
    public static class ClientRequestHandler
    {
        public sealed record ClientApplication(ClientAppId Id, string Name);
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces
{
    /// <summary>The published interface through which other plugins save and restore diagnostic results.</summary>
    public interface IDataManager : INotifyInitializationState
    {
        Task SaveDiagnosticDatatypeAsync(Guid datatypeId, Metadata.IDiagnosticArguments diagnosticArguments,
            IEnumerable<IDiagnosticsDatatypeItem> items, CancellationToken cancellationToken);

        IAsyncEnumerable<IDiagnosticsDatatypeItem> LoadDiagnosticDataAsync(CancellationToken cancellationToken);

        ValueTask<TimeSpan> GetRetentionDurationAsync();
    }
}

namespace Torritix.TechHub.Common.Diagnostics.PluginInformation
{
    public static class PluginInformation
    {
        public static class Diagnostics
        {
            public static class DataManager
            {
                /// <summary>The id of the diagnostics data manager plugin, as in its [Plugin] attribute.</summary>
                public static readonly Guid Guid = new Guid("{cb149472-34f2-4f52-8229-9bcb6f0fc80f}");
            }
        }
    }
}

namespace Torritix.TechHub.Diagnostics
{
    public interface IDiagnosticsDatatypeItem
    {
        ItemId ItemId { get; }
        DateTimeOffset Timestamp { get; }
        byte[] SerializedBlob { get; }
        Guid PluginId { get; }
        Version PluginVersion { get; }
    }

    public sealed class DiagnosticsDatatypeItem : IDiagnosticsDatatypeItem
    {
        public ItemId ItemId { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public byte[] SerializedBlob { get; set; }
        public Guid PluginId { get; set; }
        public Version PluginVersion { get; set; }
    }
}

namespace Torritix.TechHub.Metadata
{
    /// <summary>The arguments a diagnostic ran with, handed in by the plugin that saves its results.</summary>
    public interface IDiagnosticArguments
    {
        IDictionary<string, string> SerializeArguments();
    }
}
