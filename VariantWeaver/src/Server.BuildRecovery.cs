/*
 * Lets server admins find, back up, remove and later restore player-built structures around a
 * point. A scan request opens a per-peer BuildScan, and PumpBuildRecovery advances one scan per
 * call in small time-bounded batches, taking peers in turn and replying with progress and a heat
 * map of cells. Confirming a complete, untruncated preview turns it into the single shared
 * buildOperation, which is prepared into a restore point and then removes pieces in batches while
 * appending fsynced receipts to a .removed journal. A restore reads and checks that archive and
 * journal on a worker task, recreates only pieces the journal marks removed, and then rewrites the
 * archive with updated counts. Summaries of saved archives are loaded in the background and pushed
 * to admins who have opened the view.
 */
using BepInEx;
using HarmonyLib;

using VariantWeaver.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace VariantWeaver
{
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass
    {
        /// <summary>
        /// Throws unless the peer passes Owner and build cleanup is enabled; the exception message
        /// is the only explanation the caller gets.
        /// </summary>
        void DemandBuildRecovery(long peer)
        {
            if (!Owner(peer)) throw new InvalidOperationException("Only server admins can recover player builds.");
            if (!p.BuildCleanupEnabled.Value) throw new InvalidOperationException("Build recovery is disabled by the server.");
        }

        /// <summary>
        /// True only for a valid, persistent ZDO whose prefab has a Piece component and no
        /// Character component. The answer is cached per prefab hash in buildPrefabs. A prefab that
        /// ZNetScene cannot supply, or any prefab looked up while ZNetScene.instance is null,
        /// returns false without being cached, so it is checked again on a later call.
        /// </summary>
        bool IsPlayerBuild(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid() || !zdo.Persistent) return false;
            int prefab = zdo.GetPrefab();
            if (!buildPrefabs.TryGetValue(prefab, out bool playerPiece))
            {
                var source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (!source) return false;
                playerPiece = source && source.GetComponent<Piece>() && !source.GetComponent<Character>();
                buildPrefabs[prefab] = playerPiece;
            }
            return playerPiece;
        }

        /// <summary>
        /// Opens or replaces the caller's scan. At most four scans may exist, but a peer that
        /// already has one may replace it at the cap. request.flag selects every player; otherwise
        /// the account from request.id must map to at least one recorded character. The centre must
        /// be finite, and the radius must be finite and within 0 to 5000 inclusive. Each scan gets
        /// a fresh token that StartBuildRemoval later requires, and it expires 900 seconds after
        /// Now.
        /// </summary>
        void StartBuildScan(long peer, Packet request)
        {
            if (buildOperation != null) throw new InvalidOperationException("A build recovery is still finishing.");
            if (buildScans.Count >= 4 && !buildScans.ContainsKey(peer)) throw new InvalidOperationException("Too many build scans are open. Wait for a scan to finish.");
            string account = PlayerProfiles.ResolveAccount(request.id, World.identities);
            var creators = BuildRecoveryRules.Characters(World.identities, account);
            bool everyone = request.flag;
            if (!everyone && creators.Count == 0) throw new InvalidOperationException("No verified character ownership was recorded for this player.");
            var center = request.position; float radius = (float)request.value;
            if (!CostumeRules.Finite(center.x) || !CostumeRules.Finite(center.y) || !CostumeRules.Finite(center.z) || !CostumeRules.Finite(radius) || radius < 0 || radius > 5000f)
                throw new InvalidOperationException("Choose a build scan radius from 0 to 5000 metres.");
            buildScans[peer] = new BuildScan
            {
                peer = peer, actor = Identity(peer), token = Id.New(), account = account,
                world = ZNet.instance.GetWorldUID().ToString(),
                name = everyone ? "All players" : World.identities.First(value => creators.Contains(value.character)).name,
                allPlayers = everyone, creators = creators, center = center, radius = radius, expires = Now + 900,
                objects = NewBuildObjectCursor()
            };
            ReplyBuildRecovery(peer);
        }

        /// <summary>
        /// Returns the SHA-256 of a ZPackage holding x, y, z and then the serialized data, as 64
        /// lowercase hex characters. Because the position is included, identical data at a moved
        /// position gives a different hash.
        /// </summary>
        static string BuildHash(byte[] data, Vec position)
        {
            using var hash = System.Security.Cryptography.SHA256.Create();
            var package = new ZPackage();
            package.Write(position.x); package.Write(position.y); package.Write(position.z); package.Write(data);
            return string.Concat(hash.ComputeHash(package.GetArray()).Select(value => value.ToString("x2")));
        }

        /// <summary>
        /// Serializes the ZDO and rejects anything over 1048576 bytes (1 MiB). The record stores
        /// both parts of the ZDO id, the prefab, the creator (0 when unset), the position and the
        /// hash used for later comparisons.
        /// </summary>
        static SavedBuildPiece CaptureBuild(ZDO zdo)
        {
            var package = new ZPackage(); zdo.Serialize(package);
            var data = package.GetArray();
            if (data.Length > 1048576) throw new InvalidOperationException("A build piece is too large to back up safely.");
            var position = Plugin.Data(zdo.GetPosition());
            return new SavedBuildPiece { user = zdo.m_uid.UserID, id = zdo.m_uid.ID, prefab = zdo.GetPrefab(), creator = zdo.GetLong(ZDOVars.s_creator, 0), position = position, data = data, hash = BuildHash(data, position) };
        }

        /// <summary>
        /// Runs every call: the support helper, then summary collection, then the shared operation.
        /// Scans are not advanced here; PumpBuildRecovery handles them.
        /// </summary>
        void TickBuildRecovery()
        {
            BuildRecoverySupport.Tick();
            TickBuildSummaries();
            if (buildOperation != null) { TickBuildOperation(); return; }
        }

        /// <summary>
        /// Does frame-bounded work on the main thread. While an operation exists, only two steps
        /// run here: preview preparation and a restore's presence scan. Every other stage waits for
        /// a task or is handled by TickBuildOperation.
        /// </summary>
        internal void PumpBuildRecovery()
        {
            if (ZDOMan.instance == null || !ZNet.instance || !ZNetScene.instance) return;
            if (buildOperation != null)
            {
                var busy = buildOperation; if (busy.finishing || busy.write != null || busy.read != null) return;
                // Returns when there is no preview and the operation is a removal, or is a restore
                // that has no presence scan or has already finished it.
                if (busy.preview == null && (!busy.restore || busy.presence == null || busy.presence.complete)) return;
                var clock = System.Diagnostics.Stopwatch.StartNew();
                if (busy.preview != null) { PrepareBuildRemoval(busy, clock); return; }
                if (busy.restore && busy.presence != null)
                    try { TickBuildRestorePresence(busy, clock); }
                    catch (Exception ex) { p.LogWarning("Build restore scan stopped: " + ex.GetBaseException().Message); FinishBuildOperation("The native build index could not be read safely. Its restore point was kept."); }
                return;
            }
            if (buildScans.Count == 0) return;
            // mayChoose starts true only when no scan has been served yet. Example with peers A,
            // B, C in dictionary order and B served last: a pending A becomes the fallback, B
            // turns mayChoose on, and a pending C is chosen. If C is complete and unexpired, A is
            // used.
            BuildScan scan = null, fallback = null; bool mayChoose = lastBuildScanPeer == long.MinValue;
            // Stable peer order gives multiple scans a round-robin between responsive cursors,
            // while bounded batches and the one-scan outer state machine keep one frame's cost fixed.
            foreach (var candidate in buildScans.Values)
            {
                // The last-served scan only becomes the fallback when no earlier pending scan was
                // found, so it runs again only when nothing else needs work.
                if (candidate.peer == lastBuildScanPeer) { mayChoose = true; if ((!candidate.complete || candidate.expires < Now) && fallback == null) fallback = candidate; continue; }
                // Expired scans are not skipped, so they can be chosen and then dropped by the
                // check below.
                if (candidate.complete && candidate.expires >= Now) continue;
                if (fallback == null) fallback = candidate;
                if (mayChoose) { scan = candidate; break; }
            }
            if (scan == null) scan = fallback;
            if (scan == null && buildScans.TryGetValue(lastBuildScanPeer, out var current) && !current.complete) scan = current;
            if (scan == null) return;
            lastBuildScanPeer = scan.peer;
            // Drops the scan without a reply when it has expired, the peer's identity changed, the
            // peer is no longer Owner, the feature was turned off, or the world changed.
            if (scan.expires < Now || scan.actor != Identity(scan.peer) || !Owner(scan.peer) || !p.BuildCleanupEnabled.Value || scan.world != ZNet.instance.GetWorldUID().ToString()) { buildScans.Remove(scan.peer); return; }
            // A failed batch discards the whole scan and sends a status packet with flag set and a
            // denial text built from the base exception.
            try { TickBuildScan(scan, System.Diagnostics.Stopwatch.StartNew()); }
            catch (Exception ex)
            {
                buildScans.Remove(scan.peer); p.LogWarning("Build scan stopped: " + ex.GetBaseException().Message);
                p.Net.Reply(scan.peer, new Packet { op = "buildRecoveryStatus", flag = true, text = ActionMessages.Denial(ex.GetBaseException().Message, "build scan") });
            }
        }

        /// <summary>
        /// Examines up to BuildScanBudget objects per call and stops once 2 ms have passed. The
        /// clock is checked before each TryNext, so the last object can run past that. Pieces with
        /// creator 0 are counted once each in unknown but never listed. Other creators are kept
        /// only when the scan covers all players or the creator is in creators.
        /// </summary>
        void TickBuildScan(BuildScan scan, System.Diagnostics.Stopwatch clock)
        {
            scan.objects.BeginBatch();
            int examined = 0;
            ZDO zdo = null;
            while (examined < p.BuildScanBudget.Value && clock.Elapsed.TotalMilliseconds < 2 && scan.objects.TryNext(out zdo))
            {
                examined++;
                if (!IsPlayerBuild(zdo) || !BuildRecoveryRules.InArea(Plugin.Data(zdo.GetPosition()), scan.center, scan.radius)) continue;
                long creator = zdo.GetLong(ZDOVars.s_creator, 0);
                if (creator == 0) { if (scan.seen.Add(zdo.m_uid)) scan.unknown++; continue; }
                if (!scan.allPlayers && !scan.creators.Contains(creator)) continue;
                if (!scan.seen.Add(zdo.m_uid)) continue;
                // The limit is checked after seen.Add, so the piece that hits it is marked seen
                // but not listed. The scan ends truncated, and StartBuildRemoval refuses truncated
                // previews.
                if (scan.pieces.Count >= p.BuildPieceLimit.Value) { scan.truncated = scan.complete = true; break; }
                var piece = new BuildPreviewPiece { id = zdo.m_uid, prefab = zdo.GetPrefab(), creator = creator, position = Plugin.Data(zdo.GetPosition()), revision = zdo.DataRevision, ownerRevision = zdo.OwnerRevision };
                scan.pieces.Add(piece);
                var key = BuildRecoveryRules.CellKey(piece.position, p.BuildCellSize.Value);
                // Each heat cell takes the position of the first piece that fell into its CellKey,
                // using a cell size of BuildCellSize.
                if (!scan.cells.TryGetValue(key, out var cell)) scan.cells[key] = cell = new BuildHeatCell { position = piece.position };
                cell.count++;
            }
            if (scan.objects.Complete) scan.complete = true;
            // Completion shortens the lifetime to 300 seconds from now. Once it is complete,
            // PumpBuildRecovery skips the scan until it expires.
            if (scan.complete) scan.expires = Now + 300;
            // Progress replies are limited to one per second of Now, but completion always
            // replies.
            if (scan.complete || scan.nextReply <= Now) { scan.nextReply = Now + 1; ReplyBuildRecovery(scan.peer); }
        }

        /// <summary>
        /// Stores one directory per world UID beside path and creates it on every call.
        /// </summary>
        string BuildRecoveryDirectory()
        {
            string world = ZNet.instance.GetWorldUID().ToString();
            string directory = Path.Combine(Path.GetDirectoryName(path), "build-recovery-" + world);
            Directory.CreateDirectory(directory); return directory;
        }
        string BuildArchivePath(string id)
        {
            // Accepts only a 32-hex-digit "N" GUID, so the id contains no path separators or dots
            // before ".json" is appended.
            if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidOperationException("Invalid build recovery record.");
            return Path.Combine(BuildRecoveryDirectory(), id + ".json");
        }

        /// <summary>
        /// Fills the view from the peer's own scan if it has one, otherwise from the shared
        /// operation. Either way, the peer is added to buildSummaryViewers, so TickBuildSummaries
        /// sends it another view when a summary read finishes.
        /// </summary>
        void ReplyBuildRecovery(long peer, string message = "")
        {
            var view = new BuildRecoveryView { busy = buildOperation != null, message = message };
            if (buildScans.TryGetValue(peer, out var scan))
            {
                view.token = scan.token; view.player = scan.account; view.name = scan.name; view.center = scan.center; view.radius = scan.radius;
                view.allPlayers = scan.allPlayers; view.complete = scan.complete; view.truncated = scan.truncated;
                view.pieces = scan.pieces.Count; view.unknown = scan.unknown;
                view.checkedObjects = scan.objects.Checked; view.totalObjects = scan.objects.Total;
                view.phase = scan.complete ? "Preview complete" : "Scanning saved structures";
                // Sends only the 2048 cells with the most pieces, largest first.
                view.cells = scan.cells.Values.OrderByDescending(cell => cell.count).Take(2048).ToList();
            }
            else if (buildOperation != null)
            {
                var operation = buildOperation;
                view.player = operation.archive?.summary.player ?? ""; view.name = operation.archive?.summary.name ?? ""; view.pieces = operation.preview?.Count ?? operation.archive?.pieces.Count ?? 0;
                // While the preview is being prepared, progress is prepareIndex; after that it is
                // the batch index. Both are measured against the piece count.
                view.checkedObjects = operation.preview != null ? operation.prepareIndex : operation.index; view.totalObjects = view.pieces;
                view.phase = operation.preview != null ? "Preparing restore point" : operation.write != null ? "Saving restore point" : operation.restore ? "Restoring structures" : "Removing structures";
            }
            // No summary read has run for any world yet, so one is started. This reply carries the
            // current, possibly empty, list.
            if (buildSummaryWorld == "") RefreshBuildSummaries();
            buildSummaryViewers.Add(peer);
            view.recoveries = buildSummaries;
            p.Net.Reply(peer, new Packet { op = "buildRecoveryView", json = Transport.Json(view) });
        }

        /// <summary>
        /// Allows one background read at a time. It reads the 100 most recently written summary
        /// files, skips files over 8192 bytes, files that fail to parse and files whose id is not
        /// an "N" GUID, then sorts by created, newest first. The world UID is taken at the start so
        /// that TickBuildSummaries can discard a result from an earlier world.
        /// </summary>
        void RefreshBuildSummaries()
        {
            if (buildSummaryRead != null) return;
            buildSummaryWorld = ZNet.instance.GetWorldUID().ToString();
            string directory = BuildRecoveryDirectory();
            buildSummaryRead = Task.Run(() =>
            {
                var values = new List<BuildRecoverySummary>();
                foreach (var file in Directory.EnumerateFiles(directory, "*.summary.json").Select(file => new FileInfo(file)).OrderByDescending(file => file.LastWriteTimeUtc).Take(100))
                {
                    try
                    {
                        if (file.Length > 8192) continue;
                        var value = Transport.Parse<BuildRecoverySummary>(File.ReadAllText(file.FullName));
                        if (value != null && Guid.TryParseExact(value.id, "N", out _)) values.Add(value);
                    }
                    catch { }
                }
                return values.OrderByDescending(value => value.created).ToList();
            });
        }

        /// <summary>
        /// Collects a finished read on the main thread. A faulted read is logged and leaves the old
        /// list in place.
        /// </summary>
        void TickBuildSummaries()
        {
            if (buildSummaryRead == null || !buildSummaryRead.IsCompleted) return;
            if (!buildSummaryRead.IsFaulted && buildSummaryWorld == ZNet.instance.GetWorldUID().ToString()) buildSummaries = buildSummaryRead.Result;
            else if (buildSummaryRead.IsFaulted) p.LogWarning("Build recovery records could not be refreshed.");
            buildSummaryRead = null;
            // Iterates a copy because the loop removes viewers that are no longer Owner. Each
            // viewer that is still an admin gets a fresh view. That reply does not start another
            // read because buildSummaryWorld is now set.
            foreach (var peer in buildSummaryViewers.ToArray()) if (Owner(peer)) ReplyBuildRecovery(peer); else buildSummaryViewers.Remove(peer);
        }

        /// <summary>
        /// Serializes the whole archive and enforces maximumBytes before anything touches disk.
        /// </summary>
        static void WriteBuildArchive(string file, BuildRecoveryArchive archive, int maximumBytes)
        {
            var json = Transport.Json(archive, false); var data = Encoding.UTF8.GetBytes(json);
            // If a configured limit would be exceeded, no partial restore point is left behind.
            if (data.Length > maximumBytes) throw new InvalidOperationException("This build backup exceeds the server's recovery size limit.");
            string temporary = file + ".partial";
            // Writes to a .partial file and flushes it to disk before swapping it in, so the old
            // archive stays whole until File.Replace or File.Move succeeds.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
            if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
            // The summary is written after the archive with the same partial-then-swap pattern, as
            // id.summary.json next to it. A failure between the two swaps leaves a new archive
            // beside an older summary.
            string summary = file.Replace(".json", ".summary.json"); File.WriteAllText(summary + ".partial", Transport.Json(archive.summary, false));
            if (File.Exists(summary)) File.Replace(summary + ".partial", summary, null); else File.Move(summary + ".partial", summary);
        }

        /// <summary>
        /// Needs the peer's own scan to be complete, untruncated, unexpired, carrying the token
        /// from the request, and made by the same identity. The archive records the world UID and
        /// game version, and ReadBuildArchive demands both match on restore. The scan's piece list
        /// moves into the operation as its preview, and PumpBuildRecovery takes over from here.
        /// </summary>
        void StartBuildRemoval(long peer, Packet request)
        {
            if (buildOperation != null) throw new InvalidOperationException("A build recovery is still finishing.");
            if (!buildScans.TryGetValue(peer, out var scan) || !scan.complete || scan.truncated || scan.token != request.token || scan.actor != Identity(peer) || scan.expires < Now) throw new InvalidOperationException("Refresh the complete build preview before removing anything.");
            if (scan.pieces.Count == 0) throw new InvalidOperationException("No matching build pieces were found.");
            var archive = new BuildRecoveryArchive
            {
                world = ZNet.instance.GetWorldUID().ToString(), game = Version.GetVersionString(false),
                summary = new BuildRecoverySummary { id = Id.New(), player = scan.account, name = scan.name, pieces = scan.pieces.Count, created = Now, state = "Saved backup" }
            };
            buildOperation = new BuildOperation { peer = peer, actor = Identity(peer), archive = archive, world = archive.world, preview = scan.pieces };
            buildScans.Remove(peer);
            ReplyBuildRecovery(peer, "Checking the preview before saving its restore point.");
        }

        void StartBuildRestore(long peer, Packet request)
        {
            if (buildOperation != null) throw new InvalidOperationException("A build recovery is still finishing.");
            // The size check multiplies as long. For example, a limit of 4096 MiB gives 4294967296
            // bytes, which does not fit in an int.
            string file = BuildArchivePath(request.id); if (!File.Exists(file) || new FileInfo(file).Length > p.BuildBackupLimit.Value * 1048576L) throw new InvalidOperationException("The saved build recovery is unavailable or too large.");
            string world = ZNet.instance.GetWorldUID().ToString(), game = Version.GetVersionString(false);
            // Config and world values are read here and passed into the worker, so it uses the
            // values from the moment of the request.
            int pieceLimit = p.BuildPieceLimit.Value;
            buildOperation = new BuildOperation
            {
                peer = peer, actor = Identity(peer), restore = true, world = world,
                read = Task.Run(() => ReadBuildArchive(file, request.id, world, game, pieceLimit))
            };
            ReplyBuildRecovery(peer, "Reading the saved restore point.");
        }

        /// <summary>
        /// Runs on a worker task, and any throw faults it. TickBuildOperation then drops the
        /// operation without changing pieces. Every piece must have a finite position, a nonzero
        /// creator, data of at most 1 MiB and a hash that still matches its data and position. The
        /// journal is applied last so that removed flags reflect what actually happened.
        /// </summary>
        static BuildRecoveryArchive ReadBuildArchive(string file, string id, string world, string game, int pieceLimit)
        {
            var archive = Transport.Parse<BuildRecoveryArchive>(File.ReadAllText(file));
            if (archive == null || archive.schema != 1 || archive.summary?.id != id || archive.world != world || archive.game != game || archive.pieces == null || archive.pieces.Count > pieceLimit) throw new InvalidOperationException("This build backup belongs to another world or game version.");
            foreach (var piece in archive.pieces) if (piece == null || !piece.position.Finite || piece.creator == 0 || piece.data == null || piece.data.Length > 1048576 || BuildHash(piece.data, piece.position) != piece.hash) throw new InvalidOperationException("This build backup contains invalid piece data.");
            ReadBuildRemovalJournal(file, archive);
            return archive;
        }

        /// <summary>
        /// A piece counts as busy when s_inUse is nonzero. If it is loaded as a Container, it is
        /// also busy when that container is in use or has a pending grave integration. An unloaded
        /// piece is judged by s_inUse alone.
        /// </summary>
        bool BuildBusy(ZDO zdo)
        {
            var view = ZNetScene.instance.FindInstance(zdo); var container = view ? view.GetComponent<Container>() : null;
            return zdo.GetInt(ZDOVars.s_inUse, 0) != 0 || (container && (container.IsInUse() || GraveRecoveryIntegrations.Pending(container)));
        }

        void TickBuildOperation()
        {
            var operation = buildOperation;
            // A world change abandons the operation through ClearBuildRecovery instead of
            // finishing it.
            if (operation.world != ZNet.instance.GetWorldUID().ToString())
            {
                ClearBuildRecovery();
                return;
            }
            // The preview stage belongs to PumpBuildRecovery; this tick waits until it ends.
            if (operation.preview != null) return;
            if (operation.read != null)
            {
                if (!operation.read.IsCompleted) return;
                if (operation.read.IsFaulted) { buildOperation = null; ReplyBuildRecovery(operation.peer, "The build restore point could not be read. No pieces were changed."); return; }
                operation.archive = operation.read.Result; operation.read = null;
                // The archive arrives with journal-derived removed flags before BindBuildRestore
                // runs.
                BindBuildRestore(operation);
            }
            if (operation.write != null)
            {
                if (!operation.write.IsCompleted) return;
                // A failed write drops the operation without rewriting the archive. The message
                // still reports how many pieces changed.
                if (operation.write.IsFaulted) { buildOperation = null; ReplyBuildRecovery(operation.peer, "The restore record could not be saved. Changed " + operation.changed + "."); return; }
                operation.write = null;
                // A completed write that was not the final one lets the tick go on to piece work.
                if (operation.finishing) { CompleteBuildOperation(); return; }
            }
            // Lost authority: first wait for any journal write in flight. Then record pieces that
            // are marked but not yet destroyed as kept receipts. For example, pending {3, 7}
            // writes -4 and -8, and both count as skipped. Finishing happens on a later tick,
            // after that journal write.
            if (operation.actor != Identity(operation.peer) || !Owner(operation.peer) || !p.BuildCleanupEnabled.Value)
            {
                if (operation.journal != null && !operation.journal.IsCompleted) return;
                if (operation.pendingRemoval.Count > 0)
                {
                    operation.journal = AppendBuildRemovalJournal(operation, operation.pendingRemoval.Select(index => -(index + 1)).ToList());
                    operation.skipped += operation.pendingRemoval.Count;
                    operation.pendingRemoval.Clear();
                    return;
                }
                FinishBuildOperation("Build recovery stopped. Its saved restore point was kept.");
                return;
            }
            // A restore does nothing until its presence scan exists and reports complete.
            if (operation.restore && operation.presence?.complete != true) return;
            if (!operation.restore) { TickBuildRemoval(operation); return; }
            int done = 0;
            // Restores at most BuildBatchSize pieces per tick. A piece that throws is counted as
            // skipped, and the batch moves on.
            while (operation.index < operation.archive.pieces.Count && done++ < p.BuildBatchSize.Value)
            {
                int index = operation.index++; var piece = operation.archive.pieces[index];
                try { RestoreBuildPiece(operation, piece, index); }
                catch (Exception ex) { operation.skipped++; p.LogWarning("Build recovery kept a piece: " + ex.GetBaseException().Message); }
            }
            if (operation.index >= operation.archive.pieces.Count) FinishBuildOperation(operation.restore ? "Build restore finished." : "Build removal finished. The restore point was kept.");
        }

        /// <summary>
        /// Looks up the ZDO by the saved id. It can be removed only while it is still a player
        /// build with the same creator, is not busy, and its current capture hash equals
        /// expectedHash or, if none is given, the saved hash. Any change to its data or position
        /// since capture blocks removal. CaptureBuild can throw on oversized data, and both callers
        /// catch that.
        /// </summary>
        bool CanRemoveBuild(SavedBuildPiece piece, out ZDO zdo, string expectedHash = null)
        {
            zdo = ZDOMan.instance.GetZDO(new ZDOID(piece.user, piece.id));
            return IsPlayerBuild(zdo) && zdo.GetLong(ZDOVars.s_creator, 0) == piece.creator && !BuildBusy(zdo) && CaptureBuild(zdo).hash == (expectedHash ?? piece.hash);
        }

        /// <summary>
        /// Works in two phases across ticks. The mark phase checks each piece, stamps it, and
        /// journals +(index+1) for the batch. After that write is on disk, the destroy phase checks
        /// again before destroying. So every destroyed piece already has a positive receipt.
        /// Failures append -(index+1), and since the last receipt wins on read, index 4 journaled
        /// as 5 and then -5 reads back as not removed.
        /// </summary>
        void TickBuildRemoval(BuildOperation operation)
        {
            // One fsynced journal batch can cover the receipts for this work.
            if (operation.journal != null)
            {
                if (!operation.journal.IsCompleted) return;
                if (operation.journal.IsFaulted)
                {
                    // Marked pieces in this batch are not destroyed, because their receipts may
                    // not be on disk.
                    operation.pendingRemoval.Clear();
                    operation.journal = null;
                    FinishBuildOperation("Build removal stopped because its recovery journal could not be saved.");
                    return;
                }
                operation.journal = null;
            }
            if (operation.pendingRemoval.Count > 0)
            {
                var failedReceipts = new List<int>();
                foreach (int index in operation.pendingRemoval)
                {
                    var piece = operation.archive.pieces[index];
                    try
                    {
                        // Compares against the hash taken after stamping, since the marker changed
                        // the serialized data.
                        if (!CanRemoveBuild(piece, out var zdo, operation.pendingHashes[index])) { operation.skipped++; failedReceipts.Add(-(index + 1)); continue; }
                        // Valheim's hosted-server path destroys persistent pieces locally
                        // when the caller owns the ZDO.
                        zdo.SetOwner(ZNet.GetUID());
                        ZDOMan.instance.DestroyZDO(zdo);
                        // The in-memory removed flag is saved with the archive by
                        // FinishBuildOperation, alongside the journal.
                        piece.removed = true; operation.changed++;
                    }
                    catch (Exception ex) { operation.skipped++; failedReceipts.Add(-(index + 1)); p.LogWarning("Build removal kept a piece: " + ex.GetBaseException().Message); }
                }
                operation.pendingRemoval.Clear();
                operation.pendingHashes.Clear();
                // New marks wait until the kept receipts are written, so only one journal append
                // runs at a time.
                if (failedReceipts.Count > 0) { operation.journal = AppendBuildRemovalJournal(operation, failedReceipts); return; }
            }
            int done = 0;
            while (operation.index < operation.archive.pieces.Count && done++ < p.BuildBatchSize.Value)
            {
                int index = operation.index++;
                try
                {
                    if (CanRemoveBuild(operation.archive.pieces[index], out var zdo))
                    {
                        // The marker is "archiveId:index", and the hash is captured after setting
                        // it.
                        zdo.Set(BuildSourceMarker, operation.archive.summary.id + ":" + index);
                        operation.pendingHashes[index] = CaptureBuild(zdo).hash;
                        operation.pendingRemoval.Add(index);
                    }
                    else operation.skipped++;
                }
                catch (Exception ex) { operation.skipped++; p.LogWarning("Build removal kept a piece: " + ex.GetBaseException().Message); }
            }
            // Journals the whole batch in one append. With nothing pending and every index
            // visited, the removal finishes. With nothing pending but pieces left, the next tick
            // continues marking.
            if (operation.pendingRemoval.Count > 0) operation.journal = AppendBuildRemovalJournal(operation, operation.pendingRemoval.Select(index => index + 1).ToList());
            else if (operation.index >= operation.archive.pieces.Count) FinishBuildOperation("Build removal finished. The restore point was kept.");
        }
        /// <summary>
        /// Receipts are copied to an array before the worker starts. Each is written as a 4-byte
        /// little-endian int through BinaryWriter, followed by a flush to disk. Callers store the
        /// task in operation.journal and poll it before appending again.
        /// </summary>
        System.Threading.Tasks.Task AppendBuildRemovalJournal(BuildOperation operation, List<int> receipts)
        {
            string file = BuildArchivePath(operation.archive.summary.id) + ".removed"; int[] snapshot = receipts.ToArray();
            return System.Threading.Tasks.Task.Run(() =>
            {
                using var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                // Do not let ReadBuildRemovalJournal discard complete receipts that follow a
                // partially written value on the next write. Earlier fsyncs already persisted them.
                if (stream.Length % 4 != 0) stream.SetLength(stream.Length - (stream.Length % 4));
                stream.Position = stream.Length;
                using var writer = new BinaryWriter(stream);
                foreach (int receipt in snapshot) writer.Write(receipt);
                writer.Flush(); stream.Flush(true);
            });
        }
        /// <summary>
        /// Ignores a trailing partial int and allows at most two receipts per piece. For example,
        /// 100 pieces allows 800 bytes. A receipt r names piece |r| - 1; positive marks it removed,
        /// negative marks it kept, and later receipts override earlier ones. The long cast keeps
        /// Math.Abs from overflowing on int.MinValue, and a receipt of 0 maps to -1 and is
        /// rejected.
        /// </summary>
        static void ReadBuildRemovalJournal(string file, BuildRecoveryArchive archive)
        {
            string journal = file + ".removed";
            if (!File.Exists(journal)) return;
            long length = new FileInfo(journal).Length; long bytes = length - (length % 4);
            if (bytes > archive.pieces.Count * 2L * 4) throw new InvalidOperationException("The build removal journal is too large.");
            using var stream = File.OpenRead(journal); using var reader = new BinaryReader(stream);
            while (stream.Position < bytes)
            {
                int receipt = reader.ReadInt32();
                long index = Math.Abs((long)receipt) - 1;
                if (index < 0 || index >= archive.pieces.Count) throw new InvalidOperationException("The build removal journal contains an invalid piece.");
                archive.pieces[(int)index].removed = receipt > 0;
            }
        }

        /// <summary>
        /// Recreates only pieces flagged removed. It skips when the original id still exists, when
        /// this marker was already restored in this operation, or when the presence scan found the
        /// index. Prefab and hash are checked again before creating anything.
        /// </summary>
        void RestoreBuildPiece(BuildOperation operation, SavedBuildPiece piece, int pieceIndex)
        {
            if (!piece.removed) { operation.skipped++; return; }
            string marker = operation.archive.summary.id + ":" + pieceIndex;
            if (ZDOMan.instance.GetZDO(new ZDOID(piece.user, piece.id)) != null || operation.restored.ContainsKey(marker) || (operation.presence?.present.Contains(pieceIndex) ?? false)) { operation.skipped++; return; }
            var prefab = ZNetScene.instance.GetPrefab(piece.prefab); if (!prefab || !prefab.GetComponent<Piece>() || piece.data == null || piece.data.Length > 1048576 || BuildHash(piece.data, piece.position) != piece.hash) throw new InvalidOperationException("A required build prefab or its saved data is unavailable.");
            // The new ZDO is created at the saved position. Its state is replaced from the saved
            // bytes, then position and owner are set again.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Plugin.Unity(piece.position), piece.prefab);
            try
            {
                zdo.Deserialize(new ZPackage(piece.data));
                zdo.SetPosition(Plugin.Unity(piece.position));
                zdo.SetOwner(ZNet.GetUID());
                // Swaps the source marker for a restore marker, so later scans and presence checks
                // can tie the object to this archive index.
                zdo.Set(BuildRestoreMarker, marker); zdo.RemoveString(BuildSourceMarker);
                BuildRecoverySupport.Hold(zdo);
                // A restored portal starts with no linked target instead of its saved connection.
                if (zdo.GetConnectionType() == ZDOExtraData.ConnectionType.Portal) zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                // Persistent ZDOs are saved by Valheim's server persistence cycle and
                // spawn their prefab on connected peers. No prefab RPC is required.
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                operation.restored[marker] = zdo; operation.changed++;
            }
            catch { ZDOMan.instance.DestroyZDO(zdo); throw; }
        }

        /// <summary>
        /// The finishing flag makes repeated calls do nothing. Before the final archive write, it
        /// updates the summary state and counts. When that write completes, TickBuildOperation
        /// calls CompleteBuildOperation.
        /// </summary>
        void FinishBuildOperation(string message)
        {
            var operation = buildOperation; if (operation.finishing) return;
            var summary = operation.archive.summary;
            // A restore tells BuildRecoverySupport it is finished before the archive is written.
            if (operation.restore) BuildRecoverySupport.Finish(operation.archive.world, summary.id);
            summary.state = operation.restore ? "Restored" : "Removed"; summary.skipped = operation.skipped;
            if (operation.restore) summary.restored = operation.changed; else summary.removed = operation.changed;
            string file = BuildArchivePath(summary.id); int limit = p.BuildBackupLimit.Value * 1048576;
            operation.result = message; operation.finishing = true;
            operation.write = Task.Run(() => WriteBuildArchive(file, operation.archive, limit));
        }

        /// <summary>
        /// Clears the shared operation first, then records an audit entry, marks state dirty and
        /// reloads the summaries. The result is sent only when the requester's identity has not
        /// changed.
        /// </summary>
        void CompleteBuildOperation()
        {
            var operation = buildOperation; buildOperation = null; var summary = operation.archive.summary;
            Record(operation.actor, operation.restore ? "Restore builds" : "Remove builds", summary.name + ": " + operation.changed + " pieces; " + operation.skipped + " kept");
            dirty = true; RefreshBuildSummaries();
            if (operation.actor == Identity(operation.peer)) ReplyBuildRecovery(operation.peer, operation.result + " Changed " + operation.changed + "; kept " + operation.skipped + ".");
        }
    }

}
