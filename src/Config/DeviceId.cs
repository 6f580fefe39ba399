/*
 * Returns one id per computer, creating and saving it on first use and caching it for the rest of
 * the process.
 */
using System.Text.Json.Nodes;
using DalraRo.Core;

namespace DalraRo.Config;

/// <summary>
/// Stable id for this computer (tally-device.json).
/// </summary>
internal static class DeviceId
{
    private static readonly object Gate = new();
    private static string? _cached;

    public static string Get()
    {
        // The lock makes concurrent first calls share one created id instead of each writing its
        // own.
        lock (Gate)
        {
            if (_cached is not null) return _cached;

            var obj = Json.ReadObject(Paths.DeviceFile);
            var existing = obj?["device_id"]?.GetValue<string>();
            // A stored value that does not parse as a GUID is treated as absent and replaced.
            if (existing is not null && Guid.TryParse(existing, out _)) return _cached = existing;

            var created = Guid.NewGuid().ToString();
            var body = new JsonObject { ["device_id"] = created, ["hostname"] = Environment.MachineName };
            Json.WriteAtomic(Paths.DeviceFile, body.ToJsonString(Json.Web));
            Log.Info("new device id " + created[..8] + "…");
            return _cached = created;
        }
    }
}
