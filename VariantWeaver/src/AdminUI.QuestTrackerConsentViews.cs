/*
 * Builds and refreshes two code-built Unity UI overlays for the admin UI: a movable quest tracker
 * HUD and a modal teleport or summon consent dialog. Each view's Tick is called repeatedly while
 * the view is shown. It lays out every element with absolute top-left coordinates and updates
 * texts, while fonts and sizes are restyled only when ui.appearanceRevision changes. The tracker
 * rebuilds its quest text only when a content key changes, or at most every quarter second. A drag
 * runs BeginDrag, Drag and then EndDrag, and only EndDrag writes the position back to the
 * QuestHudX/QuestHudY settings.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VariantWeaver.Core;
namespace VariantWeaver;

public sealed partial class AdminUI
{
    /// <summary>
    /// Groups a subtitle source string with its parsed SceneDialogueText and an error message.
    /// </summary>
    private sealed class SceneSubtitlePreview
    {
        internal string source;
        internal SceneDialogueText parsed;
        internal string error;
    }
    private sealed partial class QuestTrackerView {
        /// <summary>
        /// One quest card. Height is the whole card height, and ObjectiveHeight is the measured
        /// height of the wrapped objective text; both are set while content is refreshed and reused
        /// for layout on later frames.
        /// </summary>
        private sealed class Row { public RectTransform Rect; public Image Back,Icon,ProgressBack,Progress; public Text Name,Instruction,Objective,Destination; public float Height,ObjectiveHeight;}
        /// <summary>
        /// Raycasts are blocked only in move mode so the panel can be dragged; leaving move mode
        /// mid-drag ends the drag, which saves the position.
        /// </summary>
        public void Tick(QuestJournal[] quests,bool preview,bool editable,string notice){root.SetActive(true);group.blocksRaycasts=editable;if(!editable&&dragging)EndDrag();
            float width=ui.p.QuestHudWidth.Value;bool compact=ui.p.QuestHudCompact.Value;int count=preview?1:quests.Length;
            while(rows.Count<count)rows.Add(CreateRow());
            // The key covers every quest field shown on a card plus preview, width and compact, so
            // changing any of them forces a text refresh. It is built from quests even in preview.
            string key=string.Join("|",quests.Select(q=>q.id+q.state+q.name+q.instruction+q.objectiveItem+q.objectiveCount+q.stage+string.Join(",",q.completedObjectives)))+":"+preview+":"+width+":"+compact;
            // changed is computed before ApplyTheme, because ApplyTheme updates themeVersion; a
            // new row (themeVersion reset to -1) or a theme change therefore also refreshes
            // content. The quarter-second timer keeps distances, countdowns and counts current.
            bool changed=key!=contentKey||Time.unscaledTime>=nextContent||themeVersion!=ui.appearanceRevision;ApplyTheme(editable);
            if(changed){nextContent=Time.unscaledTime+.25f;contentKey=key;
                for(int i=0;i<count;i++){var row=rows[i];row.Name.text=preview?"A Viking's journey":quests[i].name;row.Instruction.text=preview?"Sample tracker. Drag it to a comfortable position.":quests[i].instruction;
                    // The objective is placed at its final width before preferredHeight is read,
                    // so the wrapped height is measured correctly. Example: compact with a
                    // preferred height of 17.3 gives ceil(17.3)+4=22, so ObjectiveHeight is 22 and
                    // Height is 110+22-20=112.
                    row.Objective.text=preview?"Wood: 6 / 10":ui.QuestObjective(quests[i],compact?1:2);Place(row.Objective.rectTransform,46,0,width-76,20);row.ObjectiveHeight=Mathf.Max(20,Mathf.Ceil(row.Objective.preferredHeight)+4);row.Height=(compact?110:148)+row.ObjectiveHeight-20;}}
            // 80 px of header and footer, 36 px for a notice, and each card plus a 6 px gap. Two
            // 148 px cards without a notice give 80+154+154=388.
            float noticeHeight=string.IsNullOrEmpty(notice)?0:36,total=80+noticeHeight+rows.Take(count).Sum(row=>row.Height+6);
            // HudPlacement.Layout turns the saved X/Y and scale into pixel bounds; bounds.Width
            // and bounds.Height are later used for drag clamping and saving.
            bounds=HudPlacement.Layout(Screen.width,Screen.height,width,total,ui.p.QuestHudScale.Value,ui.p.QuestHudX.Value,ui.p.QuestHudY.Value);
            // While dragging, the drag position wins over the saved position, and it is re-clamped
            // in case the panel size changed.
            frame.sizeDelta=new Vector2(width,total);frame.localScale=Vector3.one*bounds.Scale;if(dragging)ClampDrag();else frame.anchoredPosition=new Vector2(bounds.X,-bounds.Y);
            Place(headerImage.rectTransform,1,1,width-2,54);Place(topRule.rectTransform,0,0,width,2);Place(bottomRule.rectTransform,0,total-2,width,2);Place(leftRule.rectTransform,0,0,2,total);Place(rightRule.rectTransform,width-2,0,2,total);
            Place(questSymbol.rectTransform,12,5,26,26);Place(titleText.rectTransform,44,5,width-58,27);Place(hintText.rectTransform,14,34,width-28,18);titleText.text=editable?"QUESTS  ·  MOVE MODE":"QUESTS";hintText.text=editable?"Drag anywhere on this panel · release to save":"Your journey continues";
            noticeText.gameObject.SetActive(noticeHeight>0);noticeText.text=notice;Place(noticeText.rectTransform,14,58,width-28,32);float top=58+noticeHeight;
            // Cards stack downward from below the header and notice, each advancing top by its
            // height plus 6.
            for(int i=0;i<rows.Count;i++){var row=rows[i];row.Rect.gameObject.SetActive(i<count);if(i>=count)continue;float height=row.Height;Place(row.Rect,10,top,width-20,height);top+=height+6;Stretch(row.Back.rectTransform);float textWidth=width-40;
                Place(row.Name.rectTransform,10,6,textWidth,compact?25:42);float secondLine=compact?33:51;
                // The footer sits at the card's bottom: objective text and icon above a 29 px
                // destination line, with the progress track 5 px from the bottom edge.
                Place(row.Instruction.rectTransform,10,secondLine,textWidth,compact?23:35);float footerTop=height-30-row.ObjectiveHeight;Place(row.Icon.rectTransform,10,footerTop+2,28,28);
                Place(row.Objective.rectTransform,46,footerTop,textWidth-36,row.ObjectiveHeight);Place(row.Destination.rectTransform,46,height-29,textWidth-36,18);Place(row.ProgressBack.rectTransform,10,height-5,textWidth,2);row.Icon.gameObject.SetActive(true);
                // The generic quest icon is set first and stays when no item sprite is found. The
                // preview shows a fixed 60% bar.
                if(changed){row.Icon.sprite=ui.JournalIconSprite("Quests");if(preview){row.Destination.text="Your position will be remembered.";Place(row.Progress.rectTransform,10,height-5,textWidth*.6f,2);}
                    else{var quest=quests[i];string destination=quest.hasDestination&&Player.m_localPlayer?Math.Sqrt(quest.position.DistanceSquared(Plugin.Data(Player.m_localPlayer.transform.position))).ToString("0")+" m · "+(quest.npcName==""?"Destination":quest.npcName):"";row.Destination.text=quest.expiresAt>0?ui.QuestCountdown(quest.expiresAt)+(destination==""?"":"  ·  "+destination):destination;
                        // The first estimate of progress is the tracked count of objectiveItem
                        // against objectiveCount, clamped to 0..1; 0 when no count is set.
                        ui.questCounts.TryGetValue(quest.objectiveItem,out int current);float fraction=quest.objectiveCount>0?Mathf.Clamp01(current/(float)quest.objectiveCount):0;
                        var objectives=quest.objectives.Where(value=>value.stage==quest.stage&&!value.optional).ToArray();
                        // When the current stage has required objectives, progress becomes their
                        // average instead. Completed objectives count as 1, Item objectives count
                        // as available/needed clamped, and other kinds count as 0. Example: one
                        // completed objective and one item at 3 of 6 give (1+0.5)/2=0.75.
                        if(objectives.Length>0){var counts=QuestObjectives.ItemCounts(objectives,quest.completedObjectives,reference=>ClientActions.Available(reference));fraction=objectives.Average(value=>quest.completedObjectives.Contains(value.id)?1f:value.kind=="Item"?Mathf.Clamp01(counts[value.id]/(float)value.count):0);}Place(row.Progress.rectTransform,10,height-5,textWidth*fraction,2);
                        // The icon comes from objectiveItem, or else from the first Item
                        // objective's reference. The sprite is replaced only if that item and its
                        // icon resolve.
                        string icon=quest.objectiveItem!=""?quest.objectiveItem:objectives.FirstOrDefault(value=>value.kind=="Item")?.reference??"";if(icon!=""){var item=ui.TradeItem(icon);var sprite=item?item.m_itemData.GetIcon():null;if(sprite)row.Icon.sprite=sprite;}}
                }}
            // ApplyTheme runs again so the text colours set above follow the current editable
            // state and theme.
            Place(footerText.rectTransform,14,total-24,width-28,18);footerText.text=editable?"Close Esc to lock · position saves on release":(ui.p.QuestHudDragWithEscape.Value?"Esc to move  ·  ":"")+"F8 for your journal";ApplyTheme(editable);
        }
        /// <summary>
        /// Colours and opacity are reapplied on every call, because opacity and move mode can
        /// change without a theme revision.
        /// </summary>
        private void ApplyTheme(bool editable){var theme=ui.Theme;float opacity=ui.p.QuestHudOpacity.Value;backgroundImage.color=new Color(theme.Background.r,theme.Background.g,theme.Background.b,opacity);headerImage.color=new Color(theme.Raised.r,theme.Raised.g,theme.Raised.b,opacity);
            var ruleColour=editable?theme.Accent:Color.Lerp(theme.Border,theme.Accent,.6f);topRule.color=bottomRule.color=leftRule.color=rightRule.color=ruleColour;foreach(var row in rows)row.Back.color=new Color(theme.Panel.r,theme.Panel.g,theme.Panel.b,opacity*.72f);
            // Font and size work below runs only once per appearance revision, since walking every
            // Text each frame would be wasteful.
            if(themeVersion==ui.appearanceRevision)return;themeVersion=ui.appearanceRevision;
            // Best fit lets long text shrink down to PlayerPageSize instead of being cut off.
            foreach(var text in root.GetComponentsInChildren<Text>(true)){text.font=ui.BodyFont?ui.BodyFont:ui.ValheimFont();text.color=theme.Text;text.fontSize=Mathf.Clamp(ui.MenuTextSize,13,18);text.resizeTextForBestFit=true;text.resizeTextMinSize=PlayerPageSize;text.resizeTextMaxSize=text.fontSize;}
            titleText.font=ui.ValheimFont();titleText.fontSize=20;titleText.color=theme.Accent;titleText.resizeTextMaxSize=20;noticeText.color=hintText.color=theme.Accent;hintText.resizeTextMaxSize=hintText.fontSize=PlayerPageSize;footerText.resizeTextMaxSize=footerText.fontSize=PlayerPageSize;footerText.color=theme.Muted;
            foreach(var row in rows){row.Name.fontSize=Mathf.Clamp(ui.MenuTextSize+4,17,22);row.Name.resizeTextMaxSize=row.Name.fontSize;row.Name.font=ui.ValheimFont();row.Instruction.color=theme.Muted;row.Destination.color=theme.Muted;row.Destination.resizeTextMaxSize=row.Destination.fontSize=PlayerPageSize;row.Progress.color=theme.Accent;row.ProgressBack.color=theme.Border;}
        }
        /// <summary>
        /// Resetting themeVersion makes the next ApplyTheme restyle all texts, including this new
        /// row's labels.
        /// </summary>
        private Row CreateRow(){var row=new Row{Rect=Rect("Quest",frame)};row.Back=Image("Card",row.Rect);row.Icon=Image("Objective icon",row.Rect);row.Icon.preserveAspect=true;row.Name=Label("Name",row.Rect,true);row.Instruction=Label("Instruction",row.Rect);row.Objective=Label("Objective",row.Rect);row.Destination=Label("Destination and timer",row.Rect);row.ProgressBack=Image("Progress track",row.Rect);row.Progress=Image("Progress",row.Rect);themeVersion=-1;return row;}
        /// <summary>
        /// Positions are kept in top-down pixels (anchored y negated) so they match HudPlacement's
        /// X/Y convention.
        /// </summary>
        private void BeginDrag(Vector2 pointer){if(!ui.PauseHudEditing)return;dragging=true;pointerStart=pointer;positionStart=dragPosition=new Vector2(frame.anchoredPosition.x,-frame.anchoredPosition.y);}
        /// <summary>
        /// Pointer y grows upward while panel y grows downward, so the vertical delta is inverted.
        /// </summary>
        private void Drag(Vector2 pointer){if(!dragging||!ui.PauseHudEditing)return;Vector2 delta=pointer-pointerStart;dragPosition=positionStart+new Vector2(delta.x,-delta.y);ClampDrag();}
        /// <summary>
        /// Margin is 12 px, or an eighth of the smaller screen side on tiny screens (e.g. 80 px
        /// gives 10). The Max keeps the upper limit at least the margin when the panel is larger
        /// than the screen.
        /// </summary>
        private void ClampDrag(){float margin=Mathf.Min(12,Mathf.Min(Screen.width,Screen.height)/8f);dragPosition.x=Mathf.Clamp(dragPosition.x,margin,Mathf.Max(margin,Screen.width-bounds.Width-margin));dragPosition.y=Mathf.Clamp(dragPosition.y,margin,Mathf.Max(margin,Screen.height-bounds.Height-margin));frame.anchoredPosition=new Vector2(dragPosition.x,-dragPosition.y);}
        /// <summary>
        /// Saves the position as normalized values only on release, so dragging does not write
        /// settings every frame.
        /// </summary>
        private void EndDrag(){if(!dragging)return;dragging=false;ui.p.QuestHudX.Value=HudPlacement.Normalize(dragPosition.x,Screen.width,bounds.Width);ui.p.QuestHudY.Value=HudPlacement.Normalize(dragPosition.y,Screen.height,bounds.Height);}
        /// <summary>
        /// Stops a drag without saving, unlike EndDrag.
        /// </summary>
        public void CancelDrag(){dragging=false;}
        public void Hide(){EndDrag();if(root)root.SetActive(false);}
        public void Dispose(){EndDrag();if(root)UnityEngine.Object.Destroy(root);}
        private static RectTransform Rect(string name,Transform parent){var obj=new GameObject(name,typeof(RectTransform));obj.transform.SetParent(parent,false);return obj.GetComponent<RectTransform>();}
        private static Image Image(string name,Transform parent){var image=Rect(name,parent).gameObject.AddComponent<Image>();image.raycastTarget=false;return image;}
        /// <summary>
        /// Labels do not catch clicks, show markup literally, wrap horizontally and cut off
        /// vertical overflow.
        /// </summary>
        internal static Text Label(string name,Transform parent,bool bold=false){var text=Rect(name,parent).gameObject.AddComponent<Text>();text.raycastTarget=false;text.supportRichText=false;text.fontStyle=bold?FontStyle.Bold:FontStyle.Normal;text.horizontalOverflow=HorizontalWrapMode.Wrap;text.verticalOverflow=VerticalWrapMode.Truncate;return text;}
        /// <summary>
        /// Uses top-left anchor and pivot so x,y are offsets right and down from the parent's
        /// top-left corner; negative widths collapse to 0.
        /// </summary>
        internal static void Place(RectTransform rect,float x,float y,float width,float height){rect.pivot=rect.anchorMin=rect.anchorMax=new Vector2(0,1);rect.anchoredPosition=new Vector2(x,-y);rect.sizeDelta=new Vector2(Mathf.Max(0,width),height);}
        /// <summary>
        /// Makes the element fill its parent exactly.
        /// </summary>
        internal static void Stretch(RectTransform rect){rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=rect.offsetMax=Vector2.zero;}
    }
    private sealed partial class TeleportConsentView {
        /// <summary>
        /// Border and timer images are kept as fields so Tick and ApplyTheme can place and colour
        /// them.
        /// </summary>
        private AdminUI ui;GameObject root;RectTransform frame;Image shade,back,header,portal,top,bottom,left,right,timerBack,timerFill;
        private Text title,playerName,explanation,countdown,hint,acceptText,denyText;private Button accept,deny;private int themeVersion=-1;
        public TeleportConsentView(AdminUI ui){
            // The dialog has its own canvas with a raycaster so its buttons work independently of
            // other UI.
            this.ui=ui;root=new GameObject("VariantWeaver Teleport Approval",typeof(RectTransform),typeof(Canvas),typeof(CanvasGroup),typeof(GraphicRaycaster));root.transform.SetParent(ui.p.transform,false);
            // A very high sorting order draws the approval above other overlay canvases.
            const int approvalOrder=32760;var canvas=root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=approvalOrder;canvas.pixelPerfect=true;
            var group=root.GetComponent<CanvasGroup>();group.blocksRaycasts=true;group.interactable=true;
            // A full-screen, raycast-enabled shade swallows clicks behind the dialog, making it
            // modal.
            shade=Image("Modal click shield",root.transform,true);Stretch(shade.rectTransform);shade.color=new Color(0,0,0,.65f);
            frame=Rect("Approval panel",root.transform);frame.anchorMin=frame.anchorMax=frame.pivot=new Vector2(.5f,.5f);
            back=Image("Background",frame,true);Stretch(back.rectTransform);header=Image("Header",frame);portal=Image("Portal",frame);portal.preserveAspect=true;portal.sprite=ui.JournalIconSprite("Travel");
            top=Image("Top trim",frame);bottom=Image("Bottom trim",frame);left=Image("Left trim",frame);right=Image("Right trim",frame);
            title=Label("Heading",frame,true);playerName=Label("Requesting player",frame,true);explanation=Label("Request details",frame);countdown=Label("Time remaining",frame);hint=Label("Close hint",frame);
            timerBack=Image("Timer track",frame);timerFill=Image("Timer fill",frame);
            // Both buttons pass 0 as the second argument to AnswerTeleportRequest, true to accept
            // and false to deny.
            accept=ActionButton("Accept",frame,()=>ui.AnswerTeleportRequest(true,0),out acceptText);deny=ActionButton("Deny",frame,()=>ui.AnswerTeleportRequest(false,0),out denyText);
        }
        public void Tick(Packet packet,double remaining,bool answered,bool ready){root.SetActive(true);
            // The fixed 560×362 panel is scaled down, never up, to fit the screen minus 24 px. At
            // 500×300 the scale is min(476/560, 276/362)≈0.76.
            frame.sizeDelta=new Vector2(560,362);frame.localScale=Vector3.one*Mathf.Min(1,Mathf.Min((Mathf.Max(1,Screen.width-24))/560f,(Mathf.Max(1,Screen.height-24))/362f));
            Place(header.rectTransform,2,2,556,72);Place(portal.rectTransform,22,13,48,48);Place(title.rectTransform,82,17,454,38);
            // The timer bar assumes a 30-second window: 15 s remaining fills 254 of 508 px, and
            // values outside 0..30 are clamped.
            Place(playerName.rectTransform,26,86,508,64);Place(explanation.rectTransform,26,153,508,44);Place(countdown.rectTransform,26,205,508,25);Place(timerBack.rectTransform,26,239,508,3);Place(timerFill.rectTransform,26,239,508*Mathf.Clamp01((float)(remaining/30)),3);
            Place(accept.GetComponent<RectTransform>(),26,258,248,54);Place(deny.GetComponent<RectTransform>(),286,258,248,54);Place(hint.rectTransform,26,326,508,22);
            Place(top.rectTransform,0,0,560,2);Place(bottom.rectTransform,0,360,560,2);Place(left.rectTransform,0,0,2,362);Place(right.rectTransform,558,0,2,362);
            // packet.a set to "bring" selects the summon wording; any other value is shown as a
            // teleport to you. packet.text is shown as the requester.
            title.text=packet.a=="bring"?"SUMMON REQUEST":"TELEPORT REQUEST";playerName.text=packet.text;
            explanation.text=packet.a=="bring"?"would like to bring you to their location.\nAllow WeaverEditor to move you there?":"would like to teleport to your location.\nAllow this player to join you?";
            // Ceiling rounds the countdown up, so 4.2 s shows as 5 seconds and 0 is shown only at
            // expiry.
            countdown.text=answered?"Waiting for the server…":"Expires in "+Math.Ceiling(remaining)+" seconds";hint.text="Esc to deny  ·  No reply means no teleport";
            // Buttons accept input only when the caller reports ready, no answer was sent yet, and
            // time remains, which blocks double answers.
            accept.interactable=deny.interactable=ready&&!answered&&remaining>0;ApplyTheme();
        }
        /// <summary>
        /// themeVersion starts at -1, so the first Tick always styles the dialog.
        /// </summary>
        private void ApplyTheme(){if(themeVersion==ui.appearanceRevision)return;themeVersion=ui.appearanceRevision;var theme=ui.Theme;
            back.color=theme.Background;header.color=theme.Raised;top.color=bottom.color=left.color=right.color=theme.Accent;timerBack.color=theme.Border;timerFill.color=theme.Accent;
            // Every label gets the body font, falling back to the game font, plus a size from the
            // menu setting clamped to 17..22; the specific labels are overridden next.
            foreach(var text in root.GetComponentsInChildren<Text>(true)){text.font=ui.BodyFont?ui.BodyFont:ui.ValheimFont();text.fontSize=Mathf.Clamp(ui.p.MenuFontSize.Value+4,17,22);text.color=theme.Text;}
            title.font=playerName.font=ui.ValheimFont();title.fontSize=26;playerName.fontSize=24;title.color=playerName.color=theme.Accent;playerName.resizeTextForBestFit=true;playerName.resizeTextMinSize=16;playerName.resizeTextMaxSize=24;hint.fontSize=13;hint.color=theme.Muted;countdown.color=theme.Accent;countdown.fontSize=16;
            StyleButton(accept,acceptText,theme,true);StyleButton(deny,denyText,theme,false);
        }
        /// <summary>
        /// The image is set to white so the ColorBlock tints (with multiplier 1) show the palette
        /// colours exactly. The primary button uses the accent fill with a background-coloured
        /// label.
        /// </summary>
        private static void StyleButton(Button button,Text label,Palette theme,bool primary){button.GetComponent<Image>().color=Color.white;var colours=button.colors;
            colours.normalColor=primary?theme.Accent:theme.Raised;colours.highlightedColor=primary?Color.Lerp(theme.Accent,Color.white,.2f):theme.Hover;colours.pressedColor=primary?Color.Lerp(theme.Accent,theme.Background,.2f):theme.Border;colours.selectedColor=colours.highlightedColor;colours.disabledColor=theme.Panel;colours.colorMultiplier=1;colours.fadeDuration=.08f;button.colors=colours;label.color=primary?theme.Background:theme.Text;label.fontSize=21;}
        public void Hide(){if(root)root.SetActive(false);}
        public void Dispose(){if(root)UnityEngine.Object.Destroy(root);}
        /// <summary>
        /// The button's own raycast-enabled image is its target graphic. Navigation is off so arrow
        /// keys or a gamepad cannot move focus between Accept and Deny.
        /// </summary>
        private static Button ActionButton(string text,Transform parent,UnityEngine.Events.UnityAction action,out Text label){var image=Image(text,parent,true);var button=image.gameObject.AddComponent<Button>();button.targetGraphic=image;button.navigation=new Navigation{mode=Navigation.Mode.None};button.onClick.AddListener(action);label=Label(text+" label",image.transform,true);Stretch(label.rectTransform);label.text=text;return button;}
        private static RectTransform Rect(string name,Transform parent){var obj=new GameObject(name,typeof(RectTransform));obj.transform.SetParent(parent,false);return obj.GetComponent<RectTransform>();}
        private static Text Label(string name,Transform parent,bool bold=false)=>QuestTrackerView.Label(name,parent,bold);
        private static void Place(RectTransform rect,float x,float y,float width,float height)=>QuestTrackerView.Place(rect,x,y,width,height);private static void Stretch(RectTransform rect)=>QuestTrackerView.Stretch(rect);
        /// <summary>
        /// Unlike the tracker's helper, this one can enable raycasts, for the shade, background and
        /// buttons.
        /// </summary>
        private static Image Image(string name,Transform parent,bool raycast=false){var image=Rect(name,parent).gameObject.AddComponent<Image>();image.raycastTarget=raycast;return image;}
    }
}
