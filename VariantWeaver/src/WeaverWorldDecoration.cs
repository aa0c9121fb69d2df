/*
 * Turns a networked world object into a configurable decoration: an image panel, a waving flag, a
 * light or a readable note, driven by a serialized config stored on its ZDO. Update polls the ZDO
 * every half second and re-parses the config when either it or the image host list changes. Apply
 * then rebuilds the model, light, image panel, flag pole and cloth mesh from that config. Images
 * are taken from WorldImageCache only while the local player is within 100 units and released
 * beyond 120. The static Preview builds a standalone copy for the editor without any ZDO.
 */
using System; using System.Linq; using UnityEngine; using VariantWeaver.Core;
namespace VariantWeaver {
 public sealed class WeaverWorldDecoration:MonoBehaviour,Hoverable,Interactable {
  /// <summary>
  /// last and lastHosts hold the strings last applied successfully, and next is the unscaled time
  /// of the next ZDO poll.
  /// </summary>
  ZNetView view; WorldDecoration config; string last="",lastHosts=""; float next;
  Light lamp; GameObject image,decorationModel,lightOrb,flagPole; MeshRenderer imageRenderer; Material imageMaterial,lightMaterial,nativeWood;
  string decorationAsset="";
  /// <summary>
  /// imageBoard is the local-space face the picture is fitted to, and imageFront is the z just in
  /// front of that face.
  /// </summary>
  Bounds imageBoard,nativeImageBoard; float imageFront;
  /// <summary>
  /// cachedImage is held from Acquire until Release, which happens on leaving range, on every Apply
  /// and on destroy.
  /// </summary>
  WeaverLightVisual lightVisual; Mesh flagMesh; Vector3[] flagVertices; float nextFlagFrame; WorldImageCache.Entry cachedImage;
  static Material previewImageMaterial;
  internal string DecorationId => config?.id??"";
  /// <summary>
  /// Takes the first non-null shared material among all child renderers, inactive ones included, as
  /// the wood reused for generated parts, and measures the native board before any generated
  /// children exist.
  /// </summary>
  void Awake(){view=GetComponent<ZNetView>();nativeWood=GetComponentsInChildren<MeshRenderer>(true).Select(renderer=>renderer.sharedMaterial).FirstOrDefault(material=>material);nativeImageBoard=FindNativeBoardBounds();}
  /// <summary>
  /// A null value yields "image_frame", because value?.flag!=true is true when value is null.
  /// </summary>
  internal static string ModelAsset(WorldDecoration value)=>value?.kind=="Light"?LightPresets.Model(value.lightModel):value?.kind=="Note"?"note_frame":value?.flag!=true?"image_frame":"flag_frame";
  internal static GameObject Preview(WorldDecoration value,Texture2D texture=null){
   // If the model asset cannot be added, the empty root is destroyed and null returned.
   if(value==null)return null;var root=new GameObject("WeaverEditor decoration preview");var model=WeaverModelAssets.Add(root,ModelAsset(value),null);if(!model){Destroy(root);return null;}
   if(value.kind=="Image"){
    model.SetActive(value.backboard);
    AddImagePreview(root,value.flag,texture);
   } else if(value.kind=="Light")WeaverLightVisual.Apply(root,model,ModelAsset(value),new Color(value.color.x,value.color.y,value.color.z),value.intensity,value.enabled);
   root.transform.localScale=Vector3.one*value.scale;return root;
  }
  static void AddImagePreview(GameObject root,bool flag,Texture2D texture){
   // One hidden material is shared by every preview; if Sprites/Default is missing, no image panel
   // is added at all.
   if(!previewImageMaterial){
    var shader=Shader.Find("Sprites/Default");
    if(!shader)return;
    previewImageMaterial=new Material(shader){name="WeaverEditor image preview",hideFlags=HideFlags.HideAndDontSave};
   }
   // Fit keeps the aspect ratio, e.g. a 1024x512 texture in the 1.54x1.05 box gives scale
   // min(.001504,.002051), so 1.54x0.77.
   float width=flag?.8f:1.54f,height=flag?1.1f:1.05f;
   if(texture){
    var scale=Mathf.Min(width/texture.width,height/texture.height);width=texture.width*scale;height=texture.height*scale;
   }
   var panel=GameObject.CreatePrimitive(PrimitiveType.Quad);panel.name="Image placement preview";panel.transform.SetParent(root.transform,false);
   // A flag panel starts .04 to the side of the pole, offset by half its width so one edge sits
   // against the pole.
   panel.transform.localPosition=flag?new Vector3(.04f+width/2,1.85f,.055f):new Vector3(0,.86f,.077f);
   panel.transform.localScale=new Vector3(width,height,1);panel.transform.localRotation=Quaternion.Euler(0,180,0);
   // Removed at once, not at frame end, so the preview never has collision.
   DestroyImmediate(panel.GetComponent<Collider>());
   var renderer=panel.GetComponent<MeshRenderer>();renderer.sharedMaterial=previewImageMaterial;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
   var block=new MaterialPropertyBlock();
   // A property block tints this renderer without changing the shared material; with no texture, a
   // translucent tan placeholder shows instead.
   block.SetTexture("_MainTex",texture?(Texture)texture:Texture2D.whiteTexture);
   block.SetColor("_Color",texture?Color.white:new Color(.72f,.65f,.51f,.7f));
   renderer.SetPropertyBlock(block);
  }
  void UpdateDecorationModel(){
   string asset=ModelAsset(config);
   // The model is rebuilt only when the asset name changes. The old one is deactivated first
   // because Destroy is deferred, so it stops rendering and is left out of Apply's child scans
   // this frame.
   if(decorationAsset!=asset){
    if(decorationModel){decorationModel.SetActive(false);Destroy(decorationModel);}
    decorationModel=WeaverModelAssets.Add(gameObject,asset,nativeWood);decorationAsset=asset;
   }
   if(decorationModel)decorationModel.SetActive(config.kind!="Image"||config.backboard);
  }
  void Update(){
   // An empty config is ignored. A host-list change alone also re-applies, so the image is
   // re-acquired with the new hosts. last is set only on success, so a bad config is retried and
   // logged every poll.
   if(Time.unscaledTime>=next&&view&&view.GetZDO()!=null){next=Time.unscaledTime+.5f;var raw=view.GetZDO().GetString("vw_decorationConfig","");var hosts=view.GetZDO().GetString("vw_imageHosts","");if(raw!=""&&(raw!=last||hosts!=lastHosts))try{Apply(Transport.Parse<WorldDecoration>(raw));last=raw;lastHosts=hosts;}catch(Exception error){Plugin.Instance?.LogWarning("World decoration: "+error.Message);}}
   // The cache entry's texture can appear or change after Acquire; this copies it onto the
   // material whenever they differ.
   if(imageMaterial&&cachedImage?.texture&&imageMaterial.mainTexture!=cachedImage.texture)SetImageTexture(cachedImage.texture);
   // 14400 is 120 squared, wider than the 100-unit acquire radius, so an image between 100 and 120
   // units stays loaded instead of flickering in and out.
   if(config?.kind=="Image"&&Player.m_localPlayer){if(cachedImage!=null&&(Player.m_localPlayer.transform.position-Plugin.Unity(config.position)).sqrMagnitude>14400f){WorldImageCache.Release(cachedImage);cachedImage=null;SetImageTexture(null);}RequestImageIfNeeded();}
   if(config?.kind=="Image"&&config.flag&&flagMesh&&Time.unscaledTime>=nextFlagFrame){
    nextFlagFrame=Time.unscaledTime+.1f;
    for(int vertex=0;vertex<flagVertices.Length;vertex++){
     // attachment is 0 at x=.5, which the 180° turn places beside the pole, and 1 at the free
     // edge. Displacement therefore grows from 0 to .075, e.g. .0375 at x=0. Updates run ten times
     // a second, and back-face copies move with the front.
     var point=flagVertices[vertex];var attachment=.5f-point.x;
     point.z=Mathf.Sin(Time.time*1.6f+attachment*5+point.y*2)*.075f*attachment;
     flagVertices[vertex]=point;
    }
    flagMesh.vertices=flagVertices;flagMesh.RecalculateNormals();
   }
  }
  /// <summary>
  /// Native renderers stay hidden whenever a generated model exists, while generated children are
  /// skipped by the renderer toggle. Every child collider, generated or not, follows nativeVisible.
  /// </summary>
  void Apply(WorldDecoration value){if(value==null)return;config=value;transform.SetPositionAndRotation(Plugin.Unity(config.position),Quaternion.Euler(0,config.yaw,0));transform.localScale=Vector3.one*config.scale;var lightObject=config.kind=="Light";UpdateDecorationModel();var nativeVisible=!lightObject&&(config.kind!="Image"||(!config.flag&&config.backboard));foreach(var renderer in GetComponentsInChildren<Renderer>(true))if((!image||renderer.gameObject!=image)&&(!lightOrb||renderer.gameObject!=lightOrb)&&(!flagPole||renderer.gameObject!=flagPole)&&(!lightVisual||!lightVisual.Owns(renderer.transform))&&(!decorationModel||!renderer.transform.IsChildOf(decorationModel.transform)))renderer.enabled=nativeVisible&&!decorationModel;foreach(var collider in GetComponentsInChildren<Collider>(true))collider.enabled=nativeVisible;
  // The point light is made once. With a model, WeaverLightVisual draws the fixture; otherwise a
  // small emissive sphere using a copy of the wood material stands in. Emission is capped at 1.5×
  // the colour, so an intensity of 3 glows at 1.5.
  if(lightObject){if(!lamp){var child=new GameObject("Custom light");child.transform.SetParent(transform,false);lamp=child.AddComponent<Light>();lamp.type=LightType.Point;}lamp.transform.localPosition=WeaverLightVisual.EmitterPosition(ModelAsset(config));if(decorationModel)lightVisual=WeaverLightVisual.Apply(gameObject,decorationModel,ModelAsset(config),new Color(config.color.x,config.color.y,config.color.z),config.intensity,config.enabled);else if(lightVisual)lightVisual.Hide();if(!decorationModel&&!lightOrb){lightOrb=GameObject.CreatePrimitive(PrimitiveType.Sphere);lightOrb.name="Light jewel";lightOrb.transform.SetParent(lamp.transform,false);lightOrb.transform.localScale=Vector3.one*.16f;Destroy(lightOrb.GetComponent<Collider>());lightMaterial=new Material(nativeWood){mainTexture=null};lightMaterial.SetFloat("_Metallic",.7f);lightMaterial.EnableKeyword("_EMISSION");lightOrb.GetComponent<Renderer>().sharedMaterial=lightMaterial;}lamp.enabled=config.enabled;lamp.color=new Color(config.color.x,config.color.y,config.color.z);if(lightOrb)lightOrb.SetActive(config.enabled&&!decorationModel);if(lightMaterial){lightMaterial.color=lamp.color;lightMaterial.SetColor("_EmissionColor",lamp.color*Mathf.Min(config.intensity,1.5f));}lamp.intensity=config.intensity;lamp.range=config.range;lamp.shadows=config.shadows?LightShadows.Soft:LightShadows.None;}
  else{if(lamp)lamp.enabled=false;if(lightOrb)lightOrb.SetActive(false);if(lightVisual)lightVisual.Hide();}
  // Releasing on every Apply means each config or host change re-acquires the image through
  // RequestImageIfNeeded.
  WorldImageCache.Release(cachedImage);cachedImage=null;
  if(config.kind=="Image"){
   imageBoard=ImageBoardBounds();
   // Pushed .012 past the board face so the picture draws in front of it.
   imageFront=imageBoard.max.z+.012f;
   if(!image){image=GameObject.CreatePrimitive(PrimitiveType.Quad);image.name="Image panel";image.transform.SetParent(transform,false);Destroy(image.GetComponent<Collider>());image.transform.localRotation=Quaternion.Euler(0,180,0);imageMaterial=CreateImageMaterial();imageRenderer=image.GetComponent<MeshRenderer>();imageRenderer.sharedMaterial=imageMaterial;imageRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;imageRenderer.receiveShadows=false;}
   if(config.flag&&!flagPole){flagPole=GameObject.CreatePrimitive(PrimitiveType.Cube);flagPole.name="Wooden flag pole";flagPole.transform.SetParent(transform,false);flagPole.transform.localPosition=new Vector3(-.02f,1.3f,0);flagPole.transform.localScale=new Vector3(.075f,2.6f,.075f);flagPole.GetComponent<Renderer>().sharedMaterial=nativeWood;}
   // The pole shows only for flags with a backboard, and its renderer is off whenever a decoration
   // model exists.
   if(flagPole){flagPole.SetActive(config.flag&&config.backboard);flagPole.GetComponent<Renderer>().enabled=!decorationModel;}
   if(!flagMesh)CreateImageMesh();
   // The same cloth mesh serves both modes, so a plain image flattens any wave left over from flag
   // mode.
   if(!config.flag){for(int vertex=0;vertex<flagVertices.Length;vertex++)flagVertices[vertex].z=0;flagMesh.vertices=flagVertices;flagMesh.RecalculateNormals();}
   image.GetComponent<MeshFilter>().sharedMesh=flagMesh;
   // With no cache entry yet, a null texture disables the renderer until Update copies the texture
   // in.
   image.SetActive(true);RequestImageIfNeeded();SetImageTexture(cachedImage?.texture);
  } else {
   if(image){image.SetActive(false);if(flagPole)flagPole.SetActive(false);}
  }
}
  public string GetHoverName()=>config?.name??"World decoration";public float GetHoverOffset()=>1f;
  public string GetHoverText()=>config?.kind=="Note"?GetHoverName()+Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Read"):config?.kind=="Image"&&cachedImage?.error!=""?GetHoverName()+"\n"+cachedImage?.DisplayError:GetHoverName();
  /// <summary>
  /// Only a tap by the local player on a Note sends a worldNoteRead request carrying the decoration
  /// id.
  /// </summary>
  public bool Interact(Humanoid user,bool hold,bool alt){if(hold||config?.kind!="Note"||user!=Player.m_localPlayer)return false;Plugin.Instance.Net.Request(new Packet{op="worldNoteRead",id=config.id});return true;}
  public bool UseItem(Humanoid user,ItemDrop.ItemData item)=>false;
  /// Image fetching is intentionally viewer-local.
  void RequestImageIfNeeded(){
   if(cachedImage!=null||!Player.m_localPlayer||config?.kind!="Image"||(Player.m_localPlayer.transform.position-Plugin.Unity(config.position)).sqrMagnitude>100f*100f)return;
   // A media id takes the media path. Otherwise the raw data or URL is used with the current host
   // list, plus the id only for uploaded images.
   cachedImage=!string.IsNullOrEmpty(config.mediaId)?WorldImageCache.AcquireMedia(MediaRules.FromImage(config)):WorldImageCache.Acquire(config.imageData,config.imageUrl,view.GetZDO().GetString("vw_imageHosts",""),config.uploaded?config.id:"",config.imageHash);
  }
  Material CreateImageMaterial(){
   // The first listed shader that exists and is supported wins. The fallback copies a native
   // renderer's shader, and First throws if no such renderer has a material.
   var shader=new[]{"Sprites/Default","Unlit/Transparent","Particles/Standard Unlit2","Unlit/Texture","UI/Default"}.Select(Shader.Find).FirstOrDefault(candidate=>candidate&&candidate.isSupported);
   if(!shader)shader=GetComponentsInChildren<MeshRenderer>(true).First(renderer=>renderer.gameObject!=image&&renderer.sharedMaterial).sharedMaterial.shader;
   var material=new Material(shader){name="WeaverEditor image",color=Color.white,mainTextureScale=Vector2.one,mainTextureOffset=Vector2.zero};
   // Turns culling off where possible and strips metal, gloss and normal-map settings so the
   // picture shows flat colour.
   if(material.HasProperty("_Cull"))material.SetFloat("_Cull",0);if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",0);if(material.HasProperty("_Glossiness"))material.SetFloat("_Glossiness",0);if(material.HasProperty("_BumpMap"))material.SetTexture("_BumpMap",null);
   return material;
  }
  Bounds ImageBoardBounds(){
   // The generated image_frame uses the same fixed 1.54x1.05 face that the preview fits to.
   if(decorationModel&&decorationAsset=="image_frame")return new Bounds(new Vector3(0,.86f,.065f),new Vector3(1.54f,1.05f,0));
   return nativeImageBoard;
  }
  Bounds FindNativeBoardBounds(){
   var fallback=new Bounds(Vector3.zero,new Vector3(1,.5f,.1f));float bestArea=0;
   /// World displays can have several models. Fit to the native face with the largest projected area.
   foreach(var meshFilter in GetComponentsInChildren<MeshFilter>(true)){
    if(!meshFilter.sharedMesh||!meshFilter.GetComponent<MeshRenderer>()||meshFilter.gameObject==image||meshFilter.gameObject==lightOrb||meshFilter.gameObject==flagPole)continue;
    // The matrix maps mesh space into this object's local space, so the boxes of different
    // children can be compared.
    var mesh=meshFilter.sharedMesh.bounds;var local=transform.worldToLocalMatrix*meshFilter.transform.localToWorldMatrix;
    var candidate=new Bounds(local.MultiplyPoint3x4(mesh.center),Vector3.zero);
    for(int corner=0;corner<8;corner++){
     // Each corner's bits pick the sign per axis, e.g. corner 5 (binary 101) gives (+x, -y, +z).
     var point=mesh.center+Vector3.Scale(mesh.extents,new Vector3((corner&1)==0?-1:1,(corner&2)==0?-1:1,(corner&4)==0?-1:1));
     candidate.Encapsulate(local.MultiplyPoint3x4(point));
    }
    float area=candidate.size.x*candidate.size.y;
    // Only faces at least as wide as tall count. If none qualify, a 1x.5 box at the origin is
    // used.
    if(candidate.size.x>=candidate.size.y&&area>bestArea){fallback=candidate;bestArea=area;}
   }
   return fallback;
  }
  void SetImageTexture(Texture2D texture){
   if(!imageMaterial||!imageRenderer)return;
   imageMaterial.mainTexture=texture;imageMaterial.color=Color.white;imageRenderer.enabled=texture!=null;
   // An inset of up to .035 is kept inside native boards, e.g. a 1x.5 board gives min(.035,.05),
   // so the area is .93x.43. The image_frame face needs no inset.
   float inset=decorationModel&&decorationAsset=="image_frame"?0:Mathf.Min(.035f,Mathf.Min(imageBoard.size.x,imageBoard.size.y)*.1f);
   float width=config.flag?.8f:Mathf.Max(.05f,imageBoard.size.x-inset*2),height=config.flag?1.1f:Mathf.Max(.05f,imageBoard.size.y-inset*2);
   if(texture){float scale=Mathf.Min(width/texture.width,height/texture.height);width=texture.width*scale;height=texture.height*scale;}
   image.transform.localScale=new Vector3(width,height,1);
   image.transform.localPosition=config.flag?new Vector3(.04f+width/2,1.85f,.055f):new Vector3(imageBoard.center.x,imageBoard.center.y,imageFront);
  }
  /// Fixed-topology cloth keeps simulation allocation-free.
  void CreateImageMesh(){
   // A 9x7 vertex grid gives 8x6 quads. When the material has no _Cull property and is neither of
   // the two named shaders, a mirrored copy with reversed winding is added so the back side
   // renders.
   const int points=9*7;bool manualBackFace=!imageMaterial.HasProperty("_Cull")&&imageMaterial.shader.name!="Sprites/Default"&&imageMaterial.shader.name!="UI/Default";
   flagVertices=new Vector3[points*(manualBackFace?2:1)];var uvs=new Vector2[flagVertices.Length];var triangles=new int[6*8*(manualBackFace?12:6)];int tri=0;
   // For quad vertex a at (x,y): b is (x+1,y), c=a+10 is (x+1,y+1) and d=a+9 is (x,y+1).
   for(int y=0;y<=6;y++)for(int x=0;x<=8;x++){int vertex=y*9+x;flagVertices[vertex]=new Vector3(x/8f-.5f,y/6f-.5f,0);uvs[vertex]=new Vector2(x/8f,y/6f);if(manualBackFace){flagVertices[vertex+points]=flagVertices[vertex];uvs[vertex+points]=uvs[vertex];}if(y!=6&&x!=8){int a=vertex,b=vertex+1,c=vertex+10,d=vertex+9;foreach(var index in new[]{a,b,c,a,c,d}){triangles[tri++]=index;}if(manualBackFace){foreach(var index in new[]{a+points,c+points,b+points,a+points,d+points,c+points}){triangles[tri++]=index;}}}}
   // Marked dynamic because Update rewrites the vertices ten times a second.
   flagMesh=new Mesh{name="WeaverEditor image cloth"};flagMesh.MarkDynamic();flagMesh.vertices=flagVertices;flagMesh.uv=uvs;flagMesh.colors=Enumerable.Repeat(Color.white,flagVertices.Length).ToArray();flagMesh.triangles=triangles;flagMesh.RecalculateNormals();flagMesh.RecalculateBounds();
  }
  /// <summary>
  /// Releases the image and destroys the materials and mesh this instance created; the static
  /// preview material is left alone.
  /// </summary>
  void OnDestroy(){WorldImageCache.Release(cachedImage);if(imageMaterial)Destroy(imageMaterial);if(lightMaterial)Destroy(lightMaterial);if(flagMesh)Destroy(flagMesh);}
 }
}
