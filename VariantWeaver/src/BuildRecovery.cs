/*
 * Stops restored building pieces from collapsing while a build archive is replayed. On the server,
 * Begin opens a session, and Hold stamps each restored piece's ZDO with an issue time and a
 * deadline 30 minutes ahead. Tick renews those deadlines in small batches and, after Finish,
 * shortens them to 8 seconds. The HaveSupport postfix asks Protected, which reports support while
 * the current time lies in a piece's window. Clients take that time from a server clock packet.
 * Servers use a UTC sample advanced by a monotonic stopwatch.
 */
namespace VariantWeaver;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

internal static class BuildRecoverySupport{
    const int MaximumHoldSeconds=1800;
    const int SettlingSeconds=8;
    const int RenewalSeconds=600;
    const int ClockToleranceSeconds=30;
    const int PendingClockGraceSeconds=8;
    /// <summary>
    /// These bounds decide whether a stored or received UTC value is plausible. Anything outside
    /// them is ignored.
    /// </summary>
    const long MinimumUtcMilliseconds=946684800000L;
    const long MaximumUtcMilliseconds=4133980800000L;
    static readonly int SupportUntil=StringExtensionMethods.GetStableHashCode("zenberel.weaver.buildSupportUntilUtc");
    static readonly int SupportIssued=StringExtensionMethods.GetStableHashCode("zenberel.weaver.buildSupportIssuedUtc");
    static readonly int RestoreMarker=StringExtensionMethods.GetStableHashCode("zenberel.weaver.buildRestore");
    /// <summary>
    /// Finish hands this list object to a Release and starts a new one, so each release keeps its
    /// own list.
    /// </summary>
    static List<ZDOID> held=new();
    static readonly Queue<Release> releases=new();
    static string world="";
    static string archive="";
    static long nextRenewal;
    static int renewIndex;
    static bool renewing;
    static ZNet clockNet;
    static ZRpc clockRpc;
    static long clockWorld,clockUtc,clockStamp;
    static long serverUtc,serverStamp;
    /// <summary>
    /// Start times of the short grace given per piece while a client has no usable clock.
    /// </summary>
    static readonly Dictionary<ZDOID,long> pendingClockGrace=new();
    sealed class Release{public string archive;public List<ZDOID> pieces;public int index;}

