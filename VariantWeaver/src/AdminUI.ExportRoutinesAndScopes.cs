using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using Splatform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using VariantWeaver.Core;
namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
#if LEFT_OUT_REPEAT // decompiled repeat of the quest card rows (AdminUI.QuestAndSceneDialogue.cs); its fields dth/dtj no longer exist
        private sealed partial class QuestCardRowSizes
        {
            internal string ItemLine(VariantWeaver.Core.ItemAmount item)
            {
                // The chance suffix appears only below 100%. For example, 37.5 shows as "
                // (37.5%)", while 100 or more shows nothing.
                return this.dth.TradeName(item.prefab) + " ×" + item.amount + (item.chance < 100f ? "  (" + item.chance.ToString("0.#") + "%)" : "");
            }

            internal float ObjectiveRowHeight(VariantWeaver.Core.QuestObjective value)
            {
                // Row height is the wrapped text height, with a minimum of 38, plus 12 padding.
                // The 48 subtracted from the width leaves room for the row's side content.
                return Mathf.Max(38f, this.dth.tradeSmall.CalcHeight(new GUIContent(this.dtj(value)), this.contentWidth - 48f)) + 12f;
            }

            internal float ItemRowHeight(VariantWeaver.Core.ItemAmount value)
            {
                // Same rule as objective rows, but with a minimum of 36 and a margin of 46.
                return Mathf.Max(36f, this.dth.tradeSmall.CalcHeight(new GUIContent(this.ItemLine(value)), this.contentWidth - 46f)) + 12f;
            }
        }
