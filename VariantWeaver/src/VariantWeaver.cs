/*
 * Checks, packages and unpacks authored world content, and hooks the game so costume bodies and
 * costume claim items behave specially. ContentReadiness merges drafts and published records into
 * one ContentPackage and reports missing links, items and creatures. ContentPackageArchive writes
 * a package as a ZIP holding content.json plus hash-named media files. It also reads such a ZIP
 * back into a per-import cache folder described by PreparedContentPackage, which Cleanup later
 * deletes. The Harmony patches route game calls through CostumeBody, which recognises costume
 * bodies by a token stored on their network object, and through CostumeClaimItems, which registers
 * a cloned key item that players use to redeem server-issued costume tokens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using VariantWeaver.Core;

namespace VariantWeaver
{
    /// <summary>
    /// Result of a successful Read: the parsed content, the cache folder its media was unpacked
    /// into, and the unpacked files; pass it to Cleanup when the files are no longer needed.
    /// </summary>
    internal sealed class PreparedContentPackage
    {
        internal ContentPackage content;
        internal string directory;
        /// <summary>
        /// Maps media asset id to its unpacked path, and is filled only after each file has passed
        /// CheckFile, so every listed path matches its asset's size and hash.
        /// </summary>
        internal readonly Dictionary<string, string> files = new Dictionary<string, string>();
    }

    /// <summary>
    /// The content workshop's readiness check: every authored record in the world, with its
    /// broken links and the items and creatures this server does not have.
    /// </summary>
    internal static class ContentReadiness
    {
        /// <summary>
        /// Returns every problem found, errors first. hasItem and hasPrefab are asked about each
        /// item and creature prefab name, so the caller decides what exists on this server. Graph
        /// records are handed to GraphIssues; every other record is checked here.
        /// </summary>
        internal static List<ContentIssue> Review(WorldData world, Func<string, bool> hasItem, Func<string, bool> hasPrefab)
        {
            var issues = new List<ContentIssue>();
            // Drafts come first, so a draft is checked in place of its published graph.
            var graphs = world.drafts.Concat(world.graphs).GroupBy(graph => graph.id).Select(group => group.First()).ToList();
            // The world's lists are wrapped in one package so ContentPackages.Records can
            // enumerate every record kind in one pass, using the merged graphs in place of the
            // separate draft and published lists.
            var all = new ContentPackage { graphs = graphs, npcs = world.npcs, zones = world.zones, spawners = world.spawners, chests = world.chests, kits = world.kits,
                warps = world.warps, warpPortals = world.warpPortals, decorations = world.decorations, lightPresets = world.lightPresets, cameraCues = world.cameraCues,
                audioTracks = world.audioTracks, mediaAssets = world.mediaAssets, costumeRewards = world.costumeRewards, propHunts = world.propHunts,
                customEvents = world.customEvents, objectGroups = world.objectGroups };
            // Rows with a null value are dropped, so they neither produce issues nor count as link
            // targets.
            var rows = ContentPackages.Records(all).Where(row => row.value != null).ToList();
            // Link targets are keyed as kind:id, e.g. a record of kind K with id 7 becomes "K:7",
            // so equal ids of different kinds never satisfy each other's links.
            var known = new HashSet<string>(rows.Select(row => row.kind + ":" + row.Id));
            foreach (var row in rows)
            {
                // Local helper that stamps each issue with the current row's kind, id and name.
                void Add(bool error, string message) => issues.Add(new ContentIssue { error = error, kind = row.kind, id = row.Id, name = row.Name, message = message });
                // Graphs get their own review and skip the generic link, item and creature checks
                // below.
                if (row.value is Graph graph)
                {
                    foreach (var issue in GraphIssues.Review(graph, world, hasItem, hasPrefab)) Add(issue.error, issue.message);
                    continue;
                }
                // Empty ids and parameter tokens are skipped rather than looked up as record ids.
                foreach (var (kind, id) in ContentPackages.Dependencies(row, graphs))
                    if (!string.IsNullOrEmpty(id) && !GraphParameters.IsToken(id) && !known.Contains(kind + ":" + id)) Add(true, "Links to a missing " + kind.ToLowerInvariant() + ": " + id);
                // Distinct means an item named several times in one record is reported once; the
                // empty strings filtered here come from the null-coalescing in Items.
                foreach (string item in Items(row).Where(item => item != "" && !GraphParameters.IsToken(item)).Distinct())
                    if (!hasItem(item)) Add(true, "Item not available on this server: " + item);
                // Only spawners name a creature prefab, so only they get this check.
                if (row.value is Spawner spawner && !hasPrefab(spawner.prefab)) Add(true, "Creature not available on this server: " + spawner.prefab);
            }
            // Things to fix are listed before notes.
            return issues.OrderByDescending(issue => issue.error).ToList();
        }

        /// <summary>Item prefabs a record hands out, asks for or wears.</summary>
        internal static IEnumerable<string> Items(ContentRecord record)
        {
            // Null names are returned as empty strings rather than skipped, so callers must filter
            // them; record kinds not listed here yield nothing.
            switch (record.value)
            {
                case Graph graph:
                    foreach (var n in graph.nodes.Where(n => n != null))
                    {
                        // These node kinds carry their item in reference; a Trade node yields both
                        // its reference and its key.
                        if (new[] { "HasItem", "GiveItem", "TakeItem", "Trade", "HasRecipe" }.Contains(n.kind)) yield return n.reference ?? "";
                        if (n.kind == "Trade") yield return n.key ?? "";
                        if (n.kind == "GiveQuest") yield return n.objectiveItem ?? "";
                        // Quest objectives and option requirements count only when their kind is
                        // Item, and the two keep the item name in different fields.
                        foreach (var objective in n.questObjectives.Where(value => value.kind == "Item")) yield return objective.reference ?? "";
                        foreach (var requirement in n.optionRequirements.Where(value => value.kind == "Item")) yield return requirement.key ?? "";
                    }
                    break;
                case Kit kit: foreach (var item in kit.items) yield return item.prefab ?? ""; break;
                // A chest's key item counts only while the chest is locked.
                case EventChest chest: if (chest.locked) yield return chest.keyItem ?? ""; break;
                // All six equipment slots are yielded even when empty, as empty strings.
                case Npc npc: foreach (string item in new[] { npc.helmet, npc.chest, npc.legs, npc.cape, npc.left, npc.right }) yield return item ?? ""; break;
            }
        }
    }

    internal static class ContentPackageArchive
    {
        /// <summary>
        /// Builds the ZIP in a uniquely named temporary file next to path and moves it over path
        /// only when complete, so a failure while building leaves any existing package as it was.
        /// metadata is written verbatim as content.json; files maps media asset id to a local
        /// source file.
        /// </summary>
        internal static void Write(string path, ContentPackage content, string metadata,
            IReadOnlyDictionary<string, string> files)
        {
            ContentPackages.Validate(content);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(metadata);
            // 4194304 bytes is 4 MiB, the same content.json limit that Read enforces.
            if (jsonBytes.Length > 4194304)
                throw new InvalidDataException("Package descriptions are limited to 4 MiB. Split this content into smaller packages.");
            // The random suffix keeps concurrent writes to the same path from sharing one
            // temporary file.
            string temporary = path + "." + Id.New() + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                using (ZipArchive archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
                {
                    using (Stream stream = archive.CreateEntry("content.json").Open())
                        stream.Write(jsonBytes, 0, jsonBytes.Length);
                    // Media entries are named by MediaRules.FileName, and assets that map to the
                    // same name are written once.
                    HashSet<string> written = new HashSet<string>();
                    foreach (MediaAsset asset in content.mediaAssets)
                    {
                        string name = MediaRules.FileName(asset);
                        if (!written.Add(name)) continue;
                        // A missing local file aborts the whole write; the finally block then
                        // removes the partial ZIP.
                        string local; if (!files.TryGetValue(asset.id, out local)) throw new InvalidDataException("Media is not available locally: " + asset.name);
                        // Each source file is verified against the asset's size, hash and file
                        // header before it is packed.
                        CheckFile(local, asset);
                        archive.CreateEntryFromFile(local, "media/" + name, CompressionLevel.Fastest);
                    }
                }
                // File.Replace needs an existing destination, so the first write of a package uses
                // File.Move instead.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, so this only
                // deletes leftovers from a failure.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Imports a ZIP into a fresh subfolder of cache named by a new id. Limits are checked on
        /// the entry list before anything is extracted, then content.json is parsed by the caller's
        /// parse function and validated, then each media file is unpacked and verified. Any
        /// exception deletes what was unpacked and rethrows.
        /// </summary>
        internal static PreparedContentPackage Read(string file, string cache, Func<string, ContentPackage> parse)
        {
            FileInfo info = new FileInfo(file);
            // 132 MiB caps the archive file here and, below, the sum of declared uncompressed
            // entry sizes.
            if (!info.Exists || info.Length > 132L * 1048576L)
                throw new InvalidDataException("Choose an existing content ZIP up to 132 MiB.");
            PreparedContentPackage prepared = new PreparedContentPackage
            {
                directory = Path.Combine(cache, Id.New())
            };
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(file))
                {
                    // 201 allows content.json plus up to 200 media files; an empty ZIP is rejected
                    // with the same message.
                    if (archive.Entries.Count == 0 || archive.Entries.Count > 201)
                        throw new InvalidDataException("The ZIP has too many files.");
                    HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
                    long expanded = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // This sums each entry's declared length; the reads below enforce the
                        // limits again while actually decompressing.
                        expanded += entry.Length;
                        // Each entry needs a unique name accepted by AllowedName, with
                        // content.json at most 4 MiB and each media file at most 16 MiB.
                        if (expanded > 132L * 1048576L || !names.Add(entry.FullName) || !AllowedName(entry.FullName) ||
                            entry.Length > (entry.FullName == "content.json" ? 4194304L : 16777216L))
                            throw new InvalidDataException("The ZIP contains an unsupported, repeated or oversized file.");
                    }
                    ZipArchiveEntry indexEntry = archive.GetEntry("content.json") ??
                        throw new InvalidDataException("This ZIP needs content.json.");
                    using (Stream stream = indexEntry.Open())
                    using (MemoryStream memory = new MemoryStream())
                    {
                        byte[] block = new byte[8192];
                        int count;
                        // content.json is read in 8 KiB blocks and stops as soon as the total
                        // would pass 4 MiB, so a declared length that understates the data is
                        // still caught.
                        while ((count = stream.Read(block, 0, block.Length)) > 0)
                        {
                            if (memory.Length + count > 4194304)
                                throw new InvalidDataException("Expanded content description exceeds 4 MiB.");
                            memory.Write(block, 0, count);
                        }
                        // This decoder throws on invalid UTF-8 instead of substituting replacement
                        // characters.
                        prepared.content = parse(new UTF8Encoding(false, true).GetString(memory.ToArray()));
                    }
                    ContentPackages.Validate(prepared.content);
                    // Every media entry must be one the content declares; e.g. an extra media/
                    // file with a well-formed hash name but no matching asset rejects the whole
                    // ZIP.
                    HashSet<string> expected = new HashSet<string>(prepared.content.mediaAssets
                        .Select(asset => "media/" + MediaRules.FileName(asset)));
                    if (names.Any(name => name != "content.json" && !expected.Contains(name)))
                        throw new InvalidDataException("The ZIP has files that are not referenced by its content.");
                    // The cache folder is created only after the index has passed validation.
                    Directory.CreateDirectory(prepared.directory);
                    foreach (MediaAsset asset in prepared.content.mediaAssets)
                    {
                        string name = MediaRules.FileName(asset);
                        ZipArchiveEntry entry = archive.GetEntry("media/" + name) ??
                            throw new InvalidDataException("Missing media file: " + asset.name);
                        // The entry's declared length must equal the asset's byte count before
                        // extraction begins.
                        if (entry.Length != asset.bytes) throw new InvalidDataException("Media size does not match: " + asset.name);
                        string local = Path.Combine(prepared.directory, name);
                        // When two assets share a file name, the second finds the file already
                        // unpacked and skips extraction; CheckFile below still verifies it.
                        if (!File.Exists(local))
                        {
                            using (Stream source = entry.Open())
                            using (FileStream destination = new FileStream(local, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                byte[] block = new byte[8192];
                                int total = 0, count;
                                while ((count = source.Read(block, 0, block.Length)) > 0)
                                {
                                    total += count;
                                    // Counting while copying stops a stream that expands past the
                                    // declared size, whatever the entry header claimed.
                                    if (total > asset.bytes) throw new InvalidDataException("Expanded media exceeds its declared size.");
                                    destination.Write(block, 0, count);
                                }
                            }
                        }
                        CheckFile(local, asset);
                        // Only verified files are recorded here; Cleanup deletes these and then
                        // anything else left in the folder.
                        prepared.files.Add(asset.id, local);
                    }
                    return prepared;
                }
            }
            catch
            {
                // The partial import is removed before the exception propagates, so callers of a
                // failed Read have nothing to clean up.
                Cleanup(prepared);
                throw;
            }
        }

        /// <summary>
        /// Accepts content.json, or a flat media/ path whose extension MediaRules.Kind accepts and
        /// whose base name is a valid hash; e.g. "media/sub/x.png" fails because the file part
        /// contains a folder.
        /// </summary>
        private static bool AllowedName(string name)
        {
            if (name == "content.json") return true;
            if (!name.StartsWith("media/", StringComparison.Ordinal)) return false;
            // 6 is the length of "media/".
            string file = name.Substring(6);
            string extension = Path.GetExtension(file);
            // Kind signals an unsupported extension by throwing, which becomes a rejection here.
            try { MediaRules.Kind(extension); } catch { return false; }
            return file == Path.GetFileName(file) && MediaRules.ValidHash(Path.GetFileNameWithoutExtension(file));
        }

        /// <summary>
        /// Compares the size first so an oversized file is never loaded, then reads the whole file
        /// to compare its hash and its header with what the asset's extension requires.
        /// </summary>
        private static void CheckFile(string file, MediaAsset asset)
        {
            FileInfo info = new FileInfo(file);
            if (!info.Exists || info.Length != asset.bytes || info.Length > 16777216)
                throw new InvalidDataException("Media size does not match: " + asset.name);
            byte[] bytes = File.ReadAllBytes(file);
            if (MediaRules.Hash(bytes) != asset.hash || !MediaRules.HeaderMatches(bytes, asset.extension))
                throw new InvalidDataException("Media contents do not match: " + asset.name);
        }

        /// <summary>
        /// Deletes the tracked files, then any other files left in the folder, such as one
        /// half-written during a failed extraction, then the folder itself. Nothing is deleted when
        /// no directory is set. Read creates no subfolders, so emptying the files is enough for the
        /// non-recursive folder delete.
        /// </summary>
        internal static void Cleanup(PreparedContentPackage package)
        {
            if (package == null || string.IsNullOrEmpty(package.directory)) return;
            foreach (string file in package.files.Values.Distinct())
                if (File.Exists(file)) File.Delete(file);
            if (Directory.Exists(package.directory))
            {
                foreach (string file in Directory.GetFiles(package.directory))
                    File.Delete(file);
                Directory.Delete(package.directory);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    static class ControllerInputPatch
    {                              // CALLED FROM PlayerController.TakeInput to
        /// <summary>
        /// Skipping the original with a false result leaves the player without input; otherwise the
        /// game's own method runs.
        /// </summary>
        static bool Prefix(bool look, ref bool __result)
        {                          // suppress normal control while the editor is open
            AdminUI editor = VariantWeaver.Plugin.Instance?.UI;
            if (editor != null && editor.BlocksInput) { __result = false; return false; }
            return true;
        }
        /// <summary>
        /// Runs after other postfixes and forces false again, so another patch's postfix cannot
        /// restore input while the editor blocks it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ref bool __result)
        {
            VariantWeaver.Plugin p = VariantWeaver.Plugin.Instance;
            if ((object)p != null && p.UI.BlocksInput) __result = false;
        }
    }

    /// <summary>
    /// Whenever ObjectDB copies another database, key items are registered again on it.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    static class CopyKeyItems
    {
        static void Postfix(ObjectDB __instance) { KeyItems.Register(__instance, ZNetScene.instance); }
    }

    [HarmonyPatch(typeof(BaseAI), "DoIdleSound")]
    static class CostumeIdleSound
    {                              // PATCHES BaseAI.DoIdleSound TO MUZZLE COSTUME BODIES.
        static bool Prefix(BaseAI __instance) { return !CostumeBody.IsBody(__instance); }
    }

    [HarmonyPatch(typeof(RandomSpeak), "Speak")]
    static class CostumeRandomSpeech
    {                              // PATCHES RandomSpeak.Speak TO muzzle played
        static bool Prefix(RandomSpeak __instance)
        {                          // RANDOM CHATTER FROM SHARED CREATURE PREFABS.
            // The speaker may sit on a child object, so the network view is looked up through
            // parents; without one the speech runs normally.
            ZNetView view = __instance.GetComponentInParent<ZNetView>();
            return !view || !CostumeBody.IsBody(view);
        }
    }

    /// <summary>
    /// Helpers for network objects whose ZDO carries a costume token under Marker. A body's state
    /// comes from the client first and, on a server, from the server's own table keyed by ZDO id.
    /// Of the other key names, only Scale is read here.
    /// </summary>
    static class CostumeBody
    {
        internal const string Marker = "VW_CostumeBody";
        internal const string CharacterOwner = "VW_CostumeCharacterOwner";
        internal const string CharacterObject = "VW_CostumeCharacterObject";
        internal const string Scale = "VW_CostumeBodyScale";
        internal const string AdminProtection = "VW_CostumeAdminProtection";
        /// <summary>
        /// Returns null for anything that is not a body; a client lookup wins, and only a server
        /// falls back to its own record keyed by the object's ZDO id.
        /// </summary>
        internal static CostumeState State(Component component)
        {
            if (!IsBody(component)) return null;
            CostumeState state = CostumeClient.ForBody(component);
            if (state != null) return state;
            Plugin plugin = Plugin.Instance;
            if (plugin == null || !plugin.IsServer) return null;
            return plugin.Server?.CostumeBodyState(component.GetComponent<ZNetView>().GetZDO().m_uid);
        }
        internal static Player Owner(Component component) {
            return CostumeClient.CostumePlayer(State(component));
        }
        /// <summary>
        /// Falls back to CostumeClient.LastPlayerBody when State finds nothing.
        /// </summary>
        internal static CostumeState DamageState(Component component) {
            return State(component) ?? CostumeClient.LastPlayerBody(component);
        }
        /// <summary>
        /// Returns true when the hit is handled here and the body itself must not take it:
        /// disallowed hits are dropped, and allowed ones go to the wearing player unless the
        /// costume is admin-only or the player is missing or dead. Returns false only for
        /// non-bodies and for bodies without any state, letting normal damage apply.
        /// </summary>
        internal static bool ForwardDamage(Component component, HitData hit) {
            if (!IsBody(component)) return false;
            // Hits that are not allowed are swallowed without forwarding.
            if (hit == null || !PlayerHitAllowed(component, hit)) return true;
            CostumeState state = DamageState(component);
            if (state == null) return false;
            Player player = CostumeClient.CostumePlayer(state);
            if (state != null && !state.adminOnly && player &&
                !player.IsDead()) {
                NormalizeAttacker(hit);
                // After normalising, a body's own attack names its wearer, so a player is not hurt
                // by their own body unless the hit is typed as self-damage.
                if (player != hit.GetAttacker() || hit.m_hitType == HitData.HitType.Self)
                    player.Damage(hit);
            }
            return true;
        }
        /// <summary>
        /// Bodies without state cannot attack, and attackers that are not controlling costumes are
        /// always allowed. A controlling costume may hit targets that are neither players nor
        /// bodies, but not bodies without a player. Between two players both must have PvP on, and
        /// a player hitting their own body counts only as self-damage. Hits reaching that last
        /// comparison get m_ignorePVP cleared.
        /// </summary>
        internal static bool PlayerHitAllowed(Component target, HitData hit) {
            Character attacker = hit?.GetAttacker();
            CostumeState attackingBodyState;
            // A player attacker is looked up as the wearer of a costume; any other character is
            // looked up as a possible body.
            attackingBodyState = attacker is Player attackingPlayer
                ? CostumeClient.PlayerAttackState(attackingPlayer)
                : State(attacker);
            if (IsBody(attacker) && attackingBodyState == null) return false;
            if (attackingBodyState == null || attackingBodyState.adminOnly ||
                !attackingBodyState.costume.controlCreature) return true;
            Player costumeAttacker = CostumeClient.CostumePlayer(attackingBodyState);
            Player costumeTarget = target is Player directPlayer
                ? directPlayer : CostumeClient.CostumePlayer(DamageState(target));
            if (!costumeTarget) return !IsBody(target);
            if (!costumeAttacker) return false;
            hit.m_ignorePVP = false;
            return costumeTarget != costumeAttacker
                ? costumeAttacker.IsPVPEnabled() && costumeTarget.IsPVPEnabled()
                : hit.m_hitType == HitData.HitType.Self;
        }
        internal static void NormalizeAttacker(HitData hit) {
            if (hit == null) return;
            // If the attacker is a body with a wearing player, that player becomes the attacker,
            // so later code sees the player rather than the body.
            Player player = Owner(hit.GetAttacker());
            if (player) hit.SetAttacker(player);
        }
        internal static bool IsBody(Component component)
        {
            if (!component) return false;
            ZNetView view = component.GetComponent<ZNetView>();       // GET NETWORK VIEW FOR OBJECT
            // CostumeRules.Token decides whether the stored marker is a well-formed token; an
            // absent marker reads as empty.
            return view && view.IsValid() && CostumeRules.Token(view.GetZDO().GetString(Marker, ""));
        }
        /// <summary>
        /// A prefab can be worn as a controllable costume if it is networked, is not a player, and
        /// is either a character or a flying bird.
        /// </summary>
        internal static bool SupportsControl(GameObject prefab) {
            return prefab &&
                prefab.GetComponent<ZNetView>() && !prefab.GetComponent<Player>() &&
                (prefab.GetComponent<Character>() || prefab.GetComponent<RandomFlyingBird>());
        }
        internal static Character Find(CostumeState state) {
            GameObject root = FindRoot(state); if (!root) return null;
            return root.GetComponent<Character>();
        }
        /// <summary>
        /// Resolves the object from the state's owner and object ids and accepts it only if its
        /// marker still equals the state's token, so an object carrying a different marker is
        /// rejected.
        /// </summary>
        internal static GameObject FindRoot(CostumeState state)
        {
            // An object id of 0 means no body has been recorded.
            if (state == null || state.bodyObject == 0 || !ZNetScene.instance) return null;
            GameObject instance = ZNetScene.instance.FindInstance(new ZDOID(state.bodyOwner, state.bodyObject));
            ZNetView view = instance ? instance.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && view.GetZDO().GetString(Marker, "") == state.token
                ? instance : null;
        }
        internal static void Configure(Character body) {
            if (!body || !IsBody(body)) return;
            ZNetView view = body.GetComponent<ZNetView>();
            view.m_persistent = false;                // costume NPCs must not be saved
            // Only the owner may change the ZDO, so other peers set only the local flag.
            if (view.IsOwner()) view.GetZDO().Persistent = false;
            // The stored scale multiplies the prefab's own scale; e.g. a prefab at 1.5 with a
            // stored 2 ends up at 3.
            float scaleMultiplier = view.GetZDO().GetFloat(Scale, 1f);
            GameObject prefab = ZNetScene.instance
                ? ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()) : null;
            if (prefab) body.transform.localScale = prefab.transform.localScale * scaleMultiplier;
            body.m_faction = Character.Faction.Players;       // avoid faction collisions
            Animator animator = body.GetComponentInChildren<Animator>();
            // Only the owner keeps the body animating while it is off camera.
            if (animator && view.IsOwner())
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            BaseAI ai = body.GetComponent<BaseAI>();
            if (ai)
            {
                ai.enabled = false;                             // disable core AI updates
                ai.CancelInvoke("DoIdleSound");                 // stop enabled idle sound loop
            }
            // Wake creatures that would otherwise stay asleep.
            if (ai is MonsterAI monsterAi)
            {
                // m_sleeping is private and is cleared through reflection. Only the owner writes
                // the synced sleeping value and animation flag, while every peer clears its local
                // animator parameter.
                AccessTools.Field(typeof(MonsterAI), "m_sleeping").SetValue(monsterAi, false);
                if (view.IsOwner())
                {
                    view.GetZDO().Set(ZDOVars.s_sleeping, false);
                    body.GetZAnim().SetBool(ZSyncAnimation.GetHash("sleeping"), false);
                }
                Animator monsterAnimator = body.GetComponentInChildren<Animator>();
                // The parameter check avoids setting a bool the animator does not have.
                if (monsterAnimator &&
                    Array.Exists(monsterAnimator.parameters, parameter => parameter.name == "sleeping"))
                    monsterAnimator.SetBool("sleeping", false);
            }
            CharacterDrop drop = body.GetComponent<CharacterDrop>();
            // Disabling drops here goes with CostumeBodyLoot, which also skips OnDeath for bodies.
            if (drop) drop.enabled = false;
        }
    }

    /// <summary>
    /// Every SetAttacker call naming a body that has a non-admin state and a present player is
    /// rewritten to name that player instead.
    /// </summary>
    [HarmonyPatch(typeof(HitData), "SetAttacker")]
    static class CostumeAttackOwner
    {
        static void Prefix(HitData __instance, ref Character attacker) {
            CostumeState state = CostumeBody.DamageState(attacker);
            if (state == null || state.adminOnly) return;
            Player player = CostumeClient.CostumePlayer(state);
            if (!player) return;
            attacker = player;
            __instance.m_ignorePVP = false;   // costume players are a PvP exception
        }
    }

    [HarmonyPatch]
    static class CostumeBodyAI
    {
        /// <summary>
        /// Patches whichever of these methods each type has, skipping types that lack one; the set
        /// keeps one entry per method object returned.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Costume bodies must never run full AI updates.
            var seen = new HashSet<MethodBase>();
            foreach (Type type in new[] { typeof(BaseAI), typeof(MonsterAI), typeof(AnimalAI) })
                foreach (string name in new[] { "CustomFixedUpdate", "UpdateAI" })
                {
                    MethodInfo method = type.GetMethod(name,
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (method != null && seen.Add(method)) yield return method;
                }
        }
        static bool Prefix(BaseAI __instance) {
            return !CostumeBody.IsBody(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class CostumeBodyDamage
    {
        /// <summary>
        /// The hit is checked before the attacker is normalised, because the check needs the
        /// original attacker. An allowed hit that a body forwards to its player skips the original,
        /// and so does a hit on a protected character.
        /// </summary>
        static bool Prefix(Character __instance, HitData hit) {
            bool allowed = CostumeBody.PlayerHitAllowed(__instance, hit);
            CostumeBody.NormalizeAttacker(hit);
            if (!allowed) return false;
            return !CostumeBody.ForwardDamage(__instance, hit) && !CostumeProtection.IsProtected(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    static class CostumeBodyLoot
    {
        static bool Prefix(CharacterDrop __instance) { return !CostumeBody.IsBody(__instance); }
    }

    [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset")]
    static class CostumeCameraHeight
    {
        /// <summary>
        /// For the local player in a costume, the camera base sits at the body's eye, or, when the
        /// body has no eye, at 80% of the costume height but at least 0.3; e.g. height 2 gives 1.6
        /// up. Scene cameras, camera placement and admin spectating are left alone.
        /// </summary>
        static void Postfix(Player player, ref Vector3 __result)
        {
            if (player != Player.m_localPlayer || SceneClient.CameraActive ||
                SceneCameraPlacement.Active || AdminSpectateClient.Active) return;
            float height = CostumeClient.CameraHeight();
            // A height of zero or less means no costume camera applies.
            if (height <= 0f) return;
            Character body = CreatureCostumeControl.Body;
            if (body && body.m_eye)
                __result = body.GetEyePoint() - body.transform.position;
            else
                __result = Vector3.up * Mathf.Max(0.3f, height * 0.8f);
        }
    }

    [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
    static class CostumeCameraDistance
    {                        // GetCameraPosition DISTANCE CLAMP.
        /// <summary>
        /// The distance is raised for this call only and restored in the postfix through __state,
        /// so the player's own zoom is unchanged. E.g. height 10 gives a minimum of 12; heights
        /// under about 1.67 use 2 and above about 58.3 use 70.
        /// </summary>
        static void Prefix(ref float ___m_distance, out float __state)
        {
            __state = ___m_distance;
            if (SceneClient.CameraActive || SceneCameraPlacement.Active ||
                AdminSpectateClient.Active) return;
            float height = CostumeClient.CameraHeight();
            if (height > 0f)
                ___m_distance = Mathf.Max(___m_distance, Mathf.Clamp(height * 1.2f, 2f, 70f));
        }
        static void Postfix(ref float ___m_distance, float __state)
        {
            ___m_distance = __state;
        }
    }

    // Costume rewards use a real Valheim inventory item. Each copy carries the
    // exact unredeemed token.
    static class CostumeClaimItems
    {
        /// <summary>
        /// Key under which each claim item's custom data holds its token.
        /// </summary>
        private const string TokenKey = "vw_costume_claim";
        /// <summary>
        /// Inactive parent kept across scene loads, holding the claim prefab without it appearing
        /// in the world.
        /// </summary>
        private static GameObject storage;
        private static GameObject claim;

        /// <summary>
        /// Builds the claim prefab once, then makes sure the given database and scene each list it.
        /// Each add is guarded by a presence check, so repeated calls from the ObjectDB and
        /// ZNetScene hooks and from Give add nothing twice.
        /// </summary>
        internal static void Register(ObjectDB database, ZNetScene scene = null)
        {
            if (!database) return;
            if (!claim)
            {
                // Without a CryptKey to clone nothing is built, and a later call tries again.
                GameObject clone = database.GetItemPrefab("CryptKey");
                if (!clone) return;
                storage = new GameObject("WeaverEditor.CostumeClaims");
                storage.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(storage);
                // Instantiated under the inactive storage object, so the clone stays inactive
                // while it is altered.
                claim = UnityEngine.Object.Instantiate(clone, storage.transform, false);
                claim.name = "VW_CostumeClaim";
                ItemDrop drop = claim.GetComponent<ItemDrop>();
                // Item data and its shared data are both cloned, the shared data through
                // MemberwiseClone, so the edits below do not change the original key.
                drop.m_itemData = drop.m_itemData.Clone();
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)
                    typeof(object).GetMethod("MemberwiseClone",
                        BindingFlags.Instance | BindingFlags.NonPublic).Invoke(drop.m_itemData.m_shared, null);
                ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
                data.m_name = "Costume Claim";
                data.m_description = "Use to unlock the costume issued to you by the server. Choose unlocked costumes under F8 > Costumes. Creature rewards include movement and attacks. You still take damage and use stamina.";
                data.m_weight = 0f;
                data.m_maxStackSize = 1;
                data.m_value = 0;
                data.m_questItem = false;
                Sprite icon = WeaverModelAssets.Icon("costume_claim");
                if (icon) data.m_icons = new[] { icon };
                WeaverModelAssets.ReplaceItem(claim, "costume_claim");
                // The drop prefab points at the claim itself, and Use and Claimed identify claims
                // by this prefab name.
                drop.m_itemData.m_dropPrefab = claim;
                drop.m_itemData.m_stack = 1;
                claim.SetActive(true);
            }
            // UpdateRegisters is invoked through reflection after the add so the database's
            // lookups include the new item.
            if (!database.m_items.Any(item => item && item.name == claim.name))
            {
                database.m_items.Add(claim);
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")
                    .Invoke(database, null);
            }
            if (scene && !scene.GetPrefab(claim.name))
            {
                // The named-prefab map is keyed by the stable hash of the name, so adding it there
                // lets GetPrefab find the claim by name.
                var map = (Dictionary<int, GameObject>)AccessTools
                    .Field(typeof(ZNetScene), "m_namedPrefabs")
                    .GetValue(scene);
                map[StringExtensionMethods.GetStableHashCode(claim.name)] = claim;
                scene.m_prefabs.Add(claim);
            }
        }

        /// <summary>
        /// Only a single claim carrying a valid token may be given. The item is cloned from the
        /// prefab and given its own copy of the custom data before the token is stored, so copies
        /// never share a dictionary.
        /// </summary>
        internal static void Give(Inventory inventory, ItemAmount entry)
        {
            if (entry == null || entry.prefab != "VW_CostumeClaim" || entry.amount != 1 ||
                !CostumeRules.Token(entry.costumeToken))
                throw new InvalidOperationException("This costume claim was not issued by the server.");
            Register(ObjectDB.instance, ZNetScene.instance);
            if (!claim) throw new InvalidOperationException("The costume claim item is unavailable.");
            ItemDrop.ItemData item = claim.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_customData = item.m_customData != null
                ? new Dictionary<string, string>(item.m_customData) : new Dictionary<string, string>();
            item.m_customData[TokenKey] = entry.costumeToken;
            // CanAddItem is checked first so a full inventory is reported as an error.
            if (!inventory.CanAddItem(item, 1) || !inventory.AddItem(item))
                throw new InvalidOperationException("Make room in your inventory for the costume claim.");
        }

        /// <summary>
        /// Returns true when the call is taken over, which makes the UseItem patch skip the game's
        /// handling. Claims used outside the local player's own inventory are ignored, claims
        /// without a valid token only set a status message, and valid ones send a costumeClaim
        /// request with the token. Non-claims and other users return false.
        /// </summary>
        internal static bool Use(Humanoid user, Inventory inventory, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer ||
                !(item != null && item.m_dropPrefab) || item.m_dropPrefab.name != "VW_CostumeClaim") return false;
            // Use never removes the item; Claimed does that for a given token.
            if ((inventory ?? user.GetInventory()) != user.GetInventory() || !user.GetInventory().ContainsItem(item)) return true;
            string token = null;
            item.m_customData?.TryGetValue(TokenKey, out token);
            if (!CostumeRules.Token(token))
            {
                if (Plugin.Instance) Plugin.Instance.Status =
                    "This claim was not issued by the server. Ask an admin for a kit reward.";
                return true;
            }
            Plugin.Instance?.Net.Request(new Packet { op = "costumeClaim", token = token });
            return true;
        }

        /// <summary>
        /// Removes one claim whose stored token equals token from the local player's inventory;
        /// nothing happens without a local player or a matching item.
        /// </summary>
        internal static void Claimed(string token)
        {
            Inventory inventory = Player.m_localPlayer
                ? ((Humanoid)Player.m_localPlayer).GetInventory() : null;
            ItemDrop.ItemData item = inventory?.GetAllItems().FirstOrDefault(entry =>
                entry.m_dropPrefab && entry.m_dropPrefab.name == "VW_CostumeClaim" &&
                entry.m_customData != null && entry.m_customData.TryGetValue(TokenKey, out string value) &&
                value == token);
            if (item != null) inventory.RemoveItem(item, 1);
        }
    }

    /// <summary>
    /// Registration is repeated at ObjectDB Awake, at CopyOtherDB and at ZNetScene Awake, each
    /// passing whichever of the two exists, so the claim reaches both whichever starts first.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class CostumeClaimAwake
    {
        static void Postfix(ObjectDB __instance)
        {
            CostumeClaimItems.Register(__instance, ZNetScene.instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    static class CostumeClaimCopy
    {
        static void Postfix(ObjectDB __instance)
        {
            CostumeClaimItems.Register(__instance, ZNetScene.instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class CostumeClaimScene
    {
        static void Postfix(ZNetScene __instance)
        {
            CostumeClaimItems.Register(ObjectDB.instance, __instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    static class CostumeClaimUse
    {
        /// <summary>
        /// The original UseItem runs only when Use did not take over the item.
        /// </summary>
        static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            return !CostumeClaimItems.Use(__instance, inventory, item);
        }
    }
}
