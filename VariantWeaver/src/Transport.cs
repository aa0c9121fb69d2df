/*
 * Carries Packet objects between server and clients over one named string RPC. Send turns a packet
 * into encoded JSON split into numbered chunks on a shared queue. Tick registers the handler on
 * new peers, forgets departed peers, sends a client hello and drains the queue within a count and
 * time budget. Receive checks sender and chunk, rebuilds one message per peer and passes the
 * packet to the server or client side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver {
public sealed class Transport {
 private const string RpcName="VariantWeaver.Protocol1"; public const int ProtocolVersion=9; internal const int ChunkSize=4_000; internal const int MaxQueuedChunks=16_384; private const int MaxChunks=16_778; private readonly Plugin plugin; private readonly HashSet<ZRpc> registered=new();
 private readonly Dictionary<ZRpc,AssemblyBuffer> buffers=new(); private readonly Dictionary<ZRpc,string> bufferIds=new();
 private readonly Queue<(ZRpc Peer,string Json)> outgoing=new(); private readonly TransportSendBudget sendBudget=new();
 private readonly Dictionary<ZRpc,double> hello=new();
 public static readonly JsonSerializerSettings Settings=new(){TypeNameHandling=TypeNameHandling.None,MaxDepth=40,MissingMemberHandling=MissingMemberHandling.Ignore,ObjectCreationHandling=ObjectCreationHandling.Replace};
 /// <summary>
 /// Frequency/500 ticks is 2 ms of sending per Tick; the floor of 1 keeps it positive on a coarse
 /// timer.
 /// </summary>
 private static readonly long SendTimeBudgetTicks=Math.Max(1L,Stopwatch.Frequency/500L);
 public Transport(Plugin p){plugin=p;}
 public static string Json(object o,bool readable=false)=>JsonConvert.SerializeObject(o,readable?Formatting.Indented:Formatting.None,Settings);
 public static T? Parse<T>(string s)=>JsonConvert.DeserializeObject<T>(s,Settings);
 public void Tick(){
  if(!ZNet.instance){sendBudget.Reset();return;}
  List<ZNetPeer> peers=ZNet.instance.GetPeers(); foreach(var peer in peers)if(registered.Add(peer.m_rpc)) peer.m_rpc.Register<string>(RpcName,Receive);
  // Clears registration, partial buffers and hello time for peers no longer listed, so a returning
  // peer registers and assembles afresh.
  foreach(var rpc in registered.Where(r=>!peers.Any(p=>p.m_rpc==r)).ToArray()){registered.Remove(rpc);buffers.Remove(rpc);bufferIds.Remove(rpc);hello.Remove(rpc);}
  // The hello is sent only while a local player exists and again once plugin.Now has moved more
  // than 15 past the last one.
  if(!plugin.IsServer){ZRpc server=ZNet.instance.GetServerRPC();if(server!=null&&Player.m_localPlayer&&(!hello.TryGetValue(server,out double at)||plugin.Now-at>15)){Send(server,new(){op="hello",number=Transport.ProtocolVersion});hello[server]=plugin.Now;}}
  int budget=sendBudget.Take(Time.unscaledTimeAsDouble,outgoing.Count>0); long started=Stopwatch.GetTimestamp();
  // The first chunk goes out even past the time budget, so the queue always drains; chunks for a
  // peer that left are dequeued and dropped.
  for(int sent=0;sent<budget&&outgoing.Count>0&&(sent==0||Stopwatch.GetTimestamp()-started<SendTimeBudgetTicks);sent++){var item=outgoing.Dequeue();if(registered.Contains(item.Peer))item.Peer.Invoke(RpcName,item.Json);} foreach(var old in buffers.Where(kvp=>kvp.Value.expires<plugin.Now).Select(kvp=>kvp.Key).ToArray()){buffers.Remove(old);bufferIds.Remove(old);}
 }
 /// <summary>
 /// The server loops its own requests in as peer 0, which Reply maps back to the local client.
 /// </summary>
 public void Request(Packet p){ if(PlayerMenuPreviewClientGuard.Block(plugin,p))return; if(TravelRestrictions.BlockOutgoingRequest(plugin,p))return; if(plugin.IsServer)plugin.Server.Receive(0,p);else{var server=ZNet.instance?.GetServerRPC();if(server!=null)Send(server,p);else plugin.Status="Join a world first.";}}
 public void Reply(long peer,Packet p){if(peer==0)plugin.ReceiveClient(p);else{var rpc=ZNet.instance?.GetPeer(peer)?.m_rpc;if(rpc!=null)Send(rpc,p);}}
 /// <summary>
 /// Count rounds up and is at least 1: a 9,500-character payload gives chunks of 4,000, 4,000 and
 /// 1,500.
 /// </summary>
 private void Send(ZRpc rpc,Packet p){string raw=Json(p),payload=VariantWeaver.Core.ContentTransfer.Encode(raw,50_331_648);int n=Math.Max(1,(payload.Length+ChunkSize-1)/ChunkSize);string id=VariantWeaver.Core.Id.New();
  // Checked before any enqueue, so a message is queued whole or not at all.
  if(outgoing.Count+n>MaxQueuedChunks)throw new InvalidOperationException("Network queue is full. Retry shortly.");
  for(int i=0;i<n;i++)outgoing.Enqueue((rpc,Json(new Chunk{id=id,index=i,count=n,data=payload.Substring(i*ChunkSize,Math.Min(ChunkSize,payload.Length-i*ChunkSize))})));}
 private void Receive(ZRpc rpc,string raw){try{if(raw==null||raw.Length>30_000||(!plugin.IsServer&&rpc!=ZNet.instance.GetServerRPC())||(plugin.IsServer&&!ZNet.instance.GetPeers().Any(p=>p.m_rpc==rpc&&p.IsReady())))return;
 var c=Parse<Chunk>(raw);if(c==null||c.id==null||c.id.Length!=32||c.count<1||c.count>MaxChunks||c.index<0||c.index>=c.count||c.data==null||c.data.Length>ChunkSize)return;
 // One message assembles per peer: a new id replaces the buffer only at index 0, so a lost first
 // chunk loses the whole message.
 if(!bufferIds.TryGetValue(rpc,out string activeId)||activeId!=c.id){if(c.index!=0)return;buffers[rpc]=new AssemblyBuffer{parts=new string[c.count],expires=plugin.Now+120};bufferIds[rpc]=c.id;}
 // Duplicates and count mismatches are ignored, each chunk pushes expiry 120 further, and over
 // 67,108,864 characters the buffer is discarded.
 var b=buffers[rpc];if(b.parts.Length!=c.count||b.parts[c.index]!=null)return;b.parts[c.index]=c.data;b.length+=c.data.Length;b.received++;b.expires=plugin.Now+120;if(b.length>67_108_864){buffers.Remove(rpc);bufferIds.Remove(rpc);return;} if(b.received!=b.parts.Length)return;string all=string.Concat(b.parts);buffers.Remove(rpc);bufferIds.Remove(rpc);var p=Parse<Packet>(VariantWeaver.Core.ContentTransfer.Decode(all,50_331_648));if(p==null)return;
 if(plugin.IsServer){var peer=ZNet.instance.GetPeers().Find(x=>x.m_rpc==rpc&&x.IsReady());if(peer!=null)plugin.Server.Receive(peer.m_uid,p);}else plugin.ReceiveClient(p);
 }catch(Exception e){plugin.LogWarning("Rejected WeaverEditor message: "+e.Message);}}
}
}
