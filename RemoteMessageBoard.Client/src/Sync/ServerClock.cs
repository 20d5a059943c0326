namespace RemoteMessageBoard.Client.Sync;

/// <summary>
/// Estimates how far the server's clock is ahead of the local one. A sample's offset is the
/// server's time less the midpoint of the request, so it is true to within half the round trip.
/// </summary>
public sealed class ServerClock
{
    private bool _hasOffset;

    public TimeSpan Offset { get; private set; }

    public static ServerClock FromCachedOffset(TimeSpan offset) => new() { Offset = offset, _hasOffset = true };

    public void Calibrate(DateTimeOffset serverNow, DateTimeOffset startedAt, DateTimeOffset receivedAt)
    {
        // A local clock that stepped back during the request gives no round trip to trust.
        var halfRoundTrip = receivedAt > startedAt ? (receivedAt - startedAt) / 2 : TimeSpan.Zero;
        var sample = serverNow - (startedAt + halfRoundTrip);
        if (!_hasOffset)
        {
            Offset = sample;
            _hasOffset = true;
            return;
        }

        // A known offset that the sample does not disprove stays, so one slow round trip does not
        // move it; otherwise it moves only as far as the sample's window demands. With a sample of
        // +10 s ± 1 s, a cached +12 s becomes +11 s and a cached +9.5 s stays.
        if (Offset < sample - halfRoundTrip)
        {
            Offset = sample - halfRoundTrip;
        }
        else if (Offset > sample + halfRoundTrip)
        {
            Offset = sample + halfRoundTrip;
        }
    }
}
