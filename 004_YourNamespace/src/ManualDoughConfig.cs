/// <summary>
/// Holds settings for manual dough production: hold and cooldown times in milliseconds, both
/// defaulting to 1000, plus a recipe switch defaulting to true.
/// </summary>
public class ManualDoughConfig
{
    public string Comment { get; set; } = "HoldDuration is the time it takes to produce one dough while holding right click. CooldownDuration is the cool down that triggers for every dough created to prevent spamming. Values in milliseconds. 1000 ms = 1 second.";
    public int HoldDuration { get; set; } = 1000;
    public int CooldownDuration { get; set; } = 1000;
    public bool DisableDoughRecipes { get; set; } = true;
}
