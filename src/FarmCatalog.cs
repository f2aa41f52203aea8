/// <summary>
/// What can be grown, and the hen's egg timing. Adding a crop is a row here.
/// </summary>
public static class FarmCatalog
{
    public class Crop
    {
        public string Id;               // saved against the plot
        public string Name;
        public string SeedItem;         // what planting takes
        public string YieldItem;        // what harvesting gives
        public int YieldCount;
        public int SeedsBack;           // seeds returned with the harvest
        public float GrowSeconds;       // seconds spent watered to ripen
    }

    /// <summary>
    /// The length of one watering. Growth only counts while wet, so once it runs out the crop waits
    /// with its progress kept.
    /// </summary>
    public const float WaterSeconds = 900f;     // a dry patch pauses, it doesn't stunt the crop
    public const int PlotCount = 12;
    /// <summary>
    /// One egg per 600 seconds, so a full nest of 3 takes 30 minutes.
    /// </summary>
    public const float EggSeconds = 600f;
    public const int MaxEggs = 3;

    public static readonly Crop[] All =
    {
        new() { Id = "cabbage", Name = "Cabbages", SeedItem = "cabbage_seeds", YieldItem = "cabbage",
                YieldCount = 2, SeedsBack = 1, GrowSeconds = 300f },
        new() { Id = "wheat", Name = "Wheat", SeedItem = "wheat_seeds", YieldItem = "wheat",
                YieldCount = 3, SeedsBack = 1, GrowSeconds = 480f },
    };

    public static bool TryGet(string id, out Crop crop)
    {
        foreach (Crop c in All)
        {
            // Exact, case-sensitive match; an empty or unknown id means the plot is empty.
            if (c.Id == id)
            {
                crop = c;
                return true;
            }
        }
        crop = null;
        return false;
    }
}
