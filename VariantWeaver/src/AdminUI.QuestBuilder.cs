/*
 * Draws four parts of the admin menu with Unity's immediate-mode GUI: a floating prop hunt board,
 * a quest builder form, an objective editor shared with dialogue nodes, and the inspector fields
 * for dialogue and reply nodes. Each Draw method runs on every GUI pass and reads and writes
 * fields of the partial class directly, such as drafts, scroll positions and the board's window
 * rect, so edits take effect as the user types. Prop hunt actions are not applied locally; they
 * are sent as Packet requests carrying an op string and the event id, and the board shows whatever
 * PropHuntClient.View holds. The quest builder passes its draft to QuestBuilder.Build and, on
 * success, swaps the result in as the current graph.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;
using Splatform;
using UnityEngine.UI;
using TMPro;
using GUIFramework;
namespace VariantWeaver {
    public sealed partial class AdminUI {
        /// <summary>
        /// The close request is sent only when a view exists, because it needs the view's eventId.
        /// Clearing the open flag, stamping EscapeFrame and releasing input happen either way, so
        /// the board can still close after the view has gone.
        /// </summary>
        void ClosePropHuntBoard(){if(PropHuntClient.View!=null)p.Net.Request(new Packet{op="propHuntClose", id=PropHuntClient.View.eventId}); propHuntBoardOpen=false; EscapeFrame=Time.frameCount;ReleaseInput();}
        /// <summary>
        /// Reuses the board's costume chooser inside the menu, with a width 28 less than the menu
        /// content width.
        /// </summary>
        void DrawPropHuntCostumeChoices(){DrawPropHuntChooser(PropHuntClient.View, MenuContentWidth - 28f);}
        void DrawPropHuntBoard(){
            // If the view has disappeared, the board closes itself instead of drawing from a null
            // view.
            var view=PropHuntClient.View; if(view==null){ClosePropHuntBoard();return;}
            // The rect returned by GUI.Window is stored back, so a drag carries over to the next
            // frame. The lambda captures this frame's view.
            propHuntBoardWindow=GUI.Window(512534,propHuntBoardWindow,(GUI.WindowFunction)(_=>{
                DrawMenuFrame(new Rect(0,0,propHuntBoardWindow.width,propHuntBoardWindow.height));
                // Insets the content 18 on each side horizontally, with 16 at the top and 16 at
                // the bottom.
                GUILayout.BeginArea(new Rect(18,16,propHuntBoardWindow.width-36,propHuntBoardWindow.height-32));
                GUILayout.BeginHorizontal();
                GUILayout.Label(view.name,heading);
                GUILayout.FlexibleSpace();
                float closeWidth=TextButtonWidth("Close",70f); if(GUILayout.Button("Close",GUILayout.Width(closeWidth),GUILayout.MinHeight(TextButtonHeight("Close",closeWidth,30f)))) ClosePropHuntBoard();
                GUILayout.EndHorizontal();
                // A null phase is shown as LOBBY.
                GUILayout.Label("PROP HUNT  ·  "+(view.phase??"Lobby").ToUpperInvariant(),small);
                GUILayout.Space(8);
                BeginPanel();
                GUILayout.BeginHorizontal();
                GUILayout.Label(view.result,heading,GUILayout.MinWidth(0),GUILayout.ExpandWidth(true));
                // The timer appears only in the three timed phases. Math.Ceiling rounds up, so 2.1
                // seconds left shows as "3s".
                if(view.phase=="Countdown"||view.phase=="Hiding"||view.phase=="Hunting"){double seconds=Math.Ceiling(view.seconds);GUILayout.Label(seconds.ToString()+"s",heading,GUILayout.Width(72));}
                GUILayout.EndHorizontal();
                // Checks run in a fixed order: spectating comes first, then not joined, then the
                // Lobby and Countdown phases, then seeker, then found, and anything else means
                // hider. For example, a joined seeker in Countdown reads "You are ready" because
                // the phase test runs before the team test.
                string standing=view.spectator?"Watching this round":!view.joined?"You have not joined":view.phase=="Lobby"||view.phase=="Countdown"?"You are ready":view.seeker?"Your team: Seekers":view.found?"You were found":"Your team: Hiders";
                GUILayout.Label(standing+" · "+view.players+" / "+view.maximumPlayers+" players",small);
                GUILayout.Space(6);
                // && binds tighter than ||, so the button shows for an unjoined player in Lobby,
                // or whenever CanReopen is true whether or not the player has joined; in the
                // second case it reads "Join next round". Both labels send the same propHuntJoin
                // packet.
                if(view.phase=="Lobby"&&!view.joined||PropHuntAccess.CanReopen(view.phase)) ActionButtons((PropHuntAccess.CanReopen(view.phase)?"Join next round":"Join round",()=>Send(new Packet{op="propHuntJoin", id=view.eventId})));
                // Watching sends the same propHuntJoin packet as joining.
                if(view.canSpectate) ActionButtons(("Watch this round",()=>Send(new Packet{op="propHuntJoin", id=view.eventId})));
                // Starting requires being joined or admin, and the packet carries the round id in
                // a. When canStart is false, the hint is shown only if it is not empty.
                if(view.phase=="Lobby"){if(view.joined||view.admin){if(view.canStart)ActionButtons(("Start round",()=>Send(new Packet{op="propHuntStart", id=view.eventId, a=view.roundId})));else if(!String.IsNullOrEmpty(view.startHint))GUILayout.Label(view.startHint,small);}}
                // Leaving is offered to joined players in every phase from Lobby through Hunting.
                if(view.joined&&(view.phase=="Lobby"||view.phase=="Countdown"||view.phase=="Hiding"||view.phase=="Hunting")) ActionButtons(("Leave round",()=>Send(new Packet{op="propHuntLeave", id=view.eventId})));
                // This note appears only when no other action lets the player take part: not
                // joined, a timed phase, and spectating not offered.
                if(!view.joined&&(view.phase=="Countdown"||view.phase=="Hiding"||view.phase=="Hunting")&&!view.canSpectate) GUILayout.Label("This round is underway. Join when the next lobby opens.",small);
                EndPanel();
                GUILayout.Space(8);
                propHuntBoardScroll=GUILayout.BeginScrollView(propHuntBoardScroll);
                // The chooser gets the window width minus 84.
                DrawPropHuntChooser(view, propHuntBoardWindow.width - 84f);
                // The roster section is drawn only when the roster is not an empty string.
                if(view.roster!=""){GUILayout.Label("Players in this round",heading);GUILayout.Label(view.roster);GUILayout.Space(10);}
                BeginPanel(); GUILayout.Label("Arena rules",heading); GUILayout.Label(view.rules,small); if(view.rulesEnforced)GUILayout.Label("Rules set by the server",small); EndPanel();
                GUILayout.Space(8); GUILayout.Label("Lifetime leaderboard",heading);GUILayout.Label(view.scoreboard);
                // Admins can stop the round in any phase. The two score clears are hidden during
                // Countdown, Hiding and Hunting, and both go through ConfirmButton.
                if(view.admin){GUILayout.Space(10);GUILayout.Label("Admin controls",small);ActionButtons(("Stop / new lobby",()=>Send(new Packet{op="propHuntReset", id=view.eventId})));if(view.phase!="Countdown"&&view.phase!="Hiding"&&view.phase!="Hunting"){GUILayout.BeginHorizontal();ConfirmButton("Clear round finds",()=>Send(new Packet{op="propHuntResetRoundScores", id=view.eventId}));ConfirmButton("Clear lifetime leaderboard",()=>Send(new Packet{op="propHuntResetScores", id=view.eventId}));GUILayout.EndHorizontal();GUILayout.Label("Score resets keep reward cooldowns.",small);}}
                GUILayout.Label("Players take normal damage. No combat powers are granted. Stay inside the zone to keep your place.",small);
                // The drag handle covers only the top 30 units, so the controls below it stay
                // clickable.
                GUILayout.EndScrollView(); GUILayout.EndArea(); GUI.DragWindow(new Rect(0,0,propHuntBoardWindow.width,30));
            }),"");
        }
        /// <summary>
        /// Edits questBuilderDraft in place across frames. "Create graph" turns the draft into the
        /// active Weaver graph, bound to the chosen NPC.
        /// </summary>
        void DrawQuestBuilder(){
            GUILayout.Label("Build a quest",heading);GUILayout.Label("Choose objectives and a reward. The result is an editable graph you can publish and link to your NPC.",small);
            // The scroll height is the window height minus 330, with a floor of 240. A 500-high
            // window gives 240, and an 800-high window gives 470.
            questBuilderScroll=GUILayout.BeginScrollView(questBuilderScroll,false,false,GUIStyle.none,menuSkin.verticalScrollbar,GUILayout.Height(Mathf.Max(240f, window.height-330f)));
            BeginPanel();
            questBuilderDraft.name=Field("Quest name",questBuilderDraft.name); questBuilderDraft.key=Field("Quest key",questBuilderDraft.key);
            // The instruction text is capped at 256 characters.
            GUILayout.Label("Instructions"); questBuilderDraft.instruction=GUILayout.TextArea(questBuilderDraft.instruction,256,GUILayout.Height(80));
            // The quest giver is kept in questBuilderNpc, not in the draft, and is later used as
            // the bind target.
            Pick("Quest giver",questBuilderNpc,v=>questBuilderNpc=v,p.View.world.npcs.Select(value=>(value.id,value.name)));
            Pick("Reward kit",questBuilderDraft.rewardKit,value=>questBuilderDraft.rewardKit=value,p.View.world.kits.Select(value=>(value.id,value.name)));
            // Clearing the kit sets it to an empty string, which also hides this button.
            if(questBuilderDraft.rewardKit!="")Button("No reward kit",()=>questBuilderDraft.rewardKit="");
            EndPanel();
            DrawQuestObjectiveEditor(questBuilderDraft.objectives,"builder");
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            // If Build throws, its message goes to the status line and the current graph is left
            // unchanged.
            if(GUILayout.Button("Create graph",GUILayout.Width(TextButtonWidth("Create graph",144f)),GUILayout.MinHeight(38))){try{
                var value=QuestBuilder.Build(questBuilderDraft);
                // BeforeGraphSwitch and the recovery reset run before graph is replaced. Undo and
                // redo are cleared because their entries belong to the previous graph. The graph
                // is arranged first and fitGraph is set afterwards so the new layout is framed.
                BeforeGraphSwitch();StartFreshGraphRecovery();ResetGraphSelection();graph=value;graphView=1;tab="Weaver";bindKind="Npc";bindTarget=questBuilderNpc;undo.Clear();redo.Clear();ArrangeGraph();fitGraph=true;questBuilderOpen=false;
                p.Status="Quest graph created. Check it, then Publish & link.";
            }catch(Exception exception){p.Status=exception.Message;}}
            // Back only closes the builder and leaves the draft as it is for the next visit.
            if(GUILayout.Button("Back",GUILayout.Width(TextButtonWidth("Back",96f)),GUILayout.MinHeight(38))) questBuilderOpen=false;
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Edits a list of objectives in place. The scope string keeps section keys distinct
        /// between the builder and each GiveQuest node.
        /// </summary>
        void DrawQuestObjectiveEditor(List<QuestObjective> objectives,string scope){
            GUILayout.Label("Objectives and stages",heading);GUILayout.Label("Objectives in the same stage must finish together. Item turn-ins are checked again before anything is taken.",small);
            // Looping over a ToArray copy lets "Remove objective" change the list without breaking
            // the enumeration.
            foreach(var objective in objectives.ToArray()){
                // The title falls back from label, to reference, to "Choose a target".
                var title="Stage "+objective.stage+"  ·  "+objective.kind+"  ·  "+(objective.label!=""?objective.label:objective.reference!=""?objective.reference:"Choose a target");
                // A collapsed section skips its body. The last argument is true only when the list
                // holds exactly one objective.
                if(!Section("questobjective:"+scope+":"+objective.id,title,objectives.Count==1))continue;BeginPanel();
                // The stage is clamped to 1–16, so 20 becomes 16 and 0 becomes 1.
                objective.label=Field("Label",objective.label);objective.stage=Mathf.Clamp((int)Number("Stage",objective.stage),1,16);
                // The item count is clamped to 1–100000.
                if(objective.kind=="Item"){ItemPicker("Item",objective.reference,value=>objective.reference=value);objective.count=Mathf.Clamp((int)Number("Count",objective.count),1,100000);objective.consume=MenuToggle(objective.consume,"Take items on turn-in");}
                else Pick(objective.kind=="Npc"?"NPC to visit":"Encounter",objective.reference,value=>objective.reference=value,GraphReferences.Targets(p.View.world,objective.kind=="Npc"?"Npc":"Spawner"));
                objective.optional=MenuToggle(objective.optional,"Optional objective");
                if(GUILayout.Button("Remove objective",GUILayout.Width(TextButtonWidth("Remove objective",160))))objectives.Remove(objective);EndPanel();
            }
            // Once the list reaches 32 entries, the add buttons are not drawn.
            if(objectives.Count>=32)return;
            // A new objective copies the last objective's stage, or uses 1 when the list is empty.
            // For example, if the last stage is 3, the new objective gets stage 3.
            ActionButtons(new[]{"Item","Npc","Encounter"}.Select(kind=>("Add "+kind,(Action)(()=>objectives.Add(new QuestObjective{kind=kind,stage=objectives.LastOrDefault()?.stage??1})))).ToArray());
        }
        /// <summary>
        /// Draws a different editor for each node kind: Dialogue, Option or GiveQuest. Any other
        /// kind draws nothing.
        /// </summary>
        void DrawDialogueAuthoring(Node node){
            if(node.kind=="Dialogue"){
                // The column is never narrower than 96.
                float width=Mathf.Max(96f,InspectorContentWidth-8f);
                GUILayout.BeginVertical(GUILayout.Width(width));
                if(Section(DialoguePortraitPrefix+node.id,"Presentation",expanded:true)){
                    node.dialoguePortrait=MenuToggleAtWidth(node.dialoguePortrait,"Show an NPC portrait",width);
                    node.dialogueRichText=MenuToggleAtWidth(node.dialogueRichText,"Use text color tags",width);
                    node.dialogueColor=DialogueField("Text color",node.dialogueColor,width);
                    if(node.dialogueRichText)DialogueHelp("Use <color=#FFCC00>gold words</color>. Space reveals the line without showing unfinished tags.",width);
                    DialogueHelp("Use {player} for the player's name and {npc} for the speaker's name.",width);
                    // An empty gesture value means None.
                    DialoguePick("Gesture",node.dialogueGesture,value=>node.dialogueGesture=value,new[]{("","None"),("wave","wave"),("point","point"),("cheer","cheer"),("bow","bow"),("laugh","laugh"),("sit","sit")},width);
                    DialoguePick("Voice clip",node.dialogueAudio,value=>node.dialogueAudio=value,p.View.world.audioTracks.Select(value=>(value.id,value.name)),width);
                    if(node.dialogueAudio!="")DialogueButton("No voice clip",()=>node.dialogueAudio="",width);
                }
                GUILayout.EndVertical();
                return;
            }
            if(node.kind=="Option"){
                // When the reply section is collapsed, nothing else for the node is drawn.
                if(!Section("reply:"+node.id,"Reply details and requirements",expanded:true))return;
                Pick("Group",node.optionGroup,value=>node.optionGroup=value,new[]{"Conversation","Quests","Trade"}.Select(value=>(value,value)));
                node.optionQuestKey=Field("Quest key",node.optionQuestKey);
                Pick("Reward preview",node.optionRewardKit,value=>node.optionRewardKit=value,p.View.world.kits.Select(value=>(value.id,value.name)));
                node.optionShowLocked=MenuToggle(node.optionShowLocked,"Show unavailable replies");
                node.optionLockedText=Field("Locked reason",node.optionLockedText);
                // Iterates over a copy so a requirement can be removed inside the loop.
                foreach(var requirement in node.optionRequirements.ToArray()){
                    GUILayout.Label(requirement.kind,heading);
                    if(requirement.kind=="Item"){ItemPicker("Required item",requirement.key,value=>requirement.key=value);requirement.count=Mathf.Clamp((int)Number("Count",requirement.count),1,100000);}
                    else if(requirement.kind=="Rank")Pick("Rank",requirement.key,value=>requirement.key=value,p.View.world.roles.Select(value=>(value.name,value.name)).Concat(new[] { ("Admin","Admin") }));
                    else requirement.key=Field("Quest key",requirement.key);
                    if(GUILayout.Button("Remove requirement",GUILayout.Width(TextButtonWidth("Remove requirement",170))))node.optionRequirements.Remove(requirement);
                }
                // Holds at most 8 requirements. The picker is passed an empty value, so it always
                // reads "Select…", and each choice appends a new requirement of that kind.
                if(node.optionRequirements.Count<8)Pick("Add requirement","",kind=>node.optionRequirements.Add(new DialogueRequirement{kind=kind}),new[]{"Item","QuestActive","QuestCompleted","Rank"}.Select(value=>(value,value)));
                return;
            }
            // GiveQuest nodes reuse the objective editor, using the node id as the scope.
            if(node.kind=="GiveQuest") DrawQuestObjectiveEditor(node.questObjectives,node.id);
        }
        string DialogueField(string label,string value,float width){
            // Below a width of 260, the label sits above a full-width field; otherwise it takes
            // 144 units on the same row.
            bool compact=width<260f;
            if(compact)GUILayout.Label(label,GUILayout.Width(width));
            else{GUILayout.BeginHorizontal(GUILayout.Width(width));GUILayout.Label(label,GUILayout.Width(144));}
            // A null value is edited as an empty string.
            string edited=GUILayout.TextField(value??"",GUILayout.MinWidth(0),compact?GUILayout.Width(width):GUILayout.ExpandWidth(true));
            if(!compact)GUILayout.EndHorizontal();return edited;
        }
        void DialoguePick(string label,string value,Action<string> selected,IEnumerable<(string, string)> items,float width){
            bool compact=width<260f;
            if(compact)GUILayout.Label(label,GUILayout.Width(width));
            else{GUILayout.BeginHorizontal(GUILayout.Width(width));GUILayout.Label(label,GUILayout.Width(144));}
            // If the value is not in the list, the default tuple's Item2 is null, so the raw value
            // is shown. An empty value shows "Select…".
            var list=items.ToList();var current=list.FirstOrDefault(item=>item.Item1==value);var text=String.IsNullOrEmpty(value)?"Select…":PickerLabel(current.Item2??value);
            var rect=GUILayoutUtility.GetRect(new GUIContent(text),GUI.skin.button,GUILayout.MinWidth(0),compact?GUILayout.Width(width):GUILayout.ExpandWidth(true));
            // The button text is trimmed to fit the rect, and the full text is kept as its
            // tooltip.
            if(GUI.Button(rect,new GUIContent(FittedPickerLabel(text,rect.width,GUI.skin.button),text))) OpenPicker(label,selected,list);
            if(!compact)GUILayout.EndHorizontal();
        }
        void DialogueHelp(string text,float width){GUILayout.Label(text,small,GUILayout.Width(width));}
        void DialogueButton(string label,Action clicked,float width){
            // The button is never wider than the width it is given.
            float actionWidth=Mathf.Min(width,TextButtonWidth(label,110f));
            if(GUILayout.Button(label,GUILayout.Width(actionWidth),GUILayout.MinHeight(TextButtonHeight(label,actionWidth,34f)))) clicked();
        }
        /// <summary>
        /// Selecting the same reply again does nothing; selecting a new one resets the details
        /// scroll to the top.
        /// </summary>
        void SelectQuestReply(int index){if(questReplySelection==index)return;questReplySelection=index;questDetailsScroll=Vector2.zero;}
        /// <summary>
        /// An empty string means the reply is usable. Checks run in order: a null choice, then the
        /// server's availability flag, then the local item balance. For example, needing 5 of an
        /// item while holding 3 returns "Requires 5 …".
        /// </summary>
        string ReplyLockReason(Choice choice){
            if(choice==null)return "Reply unavailable.";
            if(!choice.available)return choice.lockReason;
            foreach(var item in choice.requirements.Where(value=>value.kind=="Item")) if(TradeBalance(item.key)<item.count)return "Requires "+item.count+" "+TradeName(item.key);
            return "";
        }
        /// <summary>
        /// A reply is hidden if the trader check fails or the choice is null; otherwise it shows
        /// when it has no lock reason or is marked to show while locked.
        /// </summary>
        bool VisibleReply(int index){if(!TraderChoiceReady(index))return false;var choice=dialogueNode.choices[index];return choice!=null&&(choice.showLocked||ReplyLockReason(choice)=="");}
    }
}