#endif
            private sealed class CameraPointScope
            {
                public int moveFrom;
                public int moveTo;
                public AdminUI owner;

                public CameraPointScope()
                {
                }

                internal string PointLabel(int index)
                {
                    VariantWeaver.Core.CameraPoint cameraPoint = this.owner.sceneCue.points[index];
                    string str = string.IsNullOrWhiteSpace(cameraPoint.label) ? "Camera " + (index + 1) : cameraPoint.label;
                    // In timeline mode, the first point is labelled "Start". A "Cut" transition
                    // always shows a travel time of 0s, whatever travelSeconds holds.
                    string str2 = this.owner.sceneCue.timeline ? (index == 0 ? "Start" : cameraPoint.transition + " " + (cameraPoint.transition == "Cut" ? "0" : cameraPoint.travelSeconds.ToString("0.##")) + "s") + "  /  hold " + cameraPoint.holdSeconds.ToString("0.##") + "s" : "Legacy timing";
                    // Arrival time is computed from the whole cue up to this index, so it changes
                    // when earlier points change.
                    return str + "\n" + str2 + "\nArrive " + VariantWeaver.Core.CameraTimeline.Arrival(this.owner.sceneCue, index).ToString("0.##") + "s";
                }

                internal float PointHeight(int index)
                {
                    // The label is measured at a fixed width of 190, plus 4 padding.
                    return this.owner.playerTabSelected.CalcHeight(new GUIContent(this.PointLabel(index)), 190f) + 4f;
                }

                internal void MovePoint()
                {
                    VariantWeaver.Core.CameraTimeline.Move(this.owner.sceneCue, this.moveFrom, this.moveTo);
                    // Keeps the same point selected after it moves to its new index.
                    this.owner.scenePointIndex = this.moveTo;
                }
            }

            private sealed class VendorScope
            {
                public VariantWeaver.Core.VendorListing selected;
                public AdminUI owner;

                public VendorScope()
                {
                }

                internal bool IsListed(VariantWeaver.Core.VendorListing x)
                {
                    // Listings with a null item or an amount of 0 or less are always hidden. The
                    // search matches against the display names and prefab ids of both the item and
                    // the payment.
                    return x != null && x.item != null && x.item.amount > 0 && AdminUI.VendorMatches(this.owner.vendorSearch, new string[] { this.owner.VendorName(x.item.prefab), x.item.prefab, this.owner.VendorName(x.paymentPrefab), x.paymentPrefab });
                }

                internal bool IsSelected(VariantWeaver.Core.VendorListing x)
                {
                    return x.id == this.owner.vendorSelected;
                }

                internal bool IsSelectedListing(VariantWeaver.Core.VendorListing x)
                {
                    return x.id == this.owner.vendorSelected;
                }

                internal bool IsPayment(ItemDrop.ItemData x)
                {
                    return x.m_dropPrefab.name == this.selected.paymentPrefab;
                }
            }
            private sealed class ZoneScope
            {
                public VariantWeaver.Core.Zone selected;
                public bool allSaved;
                public Camera cam;
                public Func<VariantWeaver.Core.Zone, bool> otherFilter;
                public Func<VariantWeaver.Core.Zone, bool> nearbyFilter;

                public ZoneScope()
                {
                }

                internal bool IsOther(VariantWeaver.Core.Zone z)
                {
                    // With no selection, every zone counts as "other".
                    return this.selected == null || z.id != this.selected.id;
                }

                internal bool IsNearby(VariantWeaver.Core.Zone z)
                {
                    // 160000 is 400 squared, so this keeps zones within 400 units of the camera.
                    // The selected zone always passes the enabled check.
                    return (this.allSaved || z.enabled || z == this.selected) && (double)z.position.DistanceSquared(Plugin.Data(this.cam.transform.position)) < 160000.0;
                }
            }
                private sealed class NodeCardScope
                {
                    public VariantWeaver.Core.Node n;
                    public AdminUI owner;
                    public string family;
                    public List<CardField> fields;

                    public NodeCardScope()
                    {
                    }

                    internal string ReadKind()
                    {
                        return this.n.kind;
                    }

                    internal void WriteKind(string v)
                    {
                        this.owner.ChangeNodeType(this.n, v);
                    }

                    internal bool InFamily(VariantWeaver.Core.NodeDefinition d)
                    {
                        return d.Family == this.family;
                    }

                    internal string ReadText1()
                    {
                        return this.n.text;
                    }

                    internal void WriteText1(string v)
                    {
                        this.n.text = v;
                    }

                    internal double ReadTextSpeed()
                    {
                        return this.n.textSpeed;
                    }

                    internal void WriteTextSpeed(double v)
                    {
                        this.n.textSpeed = (float)v;
                    }

                    internal string ReadText2()
                    {
                        return this.n.text;
                    }

                    internal void WriteText2(string v)
                    {
                        this.n.text = v;
                    }

                    internal string ReadText3()
                    {
                        return this.n.text;
                    }

                    internal void WriteText3(string v)
                    {
                        this.n.text = v;
                    }

                    internal string ReadText4()
                    {
                        return this.n.text;
                    }

                    internal void WriteText4(string v)
                    {
                        this.n.text = v;
                    }

                    internal string ReadText5()
                    {
                        return this.n.text;
                    }

                    internal void WriteText5(string v)
                    {
                        this.n.text = v;
                    }

                    internal string ReadLanding()
                    {
                        // Any nonzero number reads as "Land". The write side stores exactly 1 or
                        // 0.
                        return this.n.number != 0.0 ? "Land" : "Bounce";
                    }

                    internal void WriteLanding(string v)
                    {
                        this.n.number = v == "Bounce" ? 0 : 1;
                    }

                    internal bool IsLandingBounce(VariantWeaver.Core.Node x)
                    {
                        // Finds other Bounce nodes already set to Land, excluding this node
                        // itself.
                        return x.kind == "Bounce" && x.number != 0.0 && x.id != this.n.id;
                    }

                    internal string ReadKey1()
                    {
                        return this.n.key;
                    }

                    internal void WriteKey1(string v)
                    {
                        this.n.key = v;
                    }

                    internal string ReadText6()
                    {
                        return this.n.text;
                    }

                    internal void WriteText6(string value)
                    {
                        this.n.text = value;
                    }

                    internal bool IsReferencedEvent(VariantWeaver.Core.CustomEventDefinition value)
                    {
                        return value.id == this.n.reference;
                    }

                    internal string ReadPhase()
                    {
                        return this.n.text;
                    }

                    internal void WritePhase(string phase)
                    {
                        this.n.text = phase;
                    }

                    internal string ReadKeyScope()
                    {
                        return this.n.keyScope;
                    }

                    internal void WriteKeyScope(string v)
                    {
                        this.n.keyScope = v;
                        // Changing the key scope clears the reference, since a reference picked
                        // under the old scope may not exist in the new one.
                        this.n.reference = "";
                    }

                    internal string ReadKey2()
                    {
                        return this.n.key;
                    }

                    internal void WriteKey2(string v)
                    {
                        this.n.key = v;
                    }

                    internal string ReadReference1()
                    {
                        return this.n.reference;
                    }

                    internal void WriteReference1(string v)
                    {
                        this.n.reference = v;
                    }

                    internal string ReadText7()
                    {
                        return this.n.text;
                    }

                    internal void WriteText7(string value)
                    {
                        this.n.text = value;
                    }

                    internal string ReadText8()
                    {
                        return this.n.text;
                    }

                    internal void WriteText8(string value)
                    {
                        this.n.text = value;
                    }

                    internal string ReadText9()
                    {
                        return this.n.text;
                    }

                    internal void WriteText9(string value)
                    {
                        this.n.text = value;
                    }

                    internal string ReadKey3()
                    {
                        return this.n.key;
                    }

                    internal void WriteKey3(string value)
                    {
                        this.n.key = value;
                    }

                    internal string ReadText10()
                    {
                        return this.n.text;
                    }

                    internal void WriteText10(string value)
                    {
                        this.n.text = value;
                    }

                    internal string ReadReference2()
                    {
                        return this.n.reference;
                    }

                    internal void WriteReference2(string value)
                    {
                        this.n.reference = value;
                    }

                    internal string ReadKey4()
                    {
                        return this.n.key;
                    }

                    internal void WriteKey4(string value)
                    {
                        this.n.key = value;
                    }

                    internal string ReadAudioWait()
                    {
                        return this.n.waitForAudio ? "Finished" : "Started";
                    }

                    internal void WriteAudioWait(string value)
                    {
                        this.n.waitForAudio = value == "Finished";
                    }

                    internal string ReadAudience()
                    {
                        return !this.n.@global ? "Source" : "All";
                    }

                    internal void WriteAudience(string v)
                    {
                        this.n.@global = v == "All";
                    }

                    internal string ReadText11()
                    {
                        return this.n.text;
                    }

                    internal void WriteText11(string value)
                    {
                        this.n.text = value;
                    }

                    internal double ReadNumber1()
                    {
                        return this.n.number;
                    }

                    internal void WriteNumber1(double v)
                    {
                        this.n.number = v;
                    }

                    internal double ReadTimerSeconds()
                    {
                        return this.n.timerSeconds;
                    }

                    internal void WriteTimerSeconds(double v)
                    {
                        this.n.timerSeconds = v;
                    }

                    internal double ReadNumber2()
                    {
                        return this.n.number;
                    }

                    internal void WriteNumber2(double value)
                    {
                        this.n.number = value;
                    }

                    internal string ReadSizeDuration()
                    {
                        return this.n.sizeDuration;
                    }

                    internal void WriteSizeDuration(string value)
                    {
                        this.n.sizeDuration = value;
                    }

                    internal string ReadSizeComparison()
                    {
                        return this.n.sizeComparison;
                    }

                    internal void WriteSizeComparison(string value)
                    {
                        this.n.sizeComparison = value;
                    }

                    internal double ReadNumber3()
                    {
                        return this.n.number;
                    }

                    internal void WriteNumber3(double value)
                    {
                        this.n.number = value;
                    }

                    internal string ReadKey5()
                    {
                        return this.n.key;
                    }

                    internal void WriteKey5(string v)
                    {
                        this.n.key = v;
                    }

                    internal string ReadText12()
                    {
                        return this.n.text;
                    }

                    internal void WriteText12(string v)
                    {
                        this.n.text = v;
                    }

                    internal string ReadKey6()
                    {
                        return this.n.key;
                    }

                    internal void WriteKey6(string v)
                    {
                        this.n.key = v;
                    }

                    internal string ReadText13()
                    {
                        return this.n.text;
                    }

                    internal void WriteText13(string v)
                    {
                        this.n.text = v;
                    }

                    internal double ReadNumber4()
                    {
                        return this.n.number;
                    }

                    internal void WriteNumber4(double value)
                    {
                        this.n.number = value;
                    }

                    internal string ReadReference3()
                    {
                        return this.n.reference;
                    }

                    internal void WriteReference3(string v)
                    {
                        this.n.reference = v;
                    }

                    internal string ReadObjectiveItem()
                    {
                        return this.n.objectiveItem;
                    }

                    internal void WriteObjectiveItem(string v)
                    {
                        this.n.objectiveItem = v;
                    }

                    internal double ReadObjectiveCount()
                    {
                        return this.n.objectiveCount;
                    }

                    internal void WriteObjectiveCount(double v)
                    {
                        // Casting to int truncates toward zero, so 2.9 is stored as 2.
                        this.n.objectiveCount = (int)v;
                    }

                    internal string ReadDestination()
                    {
                        return this.n.destination;
                    }

                    internal void WriteDestination(string v)
                    {
                        this.n.destination = v;
                    }

                    internal double ReadTimerAmount()
                    {
                        // timerSeconds is the stored value. The displayed amount is that value
                        // divided by the current unit's length in seconds.
                        return this.n.timerSeconds / QuestTimers.UnitSeconds(this.n.timerUnit);
                    }

                    internal void WriteTimerAmount(double v)
                    {
                        this.n.timerSeconds = v * QuestTimers.UnitSeconds(this.n.timerUnit);
                    }

                    internal string ReadTimerUnit()
                    {
                        return this.n.timerUnit;
                    }

                    internal void WriteTimerUnit(string v)
                    {
                        // Converts the stored seconds so the displayed amount stays the same
                        // across a unit change. For example, 2 minutes becomes 2 hours, assuming
                        // UnitSeconds returns 60 and 3600. The old unit must be read before it is
                        // overwritten.
                        this.n.timerSeconds = this.n.timerSeconds / QuestTimers.UnitSeconds(this.n.timerUnit) * QuestTimers.UnitSeconds(v);
                        this.n.timerUnit = v;
                    }

                    internal string ReadTimerMode()
                    {
                        return this.n.timerMode;
                    }

                    internal void WriteTimerMode(string v)
                    {
                        this.n.timerMode = v;
                    }

                    internal string ReadScope()
                    {
                        // A global node shows "Global" regardless of scope. Choosing any scope
                        // clears the global flag.
                        return !this.n.@global ? this.n.scope : "Global";
                    }

                    internal void WriteScope(string v)
                    {
                        this.n.scope = v;
                        this.n.@global = false;
                    }

                    internal string ReadKey7()
                    {
                        return this.n.key;
                    }

                    internal void WriteKey7(string v)
                    {
                        this.n.key = v;
                    }

                    internal string ReadText14()
                    {
                        return this.n.text;
                    }

                    internal void WriteText14(string v)
                    {
                        this.n.text = v;
                    }

                    internal string ReadText15()
                    {
                        return this.n.text;
                    }

                    internal void WriteText15(string v)
                    {
                        this.n.text = v;
                    }

                    internal double ReadNumber5()
                    {
                        return this.n.number;
                    }

                    internal void WriteNumber5(double v)
                    {
                        this.n.number = v;
                    }

                    internal string ReadVariableScope()
                    {
                        return this.n.@global ? "Global" : "Player";
                    }

                    internal void WriteVariableScope(string v)
                    {
                        this.n.@global = v == "Global";
                    }

                    internal string ReadFlag()
                    {
                        return this.n.number != 0.0 ? "True" : "False";
                    }

                    internal void WriteFlag(string v)
                    {
                        // Stored as 1 or 0. Any nonzero number reads back as "True".
                        this.n.number = v == "True" ? 1 : 0;
                    }

                    internal double ReadNumber6()
                    {
                        return this.n.number;
                    }

                    internal void WriteNumber6(double v)
                    {
                        this.n.number = v;
                    }

                    internal void AddNumber(string label, Func<double> read, Action<double> write)
                    {
                        this.fields.Add(new CardField
                        {
                            label = label,
                            number = true,
                            read = () => read().ToString("R", CultureInfo.InvariantCulture),
                            write = v =>
                            {
                                double number;
                                // Unparseable text is ignored, so the field keeps its previous
                                // value.
                                if (NumericText.TryDouble(v, out number)) write(number);
                            }
                        });
                    }

                    internal void AddReferenceChoice(string label, IEnumerable<(string value, string label)> options2)
                    {
                        // Reference choices allow a "none" option.
                        this.AddChoice(label, () => this.n.reference, v => this.n.reference = v, options2,
                            true);
                    }

                    internal void AddChoice(string label, Func<string> read, Action<string> write, IEnumerable<(string value, string label)> options2, bool none = false)
                    {
                        this.fields.Add(new CardField { label = label, read = read, write = write, options = options2, allowNone = none });
                    }

                    internal void AddText(string label, Func<string> read, Action<string> write, bool area = false, float height = 28f)
                    {
                        this.fields.Add(new CardField { label = label, read = read, write = write, area = area, height = height });
                    }
                }
                private sealed class NodeHitScope
                {
                    public Vector2 point;
                    public AdminUI owner;

                    public NodeHitScope()
                    {
                    }

                    internal bool HitsNode(VariantWeaver.Core.Node n)
                    {
                        return this.owner.NodeRect(n).Contains(this.point);
                    }
                }
                private sealed class JournalScope
                {
                    public VariantWeaver.Core.QuestJournal q;
                    public int maximumObjectives;
                    public AdminUI owner;

                    public JournalScope()
                    {
                    }

                    internal bool InStage(QuestObjective value)
                    {
                        return value.stage == this.q.stage;
                    }

                    internal string ObjectiveLabel(QuestObjective objective)
                    {
                        // Only Item objectives look up a catalog entry. If none is found, the
                        // label falls back to the raw reference.
                        Content content = objective.kind == "Item" ? this.owner.p.Catalog.Entries.Find((item => item.id == objective.reference)) : null;
                        string text = (objective.label != "" ? objective.label : ((!(objective.kind == "Item")) ? ((!(objective.kind == "Npc")) ? "Clear encounter" : "Visit NPC") : (content?.name ?? objective.reference)));
                        // Labels longer than 28 characters are cut to 27 plus an ellipsis, but
                        // only when fewer than 32 objectives are allowed.
                        return (this.maximumObjectives >= 32 || text.Length <= 28) ? text : (text.Substring(0, 27).TrimEnd() + "…");
                    }

                    internal bool IsObjectiveItem(Content entry)
                    {
                        return entry.id == this.q.objectiveItem;
                    }
                }
                private sealed class JournalLineScope
                {
                    public Dictionary<string, int> counts;
                    public AdminUI.JournalScope journal;

                    public JournalLineScope()
                    {
                    }

                    internal string ObjectiveLine(QuestObjective value)
                    {
                        // In preview mode the carried count is not shown. Otherwise counts must
                        // hold an entry for every Item objective id, or the indexer throws.
                        return (this.journal.q.completedObjectives.Contains(value.id) ? "✓ " : "") + this.journal.ObjectiveLabel(value) + ((value.kind != "Item") ? "" : (this.journal.owner.PlayerMenuPreviewActive ? " · Requires " + value.count + " · Carried count unavailable" : ": " + counts[value.id] + " / " + value.count)) + (value.optional ? " (optional)" : "");
                    }
                }
                private sealed class ExportScope
                {
                    public PreparedContentPackage scratch;
                    public VariantWeaver.Core.ContentPackage content;
                    public Func<VariantWeaver.Core.MediaAsset, bool> mediaFilter;

                    public ExportScope()
                    {
                    }

                    internal bool IsUnprepared(VariantWeaver.Core.MediaAsset asset)
                    {
                        return !this.scratch.files.ContainsKey(asset.id);
                    }

                    internal void CleanupAfter(Task completed)
                    {
                        // Reading Exception marks a faulted task's exception as observed, so it is
                        // not reported as unobserved when the task is collected.
                        GC.KeepAlive(completed.Exception);
                        ContentPackageArchive.Cleanup(this.scratch);
                    }
                }
                private sealed class ExportWriteScope
                {
                    public string path;
                    public string metadata;
                    public AdminUI.ExportScope export;

                    public ExportWriteScope()
                    {
                    }

                    internal void Write()
                    {
                        ContentPackageArchive.Write(this.path, this.export.content, this.metadata, this.export.scratch.files);
                    }
                }
                private sealed class MediaCopyScope
                {
                    public MediaClient.Entry entry;
                    public string destination;

                    public MediaCopyScope()
                    {
                    }

                    internal void CopyFile()
                    {
                        // Overwrites any existing file at the destination.
                        File.Copy(this.entry.path, this.destination, true);
                    }
                }
                private sealed class MediaMatchScope
                {
                    public VariantWeaver.Core.MediaAsset asset;

                    public MediaMatchScope()
                    {
                    }

                    internal bool SameContent(VariantWeaver.Core.MediaAsset item)
                    {
                        // Two assets count as the same content only when hash, kind, extension and
                        // byte size all match.
                        return item.hash == this.asset.hash && item.kind == this.asset.kind && item.extension == this.asset.extension && item.bytes == this.asset.bytes;
                    }
                }
                private sealed class UploadScope
                {
                    public VariantWeaver.Core.MediaAsset uploaded;

                    public UploadScope()
                    {
                    }

                    internal void Store(VariantWeaver.Core.MediaAsset item)
                    {
                        this.uploaded = item;
                    }

                    internal bool IsUploaded(VariantWeaver.Core.MediaAsset item)
                    {
                        return item.id == this.uploaded.id;
                    }

                    internal bool IsUploadedAsset(VariantWeaver.Core.MediaAsset item)
                    {
                        return item.id == this.uploaded.id;
                    }
                }
                private sealed class ExportContentRoutine : IEnumerator<object>, IEnumerator, IDisposable
                {
                    private int state;
                    private object current;
                    public AdminUI owner;
                    private AdminUI.ExportWriteScope writer;
                    private AdminUI.MediaCopyScope copy;
                    private AdminUI.ExportScope export;
                    private Task task;
                    private IEnumerator<VariantWeaver.Core.WorldDecoration> legacyImages;
                    private IEnumerator<VariantWeaver.Core.MediaAsset> pendingMedia;
                    private VariantWeaver.Core.MediaAsset asset;
                    private float deadline;

                    [DebuggerHidden]
                    public ExportContentRoutine(int state)
                    {
                        this.state = state;
                    }

                    [DebuggerHidden]
                    void IDisposable.Dispose()
                    {
                        int state = this.state;
                        // Only states inside a guarded region own resources. -3 is the whole
                        // export, -4 is the legacy-image loop, -5 is the media loop with no entry
                        // held, and -6 is the media loop holding an acquired entry. The positive
                        // states 1 to 4 are the yields inside those regions.
                        if ((state >= -6 && state <= -3) || (state >= 1 && state <= 4))
                        {
                            try
                            {
                                if (state == -4 || state == 1)
                                {
                                    this.DisposeLegacyImages();
                                }
                                else if (state == -6 || state == -5 || state == 2 || state == 3)
                                {
                                    try
                                    {
                                        // State -5 means the current media entry was already
                                        // released, or was never acquired. Releasing it again
                                        // would double-release the MediaClient entry.
                                        if (state != -5)
                                            this.ReleaseMedia();
                                    }
                                    finally
                                    {
                                        this.DisposePendingMedia();
                                    }
                                }
                            }
                            finally
                            {
                                // The scratch directory is always cleaned up, even when disposal
                                // happens mid-export. FinishExport defers the cleanup if a
                                // background copy or write is still running.
                                this.FinishExport();
                            }
                        }
                        this.writer = null;
                        this.copy = null;
                        this.export = null;
                        this.task = null;
                        this.legacyImages = null;
                        this.pendingMedia = null;
                        this.asset = null;
                        this.state = -2;
                    }

                    /// <summary>
                    /// Hand-written iterator state machine. State 0 is a fresh start, states 1 to 4
                    /// are suspended yields, negative states are "running inside a guarded region",
                    /// and -2 means disposed. The negative value tells Dispose which resources are
                    /// still held if an exception escapes.
                    /// </summary>
                    bool IEnumerator.MoveNext()
                    {
                        bool handled = false;
                        try
                        {
                            int resume = this.state;
                            AdminUI owner = this.owner;
                            switch (resume)
                            {
                                case 0:
                                    this.state = -1;
                                    this.export = new AdminUI.ExportScope();
                                    VariantWeaver.Core.Vec vec = Player.m_localPlayer ? Plugin.Data(Player.m_localPlayer.transform.position) : default(VariantWeaver.Core.Vec);
                                    // The world is copied before capture, so the package snapshot
                                    // does not change while later frames yield. A radius of 0 is
                                    // passed when "nearby only" is off.
                                    this.export.content = VariantWeaver.Core.ContentPackages.Capture(AdminUI.Copy<VariantWeaver.Core.WorldData>(owner.p.View.world), owner.contentGraph, vec, owner.contentNearby ? owner.contentRadius : 0.0f);
                                    this.export.scratch = new PreparedContentPackage()
                                    {
                                        content = this.export.content,
                                        directory = Path.Combine(owner.ContentCache, VariantWeaver.Core.Id.New())
                                    };
                                    this.task = null;
                                    // The scratch folder gets a fresh id, so concurrent or
                                    // repeated exports never share files.
                                    Directory.CreateDirectory(this.export.scratch.directory);
                                    this.state = -3;
                                    this.writer = new AdminUI.ExportWriteScope();
                                    this.writer.export = this.export;
                                    // Legacy images are processed first. Each one is turned into a
                                    // MediaAsset and added to content.mediaAssets and
                                    // scratch.files. The media loop below then skips those through
                                    // IsUnprepared.
                                    this.legacyImages = this.writer.export.content.decorations.Where(AdminUI.LegacyImage).GetEnumerator();
                                    this.state = -4;
                                    break;
                                case 1:
                                    this.state = -4;
                                    break;
                                case 2:
                                case 3:
                                    this.state = -6;
                                    break;
                                case 4:
                                    this.state = -3;
                                    break;
                                default:
                                    handled = true;
                                    return false;
                            }
                            if (resume == 0 || resume == 1)
                            {
                                if (this.legacyImages.MoveNext())
                                {
                                    // Yields the nested LegacyImageRoutine. The coroutine runner
                                    // drives it to completion before resuming here with state 1.
                                    this.current = owner.ExportLegacyImage(this.writer.export.content, this.writer.export.scratch, this.legacyImages.Current);
                                    this.state = 1;
                                    handled = true;
                                    return true;
                                }
                                this.DisposeLegacyImages();
                                this.legacyImages = null;
                                // The filter is cached on the scope, so the same delegate instance
                                // is reused. Assets already written by the legacy step are
                                // excluded by id.
                                this.pendingMedia = this.writer.export.content.mediaAssets.Where(this.writer.export.mediaFilter ?? (this.writer.export.mediaFilter = new Func<VariantWeaver.Core.MediaAsset, bool>(this.writer.export.IsUnprepared))).GetEnumerator();
                                this.state = -5;
                            }
                            if (resume != 4)
                            {
                                // On resume from state 2 or 3, the loop body is re-entered without
                                // advancing the enumerator, so the same asset continues where it
                                // paused.
                                while (resume == 2 || resume == 3 || this.pendingMedia.MoveNext())
                                {
                                    if (resume != 2 && resume != 3)
                                    {
                                        this.asset = this.pendingMedia.Current;
                                        this.copy = new AdminUI.MediaCopyScope();
                                        owner.contentMessage = "Fetching media from the server: " + this.asset.name;
                                        this.copy.entry = MediaClient.Acquire(owner.p, this.asset, false);
                                        this.state = -6;
                                        // Each media fetch gets 180 seconds of real time, measured
                                        // with realtimeSinceStartup so a paused timeScale does not
                                        // stall it.
                                        this.deadline = UnityEngine.Time.realtimeSinceStartup + 180f;
                                    }
                                    if (resume != 3)
                                    {
                                        // Waits one frame at a time until the entry is ready,
                                        // fails, or the deadline passes.
                                        if (!this.copy.entry.ready && !this.copy.entry.failed && UnityEngine.Time.realtimeSinceStartup < this.deadline)
                                        {
                                            this.current = null;
                                            this.state = 2;
                                            handled = true;
                                            return true;
                                        }
                                        if (!this.copy.entry.ready)
                                            throw new InvalidDataException(this.asset.name + ": " + (this.copy.entry.error != "" ? this.copy.entry.error : "Media transfer timed out."));
                                        this.copy.destination = Path.Combine(this.writer.export.scratch.directory, VariantWeaver.Core.MediaRules.FileName(this.asset));
                                        // The copy runs on a worker thread so a large file does
                                        // not block the Unity main thread. Completion is polled
                                        // each frame through state 3.
                                        this.task = Task.Run(new Action(this.copy.CopyFile));
                                    }
                                    // Clears the resume marker so the next loop iteration advances
                                    // the enumerator normally.
                                    resume = -1;
                                    if (!this.task.IsCompleted)
                                    {
                                        this.current = null;
                                        this.state = 3;
                                        handled = true;
                                        return true;
                                    }
                                    if (this.task.IsFaulted)
                                        throw this.task.Exception.GetBaseException();
                                    // Dictionary.Add throws on a duplicate id. Ids are unique here
                                    // only because IsUnprepared filtered out the ones already
                                    // added.
                                    this.writer.export.scratch.files.Add(this.asset.id, this.copy.destination);
                                    // The entry is released only after the copy finishes, so the
                                    // cached file is not freed while it is still being read.
                                    this.ReleaseMedia();
                                    this.copy = null;
                                    this.asset = null;
                                }
                                this.DisposePendingMedia();
                                this.pendingMedia = null;
                                this.writer.path = Path.Combine(ExportStorage.DirectoryPath(BepInEx.Paths.ConfigPath), "content-" + VariantWeaver.Core.Id.New() + ".weaver.zip");
                                // Metadata is serialized on the main thread before the background
                                // write, so the worker only touches prepared data.
                                this.writer.metadata = Transport.Json(this.writer.export.content, true);
                                this.task = Task.Run(new Action(this.writer.Write));
                            }
                            // Resume point for state 4: the archive write is polled each frame
                            // until the task completes.
                            if (!this.task.IsCompleted)
                            {
                                this.current = null;
                                this.state = 4;
                                handled = true;
                                return true;
                            }
                            if (this.task.IsFaulted)
                                throw this.task.Exception.GetBaseException();
                            owner.contentMessage = owner.p.Status = "Exported: " + this.writer.path;
                            this.writer = null;
                            // On success, the scratch files are removed once the archive holds
                            // them. The task is already complete here, so the cleanup runs
                            // immediately.
                            this.FinishExport();
                            handled = true;
                            return false;
                        }
                        finally
                        {
                            // Any exception or early exit runs Dispose, so held image and media
                            // entries are released and the scratch directory is removed. Every
                            // successful path sets handled, so Dispose is skipped there.
                            if (!handled)
                                ((IDisposable)this).Dispose();
                        }
                    }

                    private void FinishExport()
                    {
                        this.state = -1;
                        // A task still running cannot have its files deleted underneath it.
                        // Cleanup is chained as a continuation instead.
                        if (this.task == null || this.task.IsCompleted)
                            ContentPackageArchive.Cleanup(this.export.scratch);
                        else
                            this.task.ContinueWith(new Action<Task>(this.export.CleanupAfter));
                    }

                    private void DisposeLegacyImages()
                    {
                        // Setting the state back to the outer region first means a second Dispose
                        // will not dispose the same enumerator twice.
                        this.state = -3;
                        if (this.legacyImages == null)
                            return;
                        this.legacyImages.Dispose();
                    }

                    private void DisposePendingMedia()
                    {
                        this.state = -3;
                        if (this.pendingMedia == null)
                            return;
                        this.pendingMedia.Dispose();
                    }

                    private void ReleaseMedia()
                    {
                        // Moves the state to -5 before releasing, so Dispose will not release this
                        // entry a second time.
                        this.state = -5;
                        MediaClient.Release(this.copy.entry);
                    }

                    object IEnumerator<object>.Current
                    {
                        [DebuggerHidden]
                        get
                        {
                            return this.current;
                        }
                    }

                    [DebuggerHidden]
                    void IEnumerator.Reset()
                    {
                        throw new NotSupportedException();
                    }

                    object IEnumerator.Current
                    {
                        [DebuggerHidden]
                        get
                        {
                            return this.current;
                        }
                    }
                }
                private sealed class LegacyImageRoutine : IEnumerator<object>, IEnumerator, IDisposable
                {
                    private int state;
                    private object current;
                    public VariantWeaver.Core.WorldDecoration image;
                    public AdminUI owner;
                    public PreparedContentPackage scratch;
                    public VariantWeaver.Core.ContentPackage content;
                    private WorldImageCache.Entry entry;
                    private float deadline;

                    [DebuggerHidden]
                    public LegacyImageRoutine(int state)
                    {
                        this.state = state;
                    }

                    [DebuggerHidden]
                    void IDisposable.Dispose()
                    {
                        // States -3 and 1 mean an image cache entry is still held and must be
                        // released.
                        switch (this.state)
                        {
                            case -3:
                            case 1:
                                try
                                {
                                }
                                finally
                                {
                                    this.ReleaseImage();
                                }
                                break;
                        }
                        this.entry = null;
                        this.state = -2;
                    }

                    /// <summary>
                    /// Nested routine converting one decoration into a MediaAsset. Inline base64
                    /// data is decoded directly. Otherwise the image is fetched through
                    /// WorldImageCache, redrawn and PNG-encoded.
                    /// </summary>
                    bool IEnumerator.MoveNext()
                    {
                        bool handled = false;
                        try
                        {
                            switch (this.state)
                            {
                                case 0:
                                    this.state = -1;
                                    // Decorations with inline image data skip the fetch entirely,
                                    // and state stays -1 so the decode branch below runs.
                                    if (this.image.imageData != "")
                                        break;
                                    this.owner.contentMessage = "Reading older image: " + this.image.name;
                                    this.entry = WorldImageCache.Acquire("", "", WorldImageRules.AllowedHosts, this.image.id, this.image.imageHash);
                                    this.state = -3;
                                    this.deadline = UnityEngine.Time.realtimeSinceStartup + 180f;
                                    break;
                                case 1:
                                    this.state = -3;
                                    break;
                                default:
                                    handled = true;
                                    return false;
                            }
                            byte[] data;
                            if (this.state == -1)
                            {
                                data = Convert.FromBase64String(this.image.imageData);
                            }
                            else
                            {
                                // "Loading image…" is the cache's in-progress marker. Any other
                                // error text while the texture is missing counts as a failure.
                                if (!this.entry.texture && this.entry.error == "Loading image…" && UnityEngine.Time.realtimeSinceStartup < this.deadline)
                                {
                                    this.current = null;
                                    this.state = 1;
                                    handled = true;
                                    return true;
                                }
                                if (!this.entry.texture)
                                    throw new InvalidDataException(this.image.name + ": " + this.entry.error);
                                Texture2D texture = this.entry.texture;
                                // The texture is blitted through a temporary RenderTexture and
                                // read back, because the cached texture may not be CPU-readable.
                                // The previous active target is restored in the finally block.
                                RenderTexture temporary = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
                                RenderTexture active = RenderTexture.active;
                                Texture2D texture2D1 = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                                try
                                {
                                    Graphics.Blit(texture, temporary);
                                    RenderTexture.active = temporary;
                                    texture2D1.ReadPixels(new Rect(0.0f, 0.0f, texture.width, texture.height), 0, 0);
                                    texture2D1.Apply();
                                    data = texture2D1.EncodeToPNG();
                                }
                                finally
                                {
                                    RenderTexture.active = active;
                                    RenderTexture.ReleaseTemporary(temporary);
                                    // The readback texture is only an intermediate, so it is
                                    // destroyed even if encoding throws.
                                    UnityEngine.Object.Destroy(texture2D1);
                                }
                                this.ReleaseImage();
                                this.entry = null;
                            }
                            // A first byte of 137 is the PNG signature start. Any other data is
                            // treated as JPEG.
                            string extension = data[0] == (byte)137 ? ".png" : ".jpg";
                            VariantWeaver.Core.MediaAsset mediaAsset = new VariantWeaver.Core.MediaAsset()
                            {
                                name = this.image.name,
                                kind = "Image",
                                hash = VariantWeaver.Core.MediaRules.Hash(data),
                                extension = extension,
                                bytes = data.Length
                            };
                            // Enforces a 16 MiB limit (16777216 bytes) before anything is written
                            // to scratch.
                            VariantWeaver.Core.MediaRules.Validate(mediaAsset, 16777216);
                            string str = Path.Combine(this.scratch.directory, VariantWeaver.Core.MediaRules.FileName(mediaAsset));
                            File.WriteAllBytes(str, data);
                            this.scratch.files.Add(mediaAsset.id, str);
                            this.content.mediaAssets.Add(mediaAsset);
                            // Links the decoration to the new asset, so the exported package
                            // refers to the media file rather than the inline data.
                            VariantWeaver.Core.MediaRules.Apply(mediaAsset, this.image);
                            handled = true;
                            return false;
                        }
                        finally
                        {
                            if (!handled)
                                ((IDisposable)this).Dispose();
                        }
                    }

                    private void ReleaseImage()
                    {
                        // Setting the state to -1 first means Dispose will not release the same
                        // entry again.
                        this.state = -1;
                        WorldImageCache.Release(this.entry);
                    }

                    object IEnumerator<object>.Current
                    {
                        [DebuggerHidden]
                        get
                        {
                            return this.current;
                        }
                    }

                    [DebuggerHidden]
                    void IEnumerator.Reset()
                    {
                        throw new NotSupportedException();
                    }

                    object IEnumerator.Current
                    {
                        [DebuggerHidden]
                        get
                        {
                            return this.current;
                        }
                    }
                }
