/*
 * Keeps access events in memory and in monthly JSONL files, and keeps a per-user record of known
 * devices and countries in known.json. Load must run first: it reads the month files in order,
 * keeps events inside the retention window, sets the next id, restores the known record and prunes
 * old files. Add numbers each event, updates the known record (except for failed sign-ins) and
 * appends one line to the event's month file. The known record reaches disk only through Flush,
 * and only after a change. Every member works under one lock, so reads and writes never overlap.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AccessLog.Storage;

/// <summary>Append-only JSONL log, one file per month so pruning is cheap.</summary>
public sealed class AccessStore
{
    /// <summary>
    /// IPs remembered per device. A phone typically owns two to four; twenty
    /// covers commuting without letting one profile grow without bound.
    /// </summary>
    private const int RecentIpLimit = 20;

    private readonly string _directory;
    private readonly object _gate = new();
    /// <summary>
    /// Held in the order events were added, so scanning from the end reaches the most recently
    /// added event first.
    /// </summary>
    private readonly List<AccessEvent> _events = [];
    private Known _known = new();
    /// <summary>
    /// One past the highest id loaded or assigned.
    /// </summary>
    private long _nextId = 1;
    /// <summary>
    /// Set by every change to the known record and cleared by Flush after a successful write.
    /// </summary>
    private bool _knownDirty;

    public AccessStore(string directory) => _directory = directory;

    private string KnownPath => Path.Combine(_directory, "known.json");

    public void Load(int retentionDays)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_directory);
            _events.Clear();
            // Retention is clamped to at least one day, so with retentionDays 0 the events of the
            // last 24 hours are still kept.
            var since = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, retentionDays));
            // File names follow "events-yyyy-MM", so ordinal name order is month order.
            foreach (var file in Directory.EnumerateFiles(_directory, "events-*.jsonl").OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (var line in File.ReadLines(file))
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        var item = JsonSerializer.Deserialize<AccessEvent>(line, Json);
                        if (item is not null && item.At >= since)
                        {
                            _events.Add(item);
                        }
                    }
                    catch (JsonException)
                    {
                        // One torn line is dropped rather than taking down the log.
                    }
                }
            }

            // With ids 1 to 57 loaded, numbering continues at 58. An empty log starts again at 1.
            _nextId = _events.Count == 0 ? 1 : _events.Max(e => e.Id) + 1;

            if (File.Exists(KnownPath))
            {
                try
                {
                    _known = JsonSerializer.Deserialize<Known>(File.ReadAllText(KnownPath), Json) ?? new Known();
                    // Rebuild case-insensitive country sets.
                    foreach (var key in _known.Countries.Keys.ToList())
                    {
                        // A deserialized HashSet uses the default case-sensitive comparer, so each
                        // set is rebuilt to match "us" and "US" as one country.
                        _known.Countries[key] = new(_known.Countries[key], StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch (JsonException)
                {
                    _known = new Known();
                }
            }
            else
            {
                // No file: a new user, or an existing one whose history
                // predates this file. Learning state is honest either way.
                _knownDirty = true;
            }

            // Prune takes the same lock again, which is allowed because the lock is re-entrant for
            // the thread that holds it.
            Prune(retentionDays);
        }
    }

    public AccessEvent Add(AccessEvent item)
    {
        lock (_gate)
        {
            item.Id = _nextId++;
            // Failed sign-ins are not learned, so a failed attempt cannot make a device or country
            // count as known.
            if (!string.IsNullOrEmpty(item.UserId) && item.Kind != EventKinds.LoginFailed)
            {
                // Track may set NewDevice and NewCountry on the event before it is serialized, so
                // those flags are saved in its line.
                Track(item);
            }

            _events.Add(item);
            Directory.CreateDirectory(_directory);
            // The month comes from the event's UTC time, not from when it is written.
            var path = Path.Combine(_directory, "events-" + item.At.UtcDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".jsonl");
            File.AppendAllText(path, JsonSerializer.Serialize(item, Json) + "\n");
            return item;
        }
    }

    private void Track(AccessEvent item)
    {
        var user = item.UserId!;
        if (!string.IsNullOrEmpty(item.DeviceId))
        {
            // The key joins user and device, so one device used by two users is tracked as two
            // entries.
            var key = user + "|" + item.DeviceId;
            if (!_known.Devices.TryGetValue(key, out var device))
            {
                device = new KnownDevice { UserId = user, DeviceId = item.DeviceId, FirstSeen = item.At };
                _known.Devices[key] = device;
                item.NewDevice = true;
            }

            // Null fields on the event keep the device's earlier values.
            device.UserName = item.UserName ?? device.UserName;
            device.DeviceName = item.DeviceName ?? device.DeviceName;
            device.Client = item.Client ?? device.Client;
            device.AppVersion = item.AppVersion ?? device.AppVersion;
            device.LastSeen = item.At;
            // Only Login and SessionStart events increase the session count.
            if (item.Kind is EventKinds.Login or EventKinds.SessionStart)
            {
                device.Sessions++;
            }

            if (!string.IsNullOrEmpty(item.Ip))
            {
                device.LastIp = item.Ip;
                device.LastGeo = item.Geo;
                // Most recent first, no repeats, bounded. The history exists
                // to explain why an old IP is expected, it is not an archive.
                device.RecentIps.Remove(item.Ip);
                device.RecentIps.Insert(0, item.Ip);
                if (device.RecentIps.Count > RecentIpLimit)
                {
                    device.RecentIps.RemoveRange(RecentIpLimit, device.RecentIps.Count - RecentIpLimit);
                }
            }
        }

        if (!string.IsNullOrEmpty(item.Geo.CountryCode))
        {
            if (!_known.Countries.TryGetValue(user, out var countries))
            {
                _known.Countries[user] = countries = new(StringComparer.OrdinalIgnoreCase);
            }

            // The first country is where they live, not a surprise.
            item.NewCountry = countries.Add(item.Geo.CountryCode) && countries.Count > 1;
        }

        // Set even when the event changed nothing, so Flush rewrites the file anyway.
        _knownDirty = true;
    }

    /// <summary>
    /// Fills in locations resolved after the event was first recorded.
    /// Rewrites the affected months.
    /// </summary>
    public int FillMissingLocations(Func<string, AccessLog.Geo.GeoInfo> locate)
    {
        lock (_gate)
        {
            var months = new HashSet<string>(StringComparer.Ordinal);
            var fixedEvents = 0;
            // Only events whose address is not local and that have neither a country nor an ASN
            // are retried.
            foreach (var item in _events.Where(e => e.Ip is not null && !e.Geo.IsLocal && e.Geo.CountryCode is null && e.Geo.Asn is null))
            {
                var geo = locate(item.Ip!);
                // Addresses that still do not resolve stay empty and are tried again on the next
                // call.
                if (geo.CountryCode is null && geo.Asn is null)
                {
                    continue;
                }

                item.Geo = geo;
                // Months are collected so each affected file is rewritten only once.
                months.Add(item.At.UtcDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture));
                fixedEvents++;
            }

            foreach (var month in months)
            {
                var path = Path.Combine(_directory, "events-" + month + ".jsonl");
                // Ordered by id so a resolved event lands where it was logged,
                // not appended after everything recorded in the meantime.
                var lines = _events.Where(e => e.At.UtcDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture) == month).OrderBy(e => e.Id).Select(e => JsonSerializer.Serialize(e, Json));
                // Writing a temp file and moving it over the original means a failure partway
                // through leaves the old month file in place.
                File.WriteAllLines(path + ".tmp", lines);
                File.Move(path + ".tmp", path, overwrite: true);
            }

            // Unlike events, a device takes the new location even if it is still unresolved, and
            // the record is marked dirty either way.
            foreach (var device in _known.Devices.Values.Where(d => d.LastIp is not null && !d.LastGeo.IsLocal && d.LastGeo.CountryCode is null))
            {
                device.LastGeo = locate(device.LastIp!);
                _knownDirty = true;
            }

            return fixedEvents;
        }
    }

    /// <summary>Moves a known device's last-seen time forward.</summary>
    public void Touch(string userId, string deviceId, DateTimeOffset at)
    {
        lock (_gate)
        {
            // Only moves the time forward. An earlier time, or a device that is not known, is
            // ignored.
            if (_known.Devices.TryGetValue(userId + "|" + deviceId, out var device) && at > device.LastSeen)
            {
                device.LastSeen = at;
                _knownDirty = true;
            }
        }
    }

    public void Flush()
    {
        lock (_gate)
        {
            if (!_knownDirty)
            {
                return;
            }

            Directory.CreateDirectory(_directory);
            var tmp = KnownPath + ".tmp";
            // Temp file then move, so known.json is swapped in one step instead of being left
            // half-written.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_known, Json));
            File.Move(tmp, KnownPath, overwrite: true);
            _knownDirty = false;
        }
    }

    public void Prune(int retentionDays)
    {
        lock (_gate)
        {
            // Same one-day minimum as Load.
            var since = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, retentionDays));
            _events.RemoveAll(e => e.At < since);
            // Files for months before the cutoff month are deleted. The cutoff month's file is
            // kept even though it holds older events, because the in-memory filter above already
            // drops them.
            var cutoff = since.UtcDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            foreach (var file in Directory.EnumerateFiles(_directory, "events-*.jsonl"))
            {
                // Removes the "events-" prefix to leave the "yyyy-MM" part for the string
                // comparison.
                var month = Path.GetFileNameWithoutExtension(file)["events-".Length..];
                if (string.CompareOrdinal(month, cutoff) < 0)
                {
                    File.Delete(file);
                }
            }
        }
    }

    public List<AccessEvent> Events(Func<AccessEvent, bool> filter)
    {
        lock (_gate)
        {
            // Newest first, and events with the same time go in descending id order.
            return [.. _events.Where(filter).OrderByDescending(e => e.At).ThenByDescending(e => e.Id)];
        }
    }

    public bool Learning
    {
        // True during the first day after the known record was created.
        get { lock (_gate) { return DateTimeOffset.UtcNow - _known.Created < TimeSpan.FromDays(1); } }
    }

    public List<KnownDevice> Devices()
    {
        lock (_gate)
        {
            return [.. _known.Devices.Values.OrderByDescending(d => d.LastSeen)];
        }
    }

    /// <summary>
    /// The most recent event for a session, for recognizing the same device
    /// arriving from a new address. Playback events are skipped.
    /// </summary>
    public AccessEvent? LastForSession(string sessionId)
    {
        lock (_gate)
        {
            // Walks backward so the first match is the most recently added event for the session.
            for (var i = _events.Count - 1; i >= 0; i--)
            {
                if (_events[i].SessionId == sessionId && _events[i].Kind != EventKinds.Playback)
                {
                    return _events[i];
                }
            }

            return null;
        }
    }

    /// <summary>Failed sign-ins from one address inside a window, for the brute-force alert.</summary>
    public int FailedLogins(string ip, TimeSpan window)
    {
        lock (_gate)
        {
            var since = DateTimeOffset.UtcNow - window;
            // Counts only events in memory, so sign-ins older than the retention window are never
            // included.
            return _events.Count(e => e.Kind == EventKinds.LoginFailed && e.Ip == ip && e.At >= since);
        }
    }

    /// <summary>
    /// Null properties are left out of the output, so the lines stay short.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class Known
    {
        /// <summary>
        /// The default applies only to a new record. A value stored in known.json replaces it when
        /// the file is read.
        /// </summary>
        public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
        public Dictionary<string, KnownDevice> Devices { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, HashSet<string>> Countries { get; set; } = new(StringComparer.Ordinal);
    }
}
