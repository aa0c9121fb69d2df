/*
 * Builds an EncounterPlan into new linked world objects: a spawner, a reward chest three units
 * along x, a zone sized by the radius, a published graph started on zone entry, and a one-node
 * reset graph started on server start. The main graph runs Start, Cooldown, TriggerSpawner,
 * SetChestLocked with 1, WaitSpawnerClear, SetChestLocked with 0, a cleared message and End. The
 * cooldown and trigger branches lead to a busy message, and the wait branch leads to a timed-out
 * message. The nodes refer to the spawner and chest by id, and the zone's enter hook refers to the
 * main graph's id.
 */
using System;
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    [Serializable]
    public class EncounterPlan
    {
        public string name = "New encounter", prefab = "Troll", kit = "";
        public Vec position;
        /// <summary>
        /// Health becomes the spawner's maxHealth; Create does not check scale, health, prefab or
        /// kit.
        /// </summary>
        public float radius = 15, scale = 1, health;
        public int count = 1;
        public double cooldown = 600, timeout = 1800;
    }

    public sealed class EncounterBundle
    {
        public Spawner spawner;
        public Zone zone;
        public EventChest chest;
        public Graph graph;
        public Graph reset;
    }

    public static class EncounterBuilder
    {
        public static EncounterBundle Create(EncounterPlan plan)
        {
            // Accepts names of 1 to 70 characters, a finite position, a radius of 2 to 100, a
            // cooldown of 1 to 86400, a timeout of 1 to 7200 and a count of 1 to 20.
            if (plan == null || string.IsNullOrWhiteSpace(plan.name) || plan.name.Length > 70 || !plan.position.Finite || !float.IsFinite(plan.radius) ||
                plan.radius < 2 || plan.radius > 100 || !double.IsFinite(plan.cooldown) || plan.cooldown < 1 || plan.cooldown > 86400 ||
                !double.IsFinite(plan.timeout) || plan.timeout < 1 || plan.timeout > 7200 || plan.count < 1 || plan.count > 20)
                throw new InvalidOperationException("Choose a name, radius 2–100m, count 1–20, cooldown 1–86400s and timeout 1–7200s.");
            var value = new EncounterBundle();
            value.spawner = new Spawner
            {
                name = plan.name + " spawner", prefab = plan.prefab, position = plan.position, count = plan.count,
                maxAlive = plan.count, cooldown = plan.cooldown, maxHealth = plan.health, scale = plan.scale
            };
            value.chest = new EventChest
            {
                name = plan.name + " reward", position = new Vec(plan.position.x + 3, plan.position.y, plan.position.z),
                kit = plan.kit, locked = true, protect = true, once = false, cooldown = plan.cooldown
            };
            value.zone = new Zone
            {
                name = plan.name + " zone", position = plan.position, size = new Vec(plan.radius, plan.radius, plan.radius), cooldown = 2
            };
            var start = new Node { kind = "Start" };
            var cooldown = new Node { kind = "Cooldown", global = true, number = plan.cooldown };
            var trigger = new Node { kind = "TriggerSpawner", reference = value.spawner.id };
            var unlock = new Node { kind = "SetChestLocked", reference = value.chest.id, number = 1 };
            // The timeout becomes the wait node's number.
            var wait = new Node { kind = "WaitSpawnerClear", reference = value.spawner.id, number = plan.timeout };
            var lockReward = new Node { kind = "SetChestLocked", reference = value.chest.id, number = 0 };
            var win = new Node { kind = "Message", text = "Encounter cleared. Your reward chest is ready." };
            var lost = new Node { kind = "Message", text = "Encounter timed out. The reward stays locked." };
            var busy = new Node { kind = "Message", text = "This encounter is busy or cooling down." };
            var end = new Node { kind = "End" };
            // Each otherwise link names the branch taken when that step does not go ahead; all
            // three messages end at the End node.
            start.next = cooldown.id; cooldown.next = trigger.id; cooldown.otherwise = busy.id;
            trigger.next = unlock.id; trigger.otherwise = busy.id; unlock.next = wait.id; wait.next = lockReward.id; wait.otherwise = lost.id;
            lockReward.next = win.id; win.next = end.id; lost.next = end.id; busy.next = end.id;
            value.graph = new Graph { name = plan.name, trigger = "ZoneEnter", entry = start.id, published = true, revision = 1,
                nodes = new List<Node> { start, cooldown, trigger, unlock, wait, lockReward, win, lost, busy, end } };
            // The first seven list entries, start through win, are laid out 400 apart on one row,
            // so win sits at 30 + 6 × 400 = 2430; the other three nodes are placed by hand.
            for (int index = 0; index < 7; index++) { value.graph.nodes[index].x = 30 + index * 400; value.graph.nodes[index].y = 40; }
            lost.x = 2030; lost.y = 310; busy.x = 830; busy.y = 530; end.x = 2830; end.y = 40;
            value.zone.enter = value.graph.id;
            // The reset graph holds a single SetChestLocked node with number 1 and no next link.
            var isolatedReset = new Node { kind = "SetChestLocked", reference = value.chest.id, number = 1 };
            value.reset = new Graph { name = plan.name + " restart reset", trigger = "ServerStart", entry = isolatedReset.id, published = true, revision = 1,
                nodes = new List<Node> { isolatedReset } };
            return value;
        }
    }
}
