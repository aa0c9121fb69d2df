/*
 * Converts IMGUI mouse events over a map rectangle into pan, zoom and click-to-select on a square
 * world centred at the origin. The static helpers map pixels to metres and keep the view inside
 * the world. Handle takes hotControl on a left press, pans once the drag reaches 4 pixels, and on
 * release without panning reports the clicked world point. Reset frees hotControl if this instance
 * still owns it.
 */
namespace VariantWeaver;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
internal sealed class BuildMapNavigation{
    static readonly PropertyInfo VisibleClip=AccessTools.Property(typeof(GUI).Assembly.GetType("UnityEngine.GUIClip"),"visibleRect");
    int control;Vector2 dragStart,dragCenter;bool dragging;
    /// <summary>
    /// Scaling by the shorter side fits the span to the smaller dimension, and Max(1,…) avoids
    /// dividing by zero. Example: span 1000 on a 500×400 rect gives 2.5 metres per pixel.
    /// </summary>
    internal static float MetresPerPixel(Rect map,float span)=>span/Mathf.Max(1,Mathf.Min(map.width,map.height));
    /// <summary>
    /// Screen y grows downward and world y upward, so the vertical offset is negated.
    /// </summary>
    internal static Vector2 WorldAt(Rect map,Vector2 mouse,Vector2 center,float span){Vector2 d=(mouse-map.center)*MetresPerPixel(map,span);return center+new Vector2(d.x,-d.y);}
    internal static void Clamp(float worldSpan,ref Vector2 center,ref float span){
        // A zero, negative, NaN or infinite span falls back to the whole world. The span never
        // drops below 100 metres unless the world itself is smaller.
        span=Mathf.Clamp(span>0&&!float.IsInfinity(span)?span:worldSpan,Mathf.Min(100,worldSpan),worldSpan);
        center.x=Mathf.Clamp(float.IsNaN(center.x)?0:center.x,-worldSpan/2,worldSpan/2);center.y=Mathf.Clamp(float.IsNaN(center.y)?0:center.y,-worldSpan/2,worldSpan/2);
    }
    internal static void Zoom(Rect map,Vector2 mouse,float factor,float worldSpan,ref Vector2 center,ref float span){
        // Keeps the world point under the cursor fixed. The centre is shifted by how far that
        // point moved, then clamped again because the shift can leave the bounds.
        Vector2 before=WorldAt(map,mouse,center,span);span=span*factor;Clamp(worldSpan,ref center,ref span);
        center=center+(before-WorldAt(map,mouse,center,span));Clamp(worldSpan,ref center,ref span);
    }
    internal bool Handle(Rect map,float worldSpan,ref Vector2 center,ref float span,out Vector2 selected){
        selected=default;Event e=Event.current;int id=GUIUtility.GetControlID("WeaverEditor build map".GetHashCode(),FocusType.Passive,map);
        EventType type=e.GetTypeForControl(id);bool inside=GUI.enabled&&map.Contains(e.mousePosition);
        // If the clip rect can be read, the cursor must also be inside it, so parts of the map
        // scrolled out of view ignore the mouse.
        if(inside&&VisibleClip?.GetValue(null) is Rect clip)inside=clip.Contains(e.mousePosition);
        if(type==EventType.ScrollWheel&&inside){
            // Factor is 1.2^delta with delta clamped to ±6, so one event zooms by at most about
            // 3x, and a positive delta widens the span.
            Zoom(map,e.mousePosition,Mathf.Pow(1.2f,Mathf.Clamp(e.delta.y,-6,6)),worldSpan,ref center,ref span);
            // Rebasing the drag on the zoomed centre keeps the next drag event from snapping back
            // to the old view.
            if(GUIUtility.hotControl==id){dragCenter=center;dragStart=e.mousePosition;}
            e.Use();
        }else if(type==EventType.MouseDown&&e.button==0&&inside){
            control=id;GUIUtility.hotControl=id;GUIUtility.keyboardControl=0;dragStart=e.mousePosition;dragCenter=center;dragging=false;e.Use();
        }else if(type==EventType.MouseDrag&&GUIUtility.hotControl==id){
            Vector2 drag=e.mousePosition-dragStart;
            // 16 is 4 pixels squared, so small jitter during a click never pans.
            if(drag.sqrMagnitude>=16)dragging=true;
            if(dragging){float scale=MetresPerPixel(map,span);center=dragCenter+new Vector2(-drag.x,drag.y)*scale;Clamp(worldSpan,ref center,ref span);}
            e.Use();
        }else if(type==EventType.MouseUp&&e.button==0&&GUIUtility.hotControl==id){
            GUIUtility.hotControl=0;control=0;bool select=!dragging&&inside;selected=WorldAt(map,e.mousePosition,center,span);bool use=select&&Mathf.Abs(selected.x)<=worldSpan/2&&Mathf.Abs(selected.y)<=worldSpan/2;e.Use();return use;
        }
        return false;
    }
    internal void Reset(){if(control!=0&&GUIUtility.hotControl==control)GUIUtility.hotControl=0;control=0;dragging=false;}
}
