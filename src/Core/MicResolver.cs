namespace NorneVik.Core;

/// <summary>The dictation mic, decided.</summary>
public static class MicResolver
{
    /// <summary>Five favourites. One place, so the menu and the list cannot disagree.</summary>
    public const int FavouritesCap = 5;

    /// <summary>What the next hold first tries.</summary>
    public static ResolvedMic Resolve(
        IReadOnlyList<AudioDevice> favourites,
        IReadOnlyList<AudioDevice> connected,
        AudioDevice systemDefault)
    {
        // With no favourites the system default is used outright and the reason says so, not a
        // fallback.
        if (favourites.Count == 0)
            return new ResolvedMic(systemDefault, MicReason.SystemDefault);

        // The fallback reason always names the first favourite, even when a later rung is the one
        // connected.
        var first = favourites[0];
        for (int rung = 0; rung < favourites.Count; rung++)
        {
            var favourite = favourites[rung];
            // The connected instance is returned rather than the stored favourite, so the device
            // carries its current details; matching is by Uid alone.
            var connectedOne = connected.FirstOrDefault(d => d.Uid == favourite.Uid);
            if (connectedOne != null)
                return new ResolvedMic(
                    connectedOne,
                    rung == 0 ? MicReason.Favourite : MicReason.Fallback(first.Name));
        }
        // No favourite is plugged in, so the system default stands in, reported as a fallback from
        // the first favourite.
        return new ResolvedMic(systemDefault, MicReason.Fallback(first.Name));
    }

    /// <summary>The favourites after choosing a mic: it first, the others in order, capped.</summary>
    public static IReadOnlyList<AudioDevice> Choosing(
        AudioDevice device, IReadOnlyList<AudioDevice> favourites)
        => new[] { device }.Concat(favourites.Where(f => f.Uid != device.Uid))
                           .Take(FavouritesCap).ToArray();

    /// <summary>Each rung's Uid in order, a null rung the system default; never empty.</summary>
    public static IReadOnlyList<string> Ladder(
        ResolvedMic resolved, IReadOnlyList<AudioDevice> favourites, IReadOnlyList<AudioDevice> connected, AudioDevice systemDefault)
    {
        // The system default counts as live even if absent from the connected list, so it can
        // always be a rung.
        var live = new HashSet<string>(connected.Select(d => d.Uid));
        if (systemDefault != null) live.Add(systemDefault.Uid);

        var rungs = new List<string>();
        void Add(string uid)
        {
            // Skips nulls, unplugged devices and repeats, so each Uid appears once at its earliest
            // rung.
            if (uid != null && live.Contains(uid) && !rungs.Contains(uid)) rungs.Add(uid);
        }
        Add(resolved.Device?.Uid);                      // first, so the mic in the title is the mic on the wire
        foreach (var favourite in favourites) Add(favourite.Uid);
        Add(systemDefault?.Uid);
        // A single null rung means record from the system default, which keeps the ladder from
        // ever being empty.
        if (rungs.Count == 0) rungs.Add(null);
        return rungs;
    }

    /// <summary>The favourite holding, by Uid and nothing else; else none.</summary>
    public static string TickedUid(ResolvedMic resolved, IReadOnlyList<AudioDevice> favourites)
    {
        var device = resolved.Device;
        return device != null && favourites.Any(f => f.Uid == device.Uid) ? device.Uid : null;
    }

    /// <summary>Favourites first, in order, marked unplugged or not, then what is just there.</summary>
    public static IReadOnlyList<MicMenuRow> MenuRows(
        IReadOnlyList<AudioDevice> favourites, IReadOnlyList<AudioDevice> connected)
    {
        var live = new HashSet<string>(connected.Select(d => d.Uid));
        // An unplugged favourite still gets a row, built from its stored details and marked not
        // live.
        var rows = favourites.Select(f => new MicMenuRow(
            connected.FirstOrDefault(d => d.Uid == f.Uid) ?? f,
            live.Contains(f.Uid)));
        var others = connected.Where(d => favourites.All(f => f.Uid != d.Uid))
                              .Select(d => new MicMenuRow(d, true));
        return rows.Concat(others).ToArray();
    }

    /// <summary>
    /// What to tell the user when the mic in use changed; null when there is
    /// nothing worth saying.
    /// </summary>
    public static MicSwitch SwitchNotice(
        ResolvedMic before, ResolvedMic after,
        IReadOnlyList<AudioDevice> connected, bool hasFavourites)
    {
        // Same device by Uid means no notice even when the reason changed, for example Favourite
        // to Fallback.
        if (before == after || before.Device?.Uid == after.Device?.Uid) return null;

        var old = before.Device;
        bool oldGone = old != null && connected.All(d => d.Uid != old.Uid);

        // Landing on the system default from a favourite reads as going back, whether or not the
        // old mic was unplugged.
        if (after.Reason.Kind == MicReasonKind.SystemDefault
            && before.Reason.Kind != MicReasonKind.SystemDefault
            && after.Device != null)
            return new(MicSwitch.Kind.Back, after.Device.Name, null);

        // Only an unplugged old mic with favourites set is worth telling; a null new device means
        // nothing is left to record from.
        if (oldGone && hasFavourites && before.Device != null)
            return after.Device == null
                ? new(MicSwitch.Kind.None, before.Device.Name, null)
                : new(MicSwitch.Kind.Away, before.Device.Name, after.Device.Name);
        return null;
    }
}
