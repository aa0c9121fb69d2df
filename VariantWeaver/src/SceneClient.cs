/*
 * Runs on the client as one MonoBehaviour that handles scene packets for scripted camera shots,
 * URL or server-shared music, and skill changes, answering tokened packets with effectResult
 * packets. For audio, owners place claims in an AudioFocus. On every frame, ReconcileAudio picks
 * the winning claim and does one of four things: it keeps the current voice, revives the fading
 * outgoing voice, keeps waiting on a load in progress, or starts a new cache load. Two
 * AudioSources alternate so that a replaced voice can fade out while the next one starts. For
 * camera shots, LateUpdate samples the cue's timeline and fires its dialogue and audio cues, with
 * the shot's audio claimed under a "scene:" owner. The id:token results are kept so that repeated
 * packets get the same answer, and Reset or OnDisable tear everything down.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;

namespace VariantWeaver
{
    /// <summary>
    /// One live component is held in the static instance field, and the static entry points reach
    /// it through Ensure, so every packet is handled by that same object.
    /// </summary>
    sealed class SceneClient : MonoBehaviour
    {
        /// <summary>
        /// There are two sources so that StartFocusedVoice can take whichever one the outgoing
        /// voice is not using, which lets a fade-out and a fade-in overlap.
        /// </summary>
        AudioSource firstAudioSource, secondAudioSource;
        /// <summary>
        /// currentVoice is the voice that is playing or scheduled. outgoingVoice is at most one
        /// replaced voice that is still fading out, because RetireCurrentVoice stops any earlier
        /// outgoing voice before it moves the current one into that slot.
        /// </summary>
        Voice currentVoice, outgoingVoice;
        /// <summary>
        /// Holds one music claim per owner string; Winner(now) returns the claim that should be
        /// heard at that time, or null.
        /// </summary>
        readonly AudioFocus audioFocus = new AudioFocus();
        /// <summary>
        /// Keyed by owner, this stores the playback position of a track that was replaced while it
        /// was still claimed, so the same owner and track can resume there. It holds at most 64
        /// entries.
        /// </summary>
        readonly Dictionary<string, PlaybackBookmark> audioBookmarks = new Dictionary<string, PlaybackBookmark>();
        /// <summary>
        /// One playing clip, with its owner, its times in unscaled seconds, a gain envelope, and
        /// the graph packets waiting for the track to finish.
        /// </summary>
        sealed class Voice
        {
            public AudioSource source;
            public SceneAudioCache.Entry clip;
            public global::VariantWeaver.Core.AudioTrack track;
            public string owner;
            /// <summary>
            /// starts is the scheduled start, which is the request time plus 0.08 s. ends is when
            /// the voice must stop, and fading begins fadeOut seconds before ends.
            /// </summary>
            public float starts, ends, fadeOut;
            public bool fading;
            /// <summary>
            /// Set when any request used the voice without waiting for it to finish.
            /// CancelGraphAudio then leaves the focus claim in place after the last waiting graph
            /// leaves.
            /// </summary>
            public bool sharedPlayback;
            public readonly global::VariantWeaver.Core.AudioEnvelope envelope = new global::VariantWeaver.Core.AudioEnvelope();
            /// <summary>
            /// Answered by FinishAudioWaits. They succeed only when the voice reaches its end and
            /// is stopped with completed set to true.
            /// </summary>
            public readonly List<Packet> completionReplies = new List<Packet>();
        }
        sealed class PlaybackBookmark
        {
            public string trackId;
            public string mediaKey;
            public bool loop;
            public float position;

            /// <summary>
            /// A bookmark applies only to the same track id, the same media key from
            /// MediaRules.AudioKey, and the same loop flag; a null track never matches.
            /// </summary>
            public bool Matches(global::VariantWeaver.Core.AudioTrack track)
            {
                return track != null && trackId == track.id &&
                    mediaKey == global::VariantWeaver.Core.MediaRules.AudioKey(track) && loop == track.loop;
            }
        }
        /// <summary>
        /// loadingFocus is the claim whose clip is loading, and loadingClip is that clip's cache
        /// entry. Starting, failing and cancelling a load all clear both fields together, along
        /// with audioStartup.
        /// </summary>
        global::VariantWeaver.Core.AudioFocusEntry loadingFocus;
        SceneAudioCache.Entry loadingClip;
        /// <summary>
        /// Startup timing for the diagnostics line: when playback was requested, whether the clip
        /// was already decoded in memory, and the longest frame seen while it loaded.
        /// </summary>
        sealed class Startup
        {
            public string owner, name;
            public float requested, maxFrameMs;
            public bool memoryHit;
        }
        Startup audioStartup;
        /// <summary>
        /// A rolling log of at most 32 lines, newest last; DiagnosticsText shows it in reverse
        /// order.
        /// </summary>
        readonly Queue<string> audioDiagnostics = new Queue<string>();
        /// <summary>
        /// Request packets waiting for the loading clip. StartFocusedVoice, FailFocusedAudio or
        /// CancelAudioLoad empties the list and answers each packet.
        /// </summary>
        readonly List<Packet> audioReplies = new List<Packet>();
        static SceneClient instance;
        /// <summary>
        /// The last byte limit seen by CheckAudioLimit. It starts at 0, so the first check with any
        /// other limit runs the full re-check once.
        /// </summary>
        int previousAudioLimit;
        Plugin plugin;
        /// <summary>
        /// This is non-null from StartCamera until FinishCamera. It blocks a second shot, and it is
        /// the packet answered when the shot ends.
        /// </summary>
        Packet cameraPacket;
        global::VariantWeaver.Core.CameraCue cameraCue;
        SceneCameraRig cameraRig;
        /// <summary>
        /// A cue waits here while the player is not ready. UpdateCamera retries it each frame until
        /// cameraReadyDeadline, which is 60 s of unscaled time.
        /// </summary>
        global::VariantWeaver.Core.CameraCue waitingCameraCue;
        global::VariantWeaver.Core.AudioTrack[] waitingCameraTracks;
        double cameraReadyDeadline;
        /// <summary>
        /// These session objects are captured when the shot is accepted. CameraSessionMatches
        /// compares them with the live ones, so a change of player, transport, ZNet or scene ends
        /// the shot.
        /// </summary>
        Player cameraPlayer;
        Transport cameraTransport;
        ZNet cameraNet;
        ZNetScene cameraScene;
        /// <summary>
        /// cameraStarted is the unscaled time at which BeginCamera ran, and cameraOffset is the
        /// timeline position the shot starts from. The current timeline time is the offset plus the
        /// seconds since the start, and it stays at the offset while paused.
        /// </summary>
        float cameraStarted, cameraOffset;
        bool cameraPaused;
        /// <summary>
        /// subtitleAt and subtitleUntil are timeline times from the dialogue cue; OnGUI measures
        /// the reveal from subtitleAt.
        /// </summary>
        global::VariantWeaver.Core.SceneDialogueText subtitle;
        float subtitleAt, subtitleSpeed, subtitleUntil;
        SceneAudioCache cache;

        /// <summary>
        /// The Unity null check also catches destroyed components, so a source that was removed is
        /// recreated here.
        /// </summary>
        void EnsureAudioSources()
        {
            if (!firstAudioSource) firstAudioSource = NewAudioSource();
            if (!secondAudioSource) secondAudioSource = NewAudioSource();
        }

        /// <summary>
        /// Sources are 2D (spatialBlend 0) and start silent; SetVoiceVolume and StartFocusedVoice
        /// set the real volume later.
        /// </summary>
        AudioSource NewAudioSource()
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = 0f;
            return source;
        }

        /// <summary>
        /// True when a packet with the same id and token is already waiting on a load or on the
        /// current voice's completion. Receive then drops the packet without a second reply. A
        /// packet without a token never matches.
        /// </summary>
        bool HasPendingAudioReceipt(Packet packet)
        {
            return !string.IsNullOrEmpty(packet.token) &&
                (audioReplies.Any(x => SameAudioReceipt(x, packet)) ||
                    (currentVoice != null && currentVoice.completionReplies.Any(x => SameAudioReceipt(x, packet))));
        }

        static bool SameAudioReceipt(Packet first, Packet second)
        {
            return first.id == second.id && first.token == second.token;
        }

        /// <summary>
        /// When the voice belongs to another owner, the request fails as queued. A request without
        /// the flag, or without a token, succeeds at once and marks the voice shared. Otherwise the
        /// packet waits for the track to end, with at most 64 waiting.
        /// </summary>
        void ReplyAudioStarted(Packet packet, Voice voice)
        {
            if (packet == null) return;
            string owner = string.IsNullOrEmpty(packet.b) ? "legacy" : packet.b;
            if (voice == null || voice.owner != owner)
            {
                ReplyQueuedAudio(packet, "The requested track cannot play over higher-priority audio.");
                return;
            }
            if (!packet.flag || string.IsNullOrEmpty(packet.token))
            {
                if (voice != null) voice.sharedPlayback = true;
                Reply(packet, true);
                return;
            }
            if (voice.completionReplies.Count >= 64)
            {
                Reply(packet, false, "Too many graphs are waiting for this track.");
                return;
            }
            voice.completionReplies.Add(packet);
        }

        /// <summary>
        /// Replies are sent from a copy of the list, and the list is then emptied so no packet is
        /// answered twice.
        /// </summary>
        void FinishAudioWaits(Voice voice, bool completed, string message = "")
        {
            if (voice == null) return;
            foreach (Packet packet in voice.completionReplies.ToArray()) Reply(packet, completed, message);
            voice.completionReplies.Clear();
        }

        /// <summary>
        /// A tokened request that cannot play also loses its owner's claim, so an owner that was
        /// told it failed no longer competes for focus. Claims without a token stay.
        /// </summary>
        void ReplyQueuedAudio(Packet packet, string message)
        {
            if (packet == null) return;
            if (!string.IsNullOrEmpty(packet.token))
                audioFocus.Remove(string.IsNullOrEmpty(packet.b) ? "legacy" : packet.b);
            Reply(packet, false, message);
        }

        /// <summary>
        /// Removes the packet from the load queue. If that empties the queue and the load belongs
        /// to the packet's owner, the claim is dropped and the load cancelled. It then removes the
        /// packet from the current voice's completion waits. When none remain and the voice is not
        /// shared, the claim is dropped and ReconcileAudio retires the voice.
        /// </summary>
        void CancelGraphAudio(Packet packet)
        {
            Packet queued = audioReplies.FirstOrDefault(x => SameAudioReceipt(x, packet));
            if (queued != null)
            {
                audioReplies.Remove(queued);
                if (audioReplies.Count == 0 && loadingFocus != null &&
                    loadingFocus.owner == (string.IsNullOrEmpty(queued.b) ? "legacy" : queued.b))
                {
                    audioFocus.Remove(loadingFocus.owner);
                    CancelAudioLoad("The graph stopped while audio was loading.");
                }
            }
            Packet completion = currentVoice?.completionReplies.FirstOrDefault(x => SameAudioReceipt(x, packet));
            if (completion == null) return;
            currentVoice.completionReplies.Remove(completion);
            if (currentVoice.completionReplies.Count == 0 && !currentVoice.sharedPlayback)
            {
                audioFocus.Remove(currentVoice.owner);
                ReconcileAudio();
            }
        }

        /// <summary>
        /// StopUrlAudio with the flag set clears every claim. Without it, only claims from the
        /// source named in b are removed, defaulting to "preview". Exceptions thrown here reach
        /// Receive, which reports the message and answers with failure.
        /// </summary>
        void ReceiveAudio(Packet packet)
        {
            if (packet.a == "StopUrlAudio")
            {
                if (packet.flag) audioFocus.Clear();
                else audioFocus.RemoveSource(string.IsNullOrEmpty(packet.b) ? "preview" : packet.b);
                ReconcileAudio();
                Reply(packet);
                return;
            }
            global::VariantWeaver.Core.AudioTrack track = Transport.Parse<global::VariantWeaver.Core.AudioTrack>(packet.json);
            Server.ValidateAudio(track);
            if (!CanHear(plugin, track))
                throw new InvalidOperationException(string.IsNullOrEmpty(track.mediaId) ? "Internet audio is off in your Appearance settings." : "Shared server audio is off in your Appearance settings.");
            // An empty b falls back to the owner "legacy", the same rule used everywhere a
            // packet's owner is read. packet.number becomes the claim's priority, and packet.text
            // is kept only for "scene:" owners.
            string owner = string.IsNullOrEmpty(packet.b) ? "legacy" : packet.b;
            audioFocus.Winner(Time.unscaledTime);
            audioFocus.Set(owner, track, packet.number, Time.unscaledTime,
                owner.StartsWith("scene:", StringComparison.Ordinal) ? packet.text ?? "" : "");
            // A new request clears the last failure message before it is reconciled.
            lastAudioFailure = "";
            ReconcileAudio(packet);
        }

        /// <summary>
        /// Clips count as the same when the media key and the loop flag agree; the track id and the
        /// owner are ignored. This lets different owners asking for one file share a single voice
        /// without restarting it.
        /// </summary>
        static bool SameClip(global::VariantWeaver.Core.AudioTrack a, global::VariantWeaver.Core.AudioTrack b) =>
            a != null && b != null && global::VariantWeaver.Core.MediaRules.AudioKey(a) == global::VariantWeaver.Core.MediaRules.AudioKey(b) && a.loop == b.loop;

        /// <summary>
        /// First a voice past its end is finished, then the winner is found, and bookmarks without
        /// a matching claim are pruned. The branches then cover no winner, a winner on the current
        /// clip, a winner on the fading clip, a winner already loading, and a new load. A request,
        /// when given, is answered or queued by whichever branch runs.
        /// </summary>
        void ReconcileAudio(Packet request = null)
        {
            float now = Time.unscaledTime;
            FinishExpiredVoice(now);
            global::VariantWeaver.Core.AudioFocusEntry winner = audioFocus.Winner(now);
            PruneAudioBookmarks();
            if (winner == null)
            {
                CancelAudioLoad("This music source ended before playback.");
                RetireCurrentVoice();
                if (request != null) ReplyQueuedAudio(request, "This music source ended before playback.");
                return;
            }
            // The current clip already matches, so the voice is handed over to the winner instead
            // of restarting. If the owner changes, the old owner's waits fail and its position is
            // bookmarked.
            if (currentVoice != null && SameClip(currentVoice.track, winner.track))
            {
                CancelAudioLoad("A different source now owns the music.");
                if (currentVoice.owner != winner.owner)
                {
                    FinishAudioWaits(currentVoice, false, "A different source took over the music.");
                    RememberVoice(currentVoice);
                }
                audioFocus.BeginPlayback(winner.owner, now);
                currentVoice.owner = winner.owner;
                currentVoice.track = winner.track;
                // For a looping track, ends follows the claim's expiry. Example: with ends at 30.0
                // and the claim expiring at 45.0, the end is extended, so a fade already under way
                // turns back up to full gain. A non-looping voice keeps its own end.
                if (winner.track.loop)
                {
                    bool extended = winner.expires > currentVoice.ends + 0.05;
                    currentVoice.ends = (float)winner.expires;
                    if (extended && currentVoice.fading)
                    {
                        currentVoice.fading = false;
                        currentVoice.envelope.FadeTo(1f, winner.track.fadeInSeconds, now);
                    }
                }
                ReplyAudioStarted(request, currentVoice);
                return;
            }
            // The winner's clip is still audible on the fading voice, so that voice is brought
            // back up instead of loading the clip again.
            if (outgoingVoice != null && SameClip(outgoingVoice.track, winner.track) && outgoingVoice.source.isPlaying)
            {
                CancelAudioLoad("The fading track became active again.");
                Voice returning = outgoingVoice;
                // This is cleared before RetireCurrentVoice. Otherwise that call would stop the
                // outgoing voice, which is the one being revived.
                outgoingVoice = null;
                RetireCurrentVoice();
                currentVoice = returning;
                audioFocus.BeginPlayback(winner.owner, now);
                currentVoice.owner = winner.owner;
                currentVoice.track = winner.track;
                currentVoice.fading = false;
                // For a non-looping track, the end is the sooner of the claim's expiry and the
                // unplayed rest of the clip, and at least 0.05 s away. Example: a 120 s clip at
                // 100 s with the claim 60 s away ends 20 s from now.
                currentVoice.ends = winner.track.loop ? (float)winner.expires : now + Mathf.Min((float)(winner.expires - now), Mathf.Max(0.05f, currentVoice.clip.clip.length - currentVoice.source.time));
                currentVoice.envelope.FadeTo(1f, winner.track.fadeInSeconds, now);
                ReplyAudioStarted(request, currentVoice);
                return;
            }
            // The same owner is already loading the same clip. loadingFocus takes the newer claim
            // with its new expiry, and a matching request joins the queue, which holds up to 64.
            if (loadingFocus != null && loadingFocus.owner == winner.owner && SameClip(loadingFocus.track, winner.track))
            {
                loadingFocus = winner;
                if (request != null)
                {
                    if ((string.IsNullOrEmpty(request.b) ? "legacy" : request.b) == winner.owner)
                    {
                        if (audioReplies.Count >= 64)
                            ReplyQueuedAudio(request, "Audio is already queued for this source.");
                        else audioReplies.Add(request);
                    }
                    else ReplyQueuedAudio(request, "Queued behind higher-priority music.");
                }
                // While a load is pending, the current voice keeps playing unless its owner no
                // longer has any claim.
                RetireRemovedOwner();
                return;
            }
            // A different clip must load. The previous load is cancelled and its waiting requests
            // fail with this message.
            CancelAudioLoad("Queued behind higher-priority music.");
            RetireRemovedOwner();
            loadingFocus = winner;
            try
            {
                // The entry may already be decoded, which is recorded as memoryHit. Otherwise
                // UpdateAudio polls its ready, failed and cancelled flags every frame.
                loadingClip = cache.Get(winner.track, true);
                audioStartup = new Startup
                {
                    owner = winner.owner, name = winner.track.name,
                    requested = now, memoryHit = loadingClip.ready
                };
                if (request != null)
                {
                    if ((string.IsNullOrEmpty(request.b) ? "legacy" : request.b) == winner.owner) audioReplies.Add(request);
                    else ReplyQueuedAudio(request, "Queued behind higher-priority music.");
                }
            }
            catch (Exception error)
            {
                string failedOwner = loadingFocus.owner;
                loadingFocus = null;
                loadingClip = null;
                audioStartup = null;
                audioFocus.Remove(failedOwner);
                lastAudioFailure = error.GetBaseException().Message;
                if (request != null) Reply(request, false, lastAudioFailure);
                plugin.Status = lastAudioFailure;
            }
        }

        /// <summary>
        /// Retires the current voice only when its owner has no claim left at all. A claim for
        /// another clip still keeps the voice playing until the new clip is ready.
        /// </summary>
        void RetireRemovedOwner()
        {
            if (currentVoice != null && !audioFocus.Entries.Any(x => x.owner == currentVoice.owner)) RetireCurrentVoice();
        }

        /// <summary>
        /// The claim is removed only if it still names the finished clip. An owner that has since
        /// asked for another track keeps that claim. completed is true, so the graphs waiting on
        /// the voice succeed.
        /// </summary>
        void FinishExpiredVoice(float now)
        {
            if (currentVoice == null || now < currentVoice.ends) return;
            Voice finished = currentVoice;
            currentVoice = null;
            global::VariantWeaver.Core.AudioFocusEntry claim =
                audioFocus.Entries.FirstOrDefault(value => value.owner == finished.owner);
            if (claim != null && SameClip(claim.track, finished.track)) audioFocus.Remove(finished.owner);
            StopVoice(finished, false, true);
        }

        /// <summary>
        /// Does nothing when nothing is loading or waiting. The claim is removed only when there is
        /// at least one waiting request and every one of them has a token; in any other case the
        /// claim stays in focus. The cache entry is released with true, and each waiting request
        /// fails with the message.
        /// </summary>
        void CancelAudioLoad(string message)
        {
            if (loadingFocus == null && loadingClip == null && audioReplies.Count == 0) return;
            if (loadingFocus != null && audioReplies.Count > 0 && audioReplies.All(packet => !string.IsNullOrEmpty(packet.token)))
                audioFocus.Remove(loadingFocus.owner);
            loadingFocus = null;
            audioStartup = null;
            SceneAudioCache.Entry abandoned = loadingClip;
            loadingClip = null;
            cache?.Release(abandoned, true);
            Packet[] waiting = audioReplies.ToArray();
            audioReplies.Clear();
            foreach (Packet packet in waiting) Reply(packet, false, message);
        }

        /// <summary>
        /// Runs every frame from LateUpdate. It stops everything when there is no local player.
        /// Otherwise it drops claims and voices the current settings forbid, reconciles focus,
        /// advances a pending load, and then runs the fades and stops for both voices.
        /// </summary>
        void UpdateAudio()
        {
            if (plugin == null) return;
            if (!Player.m_localPlayer)
            {
                StopAllAudio("Player left the world.");
                cache?.Clear();
                return;
            }
            // The claims are copied to an array before any are removed, because removing while the
            // query enumerates the entries would change the collection it is reading.
            foreach (global::VariantWeaver.Core.AudioFocusEntry claim in audioFocus.Entries
                .Where(x => !CanHear(plugin, x.track)).ToArray()) audioFocus.Remove(claim.owner);
            if (currentVoice != null && !CanHear(plugin, currentVoice.track)) { StopVoice(currentVoice); currentVoice = null; }
            if (outgoingVoice != null && !CanHear(plugin, outgoingVoice.track)) { StopVoice(outgoingVoice); outgoingVoice = null; }
            ReconcileAudio();
            if (audioStartup != null)
                audioStartup.maxFrameMs = Mathf.Max(audioStartup.maxFrameMs, Time.unscaledDeltaTime * 1000f);
            if (loadingClip != null)
            {
                // An empty error counts as a cancellation. The error is passed as already
                // presented only when it is real and the cache says it was shown.
                if (loadingClip.failed || loadingClip.cancelled)
                    FailFocusedAudio(loadingClip.error == "" ? "Audio load was cancelled." : loadingClip.error,
                        loadingClip.error != "" && loadingClip.errorPresented);
                else if (loadingClip.ready) StartFocusedVoice();
            }
            float now = Time.unscaledTime;
            if (currentVoice != null)
            {
                Voice voice = currentVoice;
                // Fading starts fadeOut seconds before the end and lasts until the end. Example:
                // with ends at 50 and fadeOut at 4, the fade starts at 46 and runs for 4 s.
                if (!voice.fading && now >= voice.ends - voice.fadeOut)
                {
                    voice.fading = true;
                    voice.envelope.FadeTo(0f, Mathf.Max(0f, voice.ends - now), now);
                }
                SetVoiceVolume(voice, now);
                // This end handling matches FinishExpiredVoice: a matching claim is removed, and
                // waiting graphs succeed.
                if (now >= voice.ends)
                {
                    global::VariantWeaver.Core.AudioFocusEntry claim =
                        audioFocus.Entries.FirstOrDefault(x => x.owner == voice.owner);
                    if (claim != null && SameClip(claim.track, voice.track)) audioFocus.Remove(voice.owner);
                    StopVoice(voice, false, true); currentVoice = null;
                }
            }
            if (outgoingVoice != null)
            {
                SetVoiceVolume(outgoingVoice, now);
                // The outgoing voice stops when its end passes or its envelope reaches the target.
                // Stopping with remember keeps its bookmark.
                if (now >= outgoingVoice.ends || outgoingVoice.envelope.Complete(now))
                {
                    StopVoice(outgoingVoice, true); outgoingVoice = null;
                }
            }
        }

        /// <summary>
        /// Before switching, it checks that the winner is still the loading claim, that permission
        /// still holds, that the entry is within the size limit, and that the clip exists. Each
        /// failure goes to FailFocusedAudio, except a changed winner, which only reconciles again.
        /// </summary>
        void StartFocusedVoice()
        {
            global::VariantWeaver.Core.AudioFocusEntry claim = audioFocus.Winner(Time.unscaledTime);
            if (claim == null || claim.owner != loadingFocus?.owner || !SameClip(claim.track, loadingFocus.track))
            {
                ReconcileAudio();
                return;
            }
            if (!CanHear(plugin, claim.track))
            {
                FailFocusedAudio("Audio permission was turned off before playback.");
                return;
            }
            if (loadingClip.bytes > AudioLimits.FileBytes(plugin))
            {
                FailFocusedAudio(AudioLimits.TooLarge(plugin));
                return;
            }
            AudioClip clip = loadingClip.clip;
            if (!clip)
            {
                FailFocusedAudio("The decoded audio clip is unavailable.");
                return;
            }
            // After this call, the previous current voice is the outgoing voice, so the test below
            // gives the new voice the other source.
            RetireCurrentVoice();
            AudioSource source = (outgoingVoice?.source == firstAudioSource) ? secondAudioSource : firstAudioSource;
            source.Stop(); source.clip = clip;
            source.loop = claim.track.loop;
            float offset = 0f;
            // Resumes from a matching bookmark. A looping clip wraps the position: 200 s into a 90
            // s loop starts at 20 s. A non-looping clip is clamped to at most 0.1 s before its
            // end.
            if (audioBookmarks.TryGetValue(claim.owner, out PlaybackBookmark bookmark) && bookmark.Matches(claim.track))
                offset = claim.track.loop ? Mathf.Repeat(bookmark.position, clip.length) :
                    Mathf.Clamp(bookmark.position, 0f, Mathf.Max(0f, clip.length - 0.1f));
            source.time = offset;
            // now here is the scheduled start, matching the 0.08 s DSP lead passed to
            // PlayScheduled below, so focus playback and the voice timing begin together.
            float now = Time.unscaledTime + 0.08f;
            audioFocus.BeginPlayback(claim.owner, now);
            // At least 0.05 s is playable. A non-looping clip is also limited by what is left
            // after the offset. Example: a claim 60 s away with a 45 s clip at offset 5 gives 40
            // s.
            float remaining = Mathf.Max(0.05f, (float)claim.expires - now);
            float playable = claim.track.loop ? remaining : Mathf.Min(remaining, clip.length - offset);
            Voice voice = new Voice
            {
                source = source, clip = loadingClip, track = claim.track, owner = claim.owner,
                starts = now, ends = now + playable,
                fadeOut = Mathf.Min(claim.track.fadeOutSeconds, playable * 0.5f)
            };
            voice.envelope.Reset(0f);
            voice.envelope.FadeTo(1f, Mathf.Min(claim.track.fadeInSeconds, playable * 0.5f), now);
            // The volume is the track volume times the user's remote audio volume times the
            // envelope gain, clamped to the range 0 to 1; SetVoiceVolume repeats this every frame.
            source.volume = Mathf.Clamp01(claim.track.volume * plugin.RemoteAudioVolume.Value * voice.envelope.Gain(Time.unscaledTime));
            source.PlayScheduled(AudioSettings.dspTime + 0.08);
            currentVoice = voice;
            if (audioStartup != null)
            {
                // The label tells whether the clip was decoded in memory at request, read from the
                // disk cache, or loaded from scratch.
                string source2 = audioStartup.memoryHit ? "memory hit" : (loadingClip.diskHit ? "disk hit" : "cold load");
                RecordAudio($"{claim.track.name} · {source2} · request→scheduled {(Time.unscaledTime-audioStartup.requested)*1000:0} ms" +
                    $" · transfer/cache {loadingClip.transferMs:0} ms · write {loadingClip.writeMs:0} ms · decode {loadingClip.decodeMs:0} ms" +
                    $" · largest observed update Δ {audioStartup.maxFrameMs:0.0} ms · DSP lead 80 ms");
            }
            // The load state is cleared before the replies, so nothing answered below can still
            // see a pending load.
            loadingClip = null; loadingFocus = null; audioStartup = null;
            Packet[] replies = audioReplies.ToArray();
            audioReplies.Clear();
            // The voice is shared when nobody was waiting; ReplyAudioStarted can also mark it
            // shared for a request without the flag or without a token.
            voice.sharedPlayback = replies.Length == 0;
            foreach (Packet packet in replies) ReplyAudioStarted(packet, voice);
        }

        /// <summary>
        /// Drops the loading owner's claim, releases the entry, and fails every waiting request.
        /// For files that are too large, tokened receipts are noted so that CheckAudioLimit can
        /// forget them when the limit changes, letting the same request run again.
        /// </summary>
        void FailFocusedAudio(string message, bool alreadyPresented = false)
        {
            string owner = loadingFocus?.owner;
            bool tooLarge = loadingClip?.tooLarge == true;
            audioFocus.Remove(owner);
            SceneAudioCache.Entry failed = loadingClip;
            loadingFocus = null; loadingClip = null; audioStartup = null;
            cache?.Release(failed, true);
            Packet[] replies = audioReplies.ToArray();
            audioReplies.Clear();
            foreach (Packet packet in replies)
            {
                Reply(packet, false, message);
                if (tooLarge && !string.IsNullOrEmpty(packet.token))
                    sizeRejectedReceipts.Add(packet.id + ":" + packet.token);
            }
            lastAudioFailure = message;
            plugin.SetStatus(message, alreadyPresented);
            RecordAudio("Failed · " + message);
        }

        /// <summary>
        /// Only one outgoing voice exists, so any earlier one is stopped with a bookmark first.
        /// Waiting graphs fail. A track with no fade-out stops at once; otherwise it fades over the
        /// lesser of its fade-out and its remaining time, and ends moves to match.
        /// </summary>
        void RetireCurrentVoice()
        {
            if (currentVoice == null) return;
            if (outgoingVoice != null) { StopVoice(outgoingVoice, true); outgoingVoice = null; }
            Voice voice = currentVoice; currentVoice = null;
            FinishAudioWaits(voice, false, "The track was stopped or replaced before it finished.");
            if (voice.track.fadeOutSeconds <= 0f) { StopVoice(voice, true); return; }
            voice.fading = true;
            float duration = Mathf.Min(voice.track.fadeOutSeconds, Mathf.Max(0f, voice.ends - Time.unscaledTime));
            voice.envelope.FadeTo(0f, duration, Time.unscaledTime);
            voice.ends = Time.unscaledTime + duration; outgoingVoice = voice;
        }

        void SetVoiceVolume(Voice voice, float now)
        {
            if (voice.source) voice.source.volume = Mathf.Clamp01(voice.track.volume * plugin.RemoteAudioVolume.Value * voice.envelope.Gain(now));
        }

        /// <summary>
        /// Keeps only bookmarks whose owner still claims a track the bookmark matches; every other
        /// bookmark is removed.
        /// </summary>
        void PruneAudioBookmarks()
        {
            if (audioBookmarks.Count == 0) return;
            string[] abandoned = audioBookmarks.Where(bookmark => !audioFocus.Entries.Any(entry =>
                entry.owner == bookmark.Key && bookmark.Value.Matches(entry.track))).Select(x => x.Key).ToArray();
            foreach (string owner in abandoned) audioBookmarks.Remove(owner);
        }

        /// <summary>
        /// A position is saved only if the owner still claims the same id and clip and the source
        /// is actually playing. At 64 entries, a new owner evicts the first key the dictionary
        /// enumerates.
        /// </summary>
        void RememberVoice(Voice voice)
        {
            if (!audioFocus.Entries.Any(x => x.owner == voice.owner && x.track.id == voice.track.id &&
                SameClip(x.track, voice.track))) return;
            if (voice.source && voice.source.clip && voice.source.isPlaying)
            {
                if (audioBookmarks.Count >= 64 && !audioBookmarks.ContainsKey(voice.owner))
                    audioBookmarks.Remove(audioBookmarks.Keys.First());
                audioBookmarks[voice.owner] = new PlaybackBookmark
                {
                    trackId = voice.track.id,
                    mediaKey = global::VariantWeaver.Core.MediaRules.AudioKey(voice.track),
                    loop = voice.track.loop,
                    position = voice.source.time
                };
            }
        }

        /// <summary>
        /// With remember set, the position is bookmarked. Otherwise a matching bookmark is removed,
        /// so the track starts from zero next time. The cache entry is released with false, unlike
        /// the true used when a load is abandoned.
        /// </summary>
        void StopVoice(Voice voice, bool remember = false, bool completed = false)
        {
            FinishAudioWaits(voice, completed, completed ? "" : "The track stopped before it finished.");
            if (remember) RememberVoice(voice);
            else if (audioBookmarks.TryGetValue(voice.owner, out PlaybackBookmark bookmark) && bookmark.Matches(voice.track))
                audioBookmarks.Remove(voice.owner);
            if (voice.source)
            {
                voice.source.Stop(); voice.source.clip = null;
                voice.source.volume = 0f;
            }
            cache?.Release(voice.clip, false);
            voice.clip = null;
        }

        /// <summary>
        /// Focus is cleared before CancelAudioLoad, so no claim is left for the cancelled load, and
        /// every bookmark is dropped.
        /// </summary>
        void StopAllAudio(string message)
        {
            audioFocus.Clear();
            CancelAudioLoad(message);
            if (currentVoice != null) StopVoice(currentVoice);
            if (outgoingVoice != null) StopVoice(outgoingVoice);
            currentVoice = outgoingVoice = null;
            audioBookmarks.Clear();
        }

        void RemoveAudioOwner(string owner)
        {
            if (string.IsNullOrEmpty(owner)) return;
            audioFocus.Remove(owner);
            ReconcileAudio();
        }

        /// <summary>
        /// Lists longer than 200 entries are ignored. Only strings starting with "zone:" count as
        /// active, and every other zone claim is removed before focus is reconciled.
        /// </summary>
        internal static void UpdateZoneScopes(Plugin plugin, string[] owners)
        {
            if (!instance || owners == null || owners.Length > 200) return;
            HashSet<string> active = new HashSet<string>(owners.Where(x => x != null &&
                x.StartsWith("zone:", StringComparison.Ordinal)));
            instance.audioFocus.RemoveZonesExcept(active);
            instance.ReconcileAudio();
        }

        /// <summary>
        /// Claims over the limit are dropped by their declared mediaBytes, while voices and the
        /// pending load are checked by the cache entry's actual bytes.
        /// </summary>
        void RejectOversizedAudio(int limit)
        {
            foreach (global::VariantWeaver.Core.AudioFocusEntry claim in audioFocus.Entries
                .Where(x => x.track.mediaBytes > limit).ToArray()) audioFocus.Remove(claim.owner);
            if (currentVoice?.clip.bytes > limit)
            {
                audioFocus.Remove(currentVoice.owner);
                StopVoice(currentVoice); currentVoice = null;
            }
            if (outgoingVoice?.clip.bytes > limit) { StopVoice(outgoingVoice); outgoingVoice = null; }
            if (loadingClip != null && loadingClip.bytes > limit) FailFocusedAudio(AudioLimits.TooLarge(plugin));
        }

        void RecordAudio(string message)
        {
            if (audioDiagnostics.Count >= 32) audioDiagnostics.Dequeue();
            audioDiagnostics.Enqueue(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " · " + message);
        }

        /// <summary>
        /// Checks in order: the current voice, the pending load, a failed cache entry, a claim that
        /// is queued but not winning, and finally the plain cache state.
        /// </summary>
        internal static string StatusFor(global::VariantWeaver.Core.AudioTrack track)
        {
            if (!instance || track == null) return "Not loaded";
            if (instance.currentVoice != null && SameClip(instance.currentVoice.track, track))
                return (Time.unscaledTime < instance.currentVoice.starts ? "Scheduled" : "Playing") + " · " + instance.currentVoice.owner;
            if (instance.loadingFocus != null && SameClip(instance.loadingFocus.track, track))
                return "Loading · " + (instance.loadingClip?.state ?? "Queued");
            SceneAudioCache.Entry entry = instance.cache?.Peek(track);
            if (entry?.failed == true) return "Failed · " + entry.DisplayError;
            if (instance.audioFocus.Entries.Any(x => SameClip(x.track, track))) return "Ready / queued behind higher-priority music";
            return entry?.ready == true ? "Ready · cached" : entry?.state ?? "Not loaded";
        }

        internal static string DiagnosticsText
        {
            get => instance && instance.audioDiagnostics.Count > 0 ?
                string.Join("\n", instance.audioDiagnostics.Reverse()) :
                "No startup samples yet. Compare one cold play with a repeat play of the same track.";
        }

        internal static string FocusDescription
        {
            get => instance ? string.Join("\n", instance.audioFocus.Entries.OrderByDescending(x => x.priority)
                .Select(x => x.track.name + " · priority " + x.priority + " · " + x.owner)) : "No scripted music";
        }

        internal static void ClearDiagnostics() { if (instance) instance.audioDiagnostics.Clear(); }

        /// <summary>
        /// Safe to call repeatedly. It adds the component only once, rebinds the plugin, and
        /// recreates the cache that Reset or OnDisable disposed. It also restores audio sources
        /// that were destroyed.
        /// </summary>
        static SceneClient Ensure(Plugin plugin)
        {
            if (!instance) instance = plugin.gameObject.AddComponent<SceneClient>();
            instance.plugin = plugin;
            if (instance.cache == null) instance.cache = new SceneAudioCache(plugin, instance);
            instance.EnsureAudioSources();
            return instance;
        }

        internal static bool CameraActive => instance && instance.cameraCue != null;

        /// <summary>
        /// A track with no mediaId is an internet URL and is allowed by AllowRemoteAudio; a track
        /// with a mediaId is server-shared media and is allowed by AllowServerAudio.
        /// </summary>
        internal static bool CanHear(Plugin plugin, global::VariantWeaver.Core.AudioTrack track)
        {
            return plugin != null && track != null && (string.IsNullOrEmpty(track.mediaId)
                ? plugin.AllowRemoteAudio.Value : plugin.AllowServerAudio.Value);
        }

        /// <summary>
        /// Only the first three tracks are considered. Those the player cannot hear are skipped
        /// rather than replaced, and a failure on one track is logged without stopping the rest.
        /// </summary>
        internal static void Preload(Plugin plugin, IEnumerable<global::VariantWeaver.Core.AudioTrack> tracks)
        {
            if (!Player.m_localPlayer || tracks == null) return;
            SceneClient client = Ensure(plugin);
            foreach (global::VariantWeaver.Core.AudioTrack track in tracks.Take(3).Where(x => CanHear(plugin, x)))
            {
                try { client.cache.Get(track, false); }
                catch (Exception e) { plugin.LogWarning("Audio preloading: " + e.GetBaseException().Message); }
            }
        }

        internal static void ClearAudioCache(Plugin plugin)
        {
            if (instance)
            {
                instance.StopAllAudio("Audio cache cleared.");
                instance.cache?.Clear();
            }
            plugin.Status = "Decoded audio cache cleared. Shared media files remain in the disk cache; URL tracks reload next time.";
        }

        /// <summary>
        /// Returns false for any other operation so the caller can route it elsewhere. Returns true
        /// once the packet is handled, even when handling fails, because failures go back as
        /// effectResult replies.
        /// </summary>
        internal static bool Execute(Plugin plugin, Packet packet)
        {
            if (packet.a != "CameraCue" && packet.a != "StopCamera" && packet.a != "PlayUrlAudio" && packet.a != "StopUrlAudio" &&
                packet.a != "CancelGraphAudio" && packet.a != "CancelGraphCamera" && packet.a != "SetSkillLevel" && packet.a != "IsSkillRange")
                return false;
            Ensure(plugin).Receive(packet);
            return true;
        }

        /// <summary>
        /// Accepts only absolute http or https URLs up to 2048 characters, with no user info and
        /// the default port, and with an .mp3, .ogg or .wav path; the type is set from that
        /// extension. Hosts named localhost or ending in .local are refused.
        /// </summary>
        internal static bool AudioUrl(string text, out AudioType type)
        {
            type = AudioType.UNKNOWN;
            Uri uri;
            if (text == null || text.Length > 2048 || !Uri.TryCreate(text, UriKind.Absolute, out uri) ||
                (uri.Scheme != "http" && uri.Scheme != "https") || uri.UserInfo != "" || !uri.IsDefaultPort || uri.Host == "localhost" ||
                uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return false;
            IPAddress address;
            // IP literals must be IPv4, because 4 octets are required. Loopback, 0.x, 10.x, 127.x,
            // 224.x and above, 169.254.x, 172.16 to 172.31 and 192.168.x are all refused.
            if (IPAddress.TryParse(uri.Host, out address))
            {
                byte[] octets = address.GetAddressBytes();
                if (IPAddress.IsLoopback(address) || octets.Length != 4 || octets[0] == 0 || octets[0] == 10 || octets[0] == 127 || octets[0] >= 224 ||
                    (octets[0] == 169 && octets[1] == 254) || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31) ||
                    (octets[0] == 192 && octets[1] == 168)) return false;
            }
            switch (Path.GetExtension(uri.AbsolutePath).ToLowerInvariant())
            {
                case ".mp3": type = AudioType.MPEG; break;
                case ".ogg": type = AudioType.OGGVORBIS; break;
                case ".wav": type = AudioType.WAV; break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// A camera cancel is handled before everything else. Otherwise the byte limit is checked
        /// first, then an audio cancel. A repeated tokened packet gets its stored result again, and
        /// a packet already in progress is dropped silently. Any exception becomes the status and a
        /// failed reply.
        /// </summary>
        void Receive(Packet packet)
        {
            if (packet.a == "CancelGraphCamera")
            {
                if (cameraPacket != null && !string.IsNullOrEmpty(packet.token) &&
                    packet.id == cameraPacket.id && packet.token == cameraPacket.token) FinishCamera(false);
                return;
            }
            CheckAudioLimit();
            if (packet.a == "CancelGraphAudio") { CancelGraphAudio(packet); return; }
            string key = packet.id + ":" + packet.token;
            bool completed;
            if (!string.IsNullOrEmpty(packet.token) && receipts.TryGetValue(key, out completed)) { Reply(packet, completed); return; }
            if ((cameraPacket?.id == packet.id && cameraPacket.token == packet.token) ||
                HasPendingAudioReceipt(packet)) return;
            try
            {
                if (packet.a == "CameraCue") { StartCamera(packet); return; }
                if (packet.a == "PlayUrlAudio" || packet.a == "StopUrlAudio") { ReceiveAudio(packet); return; }
                if (packet.a == "StopCamera") { FinishCamera(false); Reply(packet); return; }
                Reply(packet, SkillEffect(packet));
            }
            catch (Exception error) { plugin.Status = error.GetBaseException().Message; Reply(packet, false, plugin.Status); }
        }

        /// <summary>
        /// node.reference names the skill, and node.number is the level, from 0 to 100. For
        /// IsSkillRange, node.timerSeconds is the upper bound and the check is inclusive. Otherwise
        /// the skill is raised by the target minus the base level: a base of 30 with a target of 45
        /// passes 15, and a target below the base passes a negative value.
        /// </summary>
        bool SkillEffect(Packet packet)
        {
            Player player = Player.m_localPlayer;
            global::VariantWeaver.Core.Node node = Transport.Parse<global::VariantWeaver.Core.Node>(packet.json);
            Skills.SkillType type;
            if (!player || node == null || !Enum.TryParse(node.reference, out type) ||
                type == Skills.SkillType.None || type == Skills.SkillType.All ||
                !Enum.IsDefined(typeof(Skills.SkillType), type) || double.IsNaN(node.number) ||
                double.IsInfinity(node.number) || node.number < 0 || node.number > 100)
                throw new InvalidOperationException("Choose a Valheim skill and a level from 0 to 100.");
            float before = BaseSkillLevel(player, type);
            if (packet.a == "IsSkillRange")
            {
                if (node.timerSeconds < node.number || node.timerSeconds > 100 ||
                    double.IsNaN(node.timerSeconds) || double.IsInfinity(node.timerSeconds))
                    throw new InvalidOperationException("The maximum skill level must be between the minimum and 100.");
                return before >= node.number && before <= node.timerSeconds;
            }
            float difference = (float)node.number - before;
            player.GetSkills().CheatRaiseSkill(type.ToString(), difference, false);
            return true;
        }

        /// <summary>
        /// Returns 0 when the player has no entry for the skill.
        /// </summary>
        static float BaseSkillLevel(Player player, Skills.SkillType type)
        {
            var skill = player.GetSkills().GetSkillList().FirstOrDefault(x => x.m_info != null && x.m_info.m_skill == type);
            return skill?.m_level ?? 0f;
        }

        /// <summary>
        /// Refuses when camera cues are off, the player is missing or dead, another shot is
        /// running, or another camera mode is active. Packet text carries up to 64 audio tracks,
        /// and each is validated before any camera state is taken.
        /// </summary>
        void StartCamera(Packet packet)
        {
            if (!plugin.AllowCameraCues.Value || !Player.m_localPlayer || Player.m_localPlayer.IsDead() ||
                (GameCamera.instance && GameCamera.InFreeFly()) || cameraPacket != null ||
                SceneCameraPlacement.Active || plugin.UI.WorldSelectionActive ||
                AdminSpectateClient.Active || AdminSpectateClient.Pending)
                throw new InvalidOperationException("Your camera is not ready for a scripted shot.");
            global::VariantWeaver.Core.CameraCue cue = Transport.Parse<global::VariantWeaver.Core.CameraCue>(packet.json);
            Server.ValidateCamera(cue);
            global::VariantWeaver.Core.AudioTrack[] tracks = string.IsNullOrEmpty(packet.text) ? Array.Empty<global::VariantWeaver.Core.AudioTrack>() :
                Transport.Parse<global::VariantWeaver.Core.AudioTrack[]>(packet.text);
            if (tracks == null || tracks.Length > 64) throw new InvalidOperationException("Invalid camera audio cues.");
            foreach (global::VariantWeaver.Core.AudioTrack track in tracks) Server.ValidateAudio(track);
            try
            {
                // The session is captured before the readiness check, so both the waiting path and
                // the catch, which calls FinishCamera, operate on the stored state.
                cameraPacket = packet; cameraPlayer = Player.m_localPlayer; cameraTransport = plugin.Net;
                cameraNet = ZNet.instance; cameraScene = ZNetScene.instance;
                // A manual start runs immediately so its raised camera stays visible. A progression
                // shot waits until the player is ready before taking ownership.
                if (!string.IsNullOrEmpty(packet.token) && packet.b != "preview" && !CameraReady())
                {
                    waitingCameraCue = cue; waitingCameraTracks = tracks;
                    cameraReadyDeadline = Time.unscaledTimeAsDouble + 60;
                    return;
                }
                BeginCamera(cue, tracks);
            }
            catch { FinishCamera(false); throw; }
        }

        bool CameraSessionMatches()
        {
            return plugin && cameraPlayer && Player.m_localPlayer == cameraPlayer &&
                ReferenceEquals(plugin.Net, cameraTransport) && cameraNet && ZNet.instance == cameraNet &&
                cameraScene && ZNetScene.instance == cameraScene;
        }

        /// <summary>
        /// Ready means the captured session is still live, the player is not dead, in the intro or
        /// teleporting, and the game camera is active.
        /// </summary>
        bool CameraReady()
        {
            return CameraSessionMatches() && !cameraPlayer.IsDead() && !cameraPlayer.InIntro() &&
                !cameraPlayer.IsTeleporting() && GameCamera.instance && GameCamera.instance.isActiveAndEnabled;
        }

        /// <summary>
        /// Every camera point must be within 500 m of the player when the shot actually begins.
        /// Fields for a waiting shot are cleared, and the tracks are indexed by id for the timeline
        /// audio cues.
        /// </summary>
        void BeginCamera(global::VariantWeaver.Core.CameraCue cue, global::VariantWeaver.Core.AudioTrack[] tracks)
        {
            if (!CameraReady() || GameCamera.InFreeFly()) throw new InvalidOperationException("Your camera is not ready for a scripted shot.");
            // Camera points are local-player positions; validating at the actual start prevents a
            // shot from loading a distant area.
            foreach (global::VariantWeaver.Core.CameraPoint point in cue.points)
                if (Vector3.Distance(cameraPlayer.transform.position, Plugin.Unity(point.position)) > 500)
                    throw new InvalidOperationException("The camera shot is outside your loaded area. Move within 500 metres of every camera.");
            Packet packet = cameraPacket;
            waitingCameraCue = null; waitingCameraTracks = null; cameraReadyDeadline = 0;
            cameraTracks.Clear();
            foreach (global::VariantWeaver.Core.AudioTrack track in tracks) cameraTracks[track.id] = track;
            // Only a preview packet with the flag set starts paused. A paused shot neither fires
            // cues nor finishes on its own.
            cameraRig = new SceneCameraRig(); cameraCue = cue; cameraPaused = packet.flag && packet.b == "preview";
            // The start offset is clamped to the range from 0 to the timeline duration, and a
            // non-finite value counts as 0. Example: a 20 s timeline with a value of 35 starts at
            // 20.
            cameraOffset = (float)Math.Max(0, Math.Min(global::VariantWeaver.Core.CameraTimeline.Duration(cue), double.IsFinite(packet.value) ? packet.value : 0));
            cameraStarted = Time.unscaledTime;
            // The shot's music owner is "scene:" plus the packet id, or the cue id when the packet
            // id is empty. FinishCamera removes exactly this owner.
            cameraAudioOwner = "scene:" + (packet.id == "" ? cue.id : packet.id);
            cameraAudioParent = packet.b ?? "";
            firedCues.Clear(); subtitle = null;
            // Cues strictly before the offset are marked as fired so that seeking skips them. A
            // cue exactly at the offset is left unfired and fires on the first update.
            foreach (global::VariantWeaver.Core.SceneTimelineCue previous in cue.cues.Where(x => x.at < cameraOffset)) firedCues.Add(previous.id);
            // A dialogue spans several seconds. Restore the one that was active, then let future cues fire.
            global::VariantWeaver.Core.SceneTimelineCue activeText = cue.cues.Where(x => x.kind == "Dialogue" && x.at < cameraOffset)
                .OrderBy(x => x.at).LastOrDefault();
            if (activeText != null && cameraOffset < activeText.at + activeText.seconds) PlayTimelineCue(activeText);
            if (!cameraPaused)
            {
                Preload(plugin, tracks);
                // Resume the latest timeline music that precedes the start offset, unless it was stopped.
                global::VariantWeaver.Core.SceneTimelineCue activeAudio = cue.cues
                    .Where(x => x.at < cameraOffset && (x.kind == "Audio" || x.kind == "StopAudio"))
                    .OrderBy(x => x.at).LastOrDefault();
                if (activeAudio?.kind == "Audio") PlayTimelineCue(activeAudio);
            }
            ApplyCamera(global::VariantWeaver.Core.CameraTimeline.Sample(cue, cameraOffset));
        }

        /// <summary>
        /// Camera and audio run in separate try blocks. A camera error ends only the shot, and an
        /// audio error stops only audio, each time showing the message as status.
        /// </summary>
        void LateUpdate()
        {
            CheckAudioLimit();
            try { UpdateCamera(); }
            catch (Exception error) { plugin.Status = "Camera shot: " + error.GetBaseException().Message; FinishCamera(false); }
            try { UpdateAudio(); cache?.Tick(); }
            catch (Exception error) { plugin.Status = "Scene audio: " + error.GetBaseException().Message; StopAllAudio(plugin.Status); }
        }

        /// <summary>
        /// A waiting shot either begins once the player is ready or is abandoned on timeout or when
        /// another camera mode appears. A running shot ends on teleport, intro, free fly or a rig
        /// that is not ready, and it always ends on Escape.
        /// </summary>
        void UpdateCamera()
        {
            if (cameraPacket == null) return;
            if (!CameraSessionMatches() || cameraPlayer.IsDead() || !plugin.AllowCameraCues.Value || Input.GetKeyDown(KeyCode.Escape))
            { FinishCamera(false); return; }
            if (waitingCameraCue != null)
            {
                if (Time.unscaledTimeAsDouble >= cameraReadyDeadline)
                { plugin.Status = "Camera shot skipped because your player was still loading."; FinishCamera(false); return; }
                // Give up on a waiting shot when another camera mode is active.
                if (SceneCameraPlacement.Active || plugin.UI.WorldSelectionActive || AdminSpectateClient.Active ||
                    AdminSpectateClient.Pending || (GameCamera.instance && GameCamera.InFreeFly()))
                { FinishCamera(false); return; }
                if (CameraReady()) BeginCamera(waitingCameraCue, waitingCameraTracks);
                return;
            }
            if (cameraCue == null) return;
            if (cameraPlayer.IsTeleporting() || cameraPlayer.InIntro() || cameraRig == null || !cameraRig.Ready || GameCamera.InFreeFly())
            { FinishCamera(false); return; }
            float elapsed = cameraOffset + (cameraPaused ? 0 : Time.unscaledTime - cameraStarted);
            ApplyCamera(global::VariantWeaver.Core.CameraTimeline.Sample(cameraCue, elapsed));
            // ApplyCamera may have ended the shot through the 500 m check, which clears cameraCue.
            if (cameraCue == null) return;
            if (!cameraPaused)
            {
                // Due cues fire in time order, each id at most once, so a slow frame still plays
                // every skipped cue.
                foreach (global::VariantWeaver.Core.SceneTimelineCue due in cameraCue.cues.Where(x => x.at <= elapsed && !firedCues.Contains(x.id)).OrderBy(x => x.at))
                { firedCues.Add(due.id); PlayTimelineCue(due); }
                // Only an unpaused shot can finish with success; a paused preview lasts until it
                // is stopped, cancelled or escaped.
                if (elapsed >= global::VariantWeaver.Core.CameraTimeline.Duration(cameraCue)) FinishCamera(true);
            }
        }

        /// <summary>
        /// Blends between the sample's two points: the position and field of view are interpolated
        /// linearly, and the rotation spherically. A blended position more than 500 m from the
        /// player ends the shot.
        /// </summary>
        void ApplyCamera(global::VariantWeaver.Core.CameraSample sample)
        {
            global::VariantWeaver.Core.CameraPoint from = cameraCue.points[sample.from], to = cameraCue.points[sample.to];
            Vector3 position = Vector3.Lerp(Plugin.Unity(from.position), Plugin.Unity(to.position), sample.blend);
            if (Vector3.Distance(Player.m_localPlayer.transform.position, position) > 500) { FinishCamera(false); return; }
            cameraRig.Apply(position, Quaternion.Slerp(Quaternion.Euler(Plugin.Unity(from.rotation)), Quaternion.Euler(Plugin.Unity(to.rotation)), sample.blend), Mathf.Lerp(from.fov, to.fov, sample.blend));
        }

        /// <summary>
        /// A dialogue cue replaces the subtitle. A StopAudio cue removes the shot's music claim. An
        /// Audio cue claims its track under the shot's owner with priority 1000 and a fresh id.
        /// That packet has no token, so Reply never answers it, and any failure only sets the
        /// status.
        /// </summary>
        void PlayTimelineCue(global::VariantWeaver.Core.SceneTimelineCue cue)
        {
            if (cue.kind == "Dialogue")
            {
                subtitle = global::VariantWeaver.Core.SceneDialogueText.Parse(cue.text, 500, 2000);
                subtitleColor = cue.textColor; subtitleSpeed = cue.textSpeed;
                subtitleAt = cue.at; subtitleUntil = cue.at + cue.seconds;
                return;
            }
            if (cue.kind == "StopAudio") { RemoveAudioOwner(cameraAudioOwner); return; }
            global::VariantWeaver.Core.AudioTrack track;
            if (cue.kind != "Audio" || !cameraTracks.TryGetValue(cue.reference, out track) || !CanHear(plugin, track)) return;
            try
            {
                ReceiveAudio(new Packet { a = "PlayUrlAudio", b = cameraAudioOwner, number = 1000,
                    id = global::VariantWeaver.Core.Id.New(), text = cameraAudioParent, json = Transport.Json(track, false) });
            }
            catch (Exception error) { plugin.Status = "Timeline audio: " + error.GetBaseException().Message; }
        }

        /// <summary>
        /// Draws nothing unless a shot and a subtitle with characters are active, and stops once
        /// the timeline passes the dialogue's end. The visible text grows with the time since the
        /// dialogue cue and the cue's speed.
        /// </summary>
        void OnGUI()
        {
            if (cameraCue == null || subtitle == null || subtitle.CharacterCount == 0) return;
            float elapsed = cameraOffset + (cameraPaused ? 0 : Time.unscaledTime - cameraStarted);
            if (elapsed >= subtitleUntil) return;
            plugin.UI.DrawSceneDialogue(subtitle, subtitle.Visible(elapsed - subtitleAt, subtitleSpeed), subtitleColor);
        }

        /// <summary>
        /// Does nothing once everything is already cleared. Values are read before the state is
        /// cleared. Audio stops when the cue asks for it, the shot is a paused preview, or it
        /// failed. Nested finally blocks make sure audio, scene input and the reply still run if
        /// disposing the rig throws. The reply is sent only when the session still matches.
        /// </summary>
        void FinishCamera(bool success)
        {
            if (cameraPacket == null && cameraCue == null && cameraRig == null) return;
            Packet packet = cameraPacket;
            bool current = CameraSessionMatches();
            bool hadRig = cameraRig != null || cameraCue != null;
            bool stopAudio = (cameraCue?.stopAudioAtEnd ?? true) || cameraPaused || !success;
            string owner = cameraAudioOwner;
            cameraPacket = null; cameraCue = null; cameraAudioOwner = ""; cameraAudioParent = "";
            waitingCameraCue = null; waitingCameraTracks = null; cameraReadyDeadline = 0;
            cameraPlayer = null; cameraTransport = null;
            cameraNet = null; cameraScene = null;
            cameraTracks.Clear(); firedCues.Clear(); subtitle = null;
            try { cameraRig?.Dispose(); }
            finally
            {
                cameraRig = null;
                try
                {
                    // Only the active timeline audio stops, preserving the shared background music.
                    if (stopAudio && owner != "") RemoveAudioOwner(owner);
                }
                finally
                {
                    if (hadRig) plugin?.UI.EndSceneInput(false);
                    if (current) Reply(packet, success, success ? "" : "Camera shot ended.");
                }
            }
        }

        /// <summary>
        /// A packet without a token is never answered. At 1024 stored results, every result and
        /// every size-rejected receipt is forgotten. Results are stored under id:token before
        /// effectResult is sent with number set to -1.
        /// </summary>
        void Reply(Packet packet, bool success = true, string message = "")
        {
            if (packet == null || plugin == null || string.IsNullOrEmpty(packet.token)) return;
            if (receipts.Count >= 1024)
            {
                receipts.Clear();
                sizeRejectedReceipts.Clear();
            }
            receipts[packet.id + ":" + packet.token] = success;
            plugin.Net.Request(new Packet { op = "effectResult", id = packet.id, token = packet.token, flag = success, number = -1, text = message });
        }

        /// <summary>
        /// Ends any shot and all audio, disposes the cache, and forgets every receipt, diagnostic
        /// and bookmark; Ensure recreates the cache on the next packet.
        /// </summary>
        internal static void Reset()
        {
            if (!instance) return;
            instance.FinishCamera(false);
            instance.StopAllAudio("World closed.");
            instance.cache?.Dispose();
            instance.cache = null;
            instance.receipts.Clear();
            instance.sizeRejectedReceipts.Clear();
            instance.audioDiagnostics.Clear();
            instance.audioBookmarks.Clear();
        }

        internal static void AudioLimitChanged(Plugin plugin)
        {
            if (instance && instance.plugin == plugin) instance.CheckAudioLimit();
        }

        /// <summary>
        /// Runs only when the byte limit changes. Receipts for requests refused as too large are
        /// forgotten so that those requests can be tried again. Claims, voices and any load that
        /// are now over the limit are then rejected, and the cache checks its own entries.
        /// </summary>
        void CheckAudioLimit()
        {
            if (plugin == null) return;
            int limit = AudioLimits.FileBytes(plugin);
            if (limit == previousAudioLimit) return;
            previousAudioLimit = limit;
            foreach (string receipt in sizeRejectedReceipts) receipts.Remove(receipt);
            sizeRejectedReceipts.Clear();
            RejectOversizedAudio(limit);
            cache?.CheckLimit();
        }

        /// <summary>
        /// Mirrors Reset for audio and camera, but keeps the receipts and bookmarks already stored.
        /// </summary>
        void OnDisable()
        {
            FinishCamera(false);
            StopAllAudio("Scene player disabled.");
            cache?.Dispose();
            cache = null;
        }
        /// <summary>
        /// Maps id:token to the result already sent. Receive replays a stored result instead of
        /// running a packet again.
        /// </summary>
        readonly Dictionary<string, bool> receipts = new Dictionary<string, bool>();
        /// <summary>
        /// id:token keys of requests refused because the file was too large; CheckAudioLimit
        /// removes these from receipts when the limit changes.
        /// </summary>
        readonly HashSet<string> sizeRejectedReceipts = new HashSet<string>();
        /// <summary>
        /// The owner is empty when no shot is running. The parent is the shot packet's b, forwarded
        /// as the text of each timeline audio claim.
        /// </summary>
        string cameraAudioOwner = "", cameraAudioParent = "";
        readonly HashSet<string> firedCues = new HashSet<string>();
        readonly Dictionary<string, global::VariantWeaver.Core.AudioTrack> cameraTracks = new Dictionary<string, global::VariantWeaver.Core.AudioTrack>();
        /// <summary>
        /// The subtitle color used until a dialogue cue sets its own.
        /// </summary>
        string subtitleColor = "#F2DDB2";
        string lastAudioFailure = "";
    }

}
