/*
 * Keeps the latest validated prop-hunt view sent by the server and treats it as current for 10
 * seconds after it arrives. Receive offers each packet to the protection, shot-trail and sword
 * handlers before parsing propHuntView packets. Tick re-requests the view every 10 seconds while
 * the board is open, freezes a held seeker's controls and sends a random-prop request when R is
 * pressed. The HoldingSeeker and RerollShortcutActive checks are also read by the Harmony input
 * patches, and Draw shows the round HUD through the UI overlay.
 */
using System;
using VariantWeaver.Core;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace VariantWeaver;


internal static class PropHuntClient {
	internal static PropHuntView View { get; private set; }
	internal static bool Fresh => Time.realtimeSinceStartupAsDouble - received < 10;
	/// <summary>
	/// Counts the server's value down locally: if the server reported 30 seconds and the view
	/// arrived 12 seconds ago, this gives 18. A stale or missing view gives 0.
	/// </summary>
	internal static double PropChangeCooldownRemaining => Fresh && View is not null
		? Math.Max(0, View.propChangeCooldownRemaining - (Time.realtimeSinceStartupAsDouble - received))
		: 0;
	/// <summary>
	/// True only during the Hiding phase, for a joined seeker who is alive and has a view under 10
	/// seconds old.
	/// </summary>
	internal static bool HoldingSeeker =>
		View?.joined == true && View.seeker && View.phase == "Hiding" &&
		Time.realtimeSinceStartupAsDouble - received < 10 &&
		Player.m_localPlayer && !Player.m_localPlayer.IsDead();
	private static double received, nextView;
	private static GUIStyle hudSource, hudStyle, hudText, seekerTitle, seekerCountdown;
	/// <summary>
	/// Built once through AccessTools so the shortcut check can call Player.TakeInput directly.
	/// </summary>
	private static readonly Func<Player, bool> playerTakesInput =
		AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

	/// <summary>
	/// Returns true whenever the packet is consumed, even if the view inside it is rejected.
	/// Returns false only for ops no handler takes.
	/// </summary>
	internal static bool Receive(Plugin plugin, Packet packet) {
		if (PropHuntArenaProtection.Receive(packet)) return true;
		if (PropHuntShotTrail.Receive(packet)) return true;
		if (packet.op == "propHuntSword") { PropHuntSwordItems.Receive(packet); return true; }
		if (packet.op != "propHuntView") return false;
		// Oversized or empty payloads are dropped, and the previous View is kept.
		if (packet.json is null || packet.json.Length > 32768) return true;
		var view = Transport.Parse<PropHuntView>(packet.json);
		// The eventId must be 32 hex digits with no hyphens, as the "N" format requires. There can
		// be at most 32 props, and both cooldown values must be finite and between 0 and 300.
		if (view is null || view.props is null || view.props.Length > 32 ||
			!Guid.TryParseExact(view.eventId, "N", out _) ||
			!PropHuntRound.Finite(view.seconds) ||
			!PropHuntRound.Finite(view.propChangeCooldownSeconds) ||
			view.propChangeCooldownSeconds is < 0 or > 300 ||
			!PropHuntRound.Finite(view.propChangeCooldownRemaining) ||
			view.propChangeCooldownRemaining is < 0 or > 300) return true;
		View = view;
		received = Time.realtimeSinceStartupAsDouble;
		// The packet flag also opens the prop-hunt board.
		if (packet.flag) plugin.UI.OpenPropHuntBoard();
		return true;
	}

	internal static void Tick(Plugin plugin) {
		PropHuntArenaProtection.Tick(plugin);
		PropHuntSwordItems.Tick();
		if (View is null || !Player.m_localPlayer) return;
		if (plugin.UI.HasPropHuntBoard && Time.unscaledTime >= nextView) {
			nextView = Time.unscaledTime + 10;
			plugin.Net.Request(new Packet { op = "propHuntView", id = View.eventId });
		}
		// Movement is zeroed every frame while the seeker is held, alongside the TakeInput patches
		// that block input.
		if (HoldingSeeker)
			Player.m_localPlayer.SetControls(Vector3.zero,
				false, false, false, false, false, false, false, false, false, false, false);
		// GetKeyDown is true only on the frame the key is pressed, so each press sends a single
		// request.
		if (RerollShortcutActive) plugin.Net.Request(new Packet { op = "costumeRewardUse", id = "prop:random" });
	}

