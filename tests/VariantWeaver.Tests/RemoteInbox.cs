/*
 * Reassembles what the server sends a remote player over the protocol RPC. Each chunk is stored
 * under its message id at its index. Once every slot for that id is filled, the strings are
 * joined, decoded and parsed into a Packet for the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using VariantWeaver.Core;

namespace VariantWeaver.Tests
{
    static class RemoteInbox
    {
        /// <summary>What the server sends a remote player: Transport's chunks joined and decoded, as the client's Transport does.</summary>
        public static void Listen(GameHost.Host.RemotePlayer player, Action<Packet> received)
        {
            var parts = new Dictionary<string, string[]>();
            player.Client.Register<string>("VariantWeaver.Protocol1", (_, raw) =>
            {
                var chunk = JObject.Parse(raw);
                string id = (string)chunk["id"];
                if (!parts.TryGetValue(id, out var list)) parts[id] = list = new string[(int)chunk["count"]];
                list[(int)chunk["index"]] = (string)chunk["data"];
                // Chunks may come in any order; the message waits until its last missing piece
                // arrives.
                if (list.Any(x => x == null)) return;
                parts.Remove(id);
                received(Transport.Parse<Packet>(ContentTransfer.Decode(string.Concat(list), 50_331_648)));
            });
        }
    }
}
