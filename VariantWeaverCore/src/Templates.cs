/*
 * Builds seven example graphs from new Graph and Node objects on each call to All. Each builder
 * gives its nodes canvas coordinates and links them through next and, where there is an
 * alternative path, otherwise. It then sets entry to the first node and adds the nodes to the
 * graph.
 */
namespace VariantWeaver.Core;

using System.Collections.Generic;

// Built-in example graphs showing the core quest and economy features.
public static class Templates
{
    public static List<Graph> All() =>
        new() { Welcome(), DailyGift(), Merchant(), KeyCheck(), ZoneEncounter(), NpcQuestHandoff(), BossEventUnlock() };

    /// <summary>
    /// Only this template begins with a Start node. The Dialogue node comes from
    /// NodeCatalog.Create, and its two options are attached with GraphConnections.AddBranch. Each
    /// option then leads to its own Message through next.
    /// </summary>
    static Graph Welcome()
    {
        var graph = new Graph { name = "Welcome conversation" };
        var start = new Node { kind = "Start", x = 40, y = 140 };
        var dialogue = NodeCatalog.Create("Dialogue"); dialogue.text = "Welcome, traveler. What brings you here?"; dialogue.x = 420; dialogue.y = 140;
        var option1 = new Node { kind = "Option", text = "Tell me about this place", x = 800, y = 70 };
        var option2 = new Node { kind = "Option", text = "Goodbye", x = 800, y = 310 };
        var village = new Node { kind = "Message", text = "Explore the village and meet its people.", x = 1180, y = 70 };
        var goodbye = new Node { kind = "Message", text = "Safe travels!", x = 1180, y = 310 };
        start.next = dialogue.id; GraphConnections.AddBranch(dialogue, option1.id); GraphConnections.AddBranch(dialogue, option2.id);
        option1.next = village.id; option2.next = goodbye.id; graph.entry = start.id;
        graph.nodes.AddRange(new[] { start, dialogue, option1, option2, village, goodbye });
        return graph;
    }

    static Graph DailyGift()
    {
        var graph = new Graph { name = "Daily gift" };
        // The cooldown is the entry node. Its next gives 10 Wood and its otherwise shows the
        // come-back message. 86,400 seconds is one day.
        var start = new Node { kind = "Cooldown", number = 86400, x = 40, y = 140 };
        var reward = new Node { kind = "GiveItem", reference = "Wood", number = 10, x = 300, y = 70 };
        var later = new Node { kind = "Message", text = "Come back tomorrow for another gift.", x = 300, y = 260 };
        start.next = reward.id; start.otherwise = later.id; graph.entry = start.id;
        graph.nodes.AddRange(new[] { start, reward, later });
        return graph;
    }

    static Graph Merchant()
    {
        var graph = new Graph { name = "Simple merchant" };
        // The failure message reads the trade as 5 Coins (text and key) for 10 Wood (number and
        // reference). next leads to the thanks message and otherwise to the failure message.
        var trade = new Node { kind = "Trade", reference = "Wood", key = "Coins", number = 10, text = "5", x = 40, y = 140 };
        var sold = new Node { kind = "Message", text = "Thank you for your purchase.", x = 310, y = 60 };
        var failed = new Node { kind = "Message", text = "You need 5 Coins and room for 10 Wood.", x = 310, y = 250 };
        trade.next = sold.id; trade.otherwise = failed.id; graph.entry = trade.id;
        graph.nodes.AddRange(new[] { trade, sold, failed });
        return graph;
    }

    static Graph KeyCheck()
    {
        var graph = new Graph { name = "Key check" };
        // HasItem checks for one CryptKey, and next and otherwise split into the open and locked
        // messages.
        var check = new Node { kind = "HasItem", reference = "CryptKey", number = 1, x = 40, y = 140 };
        var open = new Node { kind = "Message", text = "You have the key. You may enter.", x = 310, y = 60 };
        var locked = new Node { kind = "Message", text = "Find the crypt key first.", x = 310, y = 250 };
        check.next = open.id; check.otherwise = locked.id; graph.entry = check.id;
        graph.nodes.AddRange(new[] { check, open, locked });
        return graph;
    }

    // One player's entry can start a shared cooldown before creatures appear in the area.
    static Graph ZoneEncounter()
    {
        var graph = new Graph { name = "Zone encounter", trigger = "ZoneEnter" };
        // The cooldown is global and, unlike the one in DailyGift, has no otherwise link.
        var cooldown = new Node { kind = "Cooldown", global = true, number = 300, x = 40, y = 100 };
        var spawn = new Node { kind = "Spawn", reference = "Greydwarf", number = 3, x = 300, y = 100 };
        var notice = new Node { kind = "Announce", text = "An encounter has begun!", x = 570, y = 100 };
        cooldown.next = spawn.id; spawn.next = notice.id; graph.entry = cooldown.id;
        graph.nodes.AddRange(new[] { cooldown, spawn, notice });
        return graph;
    }

    static Graph NpcQuestHandoff()
    {
        var graph = new Graph { name = "NPC quest handoff" };
        // HandoffQuest and SetVariable share the key messenger_quest, which the second node sets
        // to complete before the thanks message.
        var handoff = new Node { kind = "HandoffQuest", key = "messenger_quest", text = "A message for the next village", reference = "choose-next-npc", x = 40, y = 100 };
        var done = new Node { kind = "SetVariable", key = "messenger_quest", text = "complete", x = 330, y = 100 };
        var thanks = new Node { kind = "Message", text = "Thank you for bringing the message.", x = 620, y = 100 };
        handoff.next = done.id; done.next = thanks.id;
        graph.entry = handoff.id; graph.nodes.AddRange(new[] { handoff, done, thanks });
        return graph;
    }

    // Demonstrates staging an encounter before opening an otherwise protected reward.
    static Graph BossEventUnlock()
    {
        var graph = new Graph { name = "Boss event unlocks chest", trigger = "Manual" };
        // The trigger and wait nodes share one spawner reference, and the two chest nodes share
        // one chest reference. Only the trigger has an otherwise link, which leads to the busy
        // message.
        var trigger = new Node { kind = "TriggerSpawner", reference = "choose-spawner", x = 40, y = 100 };
        var wait = new Node { kind = "WaitSpawnerClear", reference = "choose-spawner", number = 3600, x = 330, y = 100 };
        var open = new Node { kind = "SetChestLocked", reference = "choose-chest", number = 0, x = 620, y = 100 };
        var finish = new Node { kind = "ProtectChest", reference = "choose-chest", number = 0, x = 910, y = 100 };
        var busy = new Node { kind = "Message", text = "This encounter is busy or cooling down. Try again later.", x = 330, y = 320 };
        trigger.next = wait.id; trigger.otherwise = busy.id; wait.next = open.id; open.next = finish.id;
        graph.entry = trigger.id; graph.nodes.AddRange(new[] { trigger, wait, open, finish, busy });
        return graph;
    }
}
