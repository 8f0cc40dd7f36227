// The start: does the host's part. It hands the data store in, creates and starts the plugin, runs its
// cleanup once, saves the ITEM_ID=TEXT arguments as one datatype, loads and prints the results, and stops it.
using System.Text;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.DataManager;
using Torritix.TechHub.Diagnostics;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;

// Wires up the host side as a script: the store is set before the plugin exists, and each call is
// awaited in turn, so the printed results follow the save. Without a database argument it prints
// usage and exits with 1.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- DATABASE_FILE [ITEM_ID=TEXT ...]");
    return 1;
}

// The base constructor copies this static into the plugin, so it must be set first; a plugin made
// while it is null never reports itself initialized.
BaseDataManager.DataStore = new SqliteDataStore(args[0]);
var plugin = new DiagnosticsDataManager(new Agent());
var info = plugin.GetAgentPluginInfo();
Console.WriteLine($"{info.PluginName} {info.PluginGuid} {info.PluginVersion}");
plugin.OnStartPlugin();

// The base class runs the cleanup only when the plugin's flags include Cleaner; otherwise this
// completes at once.
await plugin.RunPeriodicCleanupAsync(CancellationToken.None);
Console.WriteLine($"Retention: {await plugin.GetRetentionDurationAsync()}");

// Splitting with a count of 2 keeps later '=' signs in the text, so "a=b=c" gives id "a" and text
// "b=c". An empty id means all items, and missing or empty text gives a null blob.
var items = args.Skip(1).Select(argument => argument.Split('=', 2)).Select(pair => new DiagnosticsDatatypeItem
{
    ItemId = pair[0] == "" ? ItemId.All : new ItemId(pair[0]),
    Timestamp = DateTimeOffset.Now,
    SerializedBlob = pair.Length < 2 || pair[1] == "" ? null : Encoding.UTF8.GetBytes(pair[1]),
    PluginId = new Guid("{6f0c4a5e-2b1d-4c8e-9a37-5d2e8b1f0c64}"),
    PluginVersion = new Version(1, 0, 0, 0),
}).ToList();
if (items.Count > 0)
{
    await plugin.SaveDiagnosticDatatypeAsync(new Guid("{3d9b7e21-8c4f-4a06-b5e2-71f0a9c3d845}"), null, items, CancellationToken.None);
}

await foreach (var item in plugin.LoadDiagnosticDataAsync(CancellationToken.None))
{
    var text = item.SerializedBlob is null ? "(no blob)" : Encoding.UTF8.GetString(item.SerializedBlob);
    Console.WriteLine($"{(item.ItemId.IsAll ? "(all items)" : item.ItemId)} {item.Timestamp:o} {text}");
}

plugin.OnStopPlugin();
return 0;

class Agent : IAgent;
