/*
 * Draws the vendor window's pages for browsing and buying listings, stocking a lot from the
 * inventory, withdrawing or recovering stock, collecting earnings, picking a payment item and
 * editing the vendor's look. The methods read the shop snapshot in vendorShop and keep per-window
 * state in fields such as vendorSelected, vendorInventorySelection, vendorQuantity, vendorPrice,
 * vendorPayment and vendorAppearance from frame to frame. Lists are drawn by hand inside scroll
 * views, and only rows that overlap the viewport are drawn. Buying, depositing, withdrawing,
 * packing, collecting and saving appearance never change the shop directly; each is handed to
 * ConfirmVendor with a VendorAction payload.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using BepInEx; using VariantWeaver.Core;
using HarmonyLib; using UnityEngine; using ItemData = ItemDrop.ItemData; using Newtonsoft.Json;
using System.Text; using UnityEngine.UI; using System.Threading.Tasks; using UnityEngine.Networking;
namespace VariantWeaver;
public sealed partial class AdminUI
{
	/// <summary>
	/// Runs every IMGUI frame. It rebuilds the filtered listing list, keeps the selection pointing
	/// at a visible listing, draws the listing column on the left and the review and purchase panel
	/// on the right.
	/// </summary>
	private void DrawVendorShop()
	{
		GUI.Box(new Rect(28f, 190f, 648f, 478f), "", vendorCard);
		GUI.Box(new Rect(698f, 190f, 314f, 478f), "", vendorCard);
		GUI.Label(new Rect(42f, 205f, 65f, 26f), "Search", vendorSmall);
		GUI.SetNextControlName("WeaverVendorSearch");
		// The field is limited to 100 characters. The scroll position is reset only when the text
		// changes, so a narrowed result list starts at the top.
		string text = GUI.TextField(new Rect(109f, 200f, 467f, 36f), vendorSearch, 100, vendorField);
		if (text != vendorSearch)
		{
			vendorSearch = text;
			vendorScroll = Vector2.zero;
		}
		if (GUI.Button(new Rect(586f, 200f, 76f, 36f), "Clear", vendorButton))
		{
			vendorSearch = "";
			// Dropping keyboard focus lets the text field show the cleared value instead of its
			// own edit buffer.
			GUI.FocusControl(null);
		}
		// Listings are filtered by VendorScope.IsListed (AdminUI.ExportRoutinesAndScopes.cs): a null item or an amount of
		// zero or less is hidden, and the search matches item and payment names and prefab ids.
		List<VendorListing> listings = (vendorShop.listings ?? new List<VendorListing>()).Where(new VendorScope { owner = this }.IsListed).ToList();
		// If the selected id is filtered out, or nothing is selected yet, the first visible
		// listing is selected, or "" when none are visible. This keeps the right panel in step
		// with the search.
		if (!listings.Any((VendorListing l) => l.id == vendorSelected))
		{
			vendorSelected = listings.FirstOrDefault()?.id ?? "";
		}
		GUI.Label(new Rect(42f, 246f, 620f, 24f), listings.Count + " LISTINGS  ·  EACH PRICE BUYS THE WHOLE LOT", vendorMuted);
		// Each row takes 100 px: a 92 px button plus an 8 px gap. The content is at least the 372
		// px viewport tall, so 5 listings give 500 px and 2 listings give 372.
		vendorScroll = GUI.BeginScrollView(new Rect(42f, 282f, 620f, 372f), vendorScroll, new Rect(0f, 0f, 598f, Mathf.Max(372, listings.Count * 100)));
		for (int i = 0; i < listings.Count; i++)
		{
			VendorListing vendorListing = listings[i];
			float num = i * 100;
			// Only rows overlapping the viewport are drawn. With a scroll of 250, the row at 100
			// ends at 192 and is skipped, and the row at 700 starts after 622 and is skipped.
			if (!(num + 92f < vendorScroll.y) && !(num > vendorScroll.y + 372f))
			{
				// The blank button is drawn first so the icon and text drawn next sit on top of
				// it. Clicking anywhere on the row selects the listing.
				if (GUI.Button(new Rect(0f, num, 595f, 92f), "", (vendorSelected == vendorListing.id) ? vendorSelectedStyle : vendorButton))
				{
					vendorSelected = vendorListing.id;
					GUI.FocusControl(null);
				}
				VendorItemIcon(new Rect(12f, num + 17f, 58f, 58f), vendorListing.item);
				DrawTraderLine(new Rect(84f, num + 8f, 499f, 27f), VendorItemTitle(vendorListing.item), vendorSingleLine);
				DrawTraderLine(new Rect(84f, num + 36f, 499f, 23f), VendorItemDetails(vendorListing.item), vendorMutedLine);
				VendorPaymentIcon(new Rect(84f, num + 62f, 22f, 22f), vendorListing.paymentPrefab);
				DrawTraderLine(new Rect(114f, num + 62f, 469f, 25f), "Pay " + vendorListing.paymentAmount + " × " + VendorName(vendorListing.paymentPrefab), vendorMutedLine);
			}
		}
		if (listings.Count == 0)
		{
			// The empty text tells a search with no match apart from a shop with no stock.
			GUI.Label(new Rect(16f, 24f, 562f, 78f), (vendorSearch != "") ? "No items match your search." : "The shelves are empty. Check back after the owner adds stock.", vendorLabel);
		}
		GUI.EndScrollView();
		// Null when no visible listing has the selected id, which includes an empty list.
		VendorListing vendorListing2 = listings.FirstOrDefault((VendorListing l) => l.id == vendorSelected);
		if (vendorListing2 == null)
		{
			GUI.Label(new Rect(716f, 218f, 278f, 80f), "Choose a listing to see its item and payment.", vendorLabel);
			return;
		}
		// The heading height follows the style's wrapped height at 282 px, but is never less than
		// 30 px.
		float num2 = Mathf.Max(30f, vendorHeading.CalcHeight(new GUIContent("Review this lot"), 282f) + 2f);
		GUI.Label(new Rect(714f, 205f, 282f, num2), "Review this lot", vendorHeading);
		GUI.Box(new Rect(714f, 245f, 282f, 148f), "", vendorCard);
		GUI.Label(new Rect(728f, 256f, 254f, 24f), "YOU RECEIVE", vendorMuted);
		VendorItemIcon(new Rect(728f, 293f, 48f, 48f), vendorListing2.item);
		DrawTraderLine(new Rect(788f, 291f, 194f, 55f), VendorItemTitle(vendorListing2.item), vendorSingleLine);
		string text2 = VendorItemDetails(vendorListing2.item);
		// The crafter name is added only here on the review panel, not on the list rows.
		if (!string.IsNullOrWhiteSpace(vendorListing2.item.crafterName))
		{
			text2 = text2 + "  ·  Crafted by " + vendorListing2.item.crafterName;
		}
		DrawTraderLine(new Rect(728f, 352f, 254f, 26f), text2, vendorMutedLine);
		GUI.Box(new Rect(714f, 403f, 282f, 148f), "", vendorCard);
		GUI.Label(new Rect(728f, 414f, 254f, 24f), "YOU PAY", vendorMuted);
		VendorPaymentIcon(new Rect(728f, 451f, 48f, 48f), vendorListing2.paymentPrefab);
		DrawTraderLine(new Rect(788f, 449f, 194f, 55f), vendorListing2.paymentAmount + " × " + VendorName(vendorListing2.paymentPrefab), vendorSingleLine);
		// Totals the stack sizes of the inventory items whose drop prefab name equals the payment
		// prefab, summed as long. For example, stacks of 50 and 30 give 80; against a price of 100
		// the line reads "Need 20 more".
		long num3 = VendorInventoryItems().Where((ItemData i) => i.m_dropPrefab.name == vendorListing2.paymentPrefab).Sum((ItemData i) => (long)i.m_stack);
		string text3 = "In your inventory: " + num3;
		if (num3 < vendorListing2.paymentAmount)
		{
			text3 = text3 + "  ·  Need " + (vendorListing2.paymentAmount - num3) + " more";
		}
		DrawTraderLine(new Rect(728f, 510f, 254f, 26f), text3, vendorMutedLine);
		bool enabled = GUI.enabled;
		// GUI.enabled is saved and restored so that only the purchase button is greyed out. Buying
		// needs a placed, unremoved shop, a viewer who is not the owner, enough payment, and both
		// prefabs resolvable through TradeItem.
		GUI.enabled = enabled && !vendorShop.removed && vendorShop.placed && !vendorIsOwner && num3 >= vendorListing2.paymentAmount && TradeItem(vendorListing2.item.prefab) != null && TradeItem(vendorListing2.paymentPrefab) != null;
		if (GUI.Button(new Rect(714f, 610f, 282f, 42f), "Review purchase", vendorSelectedStyle))
		{
			// The button only opens a confirmation. The "vendorBuy" action carries just the
			// listing id, not the item or the price.
			ConfirmVendor("Buy this lot?", "Receive " + VendorItemTitle(vendorListing2.item) + ".\n" + VendorItemDetails(vendorListing2.item) + "\n\nPay " + vendorListing2.paymentAmount + " × " + VendorName(vendorListing2.paymentPrefab) + ".", VendorAction("vendorBuy", vendorListing2.id, null));
		}
		GUI.enabled = enabled;
		// The status line checks ownership before the packed state, so an owner sees the Stock
		// hint even when the vendor is packed.
		if (vendorIsOwner)
		{
			GUI.Label(new Rect(714f, 564f, 282f, 36f), "This is your shop. Change listings in Stock.", vendorMuted);
		}
		else if (!vendorShop.placed)
		{
			GUI.Label(new Rect(714f, 564f, 282f, 36f), "This vendor is packed.", vendorMuted);
		}
		else
		{
			GUI.Label(new Rect(714f, 564f, 282f, 36f), "You will confirm before payment is taken.", vendorMuted);
		}
	}

	/// <summary>
	/// Only the owner of a shop that is not removed gets two tabs. Everyone else is held on the
	/// listed-stock page.
	/// </summary>
	private void DrawVendorStock()
	{
		if (!vendorIsOwner || vendorShop.removed)
		{
			// This is reset every frame, so a viewer who loses ownership, or a shop that becomes
			// removed, cannot stay on the inventory page.
			vendorStockPage = "Listed stock";
		}
		(string, float)[] array = ((vendorIsOwner && !vendorShop.removed) ? new(string, float)[2]
		{
			("Your inventory", 28f),
			("Listed stock", 212f)
		} : new(string, float)[1]
		{
			("Listed stock", 28f)
		});
		(string, float)[] array2 = array;
		for (int i = 0; i < array2.Length; i++)
		{
			(string, float) tuple = array2[i];
			if (GUI.Button(new Rect(tuple.Item2, 190f, 174f, 36f), tuple.Item1, (vendorStockPage == tuple.Item1) ? vendorSelectedStyle : vendorButton))
			{
				vendorStockPage = tuple.Item1;
				vendorStockScroll = Vector2.zero;
			}
		}
		if (vendorStockPage == "Listed stock")
		{
			DrawVendorWithdrawals();
			return;
		}
		GUI.Label(new Rect(28f, 239f, 583f, 40f), "Choose an unequipped item from your inventory. Its quality, condition and item details stay with it.", vendorMuted);
		List<ItemData> eligibleInventoryItems = VendorInventoryItems();
		// A selected stack that is no longer in the eligible list is dropped, so the lot panel
		// never refers to an item that has moved away.
		if (vendorInventorySelection != null && !eligibleInventoryItems.Contains(vendorInventorySelection))
		{
			vendorInventorySelection = null;
		}
		// Rows are 78 px apart: a 70 px button plus an 8 px gap.
		vendorStockScroll = GUI.BeginScrollView(new Rect(28f, 293f, 583f, 375f), vendorStockScroll, new Rect(0f, 0f, 559f, Mathf.Max(375, eligibleInventoryItems.Count * 78)));
		for (int j = 0; j < eligibleInventoryItems.Count; j++)
		{
			float num = j * 78;
			if (!(num + 78f < vendorStockScroll.y) && !(num > vendorStockScroll.y + 375f))
			{
				ItemData itemData = eligibleInventoryItems[j];
				// Captured with an amount of 0 only to feed the row's icon, title and details. The
				// real lot is captured with the chosen amount when the deposit is reviewed.
				VendorItem row = VendorInventory.Capture(itemData, 0);
				// The cast to object makes this a reference comparison, so two identical stacks
				// are still told apart.
				if (GUI.Button(new Rect(0f, num, 555f, 70f), "", ((object)vendorInventorySelection == itemData) ? vendorSelectedStyle : vendorButton))
				{
					vendorInventorySelection = itemData;
					// Selecting a stack fills the lot amount with its whole stack size, written
					// with invariant digits.
					vendorQuantity = itemData.m_stack.ToString(CultureInfo.InvariantCulture);
					GUI.FocusControl(null);
				}
				VendorItemIcon(new Rect(10f, num + 9f, 52f, 52f), row);
				DrawTraderLine(new Rect(76f, num + 9f, 465f, 27f), VendorItemTitle(row), vendorSingleLine);
				DrawTraderLine(new Rect(76f, num + 37f, 465f, 24f), VendorItemDetails(row), vendorMutedLine);
			}
		}
		if (eligibleInventoryItems.Count == 0)
		{
			GUI.Label(new Rect(12f, 18f, 527f, 88f), "No eligible items are available. Unequip items you want to sell; quest and protected items stay in your inventory.", vendorLabel);
		}
		GUI.EndScrollView();
		GUI.Box(new Rect(635f, 190f, 377f, 478f), "", vendorCard);
		GUI.Label(new Rect(655f, 210f, 337f, 31f), "ADD A LOT", vendorHeading);
		if (vendorInventorySelection == null)
		{
			GUI.Label(new Rect(655f, 263f, 337f, 98f), "Select an inventory stack, then set the amount and the payment for that entire lot.", vendorLabel);
			return;
		}
		GUI.Label(new Rect(655f, 259f, 337f, 50f), VendorName(vendorInventorySelection.m_dropPrefab.name), vendorLabel);
		GUI.Label(new Rect(655f, 315f, 130f, 25f), "Lot amount", vendorSmall);
		GUI.SetNextControlName("WeaverVendorQuantity");
		// The text is capped at 10 characters. Parsing happens below, so any text is accepted
		// here.
		vendorQuantity = GUI.TextField(new Rect(805f, 309f, 187f, 35f), vendorQuantity, 10, vendorField);
		GUI.Label(new Rect(655f, 355f, 337f, 27f), "Available: " + vendorInventorySelection.m_stack, vendorMuted);
		GUI.Label(new Rect(655f, 393f, 337f, 25f), "PAYMENT ITEM", vendorMuted);
		VendorPaymentIcon(new Rect(655f, 430f, 42f, 42f), vendorPayment);
		// Sets the flag for the payment picker modal and clears its search and scroll, so it
		// always opens fresh.
		if (GUI.Button(new Rect(708f, 430f, 284f, 42f), VendorName(vendorPayment) + "  ▾", vendorButton))
		{
			vendorPaymentPicker = true;
			vendorPaymentSearch = "";
			vendorPaymentScroll = Vector2.zero;
			GUI.FocusControl(null);
		}
		GUI.Label(new Rect(655f, 493f, 137f, 44f), "Price for this lot", vendorSmall);
		GUI.SetNextControlName("WeaverVendorPrice");
		vendorPrice = GUI.TextField(new Rect(805f, 489f, 187f, 35f), vendorPrice, 10, vendorField);
		// NumberStyles.None accepts digits only. "12" passes, but " 12", "-3", "+3" and "1,000"
		// fail, as does a value above int range. The amount must be between 1 and the stack size,
		// the price must be at least 1, and the payment prefab must resolve.
		bool flag = int.TryParse(vendorQuantity, NumberStyles.None, CultureInfo.InvariantCulture, out var result) && result > 0 && result <= vendorInventorySelection.m_stack && int.TryParse(vendorPrice, NumberStyles.None, CultureInfo.InvariantCulture, out var result2) && result2 > 0 && TradeItem(vendorPayment) != null;
		GUI.Label(new Rect(655f, 541f, 337f, 56f), flag ? "The selected amount leaves your inventory and becomes one listing." : "Enter a valid amount and a price of at least 1.", vendorMuted);
		bool enabled = GUI.enabled;
		GUI.enabled = enabled && flag;
		if (GUI.Button(new Rect(655f, 609f, 337f, 42f), "Review deposit", vendorSelectedStyle))
		{
			// The button can only be pressed when the strict parse above succeeded on a
			// digits-only string, so this parse yields the same price.
			int.TryParse(vendorPrice, out var num3);
			VendorListing listing = new VendorListing
			{
				item = VendorInventory.Capture(vendorInventorySelection, result),
				paymentPrefab = vendorPayment,
				paymentAmount = num3
			};
			// The deposit action has an empty id and carries the whole listing as its payload. No
			// listing id is assigned here.
			ConfirmVendor("Put this lot up for sale?", "Deposit " + VendorItemTitle(listing.item) + ".\n" + VendorItemDetails(listing.item) + "\n\nA buyer pays " + num3 + " × " + VendorName(vendorPayment) + " for the whole lot.", VendorAction("vendorDeposit", "", listing));
		}
		GUI.enabled = enabled;
	}

	private void DrawVendorWithdrawals()
	{
		// The explanation changes with both ownership and the removed state, because only the
		// owner can act on stock.
		string text = (vendorIsOwner ? "Withdraw a whole listing back into your inventory. Packing the vendor keeps all stock and earnings safely stored." : "Only the owner can withdraw stock. Admins can pack this vendor; its items remain stored for the owner.");
		if (vendorShop.removed)
		{
			text = (vendorIsOwner ? "This vendor was removed. Recover your stored stock here and collect payments in Earnings." : "This vendor was removed. Its stock and earnings remain stored; only the owner can recover them.");
		}
		GUI.Label(new Rect(28f, 239f, 984f, 44f), text, vendorMuted);
		// Rows are 83 px apart. Null entries and entries without an item are skipped but keep
		// their slot, leaving a gap. The empty message appears only when the list itself has no
		// entries.
		List<VendorListing> list = vendorShop.listings ?? new List<VendorListing>();
		vendorStockScroll = GUI.BeginScrollView(new Rect(28f, 293f, 984f, 311f), vendorStockScroll, new Rect(0f, 0f, 960f, Mathf.Max(311, list.Count * 83)));
		for (int i = 0; i < list.Count; i++)
		{
			VendorListing vendorListing = list[i];
			if (vendorListing == null || vendorListing.item == null)
			{
				continue;
			}
			float num = i * 83;
			if (!(num + 75f < vendorStockScroll.y) && !(num > vendorStockScroll.y + 311f))
			{
				GUI.Box(new Rect(0f, num, 956f, 75f), "", vendorCard);
				VendorItemIcon(new Rect(12f, num + 11f, 52f, 52f), vendorListing.item);
				DrawTraderLine(new Rect(78f, num + 9f, 690f, 26f), VendorItemTitle(vendorListing.item), vendorSingleLine);
				DrawTraderLine(new Rect(78f, num + 39f, 690f, 24f), VendorItemDetails(vendorListing.item) + "  ·  " + vendorListing.paymentAmount + " × " + VendorName(vendorListing.paymentPrefab), vendorMutedLine);
				// Only the owner sees the button; it reads "Recover" once the shop is removed. The
				// withdraw action is keyed by listing id.
				if (vendorIsOwner && GUI.Button(new Rect(790f, num + 17f, 154f, 40f), vendorShop.removed ? "Recover" : "Withdraw", vendorButton))
				{
					ConfirmVendor("Withdraw this lot?", VendorItemTitle(vendorListing.item) + " will return to your inventory. It will no longer be for sale.", VendorAction("vendorWithdraw", vendorListing.id, null));
				}
			}
		}
		if (list.Count == 0)
		{
			GUI.Label(new Rect(15f, 23f, 916f, 54f), "No stock is stored in this vendor.", vendorLabel);
		}
		GUI.EndScrollView();
		// A removed shop gets neither a pack button nor a place button.
		if (vendorShop.removed)
		{
			return;
		}
		// A placed vendor can be packed after confirmation. An unplaced one starts placement
		// directly, without a confirmation step.
		if (vendorShop.placed)
		{
			if (GUI.Button(new Rect(750f, 620f, 262f, 43f), "Pack vendor", vendorButton))
			{
				ConfirmVendor("Pack this vendor?", "Remove the vendor from the world. All stock and earnings remain stored here.\n\nYou can recover them or place the vendor again from My Vendors.", VendorAction("vendorPack", "", null));
			}
		}
		else if (GUI.Button(new Rect(750f, 620f, 262f, 43f), "Place vendor again", vendorSelectedStyle))
		{
			BeginVendorPlacement(vendorShop.id);
		}
	}

	private void DrawVendorEarnings()
	{
		// Non-owners can view earnings but get no collect buttons.
		GUI.Label(new Rect(28f, 198f, 984f, 36f), vendorIsOwner ? "Payments from completed sales. Collect an entry when you have room in your inventory." : "Payments from completed sales. Only the owner can collect these items.", vendorMuted);
		List<VendorItem> earnings = vendorShop.earnings ?? new List<VendorItem>();
		vendorEarningsScroll = GUI.BeginScrollView(new Rect(28f, 251f, 984f, 350f), vendorEarningsScroll, new Rect(0f, 0f, 960f, Mathf.Max(350, earnings.Count * 80)));
		for (int i = 0; i < earnings.Count; i++)
		{
			VendorItem vendorItem = earnings[i];
			if (vendorItem == null)
			{
				continue;
			}
			// Rows are 80 px apart. Null entries are skipped but keep their slot.
			float num = i * 80;
			if (!(num + 72f < vendorEarningsScroll.y) && !(num > vendorEarningsScroll.y + 350f))
			{
				GUI.Box(new Rect(0f, num, 956f, 72f), "", vendorCard);
				VendorItemIcon(new Rect(12f, num + 10f, 52f, 52f), vendorItem);
				DrawTraderLine(new Rect(78f, num + 9f, 685f, 27f), VendorItemTitle(vendorItem), vendorSingleLine);
				DrawTraderLine(new Rect(78f, num + 38f, 685f, 25f), VendorItemDetails(vendorItem), vendorMutedLine);
				if (vendorIsOwner && GUI.Button(new Rect(790f, num + 16f, 154f, 40f), "Collect", vendorButton))
				{
					// Earnings are addressed by their list position at draw time, written as an
					// invariant string, not by id. The third entry sends "2".
					ConfirmVendor("Collect this payment?", "Move " + VendorItemTitle(vendorItem) + " into your inventory.", VendorAction("vendorEarnings", i.ToString(CultureInfo.InvariantCulture), null));
				}
			}
		}
		if (earnings.Count == 0)
		{
			GUI.Label(new Rect(15f, 24f, 916f, 72f), "No payments to collect yet. Earnings appear here after a sale.", vendorLabel);
		}
		GUI.EndScrollView();
		bool enabled = GUI.enabled;
		// "Collect all" is disabled only when the list has no entries. The count shown also
		// includes any null entries.
		GUI.enabled = enabled && earnings.Count > 0;
		if (vendorIsOwner && GUI.Button(new Rect(750f, 620f, 262f, 43f), "Collect all", vendorSelectedStyle))
		{
			ConfirmVendor("Collect all earnings?", "Move all " + earnings.Count + " payment entries into your inventory. Make room for the whole collection first.", VendorAction("vendorEarnings", "all", null));
		}
		GUI.enabled = enabled;
	}

	private void DrawVendorPaymentPicker()
	{
		// Darkens the whole 1040×760 window behind the modal picker.
		DialogueFill(new Rect(0f, 0f, 1040f, 760f), new Color(0f, 0f, 0f, 0.72f));
		DrawNorseFrame(new Rect(215f, 100f, 610f, 555f));
		GUI.Label(new Rect(242f, 121f, 460f, 34f), "Choose a payment item", vendorHeading);
		if (GUI.Button(new Rect(750f, 121f, 48f, 34f), "×", vendorButton))
		{
			// Closing with × leaves vendorPayment unchanged.
			vendorPaymentPicker = false;
		}
		GUI.SetNextControlName("WeaverVendorPaymentSearch");
		string text = GUI.TextField(new Rect(242f, 169f, 556f, 36f), vendorPaymentSearch, 100, vendorField);
		if (text != vendorPaymentSearch)
		{
			vendorPaymentSearch = text;
			vendorPaymentScroll = Vector2.zero;
		}
		// The candidate list is cached across frames. It is rebuilt only when the ObjectDB
		// instance or the search text changes, so m_items is not scanned every frame.
		if (vendorPaymentDatabase != ObjectDB.instance || vendorCachedPaymentSearch != vendorPaymentSearch)
		{
			vendorPaymentItems.Clear();
			vendorPaymentDatabase = ObjectDB.instance;
			vendorCachedPaymentSearch = vendorPaymentSearch;
			// Without an ObjectDB the list stays empty until a frame where the instance differs
			// from the one recorded.
			if ((bool)ObjectDB.instance)
			{
				// Keeps live objects that have an ItemDrop, pass VendorRegularItem, are not quest
				// items, have a non-blank shared name and match the search by prefab id or display
				// name. The result is sorted by display name, ignoring case.
				vendorPaymentItems.AddRange(ObjectDB.instance.m_items.Where((GameObject x) => (bool)x && (bool)x.GetComponent<ItemDrop>()).Where((GameObject x) => VendorRegularItem(x.name) && !x.GetComponent<ItemDrop>().m_itemData.m_shared.m_questItem && !string.IsNullOrWhiteSpace(x.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) && VendorMatches(vendorPaymentSearch, x.name, VendorName(x.name))).OrderBy((GameObject x) => VendorName(x.name), StringComparer.OrdinalIgnoreCase));
			}
		}
		List<GameObject> list = vendorPaymentItems;
		// Rows are 58 px apart: a 52 px button plus a 6 px gap.
		vendorPaymentScroll = GUI.BeginScrollView(new Rect(242f, 221f, 556f, 407f), vendorPaymentScroll, new Rect(0f, 0f, 532f, Mathf.Max(407, list.Count * 58)));
		for (int i = 0; i < list.Count; i++)
		{
			GameObject val = list[i];
			float num = i * 58;
			if (!(num + 58f < vendorPaymentScroll.y) && !(num > vendorPaymentScroll.y + 407f))
			{
				if (GUI.Button(new Rect(0f, num, 528f, 52f), "", (vendorPayment == val.name) ? vendorSelectedStyle : vendorButton))
				{
					vendorPayment = val.name;
					// Choosing an item closes the picker in the same click.
					vendorPaymentPicker = false;
					GUI.FocusControl(null);
				}
				VendorPaymentIcon(new Rect(8f, num + 5f, 42f, 42f), val.name);
				GUI.Label(new Rect(62f, num + 11f, 450f, 36f), VendorName(val.name), vendorLabel);
			}
		}
		if (list.Count == 0)
		{
			GUI.Label(new Rect(12f, 18f, 500f, 60f), "No payment items match this search.", vendorLabel);
		}
		GUI.EndScrollView();
	}

	private void DrawVendorAppearance()
	{
		// Edits go to a lazily made copy of the shop's NPC data, so nothing changes in the shop
		// until the save action is confirmed. "Reset changes" makes a fresh copy.
		if (vendorAppearance == null)
		{
			vendorAppearance = Copy(vendorShop.npc);
		}
		GUI.Label(new Rect(28f, 195f, 984f, 43f), "Choose your vendor's outfit, pose and features. Outfit choices are cosmetic and do not give you items.", vendorMuted);
		GUI.Box(new Rect(28f, 251f, 335f, 417f), "", vendorCard);
		GUILayout.BeginArea(new Rect(43f, 266f, 305f, 387f));
		// Whether the preview is drawn depends only on the ShowNpcPreview setting's value.
		if (p.ShowNpcPreview.Value)
		{
			DrawNpcAppearancePreview(vendorAppearance);
		}
		else
		{
			GUILayout.Label("Appearance preview is turned off in your settings.", small, Array.Empty<GUILayoutOption>());
		}
		GUILayout.EndArea();
		string[] array = new string[2] { "Outfit & pose", "Name & features" };
		for (int i = 0; i < array.Length; i++)
		{
			// The two tabs sit at x 385 and 701, 316 px apart. Switching tabs resets the scroll.
			if (GUI.Button(new Rect((float)(385 + i * 316), 249f, 310f, 38f), array[i], (vendorAppearancePage == array[i]) ? vendorSelectedStyle : vendorButton))
			{
				vendorAppearancePage = array[i];
				vendorAppearanceScroll = Vector2.zero;
				GUI.FocusControl(null);
			}
		}
		// The content is fixed at 368 px inside a 307 px viewport, so both pages scroll by up to
		// 61 px.
		vendorAppearanceScroll = GUI.BeginScrollView(new Rect(385f, 299f, 627f, 307f), vendorAppearanceScroll, new Rect(0f, 0f, 603f, 368f));
		if (vendorAppearancePage == "Outfit & pose")
		{
			DrawVendorOutfitControls();
		}
		else
		{
			DrawVendorFeatureControls();
		}
		GUI.EndScrollView();
		if (GUI.Button(new Rect(517f, 622f, 241.5f, 40f), "Reset changes", vendorButton))
		{
			vendorAppearance = Copy(vendorShop.npc);
		}
		bool enabled = GUI.enabled;
		// Saving is disabled while the working copy's name is blank.
		GUI.enabled = enabled && !string.IsNullOrWhiteSpace(vendorAppearance.name);
		if (GUI.Button(new Rect(770.5f, 622f, 241.5f, 40f), "Save appearance", vendorSelectedStyle))
		{
			ConfirmVendorAppearance();
		}
		GUI.enabled = enabled;
	}

	private void ConfirmVendorAppearance()
	{
		// The action payload is an anonymous object with fourteen members copied from the working
		// copy. Its member names come from the copied field names, from name through pose.
		ConfirmVendor("Save this appearance?", "Update the vendor's name, outfit and pose. Outfit choices are cosmetic. Stock and earnings stay in the shop.", VendorAction("vendorAppearance", "", new
		{
			vendorAppearance.name,
			vendorAppearance.title,
			vendorAppearance.model,
			vendorAppearance.hair,
			vendorAppearance.beard,
			vendorAppearance.skin,
			vendorAppearance.hairColor,
			vendorAppearance.helmet,
			vendorAppearance.chest,
			vendorAppearance.legs,
			vendorAppearance.cape,
			vendorAppearance.left,
			vendorAppearance.right,
			vendorAppearance.pose
		}));
	}

	private void DrawVendorOutfitControls()
	{
		GUI.Label(new Rect(0f, 8f, 111f, 30f), "Pose", vendorSmall);
		(string, string)[] array = new(string, string)[4]
		{
			("", "Standing"),
			("sit", "Sitting"),
			("work", "Working"),
			("wave", "Wave")
		};
		for (int i = 0; i < array.Length; i++)
		{
			(string, string) tuple = array[i];
			// Pose keys are stored as shown, with "" meaning standing. A button is highlighted
			// only when the stored pose equals its key.
			if (GUI.Button(new Rect(120 + i * 121, 0f, 115f, 38f), tuple.Item2, (vendorAppearance.pose == tuple.Item1) ? vendorSelectedStyle : vendorButton))
			{
				vendorAppearance.pose = tuple.Item1;
			}
		}
		// The six slot keys drive VendorOutfitValue and VendorOutfitLabel. Rows start at 61 and
		// are 50 px apart, so the last row starts at 311 and ends at 353, inside the 368 px
		// content.
		string[] array2 = new string[6] { "helmet", "chest", "legs", "cape", "left", "right" };
		for (int j = 0; j < array2.Length; j++)
		{
			string text = array2[j];
			string text2 = VendorOutfitValue(text);
			float num = 61 + j * 50;
			GUI.Label(new Rect(0f, num + 9f, 112f, 30f), VendorOutfitLabel(text), vendorSmall);
			if (GUI.Button(new Rect(120f, num, 477f, 42f), "", vendorButton))
			{
				// Records which slot is being edited and clears the outfit search and scroll for
				// it.
				vendorOutfitSlot = text;
				vendorOutfitSearch = "";
				vendorOutfitScroll = Vector2.zero;
				GUI.FocusControl(null);
			}
			// An icon appears only when the slot has a value; an empty slot shows "None".
			if (!string.IsNullOrEmpty(text2))
			{
				VendorPaymentIcon(new Rect(125f, num + 4f, 34f, 34f), text2);
			}
			GUI.Label(new Rect(168f, num + 9f, 384f, 30f), string.IsNullOrEmpty(text2) ? "None" : VendorName(text2), vendorSmall);
			GUI.Label(new Rect(566f, num + 9f, 22f, 30f), "▾", vendorSmall);
		}
	}
}
