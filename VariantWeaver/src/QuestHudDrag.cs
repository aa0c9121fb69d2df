/*
 * Relays left-button drag events from a UI element to delegate hooks. The owner decides through
 * CanDrag whether dragging is allowed, and it receives pointer screen positions on begin and move.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VariantWeaver.Core;
namespace VariantWeaver{
/// <summary>
/// If CanDrag is null, begin and move do nothing. End still fires on any left-button release.
/// </summary>
public sealed class QuestHudDrag:MonoBehaviour,IBeginDragHandler,IDragHandler,IEndDragHandler{internal Func<bool>CanDrag;internal Action<Vector2>Begin,Move;internal Action End;public void OnBeginDrag(PointerEventData e){if(e.button!=PointerEventData.InputButton.Left||CanDrag?.Invoke()!=true)return;Begin?.Invoke(e.position);e.Use();}public void OnDrag(PointerEventData e){if(e.button!=PointerEventData.InputButton.Left||CanDrag?.Invoke()!=true)return;Move?.Invoke(e.position);e.Use();}public void OnEndDrag(PointerEventData e){if(e.button==PointerEventData.InputButton.Left){End?.Invoke();e.Use();}}}
}
