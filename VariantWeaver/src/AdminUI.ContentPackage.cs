/*
 * Draws several admin panels and runs content-package import. The readiness panel re-checks the
 * world for broken links. The costume panels send player-costume requests to the server. A scan
 * step fills a costume catalog a little at a time. Package work starts from the file picker's
 * callback and goes through StartContentWork, which sets contentBusy. GuardContentWork then steps
 * the routine and any nested routines by hand. Both the picker callback and GuardContentWork
 * compare a captured contentGeneration with the current one, so they abandon their work once the
 * generation moves on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver {
  public sealed partial class AdminUI {
    /// <summary>
    /// The issue list is rebuilt only when the world revision differs from the cached one. "Check
    /// again" sets the cache to -1 to force that mismatch.
    /// </summary>
    void DrawContentReadiness() {
      BeginPanel();
      if (contentReadinessRevision != p.View.world.revision) {
        contentIssues = ContentReadiness.Review(p.View.world, p.Catalog.HasItem, p.Catalog.HasPrefab);
        contentReadinessRevision = p.View.world.revision;
      }
      GUILayout.Label(contentIssues.Count == 0 ? "No missing links or unavailable items found."
        : contentIssues.Count(issue => issue.error) + " things to fix · " + contentIssues.Count(issue => !issue.error) + " notes", heading);
      WorkshopButton("Check again", () => contentReadinessRevision = -1);
      foreach (var issue in contentIssues.Take(60)) {
        string text = (issue.error ? "!  " : "•  ") + issue.name + " · " + issue.message;
        // The button width is reserved only on Graph rows, plus 14 px of spacing, and the label
        // never gets less than 80 px. Example: a content width of 500, a button of 104 and padding
        // of 20 leave 500 - 118 - 20 = 362.
        float buttonWidth = TextButtonWidth("Open graph", 104, null), width = Mathf.Max(80f, MenuContentWidth - (issue.kind == "Graph" ? buttonWidth + 14f : 0) - framedPanel.padding.horizontal);
        // The row is as tall as the wrapped text needs, but never less than 32 px.
        float row = Mathf.Max(32, small.CalcHeight(new GUIContent(text), width) + 2);
        GUILayout.BeginHorizontal();
        GUILayout.Label(text, small, GUILayout.MinWidth(0), GUILayout.MinHeight(row), GUILayout.ExpandWidth(true));
        if (issue.kind == "Graph" && GUILayout.Button("Open graph", GUILayout.Width(buttonWidth), GUILayout.MinHeight(TextButtonHeight("Open graph", buttonWidth, 32, null)))) {
          // Drafts are searched before published graphs, so a draft wins when both share the id.
          // If neither matches, the click does nothing.
          Graph target = p.View.world.drafts.Concat(p.View.world.graphs).FirstOrDefault(graph => graph.id == issue.id);
          if (target != null) OpenGraph(target.id);
        }
        GUILayout.EndHorizontal();
      }
      if (contentIssues.Count > 60) GUILayout.Label("Showing the first 60. Fix a few links and check again.", small);
      EndPanel();
    }
    /// <summary>
    /// Empty entries and parameter tokens are skipped, since they name no concrete item. Distinct
    /// drops repeated messages, such as one record listing the same missing item twice.
    /// </summary>
    List<string> MissingPackagePrefabs(ContentPackage content) {
      List<string> missing = new List<string>();
      foreach (var record in ContentPackages.Records(content)) {
        foreach (string item in ContentReadiness.Items(record).Where(item => item != "" && !GraphParameters.IsToken(item)))
          if (!p.Catalog.HasItem(item)) missing.Add(record.Name + ": missing item " + item);
        if (record.value is Spawner spawner && !p.Catalog.HasPrefab(spawner.prefab)) missing.Add(record.Name + ": missing creature " + spawner.prefab);
        if (record.value is CostumeReward cosmetic && !p.Catalog.HasPrefab(cosmetic.costume.prefab)) missing.Add(record.Name + ": missing model " + cosmetic.costume.prefab);
        if (record.value is PropHuntEvent hunt) foreach (string model in hunt.props.Where(model => !p.Catalog.HasPrefab(model))) missing.Add(record.Name + ": missing prop " + model);
      }
      return missing.Distinct().ToList();
    }
    /// <summary>
    /// Only one picker may be open at a time. The captured generation makes a result that arrives
    /// after contentGeneration changes get ignored.
    /// </summary>
    void BrowseContentPackage() {
      if (nativeMediaDialog != null) throw new InvalidOperationException("Close the current file picker first.");
      int generation = contentGeneration;
      nativeMediaResult = path => {
        if (generation != contentGeneration) return;
        contentImportPath = path;
        StartContentWork(ReadContentPackage());
      };
      nativeMediaDialog = NativeMediaPicker.Browse("Package");
    }
    /// <summary>
    /// Only one package job runs at a time. GuardContentWork's finally block clears contentBusy
    /// again.
    /// </summary>
    void StartContentWork(IEnumerator work) {
      if (contentBusy) throw new InvalidOperationException("Finish the current package first.");
      contentBusy = true;
      p.StartCoroutine(GuardContentWork(work, contentGeneration));
    }
    /// <summary>
    /// Nested IEnumerators are pushed and run inline rather than handed to Unity, and any other
    /// yielded value is passed through to Unity. Work stops when the generation changes, the
    /// network instance is gone, or admin rights are lost. An exception ends the job and becomes
    /// the status and content message.
    /// </summary>
    IEnumerator GuardContentWork(IEnumerator work, int generation) {
      var stack = new Stack<IEnumerator>();
      stack.Push(work);
      try {
        while (stack.Count > 0 && generation == contentGeneration && ZNet.instance && p.View.isAdmin) {
          bool advanced = false; object current = null; Exception caught = null;
          // C# forbids yield inside a try that has a catch, so the error is captured here and
          // handled after the block.
          try { advanced = stack.Peek().MoveNext(); if (advanced) current = stack.Peek().Current; }
          catch (Exception error) { caught = error; }
          if (caught != null) { p.Status = contentMessage = caught.GetBaseException().Message; yield break; }
          // A finished enumerator is disposed so its own finally blocks run, such as
          // ReadContentPackage's cleanup. Its parent resumes on the next pass.
          if (!advanced) { (stack.Pop() as IDisposable)?.Dispose(); continue; }
          if (current is IEnumerator nested) stack.Push(nested);
          else yield return current;
        }
      } finally {
        while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
        // A newer job belongs to a later generation, so only the job's own generation may clear
        // the busy flag.
        if (generation == contentGeneration) contentBusy = false;
      }
    }
    IEnumerator ReadContentPackage() {
      // Surrounding whitespace and quotes are stripped, so a pasted ` "pack.zip" ` becomes
      // pack.zip.
      string file = (contentImportPath ?? "").Trim().Trim('"');
      if (string.IsNullOrWhiteSpace(file)) throw new InvalidOperationException("Choose a content ZIP to import.");
      file = Path.GetFullPath(file);
      contentMessage = "Reading package and checking its media…";
      // The archive is read on a worker thread, and the coroutine polls it once per frame.
      var task = Task.Run(() => ContentPackageArchive.Read(file, ContentCache, Transport.Parse<ContentPackage>));
      bool accepted = false;
      try {
        while (!task.IsCompleted) yield return null;
        if (task.IsFaulted) throw task.Exception.GetBaseException();
        // The previous preview's files are cleaned up before it is replaced. The accepted flag
        // tells the finally block that the result now has an owner.
        ContentPackageArchive.Cleanup(contentImport); contentImport = task.Result; accepted = true;
        // The origin defaults to the local player's position when a player exists, otherwise to
        // the origin stored in the package.
        contentOrigin = Player.m_localPlayer ? Plugin.Data(Player.m_localPlayer.transform.position) : contentImport.content.origin;
        contentMessage = "Preview ready. Choose the placement origin and review missing items before importing.";
      } finally {
        // If the coroutine is stopped or fails before accepting, a continuation waits for the
        // task. On success it cleans up the result, and on failure it reads the exception so it is
        // observed.
        if (!accepted) task.ContinueWith(completed => {
          if (completed.Status == TaskStatus.RanToCompletion) ContentPackageArchive.Cleanup(completed.Result);
          else if (completed.IsFaulted) _ = completed.Exception;
        });
      }
    }
    IEnumerator ExportContentPackage() => new ExportContentRoutine(0) { owner = this };
    IEnumerator ExportLegacyImage(ContentPackage content, PreparedContentPackage scratch, WorldDecoration image) => new LegacyImageRoutine(0) { owner = this, content = content, scratch = scratch, image = image };
    // Uploads from before the media library: image bytes stored on the decoration itself.
    static bool LegacyImage(WorldDecoration decoration) => decoration.kind == "Image" && string.IsNullOrEmpty(decoration.mediaId) && (decoration.imageData != "" || decoration.uploaded);
    /// <summary>
    /// A null node or null choices gives false. Otherwise the node counts as a trader when any
    /// choice holds a valid trade.
    /// </summary>
    bool IsTrader => dialogueNode?.choices?.Any(choice => choice?.trade != null && choice.trade.Valid) ?? false;
    /// <summary>
    /// Unscaled time is used, so a choice opened at 10.0 s with a 2 s delay becomes ready at 12.0 s
    /// whatever the time scale.
    /// </summary>
    bool TraderChoiceReady(int index) =>
      dialogueNode != null && index >= 0 && index < dialogueNode.choices.Count && Time.unscaledTimeAsDouble >= dialogueOpenedAt + dialogueNode.choices[index].delay;
    /// <summary>
    /// The global GUI color is restored so later drawing is not tinted.
    /// </summary>
    static void DialogueFill(Rect rect, Color color) {
      var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old;
    }
    /// <summary>
    /// The shared speechStyle is changed only for this draw and restored in finally. The label is
    /// sized from the full text while only the visible part is shown, so the scroll height stays
    /// fixed as the text reveals.
    /// </summary>
    void DrawSpeech(Rect speech) {
      bool oldRich = speechStyle.richText; Color oldText = speechStyle.normal.textColor;
      try {
        speechStyle.richText = dialogueNode?.dialogueRichText == true;
        if (dialogueNode != null && ColorUtility.TryParseHtmlString(dialogueNode.dialogueColor, out Color color)) speechStyle.normal.textColor = color;
        float contentWidth = Mathf.Max(24, speech.width - 24), contentHeight = Mathf.Max(speech.height, speechStyle.CalcHeight(new GUIContent(dialogueText.Text), contentWidth) + 2);
        speechScroll = GUI.BeginScrollView(speech, speechScroll, new Rect(0, 0, contentWidth, contentHeight));
        GUI.Label(new Rect(0, 0, contentWidth, contentHeight), dialogueText.Visible(Time.unscaledTimeAsDouble), speechStyle);
        GUI.EndScrollView();
      } finally { speechStyle.richText = oldRich; speechStyle.normal.textColor = oldText; }
    }
    /// <summary>
    /// Both permissions are required. If the current selection is not among the search results, it
    /// falls back to the first match.
    /// </summary>
    void DrawCostumePlayerAdministration() {
      if (!p.Can("admin.powers") || !p.Can("players.view")) return;
      if (!Section("costumes:players", "Admin controls · Player costumes", true, "")) return;
      BeginPanel();
      GUILayout.Label("Remove a costume or revoke access", heading);
      GUILayout.Label("Only admins can use these controls. Removing the active costume does not remove the player's unlock.", small);
      costumePlayerSearch = Field("Find player", costumePlayerSearch);
      var players = PlayerProfiles.Search(p.View.profiles, costumePlayerSearch);
      if (players.Count == 0) { GUILayout.Label("No matching players. Online and known offline players appear here.", small); EndPanel(); return; }
      if (!players.Any(player => player.identity == costumePlayerSelection)) costumePlayerSelection = players[0].identity;
      Pick("Player", costumePlayerSelection, value => costumePlayerSelection = value, players.Select(player => (player.identity, player.name + (player.online ? " · Online" : " · Offline"))));
      EndPanel();
      var selected = players.Find(player => player.identity == costumePlayerSelection);
      if (selected != null) DrawManagedPlayerCostumes(selected.identity, selected.name, selected.online, selected.peer);
    }
    /// <summary>
    /// Switching to a different player resets the chosen reward and any pending confirmation.
    /// </summary>
    void DrawManagedPlayerCostumes(string identity, string name, bool online, long peer) {
      if (!p.Can("admin.powers") || !p.Can("players.view")) return;
      if (!Section("players:costumes", "Player costumes", true, "")) return;
      if (managedCostumeOwner != identity) { managedCostumeOwner = identity; managedCostumeReward = ""; confirmation = ""; }
      var rewards = p.View.costumeRewardTemplates ?? new List<CostumeReward>();
      var profile = p.View.profiles.Find(row => row.identity == identity || row.recordIdentity == identity);
      string account = profile?.account ?? PlayerProfiles.CanonicalAccount(identity);
      // Unlocks are matched by resolved account, so rows stored under another identity of the same
      // account are included.
      var unlocks = p.View.world.costumeUnlocks.Where(row => PlayerProfiles.ResolveAccount(row.player, p.View.world.identities) == account).ToArray();
      // Only unlocks that are still active at the current time count as owned.
      var owned = unlocks.Where(row => CostumeAccess.Active(row, p.Now)).Select(row => row.reward).ToHashSet();
      BeginPanel();
      GUILayout.Label(owned.Count + " unlocked costume rewards", heading);
      var active = online ? p.View.costumes?.states?.FirstOrDefault(row => row.peer == peer) : null;
      GUILayout.Label(active == null ? "Current: normal player" : "Current: " + active.costume.prefab, small);
      if (online) {
        ConfirmButton("Remove active costume from " + name, () => p.Net.Request(new Packet { op = "costumePlayerRemove", a = identity }));
        GUILayout.Label("The player returns to normal form. Their unlocked costumes remain available.", small);
      } else GUILayout.Label("This player is offline. Revoke a reward below to remove their access before they return.", small);
      if (rewards.Count > 0) {
        if (!rewards.Any(row => row.id == managedCostumeReward)) managedCostumeReward = rewards[0].id;
        Pick("Reward", managedCostumeReward, value => managedCostumeReward = value, rewards.OrderBy(row => row.name).Select(row => (row.id, row.name + (owned.Contains(row.id) ? " · Unlocked" : ""))));
        var unlock = unlocks.FirstOrDefault(row => row.reward == managedCostumeReward);
        if (unlock != null) {
          GUILayout.Label("Access: " + CostumeAccessLabel(unlock.expires), small);
          // Hours are clamped to between 0 and 8760.
          managedCostumeHours = Mathf.Clamp(Number("Hours from now", managedCostumeHours, 144), 0, 8760);
          GUILayout.Label("0 gives unlimited access. This explicitly changes this player's deadline.", small);
          ConfirmButton("Set costume expiration for " + name, () => p.Net.Request(new Packet { op = "costumeRewardExpiration", a = identity, id = managedCostumeReward, value = managedCostumeHours }));
        }
        ConfirmButton("Revoke selected reward from " + name, () => p.Net.Request(new Packet { op = "costumeRewardRevoke", a = identity, id = managedCostumeReward }));
      }
      // With flag set and no id, the request revokes every costume reward for the player.
      ConfirmButton("Revoke all costume access from " + name, () => p.Net.Request(new Packet { op = "costumeRewardRevoke", a = identity, flag = true }));
      GUILayout.Label("Revoking also cancels old claim items. Give a fresh claim or graph reward to grant access again.", small);
      EndPanel();
    }
    /// <summary>
    /// A different Entries list instance restarts the scan from scratch.
    /// </summary>
    void RefreshCostumeCatalog() {
      if (!ReferenceEquals(costumeCatalogSource, p.Catalog.Entries)) {
        costumeCatalogSource = p.Catalog.Entries; costumeCatalog.Clear(); costumeScanIndex = 0; costumeScanFrame = -1;
      }
      // OnGUI runs several times per frame, so the scan advances only on a Layout event and only
      // once per frame.
      if (Event.current.type != EventType.Layout || costumeScanFrame == Time.frameCount) return;
      costumeScanFrame = Time.frameCount;
      // At most 32 entries are examined per frame; a large catalog fills in over several
      // frames.
      int limit = Math.Min(costumeScanIndex + 32, costumeCatalogSource.Count);
      while (costumeScanIndex < limit) {
        var content = costumeCatalogSource[costumeScanIndex++];
        // Entries are skipped when they have no prefab or when CheckPrefab returns any text.
        if (!content.prefab || CostumeModel.CheckPrefab(content.prefab) != "") continue;
        // Traders and flying birds are sorted under creatures even when their kind says otherwise.
        string section = content.kind == "Creature" || content.prefab.GetComponent<Trader>() || content.prefab.GetComponent<RandomFlyingBird>()
          ? "NPCs & creatures" : content.kind == "Building" ? "Buildings" : content.kind == "Item" ? "Items" : "Objects";
        costumeCatalog.Add((content, section));
      }
    }
  }
}
