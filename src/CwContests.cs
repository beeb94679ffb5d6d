namespace Hcc.Module.Cw;

/// <summary>
/// CW set ids for the copy options group. cwt runs in the 13Z and 19Z hours on Wednesday
/// and the 03Z and 07Z hours on Thursday; lzdx is the LZ DX Contest, 24 hours from 12:00 UTC.
/// </summary>
public static class CwContests
{
    /// <summary>The set that applies now, "" if none. lzdx wins when both apply.</summary>
    public static string Now(DateTimeOffset utc)
    {
        // Day and hour are tested in UTC, whatever offset the caller passed.
        utc = utc.ToUniversalTime();
        if (CwLzDx.Window(utc) is not null)
        {
            return CwLzDx.SetId;
        }

        // Each cwt slot is the whole clock hour, for example 13:00:00–13:59:59 on Wednesday.
        return utc.DayOfWeek == DayOfWeek.Wednesday && utc.Hour is 13 or 19
            || utc.DayOfWeek == DayOfWeek.Thursday && utc.Hour is 3 or 7
            ? "cwt"
            : "";
    }
}
