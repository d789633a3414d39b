using System.Globalization;

namespace NorreRo.Plugin.Ablage;

/// <summary>Wer eine Aktion ausgelöst hat: Kennung für das Protokoll und lesbarer Name.</summary>
public sealed record Actor(string By, string Name)
{
    /// <summary>Wer gerade am Steuer sitzt: zuerst ein Admin ("a:&lt;Login&gt;"), sonst ein
    /// eingeloggtes Mitglied ("m:&lt;Id&gt;"), sonst der API-Aufrufer ("op").</summary>
    public static Actor Of(IPluginContext ctx) => ctx.User.IsAdmin
        ? new("a:" + ctx.User.Name, ctx.User.Name.Length > 0 ? ctx.User.Name : "Admin")
        : ctx.Member is { } m
            ? new("m:" + m.Id.ToString(CultureInfo.InvariantCulture), AblageText.MemberName(m))
            : new("op", ctx.Request.ApiCaller.Length > 0 ? "API " + ctx.Request.ApiCaller : "KI/API");

    /// <summary>Der API-Aufrufer, unabhängig davon, ob ein Admin oder Mitglied eingeloggt ist.</summary>
    public static Actor Op(IPluginContext ctx) => new("op",
        ctx.Request.ApiCaller.Length > 0 ? "API " + ctx.Request.ApiCaller : "KI/API");
}
