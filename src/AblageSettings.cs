/*
 * Registers the area's four admin settings and reads them back with fallbacks and clamps, so
 * callers get usable values from blank or out-of-range entries.
 */
namespace NorreRo.Plugin.Ablage;

/// <summary>What the admin's area is called and how much it holds.</summary>
public static class AblageSettings
{
    public const string Title = "title";
    public const string MaxMb = "maxMb";
    public const string TrashDays = "trashDays";
    public const string TwoFactor = "twoFactor";

    /// <summary>Whatever the sheet says, one file may never be bigger than this.</summary>
    public const int HardMaxMb = 200;

    public static void Declare(ISettingsBuilder s)
    {
        s.Add(new SettingSpec(Title, "ablage.set.title") { Help = "ablage.set.titleHelp", Group = "ablage.set.group" });
        s.Number(MaxMb, "ablage.set.maxMb", 25, 1, hi: HardMaxMb, help: "ablage.set.maxMbHelp");
        s.Number(TrashDays, "ablage.set.trashDays", 30, 1, hi: 3650, help: "ablage.set.trashDaysHelp");
        s.Choice(TwoFactor, "ablage.set.twoFactor", "", new[]
        {
            new FieldOption("", "ablage.set.twoFactorOff"),
            new FieldOption("write", "ablage.set.twoFactorWrite"),
            new FieldOption("all", "ablage.set.twoFactorAll"),
        }, help: "ablage.set.twoFactorHelp");
    }

    /// <summary>
    /// A title that is blank after trimming falls back to the translated area name.
    /// </summary>
    public static string AreaTitle(IPluginContext ctx) => ctx.Settings.Get(Title).Trim() is { Length: > 0 } t ? t : ctx.T("ablage.area");
    /// <summary>
    /// Example: a stored 500 is clamped to 200, giving 209,715,200 bytes; the 1024L factor makes
    /// the product long.
    /// </summary>
    public static long MaxBytes(IPluginContext ctx) => Math.Clamp(ctx.Settings.GetInt(MaxMb, 25), 1, HardMaxMb) * 1024L * 1024L;
    public static int Days(IPluginContext ctx) => (int)Math.Clamp(ctx.Settings.GetInt(TrashDays, 30), 1, 3650);
    /// <summary>
    /// Anything but write or all reads as off, matching the values CanRead and CanWrite test.
    /// </summary>
    public static string TwoFactorRule(IPluginContext ctx) => ctx.Settings.Get(TwoFactor) is "write" or "all" ? ctx.Settings.Get(TwoFactor) : "";
}