    internal static void Begin(string worldId,string archiveId){
        if(world!=worldId)Clear();
        world=worldId;archive=archiveId;held=new List<ZDOID>();
        // The first renewal falls 600 seconds after Begin. Renewing 1800-second holds every 600
        // seconds keeps deadlines well ahead while the session lasts.
        nextRenewal=ServerUtcMilliseconds+RenewalSeconds*1000L;renewIndex=0;renewing=false;
    }
    static long ElapsedMilliseconds(long stamp)=>unchecked((long)((Stopwatch.GetTimestamp()-stamp)*1000.0/Stopwatch.Frequency));
    /// <summary>
    /// UTC is sampled once and then advanced by the stopwatch, so later wall-clock changes on the
    /// host don't move it. Clear zeroes serverUtc to force a fresh sample.
    /// </summary>
    internal static long ServerUtcMilliseconds{get{if(serverUtc==0){serverUtc=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();serverStamp=Stopwatch.GetTimestamp();}return serverUtc+ElapsedMilliseconds(serverStamp);}}
    internal static bool ReceiveClock(Plugin plugin,Packet packet){
        if(packet.op!="buildRecoveryClock")return false;
        ZNet znet=ZNet.instance;
        // Returns true, meaning the packet is consumed, even when it is dropped: on the server,
        // for another world, or for a value that is non-finite or out of range.
        if(!znet||plugin.IsServer||packet.id!=znet.GetWorldUID().ToString()||double.IsNaN(packet.value)||double.IsInfinity(packet.value)||packet.value<MinimumUtcMilliseconds||packet.value>MaximumUtcMilliseconds)return true;
        long received=(long)packet.value;
        // Taking the maximum with a still-valid clock means a delayed packet never moves the
        // client's time backwards.
        if(TryUtcNow(out long local))received=Math.Max(received,local);
        // The stored ZNet, server RPC and world let TryUtcNow reject this clock after a reconnect
        // or a world change. Clearing grace makes pieces switch to the real clock.
        clockNet=znet;clockRpc=znet.GetServerRPC();clockWorld=znet.GetWorldUID();clockUtc=received;clockStamp=Stopwatch.GetTimestamp();pendingClockGrace.Clear();
        return true;
    }
    static bool TryUtcNow(out long value){
        ZNet znet=ZNet.instance;value=0;if(!znet)return false;
        if(znet.IsServer()){value=ServerUtcMilliseconds;return true;}
        if(!ReferenceEquals(clockNet,znet)||!ReferenceEquals(clockRpc,znet.GetServerRPC())||clockWorld!=znet.GetWorldUID()||clockUtc==0)return false;
        value=clockUtc+ElapsedMilliseconds(clockStamp);return true;
    }
    static void SetDeadline(ZDO zdo,int seconds){
        long now=ServerUtcMilliseconds;zdo.Set(SupportIssued,now);zdo.Set(SupportUntil,now+seconds*1000L);
    }
    internal static void Hold(ZDO zdo){
        // Stamps only on the server, for the session's world, while an archive is open.
        if(zdo==null||!ZNet.instance||!ZNet.instance.IsServer()||world!=ZNet.instance.GetWorldUID().ToString()||archive.Length==0)return;
        SetDeadline(zdo,MaximumHoldSeconds);held.Add(zdo.m_uid);
    }
    internal static void Finish(string worldId,string archiveId){
        if(world!=worldId||archive!=archiveId)return;
        if(held.Count>0)releases.Enqueue(new Release{archive=archive,pieces=held});
        held=new List<ZDOID>();archive="";renewing=false;
    }
    internal static void Tick(){
        if(world.Length==0)return;
        if(!ZNet.instance||!ZNet.instance.IsServer()||world!=ZNet.instance.GetWorldUID().ToString()){Clear();return;}
        RenewActiveHold();
        if(releases.Count==0)return;
        var release=releases.Peek();var stopwatch=Stopwatch.StartNew();int started=0;
        // Each tick handles at most 64 pieces and stops after about 1 ms. The next tick resumes at
        // release.index.
        while(release.index<release.pieces.Count&&started++<64&&stopwatch.Elapsed.TotalMilliseconds<1){
            ZDO zdo=ZDOMan.instance.GetZDO(release.pieces[release.index++]);
            // A piece is shortened only if its restore marker still starts with this archive id
            // plus a colon. A piece since claimed by another archive keeps its own deadline.
            if(zdo?.IsValid()==true&&zdo.GetString(RestoreMarker,"").StartsWith(release.archive+":",StringComparison.Ordinal))SetDeadline(zdo,SettlingSeconds);
        }
        // Only the front release is worked on, and later ones wait until it has been fully
        // visited.
        if(release.index>=release.pieces.Count)releases.Dequeue();
    }
    static void RenewActiveHold(){
        if(archive.Length==0||held.Count==0)return;
        // A pass starts once it is due and continues across ticks until every held piece has been
        // visited. Then the next pass is scheduled.
        if(!renewing){if(ServerUtcMilliseconds<nextRenewal)return;renewIndex=0;renewing=true;}
        var stopwatch=Stopwatch.StartNew();int started=0;
        while(renewIndex<held.Count&&started++<64&&stopwatch.Elapsed.TotalMilliseconds<1){
            ZDO zdo=ZDOMan.instance.GetZDO(held[renewIndex++]);
            if(zdo?.IsValid()==true&&zdo.GetString(RestoreMarker,"").StartsWith(archive+":",StringComparison.Ordinal))SetDeadline(zdo,MaximumHoldSeconds);
        }
        if(renewIndex>=held.Count){renewing=false;nextRenewal=ServerUtcMilliseconds+RenewalSeconds*1000L;}
    }
    internal static void Clear(){held.Clear();releases.Clear();world=archive="";nextRenewal=0;renewIndex=0;renewing=false;clockNet=null;clockRpc=null;clockWorld=clockUtc=clockStamp=serverUtc=serverStamp=0;pendingClockGrace.Clear();}
    internal static bool Protected(WearNTear piece){
        if(!piece||!ZNet.instance)return false;
        ZDO zdo=piece.GetComponent<ZNetView>()?.GetZDO();if(zdo==null||zdo.GetString(RestoreMarker,"").Length==0)return false;
        long issued=zdo.GetLong(SupportIssued,0),until=zdo.GetLong(SupportUntil,0);
        // Malformed windows, or windows longer than the maximum hold, grant nothing. A stored
        // value therefore can't give support for longer.
        if(issued<MinimumUtcMilliseconds||issued>MaximumUtcMilliseconds||until<=issued||until-issued>MaximumHoldSeconds*1000L)return false;
        // The current time may be up to 30 seconds before the issue time, to absorb skew between
        // client and server clocks.
        if(TryUtcNow(out long now))return now>=issued-ClockToleranceSeconds*1000L&&now<until;
        return PendingClockGrace(zdo.m_uid);
    }
    static bool PendingClockGrace(ZDOID id){
        long now=Stopwatch.GetTimestamp();
        if(!pendingClockGrace.TryGetValue(id,out long started)){
            // Once 512 pieces are tracked, new pieces get no grace.
            if(pendingClockGrace.Count>=512)return false;
            pendingClockGrace[id]=started=now;
        }
        // Grace lasts 8 seconds from the first query for that piece. After that, without a clock,
        // the piece is unprotected.
        return ElapsedMilliseconds(started)<PendingClockGraceSeconds*1000L;
    }
}
[HarmonyPatch(typeof(WearNTear),"HaveSupport")]
internal static class BuildRecoverySupportHold{
    /// <summary>
    /// Only turns a false result into true; support is never taken away.
    /// </summary>
    static void Postfix(WearNTear __instance,ref bool __result){if(!__result&&BuildRecoverySupport.Protected(__instance))__result=true;}
}
