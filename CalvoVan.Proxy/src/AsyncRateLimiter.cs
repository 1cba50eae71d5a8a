/*
 * Token-bucket pacing for byte streams. Reserve debits the bucket at once, even into a negative
 * balance, and returns how long the caller must wait to repay that debt; WaitAsync then awaits
 * that delay. One lock guards all state, and time comes from an injectable tick source. A rate of
 * zero means unlimited.
 */
using System;
using System.Diagnostics;using System.Threading;
using System.Threading.Tasks;

namespace CalvoVan.Proxy;
public sealed class AsyncRateLimiter
{
    private readonly object _gate=new();private readonly Func<long> _ticks;private readonly double _ticksPerSecond;private readonly long _burstBytes;
    private double _bytesPerSecond,_capacity,_tokens;private long _last;
    public AsyncRateLimiter(ulong bitsPerSecond,long burstBytes=0,Func<long>? ticks=null,double? ticksPerSecond=null)
    { _ticks=ticks??Stopwatch.GetTimestamp;_ticksPerSecond=ticksPerSecond??Stopwatch.Frequency;_burstBytes=burstBytes;_last=_ticks();Configure(bitsPerSecond);_tokens=_capacity; }
    public bool IsUnlimited { get { lock(_gate)return _bytesPerSecond<=0; } }
    public double BytesPerSecond { get { lock(_gate)return _bytesPerSecond; } }
    /// <summary>
    /// Refill runs first so time already passed is credited at the old rate before the new rate and
    /// capacity apply.
    /// </summary>
    public void SetRate(ulong bitsPerSecond){lock(_gate){Refill();Configure(bitsPerSecond);_tokens=Math.Min(_tokens,_capacity);}}
    public TimeSpan Reserve(long bytes)
    {
        lock(_gate)
        {
            if(_bytesPerSecond<=0)return TimeSpan.Zero;Refill();_tokens-=bytes;
            // From a full 100,000-byte bucket at 1,000,000 B/s, reserving 150,000 leaves -50,000
            // and gives a 50 ms delay; later callers wait behind that debt.
            return _tokens>=0?TimeSpan.Zero:TimeSpan.FromSeconds((-_tokens)/_bytesPerSecond);
        }
    }
    public async ValueTask WaitAsync(long bytes,CancellationToken cancellationToken)
    {
        var delay=Reserve(bytes);
        if(delay>TimeSpan.Zero)await Task.Delay(delay,cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Without a burst size the bucket holds a tenth of a second of traffic, never under 1500
    /// bytes: 8,000,000 bps gives 1,000,000 B/s and a capacity of 100,000.
    /// </summary>
    private void Configure(ulong bitsPerSecond){_bytesPerSecond=bitsPerSecond/8.0;_capacity=_burstBytes>0?_burstBytes:Math.Max(1500,_bytesPerSecond/10);}
    private void Refill(){var now=_ticks();var elapsed=(now-_last)/_ticksPerSecond;_last=now;_tokens=Math.Min(_capacity,_tokens+(elapsed*_bytesPerSecond));}
}