	/// <summary>
	/// Requires a focused window with no UI mode capturing input, a fresh view with the initial
	/// prop chosen, more than one prop, prop changes allowed, an active local prop and a player
	/// that accepts input.
	/// </summary>
	internal static bool RerollShortcutActive => Input.GetKeyDown(KeyCode.R) && Application.isFocused &&
		Plugin.Instance?.UI.BlocksInput == false && !Plugin.Instance.UI.Placing &&
		!Plugin.Instance.UI.Inspecting && Fresh && View?.initialPropChosen == true &&
		View.canChangeProp && View.props.Length > 1 && Player.m_localPlayer &&
		PropHuntArenaProtection.LocalPropActive() &&
		playerTakesInput(Player.m_localPlayer);

	internal static void Draw() {
		// Uses the same 10-second freshness window as HoldingSeeker.
		if (View?.joined != true || Time.realtimeSinceStartupAsDouble - received >= 10) return;
		Plugin.Instance?.UI.DrawOverlay(DrawRoundHint);
	}

	private static void DrawRoundHint() {
		var remaining = Math.Max(0,
			View.seconds - (Time.realtimeSinceStartupAsDouble - received));
		var message = View.phase == "Hiding"
			? View.seeker ? "Eyes closed. Give the props a head start!" : "Find a hiding spot"
			: View.phase == "Hunting"
				? View.found ? "You were found. Wait for the next round" :
					View.seeker ? WeaponHint() : "Stay hidden. Small is suspicious too"
				: View.result;
		// Adds a hint for hidden players who can change prop: either the countdown, rounded up, or
		// the R shortcut.
		if (!View.seeker && !View.found && View.canChangeProp && View.initialPropChosen && View.props.Length > 1)
			message += PropChangeCooldownRemaining > 0
				? " · Change prop in " + Math.Ceiling(PropChangeCooldownRemaining) + "s"
				: " · R: random prop";
		// Blacks out the whole screen while the seeker is held.
		if (HoldingSeeker) {
			var before = GUI.color;
			GUI.color = Color.black;
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
			GUI.color = before;
		}
		// Styles are cached and rebuilt only when the skin's box style object changes.
		if (!ReferenceEquals(hudSource, GUI.skin.box)) {
			hudSource = GUI.skin.box;
			hudStyle = new GUIStyle(hudSource) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 18,
				normal = { textColor = Color.white } };
			hudText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 18,
				padding = new RectOffset(), normal = { textColor = Color.white } };
			seekerTitle = new GUIStyle(hudText) { fontSize = 28, normal = {
				textColor = new Color(1f, .83f, .43f) } };
			seekerCountdown = new GUIStyle(hudText) { fontSize = 32, normal = {
				textColor = new Color(1f, .83f, .43f) } };
		}
		if (HoldingSeeker) {
			var width = Mathf.Min(650, Screen.width - 40);
			// Centers a 240-pixel-high panel that is at most 650 pixels wide.
			var x = (Screen.width - width) / 2f; var panelHeight = 240; var y = (Screen.height - panelHeight) / 2;
			GUI.Box(new Rect(x, y, width, panelHeight), "", hudStyle);
			GUI.Label(new Rect(x + 20, y + 18, width - 40, 45), "You are a seeker", seekerTitle);
			GUI.Label(new Rect(x + 30, y + 72, width - 60, 75),
				"The props are hiding. Your screen will clear when the countdown ends.", hudText);
			GUI.Label(new Rect(x + 20, y + 157, width - 40, 48),
				Math.Ceiling(remaining) + "s", seekerCountdown);
			GUI.Label(new Rect(x + 20, y + 207, width - 40, 28), WeaponHint(), hudText);
			return;
		}
		var text = View.name + " · " + Math.Ceiling(remaining) + "s\n" + message;
		// The width is clamped between 120 and 620 pixels: a 500-pixel screen gives 460.
		var textWidth = Mathf.Min(620, Mathf.Max(120, Screen.width - 40));
		// The box is at least 76 pixels tall and grows to fit wrapped text.
		var textHeight = Mathf.Max(76, hudStyle.CalcHeight(new GUIContent(text), textWidth) + 4);
		GUI.Box(new Rect((Screen.width - textWidth) / 2f, 45, textWidth, textHeight), text, hudStyle);
	}

	internal static void Reset() {
		PropHuntArenaProtection.Reset();
		View = null;
		received = 0;
		nextView = 0;
		PropHuntSwordItems.Reset();
		PropHuntContact.Reset();
		PropHuntShotTrail.Reset();
	}

	/// <summary>
	/// Any value other than Sword or Crossbow shows the hint for both weapons.
	/// </summary>
	private static string WeaponHint() => View.seekerWeapons == "Sword"
		? "Hit a prop directly with your Pro Hunt Sword."
		: View.seekerWeapons == "Crossbow"
			? "Shoot a prop directly with your Pro Hunt Crossbow."
			: "Hit a prop with your sword or shoot it with your crossbow.";
}
