using System.Globalization;
using Microsoft.Data.Sqlite;
using DalraRo.Core;

namespace DalraRo.Storage;

/// <summary>One recorded stretch: when it started, how many seconds it lasted, and its JSON data.</summary>
internal sealed record HeartbeatEvent(DateTimeOffset Timestamp, double Duration, string Data);

/// <summary>
/// events.db: every recorded row, with what the Uploader has done with it.
/// </summary>
internal sealed class EventStore : IDisposable
{
    private readonly SqliteConnection _db;
    private SqliteTransaction? _tx;

    public EventStore(string? path = null)
    {
        path ??= Paths.EventsDb;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        _db.Open();
        // WAL and a busy timeout: the sampler and the sync loop write at the same time.
        Exec("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;");
        Exec("""
            CREATE TABLE IF NOT EXISTS events (
                id INTEGER PRIMARY KEY,
                bucket_id TEXT NOT NULL,
                timestamp TEXT NOT NULL,
                duration REAL NOT NULL,
                data TEXT NOT NULL,
                synced_at TEXT,
                synced_duration REAL,
                sync_attempts INTEGER NOT NULL DEFAULT 0,
                dead_lettered_at TEXT);
            CREATE INDEX IF NOT EXISTS events_bucket ON events (bucket_id, id);
            """);
    }

    /// <summary>A command on this connection, inside the open transaction if there is one.</summary>
    public SqliteCommand Cmd()
    {
        var cmd = _db.CreateCommand();
        if (_tx?.Connection is not null) cmd.Transaction = _tx;
        return cmd;
    }

    public SqliteTransaction Begin() => _tx = _db.BeginTransaction();

    public int Exec(string sql, params (string Name, object Value)[] args)
    {
        using var cmd = Cmd();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteNonQuery();
    }

    public T Scalar<T>(string sql)
    {
        using var cmd = Cmd();
        cmd.CommandText = sql;
        return (T)Convert.ChangeType(cmd.ExecuteScalar()!, typeof(T), CultureInfo.InvariantCulture);
    }

    public long Insert(string bucket, HeartbeatEvent e)
    {
        using var cmd = Cmd();
        cmd.CommandText = "INSERT INTO events (bucket_id, timestamp, duration, data) VALUES ($b, $t, $d, $data); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$b", bucket);
        cmd.Parameters.AddWithValue("$t", Heartbeat.Iso(e.Timestamp));
        cmd.Parameters.AddWithValue("$d", e.Duration);
        cmd.Parameters.AddWithValue("$data", e.Data);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>The newest row of the bucket, or null when it has none.</summary>
    public (long Id, HeartbeatEvent Event)? LoadLast(string bucket)
    {
        using var cmd = Cmd();
        cmd.CommandText = "SELECT id, timestamp, duration, data FROM events WHERE bucket_id = $b ORDER BY id DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$b", bucket);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return (r.GetInt64(0), new HeartbeatEvent(
            DateTimeOffset.Parse(r.GetString(1), CultureInfo.InvariantCulture), r.GetDouble(2), r.GetString(3)));
    }

    public void Dispose() => _db.Dispose();
}

internal static class Heartbeat
{
    public static string Iso(DateTimeOffset t) =>
        t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Extends the bucket's newest row when the event carries the same data and starts no later
    /// than that row's end plus the pulse; otherwise writes a new row. True when a row was added.
    /// </summary>
    public static bool Merge(EventStore store, string bucket, HeartbeatEvent e, double pulseSeconds)
    {
        if (store.LoadLast(bucket) is ({ } id, { } last) && last.Data == e.Data
            && e.Timestamp <= last.Timestamp.AddSeconds(last.Duration + pulseSeconds))
        {
            var end = e.Timestamp.AddSeconds(e.Duration);
            var grown = Math.Max(last.Duration, (end - last.Timestamp).TotalSeconds);
            store.Exec("UPDATE events SET duration = $d WHERE id = $id", ("$d", grown), ("$id", id));
            return false;
        }
        store.Insert(bucket, e);
        return true;
    }
}

internal static class Retention
{
    public static readonly TimeSpan Keep = TimeSpan.FromDays(30);

    /// <summary>Deletes uploaded or set-aside rows that started over 30 days ago; pending rows stay.</summary>
    public static int Prune(EventStore store) =>
        store.Exec("DELETE FROM events WHERE (synced_at IS NOT NULL OR dead_lettered_at IS NOT NULL) AND timestamp < $cut",
            ("$cut", Heartbeat.Iso(DateTimeOffset.UtcNow - Keep)));
}

internal static class StatusQueries
{
    /// <summary>Pending, grown and dead-lettered rows, with the Uploader's filters, and the db file's bytes.</summary>
    public static (long Pending, long Grown, long Dead, long Size) Backlog()
    {
        using var store = new EventStore();
        return (
            store.Scalar<long>("SELECT COUNT(*) FROM events WHERE synced_at IS NULL AND dead_lettered_at IS NULL"),
            store.Scalar<long>("SELECT COUNT(*) FROM events WHERE synced_at IS NOT NULL AND dead_lettered_at IS NULL AND (synced_duration IS NULL OR duration > synced_duration + 0.5)"),
            store.Scalar<long>("SELECT COUNT(*) FROM events WHERE dead_lettered_at IS NOT NULL"),
            new FileInfo(Paths.EventsDb).Length);
    }
}

internal sealed record AppTime(string App, double Minutes);

internal sealed record DaySegment(DateTimeOffset Start, DateTimeOffset End, string Label);
