/*
 * One MonoBehaviour instance, attached to the plugin's game object by Ensure, runs two state
 * machines from Update: a single import job and a set of download entries keyed by media file
 * name. Callers pin an entry with Acquire and unpin it with Release. TickDownloads downloads one
 * pinned, unfinished entry at a time, running the disk lookup, chunk writes and commit on
 * background tasks; replies reach DownloadReply through Receive. An import reads and checks its
 * file on a task, then sends mediaBegin, mediaChunk and mediaCommit packets, and moves forward
 * only when UploadReply accepts an acknowledgement. Pin counts in diskPins are read under diskGate
 * by TrimDisk on a worker thread, so files still in use are not deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

// Client-side bounded media cache. It uploads imports in chunks, downloads one file at a time,
// pins files in use, validates hash-named bytes and trims the disk cache.
internal sealed class MediaClient : MonoBehaviour
{
    /// <summary>
    /// Static accessors use Unity's bool conversion, so they return defaults while no instance
    /// exists or after it is destroyed.
    /// </summary>
    private static MediaClient instance;
    private Plugin plugin;
    private MediaStore store;
    /// <summary>
    /// Keyed by MediaRules.FileName(asset) and capped at 64 entries by Acquire; idle ready entries
    /// stay here for reuse until they are evicted.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new();
    private readonly object diskGate = new();
    /// <summary>
    /// Full cache path mapped to the number of Acquire calls holding it; only positive counts are
    /// stored, and TrimDisk skips any path present.
    /// </summary>
    private readonly Dictionary<string, int> diskPins = new(StringComparer.Ordinal);
    /// <summary>
    /// The only entry being downloaded; null when idle, and reset by Fail and Remove so that the
    /// next tick picks another entry.
    /// </summary>
    private Entry active;
    /// <summary>
    /// At most one import exists at a time; null when none is running.
    /// </summary>
    private Upload upload;
    /// <summary>
    /// Shown by ImportStatus once no import is running, for example the final result or the
    /// cancellation notice.
    /// </summary>
    private string lastMessage = "";

    /// <summary>
    /// Download state for one media file, shared by every caller that acquired the same key.
    /// </summary>
    internal sealed class Entry
    {
        internal MediaAsset asset;
        internal string key;
        internal readonly CancellationTokenSource cancellation = new();
        /// <summary>
        /// ready means path holds a validated file; failed keeps the entry from being picked again
        /// until it is removed and replaced.
        /// </summary>
        internal bool ready, failed, waiting, priority, diskHit, errorPresented;
        /// <summary>
        /// users is the pin count; received is both the number of bytes handed to the stage and the
        /// offset of the next mediaGet request.
        /// </summary>
        internal int users, received;
        internal float touched, requestAt, retryAfter;
        internal MediaStore.Stage stage;
        internal Task<string> task;
        /// <summary>
        /// Each new entry gets a new token, so replies addressed to an entry that was removed no
        /// longer match the active one.
        /// </summary>
        internal string token = Id.New(), path = "", error = "";
        /// <summary>
        /// -1 means no busy streak is running; the first busy reply stores its time here.
        /// </summary>
        internal string phase = "queued"; internal float busySince = -1;
    }

    /// <summary>
    /// Client side of one import; state moves from reading to begin and then follows the state
    /// names the server sends back.
    /// </summary>
    private sealed class Upload
    {
        internal string path;
        internal MediaAsset asset;
        internal byte[] bytes;
        internal bool replace, waiting;
        /// <summary>
        /// offset counts the bytes the server has acknowledged; worldRevision is the world revision
        /// captured when the import started and is sent with mediaBegin.
        /// </summary>
        internal int offset, worldRevision;
        internal float requestAt;
        internal Task<string> read;
        internal Action<MediaAsset> complete;
        internal string token = Id.New(), state = "reading", message = "Reading the selected file…";
    }

    internal static bool Busy => instance && instance.upload != null;
    internal static string ImportStatus => instance ? instance.upload?.message ?? instance.lastMessage : "";
    /// <summary>
    /// Example: 98304 of 196608 acknowledged bytes gives 0.5; Math.Max keeps the division defined
    /// while bytes is still 0 before the read finishes.
    /// </summary>
    internal static float ImportProgress => instance && instance.upload?.asset != null ? (float)instance.upload.offset / Math.Max(1, instance.upload.asset.bytes) : 0;

    /// <summary>
    /// Can be called repeatedly: the component and the store are created once, and the plugin
    /// reference is refreshed on every call.
    /// </summary>
    internal static MediaClient Ensure(Plugin plugin)
    {
        if (!instance) instance = plugin.gameObject.AddComponent<MediaClient>();
        instance.plugin = plugin;
        if (instance.store == null) instance.store = new MediaStore(Path.Combine(BepInEx.Paths.CachePath, "WeaverEditor", "media"));
        return instance;
    }

    /// <summary>
    /// Every successful Acquire adds one user and one disk pin, and must be matched by one Release
    /// of the same returned object.
    /// </summary>
    internal static Entry Acquire(Plugin plugin, MediaAsset asset, bool priority = false)
    {
        MediaRules.Validate(asset, 16777216);
        var client = Ensure(plugin);
        var key = MediaRules.FileName(asset);
        lock (client.diskGate)
        {
            // An entry that is already in use is returned as it is; only idle entries are checked
            // for failure or a missing file.
            if (client.entries.TryGetValue(key, out var reusable) && reusable.users == 0)
            {
                // Failed entries, or ready entries whose file has vanished, are replaced rather than reused.
                if (reusable.failed || (reusable.ready && !File.Exists(reusable.path)))
                {
                    client.Remove(reusable);
                    reusable = null;
                }
            }
            if (reusable == null)
            {
                // At 64 entries, up to 16 idle entries with the oldest touched time are evicted;
                // if all 64 are in use, nothing is freed and the next check throws.
                if (client.entries.Count >= 64)
                    foreach (var idle in client.entries.Values.Where(x => x.users == 0)
                        .OrderBy(x => x.touched).Take(16).ToArray()) client.Remove(idle);
                if (client.entries.Count >= 64)
                    throw new InvalidOperationException("Too many active media files. Close unused previews first.");
                reusable = new Entry { asset = Transport.Parse<MediaAsset>(Transport.Json(asset)), key = key, touched = Time.unscaledTime };
                client.entries[key] = reusable;
            }
            reusable.users++;
            // Priority only turns on; it stays set until the entry is removed.
            reusable.priority |= priority;
            reusable.touched = Time.unscaledTime;
            var file = client.store.FilePath(reusable.asset);
            client.diskPins.TryGetValue(file, out var pins);
            client.diskPins[file] = pins + 1;
            return reusable;
        }
    }

    /// <summary>
    /// An unready entry left with no users is removed, which cancels its download; a ready entry
    /// stays cached with zero users.
    /// </summary>
    internal static void Release(Entry entry)
    {
        if (entry == null || !instance) return;
        lock (instance.diskGate)
        {
            // Only the object actually represented in the cache can release its pin. A stale object
            // dropped from the dictionary must not decrement the current entry of the same media id and hash.
            if (!instance.entries.TryGetValue(entry.key, out var current) || !ReferenceEquals(current, entry)) return;
            if (entry.users > 0)
            {
                entry.users--;
                var file = instance.store.FilePath(entry.asset);
                if (instance.diskPins.TryGetValue(file, out var pins))
                {
                    // A count of 1 removes the key, keeping only positive counts in the map.
                    if (pins <= 1) instance.diskPins.Remove(file); else instance.diskPins[file] = pins - 1;
                }
            }
            entry.touched = Time.unscaledTime;
            if (entry.users == 0 && !entry.ready) instance.Remove(entry);
        }
    }

    /// <summary>
    /// A replacement keeps the existing id and revision; a new import gets a fresh id and revision
    /// 1. The path is trimmed of spaces and quotes and made absolute, and the name falls back to
    /// the file name and is cut to 80 characters.
    /// </summary>
    internal static void Import(Plugin plugin, string path, string kind, string name, MediaAsset replace, Action<MediaAsset> completed)
    {
        if (!plugin.View.isAdmin || !plugin.Can("world.edit"))
            throw new InvalidOperationException("Only server admins can import shared media.");
        var client = Ensure(plugin);
        if (client.upload != null) throw new InvalidOperationException("Finish or cancel the current import first.");
        var file = Path.GetFullPath((path ?? "").Trim().Trim('"'));
        // The size limit depends on kind: "Audio" uses the plugin's audio limit, and every other
        // kind uses the image maximum.
        int maximum = kind == "Audio" ? AudioLimits.FileBytes(plugin) : WorldImageRules.MaximumBytes;
        var limits = WorldImageRules.ClientLimits;
        var job = new Upload { path = file, worldRevision = plugin.View.world.revision, replace = replace != null, complete = completed, asset = new MediaAsset
        {
            id = replace?.id ?? Id.New(), revision = replace?.revision ?? 1,
            name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(file) : name.Trim(),
            kind = kind, extension = Path.GetExtension(file).ToLowerInvariant()
        }};
        if (job.asset.name.Length > 80) job.asset.name = job.asset.name[..80];
        // Runs on the thread pool and returns "" on success or an error message, which TickUpload
        // reads on the main thread once the task completes.
        job.read = Task.Run(() =>
        {
            try
            {
                var info = new FileInfo(file);
                if (!info.Exists || info.Length < 12 || info.Length > maximum)
                    throw new InvalidDataException($"Choose an existing file up to {maximum / 1048576} MiB.");
                if (MediaRules.Kind(job.asset.extension) != kind)
                    throw new InvalidDataException($"Choose a {kind.ToLowerInvariant()} file.");
                job.bytes = File.ReadAllBytes(file);
                // Checked again after reading because the file can change between the size probe
                // and ReadAllBytes.
                if (job.bytes.Length > maximum)
                    throw new InvalidDataException("The file grew past the size limit while being read.");
                job.asset.bytes = job.bytes.Length;
                job.asset.hash = MediaRules.Hash(job.bytes);
                MediaRules.Validate(job.asset, maximum);
                if (!MediaRules.HeaderMatches(job.bytes, job.asset.extension) ||
                    (kind == "Image" && !WorldImageRules.ValidImage(job.bytes, limits)))
                    throw new InvalidDataException("The file type or image dimensions are unsupported. OGG must contain Vorbis audio.");
                return "";
            }
            catch (Exception error) { return error.GetBaseException().Message; }
        });
        client.upload = job;
        client.lastMessage = "";
    }

    /// <summary>
    /// upload is cleared before mediaCancel is sent, so later replies carrying the old token go to
    /// the unmatched branch of UploadReply.
    /// </summary>
    internal static void CancelImport(Plugin plugin)
    {
        if (!instance || instance.upload == null) return;
        var cancelled = instance.upload;
        instance.upload = null;
        instance.lastMessage = "Import cancelled. Existing media references were kept.";
        plugin.Net.Request(new Packet { op = "mediaCancel", token = cancelled.token });
    }

    /// <summary>
    /// Returns true for both media ops even when no instance exists, so the caller treats them as
    /// handled; upload states also update the UI library status.
    /// </summary>
    internal static bool Receive(Plugin plugin, Packet packet)
    {
        if (packet.op != "mediaUploadState" && packet.op != "mediaDownloadState") return false;
        if (packet.op == "mediaUploadState") plugin.UI.ReceiveLibraryStatus(packet);
        if (instance) { if (packet.op == "mediaUploadState") instance.UploadReply(packet); else instance.DownloadReply(packet); }
        return true;
    }

    /// <summary>
    /// Each tick is caught on its own, so an upload error fails only the import and a download
    /// error fails only the active entry.
    /// </summary>
    private void Update()
    {
        if (plugin == null || !ZNet.instance) return;
        try { TickUpload(); } catch (Exception e) { FailUpload(e.GetBaseException().Message); }
        try { TickDownloads(); } catch (Exception e) { if (active != null) Fail(active, e.GetBaseException().Message); }
    }

    /// <summary>
    /// Only one request is in flight: each send sets waiting, and an accepted acknowledgement
    /// clears it, except "validating", which waits for the final reply.
    /// </summary>
    private void TickUpload()
    {
        var job = upload;
        if (job == null) return;
        // If admin or world.edit permission is lost mid-import, the import is cancelled on the
        // next frame.
        if (!plugin.View.isAdmin || !plugin.Can("world.edit")) { CancelImport(plugin); return; }
        if (job.state == "reading")
        {
            if (!job.read.IsCompleted) return;
            if (job.read.Result != "") { FailUpload(job.read.Result); return; }
            job.state = "begin"; job.waiting = true; job.requestAt = Time.unscaledTime;
            job.message = "Starting upload to the host/server…";
            plugin.Net.Request(new Packet { op = "mediaBegin", token = job.token, json = Transport.Json(job.asset, false), value = job.worldRevision, flag = job.replace });
            return;
        }
        // After 90 seconds without a reply, CancelImport clears upload first, so FailUpload sends
        // no second mediaCancel and only records and shows the message.
        if (job.waiting) { if (Time.unscaledTime - job.requestAt > 90) { CancelImport(plugin); FailUpload("The media server did not respond. Retry the import."); } return; }
        if (job.state != "uploading") return;
        job.waiting = true; job.requestAt = Time.unscaledTime;
        // Once every byte is acknowledged, mediaCommit is sent and waiting stays set until a
        // complete or failed reply arrives.
        if (job.offset == job.asset.bytes)
        {
            job.state = "validating";
            plugin.Net.Request(new Packet { op = "mediaCommit", token = job.token });
            return;
        }
        // Chunks are 49152 bytes: a 100000-byte file is sent at offsets 0, 49152 and 98304, with
        // sizes 49152, 49152 and 1696.
        var count = Math.Min(49152, job.asset.bytes - job.offset);
        plugin.Net.Request(new Packet { op = "mediaChunk", token = job.token,
            number = job.offset, text = Convert.ToBase64String(job.bytes, job.offset, count) });
    }

    /// <summary>
    /// A reply for another token only matters if it is final, for example after a cancel; then its
    /// text becomes the status.
    /// </summary>
    private void UploadReply(Packet packet)
    {
        if (upload == null || packet.token != upload.token)
        { if (packet.b == "failed" || packet.b == "complete") { lastMessage = packet.text; plugin.SetStatus(packet.text, packet.textPresented || packet.authoredText); } return; }
        var job = upload;
        job.message = packet.text; job.requestAt = Time.unscaledTime;
        if (packet.b == "failed") { FailUpload(packet.text, packet.textPresented); return; }
        if (packet.b == "cancelled") { upload = null; lastMessage = packet.text; return; }
        if (packet.b == "complete")
        {
            upload = null; lastMessage = packet.text; plugin.SetStatus(packet.text, packet.textPresented || packet.authoredText);
            if (!string.IsNullOrEmpty(packet.json)) job.complete?.Invoke(Transport.Parse<MediaAsset>(packet.json));
            return;
        }
        // The acknowledged offset may not move backward or past the file size; within that range
        // it replaces the local offset.
        if (packet.number < job.offset || packet.number > job.asset.bytes) { FailUpload("Invalid upload acknowledgement."); return; }
        job.offset = packet.number; job.state = packet.b; job.waiting = packet.b == "validating";
        if (packet.b == "uploading") job.message = $"Uploading {job.asset.name} · {Math.Round(ImportProgress * 100)}%";
    }

    /// <summary>
    /// Tells the server to drop the job if one is still running, and passes the message through
    /// ActionMessages.Present unless the server already presented it.
    /// </summary>
    private void FailUpload(string message, bool alreadyPresented = false)
    {
        if (upload != null) plugin.Net.Request(new Packet { op = "mediaCancel", token = upload.token });
        message = alreadyPresented ? message : ActionMessages.Present(message);
        upload = null; lastMessage = message; plugin.SetStatus(message, true);
    }

    /// <summary>
    /// Picks priority entries first and then the least recently touched, among pinned entries that
    /// are neither ready nor failed.
    /// </summary>
    private void TickDownloads()
    {
        if (active == null)
        {
            active = entries.Values.Where(x => x.users > 0 && !x.ready && !x.failed)
                .OrderByDescending(x => x.priority).ThenBy(x => x.touched).FirstOrDefault();
            if (active == null) return;
            var current = active; current.phase = "lookup";
            var limits = WorldImageRules.ClientLimits;
            // The lookup task returns "cached" for a valid stored file, deletes a stored file that
            // fails validation, and otherwise opens a Stage and returns ""; errors come back
            // prefixed with "error:".
            current.task = Task.Run(() =>
            {
                try
                {
                    var file = store.FilePath(current.asset);
                    current.cancellation.Token.ThrowIfCancellationRequested();
                    if (File.Exists(file))
                    {
                        try { MediaStore.ValidateFile(file, current.asset, limits); current.path = file; current.diskHit = true; return "cached"; }
                        catch (InvalidDataException) { MediaStore.TryDelete(file); }
                    }
                    current.stage = store.Begin(current.asset);
                    return "";
                }
                catch (Exception e) { return "error:" + e.GetBaseException().Message; }
            });
        }
        // Each background task's string result decides the next step, and nothing else happens for
        // this entry until that task completes.
        var job = active;
        if (job.task != null)
        {
            if (!job.task.IsCompleted) return;
            var result = job.task.Result; job.task = null;
            if (result.StartsWith("error:", StringComparison.Ordinal)) { Fail(job, result[6..]); return; }
            // A result of "cached", or a finished commit (phase "validating"), makes the entry
            // ready; disposing the stage removes any leftover part file.
            if (result == "cached" || job.phase == "validating") { job.ready = true; job.phase = "ready"; job.received = job.asset.bytes; job.stage?.Dispose(); job.stage = null; active = null; return; }
            if (job.received == job.asset.bytes)
            {
                job.phase = "validating";
                var quota = MediaPerformance.DiskCacheBytes(plugin.MediaCacheMb.Value);
                var limits = WorldImageRules.ClientLimits;
                // Trims the cache to the quota minus this file's size before committing: with a
                // 500 MiB quota and a 10 MiB file, the target is 490 MiB.
                job.task = Task.Run(() => { try { job.cancellation.Token.ThrowIfCancellationRequested(); TrimDisk(quota - job.asset.bytes, job.cancellation.Token); store.Commit(job.stage, job.asset, quota, job.cancellation.Token, limits); job.path = store.FilePath(job.asset); return ""; } catch (Exception e) { return "error:" + e.GetBaseException().Message; } });
                return;
            }
            // Otherwise a chunk write has finished, so control falls through and the next chunk is
            // requested in the same tick.
            job.phase = "receiving";
        }
        if (job.waiting)
        {
            if (Time.unscaledTime - job.requestAt > MediaPerformance.ReplyTimeout(plugin.MediaReplyTimeout.Value))
                Fail(job, "The media server timed out. Close this preview and retry.");
            return;
        }
        // retryAfter is set by a busy reply and delays the next request.
        if (Time.unscaledTime < job.retryAfter) return;
        job.waiting = true; job.requestAt = Time.unscaledTime;
        // value passes the client's reply timeout to the server along with the requested offset.
        plugin.Net.Request(new Packet { op = "mediaGet", id = job.asset.id, a = job.asset.hash, token = job.token,
            number = job.received, value = MediaPerformance.ReplyTimeout(plugin.MediaReplyTimeout.Value) });
    }

    /// <summary>
    /// Only replies carrying the active entry's token are handled. Any reply other than busy ends a
    /// busy streak.
    /// </summary>
    private void DownloadReply(Packet packet)
    {
        var job = active;
        if (job == null || packet.token != job.token) return;
        if (packet.b == "failed") { Fail(job, packet.text, packet.textPresented || packet.authoredText); return; }
        if (packet.b == "busy")
        {
            if (job.busySince < 0) job.busySince = Time.unscaledTime;
            // A busy streak lasting longer than the configured queue timeout fails the entry; a
            // shorter one schedules a retry after the delay the server suggests.
            if (Time.unscaledTime - job.busySince > MediaPerformance.QueueTimeout(plugin.MediaQueueTimeout.Value))
            {
                Fail(job, "The server media queue stayed busy. Retry later."); return;
            }
            job.waiting = false;
            job.retryAfter = Time.unscaledTime + (float)MediaPerformance.RetrySeconds(packet.value);
            job.phase = "waiting for server";
            return;
        }
        job.busySince = -1;
        // Base64 of a full 49152-byte chunk is exactly 65536 characters, so longer text cannot be
        // a valid chunk; the offset, id, hash and total size must also match what was requested.
        if (!job.waiting || packet.id != job.asset.id || packet.a != job.asset.hash ||
            packet.number != job.received || packet.value != job.asset.bytes || packet.text == null || packet.text.Length > 65536)
        { Fail(job, "Invalid media download response."); return; }
        try
        {
            var bytes = Convert.FromBase64String(packet.text);
            var offset = job.received;
            if (bytes.Length != Math.Min(49152, job.asset.bytes - offset)) throw new InvalidDataException("Invalid media chunk size.");
            // received advances before the write finishes; if the write fails, its "error:" result
            // fails the entry on the next tick.
            job.received += bytes.Length; job.waiting = false; job.phase = "writing";
            job.task = Task.Run(() =>
            {
                // offset was captured before received advanced, so it equals the stage's Written
                // count that Append requires.
                try { job.cancellation.Token.ThrowIfCancellationRequested(); job.stage.Append(bytes, offset); return ""; }
                catch (Exception e) { return "error:" + e.GetBaseException().Message; }
            });
        }
        catch (Exception e) { Fail(job, e.GetBaseException().Message); }
    }

    /// <summary>
    /// Deletes files in Root, oldest write time first, until their total is at most target. Pinned
    /// paths are skipped and delete failures are ignored without lowering the total. Only top-level
    /// files are listed, so part files in .pending are not counted. A negative target removes every
    /// unpinned file.
    /// </summary>
    private void TrimDisk(long target, CancellationToken cancellation)
    {
        var files = new DirectoryInfo(store.Root).EnumerateFiles().OrderBy(x => x.LastWriteTimeUtc).ToArray();
        var size = files.Sum(x => x.Length);
        foreach (var file in files)
        {
            if (size <= target) break;
            cancellation.ThrowIfCancellationRequested();
            // The lock is taken per file, so a path pinned by Acquire during the loop is still
            // checked before its deletion.
            lock (diskGate)
            {
                if (diskPins.ContainsKey(file.FullName)) continue;
                try { var length = file.Length; file.Delete(); size -= length; } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// The failed entry stays in the dictionary, so holders can read its error until the last
    /// Release removes it.
    /// </summary>
    private void Fail(Entry entry, string message, bool alreadyPresented = false)
    {
        CancelRead(entry);
        entry.failed = true; entry.error = message; entry.phase = "failed"; entry.errorPresented = alreadyPresented; Cleanup(entry);
        if (ReferenceEquals(active, entry)) active = null;
    }

    private void CancelRead(Entry entry)
    {
        // A ready entry has no server read left to cancel; send errors are swallowed because this
        // also runs during cleanup.
        if (entry.ready || plugin == null || !ZNet.instance) return;
        try { plugin.Net.Request(new Packet { op = "mediaReadCancel", token = entry.token }); } catch (Exception) { }
    }

    /// <summary>
    /// Acts only when the object is the current dictionary entry, so a stale object cannot remove
    /// its replacement; all of its users are subtracted from the pin count at once.
    /// </summary>
    private void Remove(Entry entry)
    {
        if (entry == null || !entries.TryGetValue(entry.key, out var current) || !ReferenceEquals(current, entry)) return;
        CancelRead(entry);
        entries.Remove(entry.key);
        lock (diskGate)
        {
            var file = store.FilePath(entry.asset);
            if (diskPins.TryGetValue(file, out var pins))
            {
                pins -= entry.users; if (pins <= 0) diskPins.Remove(file); else diskPins[file] = pins;
            }
            entry.users = 0;
        }
        // Holders of a removed, unfinished entry see it as failed with a cancellation message.
        if (!entry.ready) { entry.failed = true; entry.error = "Media request cancelled."; entry.phase = "cancelled"; }
        if (ReferenceEquals(active, entry)) active = null;
        Cleanup(entry);
    }

    /// <summary>
    /// Cancelling the token stops queued work at its next check; the stage is disposed once any
    /// running task has finished with it.
    /// </summary>
    private static void Cleanup(Entry entry)
    {
        entry.cancellation.Cancel();
        // Dispose pending-file handles only after their running task has finished.
        if (entry.task != null && !entry.task.IsCompleted)
            entry.task.ContinueWith(_ => { entry.stage?.Dispose(); entry.stage = null; }, TaskScheduler.Default);
        else { entry.stage?.Dispose(); entry.stage = null; }
    }

    /// <summary>
    /// Drops the import without sending mediaCancel, and removes every entry, which sends a read
    /// cancel for each unready one.
    /// </summary>
    internal static void Reset()
    {
        if (!instance) return;
        instance.upload = null;
        foreach (var entry in instance.entries.Values.ToArray()) instance.Remove(entry);
        instance.active = null; instance.lastMessage = "";
    }

    /// <summary>
    /// The static instance is cleared only if it still points at this component.
    /// </summary>
    private void OnDestroy() { Reset(); if (ReferenceEquals(instance, this)) instance = null; }
}
