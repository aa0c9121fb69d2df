/*
 * Holds two server-side helpers. A Harmony postfix passes every ZDO created by ZDOMan.CreateNewZDO
 * to the plugin's server. BuildRecoveryMap paints a chosen world area into a RenderTexture by
 * drawing one quad with a copy of the minimap's large-map material and its fog texture replaced.
 * Render reuses that texture and repaints only when the view, size, material or native map
 * textures change, or once a second otherwise. Dispose frees what it created.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using VariantWeaver.Core;

namespace VariantWeaver;

/// <summary>Report newly created ZDOs to the server.</summary>
[HarmonyPatch]
internal static class BuildObjectCreation
{
 /// <summary>
 /// Set when Harmony asks for targets; stays false if CreateNewZDO with that signature is not
 /// found.
 /// </summary>
 internal static bool Available;
 private static IEnumerable<MethodBase> TargetMethods()
 {
  var method=AccessTools.Method(typeof(ZDOMan),"CreateNewZDO",
   new[]{typeof(ZDOID),typeof(Vector3),typeof(int)});
  Available=method!=null;
  if(method!=null)yield return method;
 }
 private static void Postfix(ZDO __result)
 {
  var plugin=Plugin.Instance;
  // Only reported on the server side.
  if(plugin&&plugin.IsServer)plugin.Server?.ObserveBuildObject(__result);
 }
}

/// <summary>Server-side terrain raster using Minimap's native world-to-UV scan.</summary>
internal sealed class BuildRecoveryMap:IDisposable
{
 private static readonly FieldInfo? MapTexture=AccessTools.Field(typeof(Minimap),"m_mapTexture");
 private static readonly FieldInfo? MapMaterial=AccessTools.Field(typeof(Minimap),"m_mapLargeShader");
 private static readonly FieldInfo? PixelSize=AccessTools.Field(typeof(Minimap),"m_pixelSize");
 private Material? material,nativeMaterial;
 private Texture2D? clearFog;
 private RenderTexture? terrain;
 private Texture? biome,forest,height;
 private uint biomeVersion,forestVersion,heightVersion;
 private Vector2 previousCenter,previousSize;private float previousSpan,nextRefresh;
 internal static float WorldSpan
 {
  get
  {
   var minimap=Minimap.instance;
   var map=minimap?MapTexture?.GetValue(minimap) as Texture:null;
   float pixel=minimap&&PixelSize?.GetValue(minimap) is float value?value:0;
   // Map width in pixels times metres per pixel, e.g. 2048 × 12 = 24576 m; 0 when the minimap or
   // its fields are unavailable.
   return map&&pixel>0&&!float.IsInfinity(pixel)?map.width*pixel:0;
  }
 }
 internal RenderTexture? Render(Vector2 size,Vector2 center,float span)
 {
  var minimap=Minimap.instance;var shader=minimap?MapMaterial?.GetValue(minimap) as Material:null;
  float worldSpan=WorldSpan;
  // Returns null with no map material, unknown world size, an empty target or no graphics device.
  if(!shader||worldSpan<=0||size.x<1||size.y<1
   ||SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)return null;
  var nativeBiome=shader.GetTexture("_MainTex");
  var nativeForest=shader.GetTexture("_MaskTex");
  var nativeHeight=shader.GetTexture("_HeightTex");
  if(!nativeBiome||!nativeForest||!nativeHeight)return null;
  bool inputsChanged=!material||nativeMaterial!=shader||biome!=nativeBiome
   ||forest!=nativeForest||height!=nativeHeight;
  if(!material||nativeMaterial!=shader)
  {
   if(material)UnityEngine.Object.Destroy(material);
   material=new Material(shader){name="WeaverEditor admin terrain",
    hideFlags=HideFlags.HideAndDontSave};
   nativeMaterial=shader;
  }
  if(!clearFog)
  {
   clearFog=new Texture2D(1,1,TextureFormat.RGBA32,false,true){
    name="WeaverEditor admin map fog",hideFlags=HideFlags.HideAndDontSave,
    wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Point};
   // This 1×1 texture takes the place of the minimap's fog texture on the copied material.
   clearFog.SetPixel(0,0,new Color(0,0,0,1));clearFog.Apply(false,true);
  }
  // The longer side is capped at 1536 px: a 3072×1024 request gives scale 0.5 and a 1536×512
  // texture.
  float scale=Mathf.Min(1f,1536/Mathf.Max(size.x,size.y));
  int width=Mathf.Max(1,Mathf.CeilToInt(size.x*scale));
  int heightPx=Mathf.Max(1,Mathf.CeilToInt(size.y*scale));
  bool changed=inputsChanged;
  if(!terrain||terrain.width!=width||terrain.height!=heightPx||!terrain.IsCreated())
  {
   ReleaseTerrain();
   terrain=new RenderTexture(width,heightPx,0,RenderTextureFormat.ARGB32)
   {name="WeaverEditor server map",hideFlags=HideFlags.HideAndDontSave,
    wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
   // Creation failure returns null; any new texture forces a repaint.
   if(!terrain.Create()){ReleaseTerrain();return null;}changed=true;
  }
  // updateCount changes whenever the minimap rewrites those textures, so map edits trigger a
  // redraw.
  changed|=previousCenter!=center||previousSpan!=span||previousSize!=size
   ||biomeVersion!=nativeBiome.updateCount||forestVersion!=nativeForest.updateCount
   ||heightVersion!=nativeHeight.updateCount;
  if(changed||Time.unscaledTime>=nextRefresh)
  {
   // Native properties are recopied each repaint, then fog is overridden and UI clipping and
   // stencil are neutralised so the full quad draws outside a canvas.
   material!.CopyPropertiesFromMaterial(shader);material.SetTexture("_FogTex",clearFog);
   material.DisableKeyword("UNITY_UI_CLIP_RECT");
   material.DisableKeyword("UNITY_UI_ALPHACLIP");
   if(material.HasProperty("_StencilComp"))material.SetInt("_StencilComp",(int)CompareFunction.Always);
   if(material.HasProperty("_Stencil"))material.SetInt("_Stencil",0);
   if(material.HasProperty("_ColorMask"))material.SetInt("_ColorMask",15);
   // span is metres across the shorter side: 800×600 px with span 1200 gives 2 m/px and a
   // 1600×1200 m source area.
   float metersPerPixel=span/Mathf.Min(size.x,size.y);
   var sourceSize=size*metersPerPixel;
   // Zoom is the share of the world's height shown, e.g. 1200 / 24576.
   float zoom=sourceSize.y/worldSpan;
   material.SetFloat("_zoom",zoom);
   material.SetFloat("_pixelSize",200f/Mathf.Max(.0001f,zoom));
   material.SetVector("_mapCenter",new Vector4(center.x,0,center.y,0));
   // World origin maps to UV 0.5, so the rectangle is the source area centred on center, in world
   // fractions.
   var uv=new Rect(.5f+(center.x-sourceSize.x/2)/worldSpan,
    .5f+(center.y-sourceSize.y/2)/worldSpan,sourceSize.x/worldSpan,sourceSize.y/worldSpan);
   Paint(uv);biome=nativeBiome;forest=nativeForest;height=nativeHeight;
   biomeVersion=biome.updateCount;forestVersion=forest.updateCount;heightVersion=height.updateCount;
   previousCenter=center;previousSpan=span;previousSize=size;nextRefresh=Time.unscaledTime+1;
  }
  return terrain;
 }
 private void Paint(Rect uv)
 {
  // UVs are clamped to the map; areas beyond the world edge keep the clear colour.
  var clampedUv=Rect.MinMaxRect(Mathf.Max(0,uv.xMin),Mathf.Max(0,uv.yMin),
   Mathf.Min(1,uv.xMax),Mathf.Min(1,uv.yMax));
  var previous=RenderTexture.active;GL.PushMatrix();
  try
  {
   RenderTexture.active=terrain;
   GL.Clear(false,true,new Color(.055f,.065f,.07f,1));
   if(clampedUv.width<=0||clampedUv.height<=0)return;
   GL.LoadOrtho();
   if(!material!.SetPass(0))return;
   // Places the clamped part inside the 0–1 ortho quad: uv.xMin −0.1 with width 0.4 gives x0 = 0.1
   // / 0.4 = 0.25.
   float x0=(clampedUv.xMin-uv.xMin)/uv.width;
   float y0=(clampedUv.yMin-uv.yMin)/uv.height;
   float x1=(clampedUv.xMax-uv.xMin)/uv.width;
   float y1=(clampedUv.yMax-uv.yMin)/uv.height;
   GL.Begin(GL.QUADS);try
   {
    GL.Color(Color.white);
    GL.TexCoord2(clampedUv.xMin,clampedUv.yMin);GL.Vertex3(x0,y0,0);
    GL.TexCoord2(clampedUv.xMin,clampedUv.yMax);GL.Vertex3(x0,y1,0);
    GL.TexCoord2(clampedUv.xMax,clampedUv.yMax);GL.Vertex3(x1,y1,0);
    GL.TexCoord2(clampedUv.xMax,clampedUv.yMin);GL.Vertex3(x1,y0,0);
   }finally{GL.End();}
  }finally{GL.PopMatrix();RenderTexture.active=previous;}
 }
 private void ReleaseTerrain()
 {
  if(!terrain)return;terrain.Release();UnityEngine.Object.Destroy(terrain);terrain=null;
 }
 public void Dispose()
 {
  ReleaseTerrain();
  if(material)UnityEngine.Object.Destroy(material);
  if(clearFog)UnityEngine.Object.Destroy(clearFog);
  // Nulling the fields makes the next Render rebuild material, fog texture and target.
  material=nativeMaterial=null;clearFog=null;biome=forest=height=null;
 }
}