#if LEFT_OUT_REPEAT // decompiled repeat of ImportContent (AdminPrivacyClient.cs) without MoveNext; see README
                private sealed partial class ImportContentRoutine : IEnumerator<object>, IEnumerator, IDisposable
                {
                    private int state;
                    private object current;
                    public AdminUI owner;
                    private AdminUI.UploadScope upload;
                    private AdminUI.MediaMatchScope match;
                    private PreparedContentPackage scratch;
                    private VariantWeaver.Core.ContentPackage content;
                    private Dictionary<string, string> files;
                    private List<MediaAsset>.Enumerator assets;
                    private float deadline;

                    [DebuggerHidden]
                    public ImportContentRoutine(int state)
                    {
                        this.state = state;
                    }

                    [DebuggerHidden]
                    void IDisposable.Dispose()
                    {
                        // States -3 through 3 hold a resource that emk releases. Every other state
                        // has nothing to free.
                        switch (this.state)
                        {
                            case -3:
                            case 1:
                            case 2:
                            case 3:
                                try
                                {
                                }
                                finally
                                {
                                    this.emk();
                                }
                                break;
                        }
                        this.upload = null;
                        this.match = null;
                        this.scratch = null;
                        this.content = null;
                        this.files = null;
                        // Resets the struct enumerator to default, because a struct field cannot
                        // be set to null.
                        this.assets = new List<MediaAsset>.Enumerator();
                        this.state = -2;
                    }
                }
#endif

    }
}
