/*
 * Keeps an upload and a download limiter for each app, with keys compared without regard to case.
 * Every change to link capacity, policy or connection count recalculates all rates under one lock.
 * Apps with active connections share the link through BandwidthAllocator by priority and cap. Idle
 * apps fall back to their own caps. Callers keep the limiters from Acquire, so new rates apply to
 * live connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CalvoVan.Policy;

namespace CalvoVan.Proxy;
public sealed class ShapingRegistry
{
    private sealed class Entry
    {
        public required AsyncRateLimiter Up{get;init;}
        public required AsyncRateLimiter Down{get;init;}
        public ulong UpCap;
        public ulong DownCap;
        public int Active;
        public Priority Priority=Priority.Standard;
    }
    private readonly object _gate=new();
    private readonly Dictionary<string,Entry> _apps=new(StringComparer.OrdinalIgnoreCase);
    private ulong _linkUp;
    private ulong _linkDown;
    public void SetLinkCapacity(ulong uploadBps,ulong downloadBps){lock(_gate){_linkUp=uploadBps;_linkDown=downloadBps;Recalculate();}}
    public void SetPolicy(string appKey,ulong uploadCapBps,ulong downloadCapBps,Priority priority)
    {lock(_gate){var e=GetOrAdd(appKey);e.UpCap=uploadCapBps;e.DownCap=downloadCapBps;e.Priority=priority;Recalculate();}}
    public (AsyncRateLimiter Up,AsyncRateLimiter Down) Acquire(string appKey)
    {lock(_gate){var e=GetOrAdd(appKey);e.Active++;Recalculate();return (e.Up,e.Down);}}
    /// <summary>
    /// Releasing an unknown key does nothing, and the count never drops below zero.
    /// </summary>
    public void Release(string appKey)
    {lock(_gate){if(!_apps.TryGetValue(appKey,out var e))return;e.Active=Math.Max(0,e.Active-1);Recalculate();}}
    /// <summary>
    /// Rates are reported in bits per second; an unknown app gives (0,0).
    /// </summary>
    public (ulong Up,ulong Down) EffectiveRate(string appKey)
    {lock(_gate)return _apps.TryGetValue(appKey,out var e)?((ulong)(e.Up.BytesPerSecond*8),(ulong)(e.Down.BytesPerSecond*8)):(0,0);}
    private Entry GetOrAdd(string appKey)
    {
        // A new entry starts with unlimited limiters.
        if(!_apps.TryGetValue(appKey,out var e)){e=new Entry{Up=new AsyncRateLimiter(0),Down=new AsyncRateLimiter(0)};_apps[appKey]=e;}return e;
    }
    private void Recalculate()
    {
        var active=_apps.Where(kv=>kv.Value.Active>0).ToList();
        ApplyDirection(active,_linkUp,e=>e.UpCap,(e,rate)=>e.Up.SetRate(rate));
        ApplyDirection(active,_linkDown,e=>e.DownCap,(e,rate)=>e.Down.SetRate(rate));
        // With a zero cap, an idle app stays unlimited.
        foreach(var (_,e) in _apps.Where(kv=>kv.Value.Active==0)) { e.Up.SetRate(e.UpCap);e.Down.SetRate(e.DownCap); }
    }
    private static void ApplyDirection(List<KeyValuePair<string,Entry>> active,ulong link,Func<Entry,ulong>cap,Action<Entry,ulong>set)
    {
        // With no link capacity, nothing is shared and each active app gets just its own cap.
        if(link==0){foreach(var(_,e)in active)set(e,cap(e));return;}
        // An uncapped app asks for the whole link; a capped one asks for its cap clipped to the
        // link.
        var requests=active.Select(kv=>new AllocationRequest(StableId(kv.Key),kv.Value.Priority,cap(kv.Value)>0?Math.Min(cap(kv.Value),link):link,0,cap(kv.Value))).ToList();
        var allocations=BandwidthAllocator.Allocate(link,requests);
        // The 1000 bps floor keeps an active app from getting rate 0, which the limiter treats as
        // unlimited.
        foreach(var(key,e)in active)set(e,Math.Max(1000,allocations[StableId(key)]));
    }
    /// <summary>
    /// Lowercasing first makes keys that differ only in case hash to the same 16-byte MD5 id.
    /// </summary>
    private static Guid StableId(string key)=>new(MD5.HashData(Encoding.UTF8.GetBytes(key.ToLowerInvariant())));
}
