/*
 * Keeps a shared, reference-counted cache of decoded world image textures, keyed by where the
 * image came from: a saved upload id plus hash, inline base64 data, a URL with its host list, or a
 * media library file. Callers take an entry with Acquire or AcquireMedia and give it back with
 * Release. An entry starts with "Loading image…" as its error; a coroutine, an inline decode or a
 * later Receive packet then either fills texture and clears error to empty, or replaces error with
 * a message. Coroutines poll StillWanted each frame and stop once the entry has no users or is no
 * longer the cached instance. Trim evicts unused entries oldest first, and Reset destroys
 * everything when the world closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class WorldImageCache
{
  /// <summary>
  /// Per-source cache record. error doubles as state: "Loading image…" means pending, an empty
  /// string means texture is ready, and any other text is a failure message.
  /// </summary>
  internal sealed class Entry
  {
    internal string key;
    internal Texture2D texture;
    internal string error = "Loading image…";
    internal bool errorPresented;
    /// <summary>
    /// Raw messages go through ActionMessages.Present before display, unless errorPresented was
    /// copied over from a media client failure.
    /// </summary>
    internal string DisplayError => errorPresented ? error : ActionMessages.Present(error, "");
    /// <summary>
    /// users counts Acquire calls not yet released; used is the unscaled time of the last acquire
    /// or release, which Trim uses to order and age evictions.
    /// </summary>
    internal int users;
    internal float used;
  }
  static readonly Dictionary<string, Entry> entries = [];
  /// <summary>
  /// activeDownloads caps concurrent URL downloads at two; nextUploadRequest spaces saved-image
  /// requests at least 0.3 seconds apart.
  /// </summary>
  static int activeDownloads;
  static float nextUploadRequest;
  internal static Entry Acquire(string data, string url, string hosts, string uploadId = "", string hash = "")
  {
    // A non-empty uploadId wins, then inline data, then the URL; for example uploadId "7" with
    // hash "ab" gives "saved:7:ab", the same form Receive rebuilds from packet.id and packet.a.
    // Putting hosts in the URL key gives the same URL under a different allow list its own entry,
    // checked again.
    string key = uploadId != "" ? "saved:" + uploadId + ":" + hash
      : data != "" ? "upload:" + data
      : "url:" + url + "|" + hosts;
    if (entries.TryGetValue(key, out Entry entry))
    {
      // A cached failure with no users is dropped so this call retries from scratch; an entry that
      // is loading, loaded or in use is shared and its count raised.
      if (entry.users == 0 && entry.error is not "" and not "Loading image…") entries.Remove(key);
      else
      {
        entry.users++;
        entry.used = Time.unscaledTime;
        return entry;
      }
    }
    Trim();
    // Trim runs first so idle entries can make room. At 32 entries a throwaway entry holding only
    // an error is returned; it is never stored and nothing loads for it.
    if (entries.Count >= 32) return new() { error = "Too many nearby images. Move away from another image to free its preview." };
    entry = new()
    {
      key = key,
      users = 1,
      used = Time.unscaledTime
    };
    // Stored before loading starts so StillWanted and Receive find this exact instance.
    entries[key] = entry;
    if (uploadId != "")
      Plugin.Instance.StartCoroutine(RequestUpload(entry, uploadId, hash));
    else if (data != "")
    {
      // Inline data decodes synchronously; malformed base64 ends in the catch.
      try { Decode(entry, Convert.FromBase64String(data)); }
      catch { entry.error = "Image data could not be read."; }
    }
    else if (url == "") entry.error = "No image selected.";
    else if (!WorldImageRules.AllowedUrl(url, hosts)) entry.error = "This image host is not allowed by the server.";
    else if (!WorldImageRules.DownloadUrlImages) entry.error = "URL images are disabled by the server.";
    else Plugin.Instance.StartCoroutine(Download(entry, url));
    return entry;
  }
  internal static Entry AcquireMedia(MediaAsset media)
  {
    MediaRules.Validate(media, WorldImageRules.HardMaximumBytes);
    // A non-image kind throws to the caller instead of becoming an entry error.
    if (media.kind != "Image") throw new InvalidDataException("Choose an image from the media library.");
    string key = "media:" + MediaRules.FileName(media);
    if (entries.TryGetValue(key, out Entry entry))
    {
      if (entry.users == 0 && entry.error is not "" and not "Loading image…") entries.Remove(key);
      else
      {
        entry.users++;
        entry.used = Time.unscaledTime;
        return entry;
      }
    }
    Trim();
    if (entries.Count >= 32) return new() { error = "Too many active images. Close unused previews first." };
    entry = new()
    {
      key = key,
      users = 1,
      used = Time.unscaledTime
    };
    entries[key] = entry;
    Plugin.Instance.StartCoroutine(LoadMedia(entry, media));
    return entry;
  }
  static IEnumerator LoadMedia(Entry entry, MediaAsset asset)
  {
    MediaClient.Entry media;
    // If the media client cannot be acquired, its message becomes the entry's error.
    try { media = MediaClient.Acquire(Plugin.Instance, asset, false); }
    catch (Exception error) { entry.error = error.GetBaseException().Message; yield break; }
    try
    {
      // Waits a frame at a time for the media client to finish, quitting early once nobody wants
      // the entry.
      while (!media.ready && !media.failed)
      {
        if (!StillWanted(entry)) yield break;
        yield return null;
      }
      if (media.failed)
      {
        entry.error = media.error;
        entry.errorPresented = media.errorPresented;
        yield break;
      }
      if (!StillWanted(entry)) yield break;
      string path = media.path;
      // The file is read on a worker thread so the frame is not stalled; the Texture2D work in
      // Decode stays on the main thread after the read completes.
      var read = System.Threading.Tasks.Task.Run(() => File.ReadAllBytes(path));
      while (!read.IsCompleted) yield return null;
      if (read.IsFaulted) { entry.error = read.Exception.GetBaseException().Message; yield break; }
      if (!StillWanted(entry)) yield break;
      yield return null;
      if (!StillWanted(entry)) yield break;
      try { Decode(entry, read.Result); }
      catch (Exception error) { entry.error = error.GetBaseException().Message; }
    }
    finally { MediaClient.Release(media); }
  }
  /// <summary>
  /// True only while the entry has users and is still the instance stored under its key. A dropped
  /// entry that was still loading gets a retry message so holders see why it stopped.
  /// </summary>
  static bool StillWanted(Entry entry)
  {
    if (entry.users > 0 && entries.TryGetValue(entry.key, out Entry current) && ReferenceEquals(current, entry)) return true;
    if (entry.error == "Loading image…")
      entry.error = "Image was unloaded before it finished. Open it again to retry.";
    return false;
  }
  /// <summary>
  /// Zeroes users and marks each entry closed so running coroutines stop at their next StillWanted
  /// check, destroys textures, and clears the upload throttle.
  /// </summary>
  internal static void Reset()
  {
    foreach (Entry entry in entries.Values.ToArray())
    {
      entry.users = 0;
      entry.error = "World closed.";
      if (entry.texture) UnityEngine.Object.Destroy(entry.texture);
    }
    entries.Clear();
    nextUploadRequest = 0f;
  }
  /// <summary>
  /// Handles the reply to RequestUpload's worldImageGet request. Replies for keys no longer cached,
  /// or with text longer than twice MaximumBytes, are ignored before decoding; the decoded bytes
  /// must then hash to the requested hash.
  /// </summary>
  internal static void Receive(Packet packet)
  {
    string key = "saved:" + packet.id + ":" + packet.a;
    if (!entries.TryGetValue(key, out Entry entry) || packet.text == null || packet.text.Length > WorldImageRules.MaximumBytes * 2) return;
    try
    {
      byte[] bytes = Convert.FromBase64String(packet.text);
      if (WorldImageRules.ImageHash(bytes) != packet.a)
        entry.error = "Image changed while it was loading. Refresh the frame.";
      else Decode(entry, bytes);
    }
    catch { entry.error = "Image data could not be read."; }
  }
  /// <summary>
  /// Waits for the shared throttle, sends one request, then waits up to 15 seconds for Receive to
  /// move error off the loading text.
  /// </summary>
  static IEnumerator RequestUpload(Entry entry, string id, string hash)
  {
    while (Time.unscaledTime < nextUploadRequest)
    {
      if (!StillWanted(entry)) yield break;
      yield return null;
    }
    if (!StillWanted(entry)) yield break;
    // The throttle is set before sending, so another request coroutine running in the same frame
    // waits 0.3 s.
    nextUploadRequest = Time.unscaledTime + .3f;
    Plugin.Instance.Net.Request(new Packet { op = "worldImageGet", id = id, a = hash });
    float deadline = Time.unscaledTime + 15f;
    while (Time.unscaledTime < deadline && entry.error == "Loading image…")
    {
      if (!StillWanted(entry)) yield break;
      yield return null;
    }
    if (entry.error == "Loading image…")
      entry.error = "Image could not be loaded. Move away and return to retry.";
  }
  internal static void Release(Entry entry)
  {
    if (entry == null) return;
    // Clamped at zero so an extra release cannot drive users negative; Trim may then evict the
    // entry at once if the cache is crowded.
    entry.users = Math.Max(0, entry.users - 1);
    entry.used = Time.unscaledTime;
    Trim();
  }
  /// <summary>
  /// Walks idle entries from least recently used. Removal stops at the first one used within 60
  /// seconds once fewer than 24 entries remain; stale idle entries go regardless. Example: 30
  /// entries with 10 idle removes the oldest idle ones down to 23, then continues only while the
  /// next is 60 s old or more.
  /// </summary>
  static void Trim()
  {
    var drop = entries.Values.Where(x => x.users == 0).OrderBy(x => x.used).ToArray();
    foreach (var entry in drop)
    {
      if (entries.Count < 24 && Time.unscaledTime - entry.used < 60) break;
      entries.Remove(entry.key);
      if (entry.texture) UnityEngine.Object.Destroy(entry.texture);
    }
  }
  static IEnumerator Download(Entry entry, string url)
  {
    while (activeDownloads >= 2)
    {
      if (!StillWanted(entry)) yield break;
      yield return null;
    }
    if (!StillWanted(entry)) yield break;
    activeDownloads++;
    // Redirects are refused, so only the host that passed AllowedUrl is contacted; timeout is in
    // seconds.
    using var handler = new LimitedDownload();
    using var request = new UnityWebRequest(url, "GET", handler, null)
    {
      timeout = 10,
      redirectLimit = 0
    };
    try
    {
      yield return request.SendWebRequest();
      // Only the instance still cached receives the result; an evicted or replaced entry is left
      // as it was.
      if (entries.TryGetValue(entry.key, out Entry current) && ReferenceEquals(current, entry))
      {
        if (handler.oversized) entry.error = "Image is larger than " + WorldImageRules.FormatBytes(WorldImageRules.MaximumBytes) + ".";
        else if (request.result != UnityWebRequest.Result.Success) entry.error = "Image unavailable. Check its link or upload a PNG/JPG.";
        else Decode(entry, handler.bytes.ToArray());
      }
    }
    finally
    {
      // Frees the download slot and the buffered bytes on every exit.
      activeDownloads--;
      handler.bytes.Dispose();
    }
  }
  /// <summary>
  /// Buffers the body in memory; returning false from ReceiveData makes UnityWebRequest abort. A
  /// Content-Length above MaximumBytes sets oversized up front, so the first data callback aborts.
  /// </summary>
  sealed class LimitedDownload : DownloadHandlerScript
  {
    internal readonly MemoryStream bytes = new();
    internal bool oversized;
    internal LimitedDownload() : base(new byte[8192]) { }
    protected override bool ReceiveData(byte[] data, int count)
    {
      if (oversized || count < 0 || bytes.Length + count > WorldImageRules.MaximumBytes)
      {
        oversized = true;
        return false;
      }
      bytes.Write(data, 0, count);
      return true;
    }
    protected override void ReceiveContentLengthHeader(ulong length) => oversized = length > (ulong)WorldImageRules.MaximumBytes;
  }
  /// <summary>
  /// Checks format and limits with ValidImage before LoadImage, whose true argument drops the
  /// CPU-side pixel copy. On success the new texture replaces any old one and error becomes empty;
  /// nulling the local keeps finally from destroying it, while any failure destroys the half-built
  /// texture.
  /// </summary>
  static void Decode(Entry entry, byte[] bytes)
  {
    if (!WorldImageRules.ValidImage(bytes))
    {
      entry.error = "Use a PNG/JPG up to " + WorldImageRules.LimitDescription + ".";
      return;
    }
    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
    try
    {
      if (!texture.LoadImage(bytes, true))
      {
        entry.error = "Image could not be decoded.";
        return;
      }
      texture.wrapMode = TextureWrapMode.Clamp;
      texture.filterMode = FilterMode.Bilinear;
      texture.anisoLevel = 1;
      if (entry.texture) UnityEngine.Object.Destroy(entry.texture);
      entry.texture = texture;
      texture = null;
      entry.error = "";
    }
    finally
    {
      if (texture) UnityEngine.Object.Destroy(texture);
    }
  }
}
