/*
 * Builds a freestanding prop hunt scoreboard in code on a networked piece and keeps it in step
 * with values stored on its ZDO. Awake hides the piece's own renderers and colliders, then adds
 * cube parts and TextMesh labels. Update polls the ZDO twice a second for position and board text.
 * When the text changes it decodes either the structured data or the legacy text into
 * PropHuntBoardData and passes it to Refresh. LateUpdate shows the text only from the side the
 * camera judges as the front. Interact asks the plugin's network layer to open the hunt view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver {
    public sealed class WeaverPropHuntBoard : MonoBehaviour, Hoverable, Interactable {
        ZNetView view;
        Font font;
        /// <summary>
        /// Fixed palette. Refresh reapplies these same colors, so label colors never change after
        /// Awake.
        /// </summary>
        static readonly Color Ink=new Color(1,0.90f,0.70f), Gold=new Color(0.92f,0.73f,0.37f), Muted=new Color(0.69f,0.60f,0.44f);
        BoardLabel title,phase,timer,players,hint,footer;
        /// <summary>
        /// Six arrays of four labels each: rank, player, wins and finds. The six matches the row
        /// limit in PropHuntBoardData.
        /// </summary>
        readonly List<BoardLabel[]> rows=new List<BoardLabel[]>();
        readonly List<Material> materials=new List<Material>();
        readonly List<MeshRenderer> textRenderers=new List<MeshRenderer>();
        /// <summary>
        /// Starts false, which matches the label renderers that Label creates disabled, so
        /// LateUpdate only touches renderers when visibility actually flips.
        /// </summary>
        bool textFacingCamera;
        /// <summary>
        /// Set in Awake before any BoardPart call. BoardPart reads it to decide which cube parts
        /// stay visible.
        /// </summary>
        bool customBoard;
        sealed class BoardLabel {
            internal TextMesh text;
            internal float width,height;
            string lastValue;
            Color lastColor;
            bool fitted;
            /// <summary>
            /// Skips all work when text and color are unchanged. Otherwise it resets scale to 1 to
            /// measure the text's natural bounds, then shrinks it uniformly to fit the label box
            /// without ever enlarging it.
            /// </summary>
            internal void Set(string value,Color color) {
                if(fitted && value==lastValue && color==lastColor) return;
                lastValue=value; lastColor=color; fitted=true;
                text.text=value;
                text.color=color;
                text.transform.localScale=Vector3.one;
                Bounds bounds=text.GetComponent<MeshRenderer>().localBounds;
                // For example, text 0.3 tall in a 0.15 box gives 0.5. If it is also 5 wide in a 2
                // wide box, 0.4 wins. The 0.001 floor avoids dividing by zero on empty text.
                float scale=Math.Min(1,height/Math.Max(0.001f,bounds.size.y));
                scale=Math.Min(scale,width/Math.Max(0.001f,bounds.size.x));
                text.transform.localScale=Vector3.one*scale;
            }
        }

        /// <summary>
        /// Returns a model-only board for the editor, or destroys the object and returns null when
        /// WeaverModelAssets.Add reports false.
        /// </summary>
        internal static GameObject Preview() {
            var board=new GameObject("WeaverEditor scoreboard preview");
            if(WeaverModelAssets.Add(board,"prop_board")) return board;
            UnityEngine.Object.Destroy(board);
            return null;
        }

        void Awake() {
            view=GetComponent<ZNetView>();
            // The base material is the first child material whose name contains "wood", otherwise
            // any child material. If neither exists, it falls back to any loaded material with a
            // shader.
            Material template=GetComponentsInChildren<Renderer>(true).SelectMany(renderer=>renderer.sharedMaterials)
                .FirstOrDefault(material=>material && material.name.IndexOf("wood",StringComparison.OrdinalIgnoreCase)>=0) ??
                GetComponentsInChildren<Renderer>(true).SelectMany(renderer=>renderer.sharedMaterials).FirstOrDefault(material=>material);
            // Hides and disables the piece's existing renderers and colliders before new parts are
            // added, so only the parts built below are affected by what follows.
            foreach(Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled=false;
            foreach(Collider collider in GetComponentsInChildren<Collider>(true)) collider.enabled=false;
            transform.localScale=Vector3.one;
            // The font falls back in order: a non-italic Averia font, then an Arial font, then the
            // first font found.
            font=Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(value=>value && value.name.IndexOf("Averia",StringComparison.OrdinalIgnoreCase)>=0 &&
                    value.name.IndexOf("Italic",StringComparison.OrdinalIgnoreCase)<0) ??
                Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(value=>value && value.name.Contains("Arial")) ??
                Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault();
            if(!template) template=Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(material=>material && material.shader);
            // Each material is cloned from the template and registered through KeepMaterial, so
            // OnDestroy can destroy every one of them.
            Material wood=KeepMaterial(new Material(template));
            SetMatte(wood);
            Material face=KeepMaterial(NewMatte(template,new Color(0.095f,0.067f,0.042f)));
            Material rule=KeepMaterial(NewMatte(template,new Color(0.38f,0.27f,0.13f)));
            Material panel=KeepMaterial(NewMatte(template,new Color(0.13f,0.095f,0.058f)));
            Material brass=KeepMaterial(NewMatte(template,new Color(0.43f,0.33f,0.18f)));
            // When a custom model is attached, BoardPart hides the wooden frame cubes and keeps
            // only the face, dividers and row strips visible as inlays on that model.
            customBoard=WeaverModelAssets.Add(gameObject,"prop_board",wood);
            BoardPart("Left post",new Vector3(-1.90f,2.12f,0.10f),new Vector3(0.23f,4.24f,0.28f),wood);
            BoardPart("Right post",new Vector3(1.90f,2.12f,0.10f),new Vector3(0.23f,4.24f,0.28f),wood);
            BoardPart("Left foot",new Vector3(-1.90f,0.08f,0.10f),new Vector3(0.55f,0.16f,0.68f),wood);
            BoardPart("Right foot",new Vector3(1.90f,0.08f,0.10f),new Vector3(0.55f,0.16f,0.68f),wood);
            BoardPart("Board backing",new Vector3(0,2.38f,0),new Vector3(4.36f,3.32f,0.22f),wood);
            BoardPart("Scoreboard face",new Vector3(0,2.38f,-0.13f),new Vector3(4.05f,3.05f,0.025f),face);
            BoardPart("Top rail",new Vector3(0,4.03f,-0.07f),new Vector3(4.50f,0.15f,0.30f),wood);
            BoardPart("Bottom rail",new Vector3(0,0.73f,-0.07f),new Vector3(4.50f,0.15f,0.30f),wood);
            BoardPart("Left frame",new Vector3(-2.13f,2.38f,-0.10f),new Vector3(0.12f,3.17f,0.25f),wood);
            BoardPart("Right frame",new Vector3(2.13f,2.38f,-0.10f),new Vector3(0.12f,3.17f,0.25f),wood);
            BoardPart("Header divider",new Vector3(0,3.26f,-0.157f),new Vector3(3.75f,0.018f,0.016f),rule,false);
            BoardPart("Table divider",new Vector3(0,2.73f,-0.157f),new Vector3(3.75f,0.018f,0.016f),rule,false);
            BoardPart("Footer divider",new Vector3(0,1.05f,-0.157f),new Vector3(3.75f,0.018f,0.016f),rule,false);
            // Four brass pegs, one at each corner of the frame at x ±2.12 and y 0.75 or 4.01.
            foreach(float x in new[]{-2.12f,2.12f}) foreach(float y in new[]{0.75f,4.01f}) BoardPart("Frame peg",new Vector3(x,y,-0.237f),new Vector3(0.047f,0.047f,0.035f),brass,false);
            Label("Prop hunt heading","PROP HUNT",0,3.82f,3.65f,0.14f,TextAnchor.MiddleCenter,Gold);
            title=Label("Event title","Prop hunt",0,3.51f,3.75f,0.25f,TextAnchor.MiddleCenter,Ink);
            phase=Label("Round phase","LOBBY OPEN",-1.82f,3.04f,1.65f,0.13f,TextAnchor.MiddleLeft,Gold);
            timer=Label("Round timer","READY",0,3.03f,1.10f,0.23f,TextAnchor.MiddleCenter,Ink);
            players=Label("Joined players","0 / 20 players",1.82f,3.04f,1.40f,0.13f,TextAnchor.MiddleRight,Muted);
            Label("Player column","PLAYER",-1.40f,2.58f,1.75f,0.12f,TextAnchor.MiddleLeft,Muted);
            Label("Wins column","WINS",0.88f,2.58f,0.57f,0.12f,TextAnchor.MiddleCenter,Muted);
            Label("Finds column","FINDS",1.56f,2.58f,0.60f,0.12f,TextAnchor.MiddleCenter,Muted);
            for(int i=0;i<6;i++){
                // Rows step down 0.235 from y 2.34, so the sixth row sits at 1.165, above the
                // footer divider at 1.05.
                float y=2.34f-i*0.235f;
                // Only rows 1, 3 and 5 get a darker strip, which alternates the row backgrounds.
                if(i%2==0) BoardPart("Score row "+(i+1),new Vector3(0,y,-0.155f),new Vector3(3.78f,0.21f,0.018f),panel,false);
                rows.Add(new[] {Label("Rank "+i,"",-1.75f,y,0.25f,0.14f,TextAnchor.MiddleCenter,Gold),
                                Label("Player "+i,"",-1.40f,y,1.85f,0.145f,TextAnchor.MiddleLeft,Ink),
                                Label("Wins "+i,"",0.88f,y,0.57f,0.145f,TextAnchor.MiddleCenter,Gold),
                                Label("Finds "+i,"",1.56f,y,0.60f,0.145f,TextAnchor.MiddleCenter,Ink)});
            }
            hint=Label("Empty scores","The first hunt is yours to win.",0,1.84f,3.55f,0.17f,TextAnchor.MiddleCenter,Muted);
            footer=Label("Join instruction","Press E to view the hunt and join",0,0.91f,3.65f,0.12f,TextAnchor.MiddleCenter,Muted);
        }

        Material KeepMaterial(Material material) { materials.Add(material); return material; }
        static Material NewMatte(Material template,Color color) {
            var material=new Material(template);
            if(material.HasProperty("_Color")) material.SetColor("_Color",color);
            if(material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",color);
            if(material.HasProperty("_TintColor")) material.SetColor("_TintColor",color);
            if(material.HasProperty("_MainTex")) material.SetTexture("_MainTex",Texture2D.whiteTexture);
            if(material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap",null);
            if(material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap",null);
            if(material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor",Color.black);
            SetMatte(material);
            return material;
        }
        static void SetMatte(Material material) {
            if(material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness",0);
            if(material.HasProperty("_Metallic")) material.SetFloat("_Metallic",0);
            if(material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness",0);
        }

        void BoardPart(string name,Vector3 position,Vector3 size,Material material,bool solid=true) {
            GameObject part=GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name=name; part.transform.SetParent(transform,false);
            part.transform.localPosition=position; part.transform.localScale=size;
            part.layer=LayerMask.NameToLayer("piece");
            Renderer renderer=part.GetComponent<Renderer>();
            renderer.sharedMaterial=material;
            // Inlay parts are recognised by name: the face, any name ending in " divider" and any
            // name starting with "Score row ". Renaming them changes whether they show over a
            // custom model.
            bool inlay=name=="Scoreboard face"||name.EndsWith(" divider",StringComparison.Ordinal)||name.StartsWith("Score row ",StringComparison.Ordinal);
            renderer.enabled=!customBoard||inlay;
            // Decorative parts have their cube collider removed. Posts, feet, backing, rails and
            // frame keep theirs.
            if(!solid) UnityEngine.Object.Destroy(part.GetComponent<Collider>());
        }

        BoardLabel Label(string name,string value,float x,float y,float width,float height,TextAnchor anchor,Color color) {
            var holder=new GameObject(name);
            holder.transform.SetParent(transform,false);
            // z -0.19 places text in front of the face cube (front at about -0.14) and the
            // dividers (-0.157).
            holder.transform.localPosition=new Vector3(x,y,-0.19f);
            var text=holder.AddComponent<TextMesh>();
            text.font=font;
            var renderer=holder.GetComponent<MeshRenderer>();
            if(font) renderer.sharedMaterial=font.material;
            // Text starts hidden. LateUpdate enables it through textRenderers once the camera is
            // on the viewing side.
            renderer.enabled=false;
            textRenderers.Add(renderer);
            text.anchor=anchor;
            text.alignment=anchor==TextAnchor.MiddleLeft?TextAlignment.Left:anchor==TextAnchor.MiddleRight?TextAlignment.Right:TextAlignment.Center;
            // Rich text is off, so any tags would show literally, and Plain also strips angle
            // brackets. The large font size with small character size keeps glyphs sharp, and
            // BoardLabel.Set then scales them to fit.
            text.fontSize=64; text.characterSize=0.10f; text.richText=false;
            var label=new BoardLabel {text=text,width=width,height=height};
            label.Set(value,color);
            return label;
        }

        void LateUpdate() {
            Camera camera=Utils.GetMainCamera();
            // The camera position is turned into board-local space, and its z decides through
            // ScoreboardFacing.ShowText whether text is shown. With no camera, text is hidden.
            bool facing=camera && ScoreboardFacing.ShowText(transform.InverseTransformPoint(camera.transform.position).z);
            if(facing==textFacingCamera) return;
            textFacingCamera=facing;
            foreach(MeshRenderer renderer in textRenderers) if(renderer) renderer.enabled=facing;
        }

        /// <summary>
        /// Both cached strings start empty, so a ZDO holding neither value never triggers Refresh,
        /// and the labels keep the defaults set in Awake.
        /// </summary>
        float next; string lastData="", lastText="";
        void Update() {
            // Throttled to one poll every half second of unscaled time, and skipped until the view
            // has a ZDO.
            if(Time.unscaledTime<next || !view || view.GetZDO()==null) return;
            next=Time.unscaledTime+0.5f;
            ZDO zdo=view.GetZDO();
            var position=zdo.GetPosition(); var rotation=zdo.GetRotation();
            // Moves the board only when it drifts more than 1 cm (0.0001 squared) or 0.01 degrees
            // from the ZDO transform.
            if((transform.position-position).sqrMagnitude>0.0001f || Quaternion.Angle(transform.rotation,rotation)>0.01f)
                transform.SetPositionAndRotation(position,rotation);
            string data=zdo.GetString("vw_propHuntBoardData","");
            string text=zdo.GetString("vw_propHuntText","");
            // Refresh runs only when either stored string changed since the last poll.
            if(data==lastData && text==lastText) return;
            lastData=data; lastText=text;
            PropHuntBoardData decoded=null;
            // Structured data is used only when it is non-empty, at most 4096 characters and
            // parses. A parse exception leaves decoded null, and the board falls back to the
            // legacy text.
            if(!string.IsNullOrEmpty(data) && data.Length<=4096) {
                try { decoded=Transport.Parse<PropHuntBoardData>(data); } catch(Exception){}
            }
            Refresh(decoded??PropHuntBoardData.FromLegacy(text));
        }

        void Refresh(PropHuntBoardData data) {
            title.Set(PropHuntBoardData.Plain(data.title,48),Ink);
            phase.Set(PropHuntBoardData.Plain(data.phase,24),Gold);
            timer.Set(PropHuntBoardData.Plain(data.timer,12),Ink);
            players.Set(PropHuntBoardData.Plain(data.players,24),Muted);
            // Slots beyond the supplied rows are blanked. Rank is the slot position plus one, not
            // a stored value.
            PropHuntBoardRow[] scores=data.rows??Array.Empty<PropHuntBoardRow>();
            for(int i=0;i<rows.Count;i++){
                PropHuntBoardRow row=i<scores.Length?scores[i]:null;
                rows[i][0].Set(row==null?"":(i+1).ToString(),Gold);
                rows[i][1].Set(row==null?"":PropHuntBoardData.Plain(row.name,24),Ink);
                rows[i][2].Set(row==null?"":Math.Max(0,row.wins).ToString(),Gold);
                rows[i][3].Set(row==null?"":Math.Max(0,row.finds).ToString(),Ink);
            }
            // The empty-scores hint is toggled by activating its object. Its renderer is still in
            // textRenderers, so it appears only when it is active and the board faces the camera.
            hint.text.gameObject.SetActive(scores.Length==0);
            footer.Set(PropHuntBoardData.Plain(data.footer,72),Muted);
        }
        /// <summary>
        /// Destroys only the materials built in Awake. The font's material is shared and is not in
        /// the list.
        /// </summary>
        void OnDestroy() { foreach(Material material in materials) if(material) UnityEngine.Object.Destroy(material); materials.Clear(); }
        public string GetHoverName()=>"Prop hunt scoreboard";
        public float GetHoverOffset()=>1.5f;
        public string GetHoverText()=>"Prop hunt scoreboard\n[<color=yellow><b>E</b></color>] View / join";
        /// <summary>
        /// Ignores held presses and anyone but the local player. It sends a propHuntView request
        /// carrying the event id stored under "vw_propHunt" and returns true once the request is
        /// made.
        /// </summary>
        public bool Interact(Humanoid user,bool hold,bool alt) { if(hold || user!=Player.m_localPlayer || !view || view.GetZDO()==null) return false; Plugin.Instance?.Net.Request(new Packet {op="propHuntView",id=view.GetZDO().GetString("vw_propHunt",""),flag=true}); return true; }
        public bool UseItem(Humanoid user,ItemDrop.ItemData item)=>false;
    }
}
