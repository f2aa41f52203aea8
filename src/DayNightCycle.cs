using System;

/// <summary>
/// The meadow's time of day. It is read from the real clock, so the server and every client agree
/// without messages: one day in the meadow lasts <see cref="DayLengthMinutes"/> real minutes,
/// counted from midnight UTC.
/// </summary>
public static class DayNightCycle
{
    /// <summary>Real minutes in one meadow day (one meadow hour a real minute).</summary>
    public const double DayLengthMinutes = 24;

    /// <summary>The hour of the meadow day, 0 to 24 (fractional: 20.5 is half past eight at night).</summary>
    public static float Hour => (float)(DateTime.UtcNow.TimeOfDay.TotalMinutes % DayLengthMinutes / DayLengthMinutes * 24.0);

    /// <summary>The time of day as the HUD shows it, e.g. "08:30".</summary>
    public static string Clock
    {
        get
        {
            int minutes = (int)(Hour * 60f) % (24 * 60);
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }
    }
}
