/*
 * Keeps a bounded set of per-track audio entries and loads them one at a time in a coroutine. A
 * track comes either from a shared media file held by MediaClient, or from a URL downloaded into a
 * buffer, written to a private temp folder, then decoded into a streaming AudioClip. Get creates
 * or reuses an entry and pins it for playback, and Release unpins it. Tick evicts idle, excess or
 * unhearable entries, then starts the next load. Remove and Fail both go through Cleanup, which
 * aborts requests, destroys clips, releases media and deletes private files off the main thread.
 */
using System.Collections.Generic;
using System.Numerics;
using System;
using System.Runtime.InteropServices;
using VariantWeaver.Core;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace VariantWeaver;

internal sealed class SceneAudioCache : IDisposable
{
  /// <summary>
  /// Per-track state shared by callers, the loader coroutine and the background write task; pins
  /// counts active players, and touched (unscaled time) drives both eviction order and load
  /// priority.
  /// </summary>
  internal sealed class Entry
  {
    internal string key, url;
    internal AudioTrack track;
    internal AudioType type;
    internal AudioClip clip;
    internal int bytes, pins, hits;
    internal bool ready, failed, cancelled, tooLarge, sharedFile, diskHit, errorPresented;
    internal float touched, retryAt;
    internal double transferMs, writeMs, decodeMs;
    /// <summary>
    /// Errors the media client already presented are returned as they stand; any other error is
    /// passed through ActionMessages.Present.
    /// </summary>
    internal string DisplayError => errorPresented ? error : ActionMessages.Present(error);
    internal string file = "", error = "", state = "Queued";
    internal UnityWebRequest request;
    internal AudioDownloadBuffer buffer;
    internal MediaClient.Entry media;
    internal Task<string> write;
    internal Coroutine routine;
    /// <summary>
    /// Its token reaches the background file write; Remove cancels and disposes it, while Fail
    /// leaves it undisposed.
    /// </summary>
    internal readonly CancellationTokenSource cancellation = new();
    internal bool pinned => pins > 0;
  }
  /// <summary>
  /// Streams response chunks through a 64 KiB scratch array into the buffer; ReceiveData returns
  /// the buffer's result, and returning false makes Unity stop the download.
  /// </summary>
  private sealed class Download(AudioDownloadBuffer buffer) : DownloadHandlerScript(new byte[65536])
  {
    internal readonly AudioDownloadBuffer buffer = buffer;
    protected override bool ReceiveData(byte[] data, int count) => buffer.Receive(data, count);
    protected override void ReceiveContentLengthHeader(ulong length) => buffer.SetContentLength(length);
  }

  private readonly Plugin plugin;
  private readonly MonoBehaviour owner;
  private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
  /// <summary>
  /// Unique per cache instance, so private files never collide with another cache; Dispose removes
  /// it only when it is empty.
  /// </summary>
  private readonly string folder = Path.Combine(BepInEx.Paths.CachePath, "WeaverEditor", "audio", Guid.NewGuid().ToString("N"));
  /// <summary>
  /// The entry whose coroutine is running; Tick starts nothing while it is set, so only one load
  /// runs at a time.
  /// </summary>
  private Entry loading;
  private bool disposed;

  internal SceneAudioCache(Plugin plugin, MonoBehaviour owner) { this.plugin = plugin; this.owner = owner; }
  internal Entry Peek(AudioTrack track) => track != null && entries.TryGetValue(MediaRules.AudioKey(track), out var value) ? value : null;
  /// <summary>
  /// Throws when audio is disabled or there is no local player. When the entry count reaches the
  /// clip limit (say 8 of 8), the least recently touched unpinned entry is removed. If every entry
  /// is pinned, the call throws "busy".
  /// </summary>
  internal Entry Get(AudioTrack track, bool playback)
  {
    if (disposed || !SceneClient.CanHear(plugin, track) || !Player.m_localPlayer) throw new InvalidOperationException("Enable this audio source in your scene settings first.");
    Server.ValidateAudio(track);
    var key = MediaRules.AudioKey(track);
    // Cancelled entries, and failed ones past retryAt, are replaced with fresh entries; a failed
    // entry still inside its retry window is returned as it is, so callers see its error.
    if (entries.TryGetValue(key, out var entry) && !entry.pinned && (entry.cancelled || (entry.failed && Time.unscaledTime >= entry.retryAt))) { Remove(entry); entry = null; }
    if (entry == null)
    {
      while (entries.Count >= MediaPerformance.DecodedClips(plugin.AudioDecodedClips.Value))
      {
        var oldest = entries.Values.Where(x => !x.pinned).OrderBy(x => x.touched).FirstOrDefault();
        if (oldest == null) throw new InvalidOperationException("The audio cache is busy.");
        Remove(oldest);
      }
      entry = new Entry { key = key, url = track.url, track = track, type = Type(track), sharedFile = !string.IsNullOrEmpty(track.mediaId) };
      entries.Add(entry.key, entry);
    }
    else if (entry.ready) entry.hits++;
    entry.touched = Time.unscaledTime;
    if (playback)
    {
      entry.pins++;
      // A playback request pre-empts any unpinned load in flight, so this track can be picked
      // next.
      if (loading != null && loading != entry && !loading.pinned) Remove(loading);
    }
    return entry;
  }
  private static AudioType Type(AudioTrack track)
  {
    if (string.IsNullOrEmpty(track.mediaId)) { SceneClient.AudioUrl(track.url, out var type); return type; }
    // Any extension other than .mp3 or .ogg is treated as WAV.
    return track.mediaExtension == ".mp3" ? AudioType.MPEG : track.mediaExtension == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
  }
  /// <summary>
  /// If the local player is gone, the whole cache is cleared. Otherwise trimming and unhearable
  /// removal happen before a new load starts.
  /// </summary>
  internal void Tick()
  {
    if (disposed) return;
    if (!Player.m_localPlayer) { Clear(); return; }
    TrimUnused();
    foreach (var entry in entries.Values.Where(x => !x.pinned && !SceneClient.CanHear(plugin, x.track)).ToArray()) Remove(entry);
    if (loading != null) return;
    // Pinned entries sort first because true ranks above false when sorting descending; the most
    // recently touched entry wins among equals.
    var next = entries.Values.Where(x => !x.ready && !x.failed && !x.cancelled).OrderByDescending(x => x.pinned).ThenByDescending(x => x.touched).FirstOrDefault();
    if (next == null) return;
    loading = next;
    next.routine = owner.StartCoroutine(GuardedLoad(next));
  }
  /// <summary>
  /// Wraps Load because an iterator cannot yield inside a try with a catch. Each MoveNext is
  /// guarded, so any exception in Load becomes a Fail. A normal end, including a cancel, clears
  /// loading only if it still points here.
  /// </summary>
  private System.Collections.IEnumerator GuardedLoad(Entry entry)
  {
    var loader = Load(entry);
    while (true)
    {
      bool advanced;
      object current;
      try
      {
        advanced = loader.MoveNext();
        current = advanced ? loader.Current : null;
      }
      catch (Exception error)
      {
        Fail(entry, error.GetBaseException().Message);
        yield break;
      }
      if (!advanced)
      {
        if (loading == entry) loading = null;
        entry.routine = null;
        yield break;
      }
      yield return current;
    }
  }
  private System.Collections.IEnumerator Load(Entry entry)
  {
    var timer = Stopwatch.StartNew();
    entry.state = "Loading";
    if (entry.sharedFile)
    {
      // The pinned flag is passed on as the acquire hint, and the loop waits until the shared file
      // is ready or has failed.
      entry.media = MediaClient.Acquire(plugin, MediaRules.FromTrack(entry.track), entry.pinned);
      while (!entry.media.ready && !entry.media.failed)
      {
        if (entry.cancelled) yield break;
        yield return null;
      }
      if (entry.cancelled) yield break;
      if (entry.media.failed) { entry.errorPresented = entry.media.errorPresented; throw new IOException(entry.media.error); }
      entry.file = entry.media.path;
      entry.bytes = entry.track.mediaBytes;
      entry.diskHit = entry.media.diskHit;
      entry.transferMs = timer.Elapsed.TotalMilliseconds;
    }
    else
    {
      // The limit is read through a delegate, so a change to the setting applies during the
      // download.
      entry.buffer = new AudioDownloadBuffer(() => AudioLimits.FileBytes(plugin));
      // With redirectLimit 0, any redirect fails and ends in the "direct file URL" error below.
      entry.request = new UnityWebRequest(entry.url, UnityWebRequest.kHttpVerbGET, new Download(entry.buffer), null) { timeout = MediaPerformance.ClipTimeout(plugin.AudioUrlTimeout.Value), redirectLimit = 0 };
      var operation = entry.request.SendWebRequest();
      // Exits early once the buffer exceeds the limit even while the request is still running;
      // Fail's Cleanup then aborts it.
      while (!operation.isDone && !entry.buffer.Exceeded)
      {
        yield return null;
        if (entry.cancelled) yield break;
      }
      if (entry.cancelled) yield break;
      if (entry.buffer.Exceeded) { entry.tooLarge = true; throw new InvalidOperationException(AudioLimits.TooLarge(plugin)); }
      if (entry.request.result != UnityWebRequest.Result.Success || entry.buffer.Length == 0) throw new InvalidOperationException("Audio could not be downloaded. Use a direct file URL without a redirect.");
      entry.bytes = (int)entry.buffer.Length;
      entry.request.Dispose();
      entry.request = null;
      entry.transferMs = timer.Elapsed.TotalMilliseconds;
      entry.state = "Writing cache";
      timer.Restart();
      // A random name keeps the URL path's extension.
      entry.file = Path.Combine(folder, Guid.NewGuid().ToString("N") + Path.GetExtension(new Uri(entry.url).AbsolutePath));
      // Ownership of the buffer moves to the task, which disposes it; nulling entry.buffer keeps
      // Cleanup from disposing it at the same time.
      var writing = entry.buffer;
      entry.buffer = null;
      var path = entry.file;
      var token = entry.cancellation.Token;
      // Resolves to "" on success or to the error message; a partial file is deleted on failure.
      entry.write = Task.Run(() =>
      {
        try
        {
          writing.WriteFile(path, token);
          return "";
        }
        catch (Exception error)
        {
          DeleteFile(path);
          return error.GetBaseException().Message;
        }
        finally
        {
          writing.Dispose();
        }
      });
      while (!entry.write.IsCompleted) yield return null;
      // On cancel, Cleanup has already chained deletion after this write.
      if (entry.cancelled) yield break;
      var writeError = entry.write.Result;
      entry.write = null;
      entry.writeMs = timer.Elapsed.TotalMilliseconds;
      if (writeError != "") throw new IOException("Audio cache: " + writeError);
    }
    // Also applies to shared files, whose size comes from track metadata rather than a measured
    // download.
    if (entry.bytes > AudioLimits.FileBytes(plugin)) { entry.tooLarge = true; throw new InvalidOperationException(AudioLimits.TooLarge(plugin)); }
    yield return null;
    if (entry.cancelled) yield break;
    timer.Restart();
    entry.state = "Decoding";
    entry.request = UnityWebRequestMultimedia.GetAudioClip(new Uri(entry.file).AbsoluteUri, entry.type);
    var decodeTimeout = MediaPerformance.ClipTimeout(plugin.AudioDecodeTimeout.Value);
    entry.request.timeout = decodeTimeout;
    ((DownloadHandlerAudioClip)entry.request.downloadHandler).streamAudio = true;
    var decode = entry.request.SendWebRequest();
    while (!decode.isDone)
    {
      if (entry.cancelled) yield break;
      // Elapsed time is checked as well as request.timeout, so a stalled decode still ends at the
      // limit.
      if (timer.Elapsed.TotalSeconds > decodeTimeout) throw new InvalidOperationException("Audio decoding timed out. Preload this track and try again.");
      yield return null;
    }
    if (entry.cancelled) yield break;
    if (entry.request.result != UnityWebRequest.Result.Success) throw new InvalidOperationException("The audio file could not be decoded.");
    entry.clip = DownloadHandlerAudioClip.GetContent(entry.request);
    if (!entry.clip || entry.clip.length > 600f || entry.clip.length <= 0f || entry.clip.samples <= 0) throw new InvalidOperationException("Audio must be a valid clip no longer than 600 seconds.");
    // Checked again because the limit may have changed while decoding.
    if (entry.bytes > AudioLimits.FileBytes(plugin)) { entry.tooLarge = true; throw new InvalidOperationException(AudioLimits.TooLarge(plugin)); }
    entry.decodeMs = timer.Elapsed.TotalMilliseconds;
    entry.request.Dispose();
    entry.request = null;
    yield return null;
    entry.ready = true;
    entry.state = "Ready";
    entry.touched = Time.unscaledTime;
  }
  /// <summary>
  /// The entry stays in the dictionary so Get can keep returning its error for 10 seconds before a
  /// retry.
  /// </summary>
  private void Fail(Entry entry, string error)
  {
    entry.failed = true;
    entry.error = error;
    entry.state = "Failed";
    entry.retryAt = Time.unscaledTime + 10f;
    Cleanup(entry, false);
    if (loading == entry) loading = null;
    entry.routine = null;
  }
  /// <summary>
  /// Pins never drop below zero. With cancelPending, only an unpinned entry that is still queued or
  /// loading is removed.
  /// </summary>
  internal void Release(Entry entry, bool cancelPending = false)
  {
    if (entry == null) return;
    entry.pins = Math.Max(0, entry.pins - 1);
    entry.touched = Time.unscaledTime;
    if (cancelPending && !entry.pinned && !entry.ready && !entry.failed && !entry.cancelled) Remove(entry);
  }
  /// <summary>
  /// Drops unpinned entries that exceed the current file limit or were flagged too large.
  /// </summary>
  internal void CheckLimit()
  {
    foreach (var entry in entries.Values.ToArray())
      if (!entry.pinned && (entry.bytes > AudioLimits.FileBytes(plugin) || entry.tooLarge)) Remove(entry);
  }
  /// <summary>
  /// Walks entries oldest first, skipping pinned ones and the active load. For example, with a
  /// limit of 4 and 6 entries, the two oldest go. After that, removal continues only while the
  /// oldest has been idle at least idle seconds; an idle value of 0 turns off idle expiry.
  /// </summary>
  private void TrimUnused()
  {
    var limit = MediaPerformance.DecodedClips(plugin.AudioDecodedClips.Value);
    var idle = MediaPerformance.IdleSeconds(plugin.AudioIdleSeconds.Value);
    foreach (var entry in entries.Values.Where(value => !value.pinned && value != loading).OrderBy(value => value.touched).ToArray())
    {
      if (entries.Count <= limit && (idle == 0 || Time.unscaledTime - entry.touched < idle)) break;
      Remove(entry);
    }
  }
  private void Remove(Entry entry)
  {
    // Removes the key only if it still maps to this exact entry, so a replacement under the same
    // key survives.
    if (entries.TryGetValue(entry.key, out var current) && current == entry) entries.Remove(entry.key);
    entry.cancelled = true;
    entry.cancellation.Cancel();
    if (entry.routine != null) owner.StopCoroutine(entry.routine);
    entry.routine = null;
    if (loading == entry) loading = null;
    Cleanup(entry, true);
  }
  /// <summary>
  /// Shared files belong to MediaClient and are only released. A private file still being written
  /// is deleted once its write task ends, so the write cannot recreate it afterwards.
  /// </summary>
  private static void Cleanup(Entry entry, bool disposeCancellation)
  {
    if (entry.request != null) { entry.request.Abort(); entry.request.Dispose(); entry.request = null; }
    entry.buffer?.Dispose();
    entry.buffer = null;
    if (entry.clip) UnityEngine.Object.Destroy(entry.clip);
    entry.clip = null;
    if (entry.media != null) { MediaClient.Release(entry.media); entry.media = null; }
    var file = entry.file;
    if (!entry.sharedFile && entry.write != null)
    {
      entry.write.ContinueWith(_ => DeleteFile(file), TaskScheduler.Default);
      entry.write = null;
    }
    else if (!entry.sharedFile && file != "") Task.Run(() => DeleteFile(file));
    entry.file = "";
    if (disposeCancellation) entry.cancellation.Dispose();
  }
  /// <summary>
  /// Retries up to 4 times, 100 ms apart, on IOException and stops on access errors. It then tries
  /// to remove the containing directory, which succeeds only if it is empty.
  /// </summary>
  private static void DeleteFile(string path)
  {
    if (string.IsNullOrEmpty(path)) return;
    for (var attempt = 0; attempt < 4; attempt++)
    {
      try
      {
        File.Delete(path);
        var directory = Path.GetDirectoryName(path);
        try { Directory.Delete(directory); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        break;
      }
      catch (IOException) { Thread.Sleep(100); }
      catch (UnauthorizedAccessException) { break; }
    }
  }
  internal void Clear() { foreach (var entry in entries.Values.ToArray()) Remove(entry); entries.Clear(); }
  /// <summary>
  /// The folder delete is non-recursive, so it silently does nothing while any file deletion is
  /// still pending.
  /// </summary>
  public void Dispose()
  {
    if (disposed) return;
    disposed = true;
    Clear();
    Task.Run(() => { try { if (Directory.Exists(folder)) Directory.Delete(folder, false); } catch (IOException) { } catch (UnauthorizedAccessException) { } });
  }
}
