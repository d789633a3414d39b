namespace NorreRo.Plugin.Ablage.Tests;

public class SmokeTests
{
    [Fact]
    public async Task Start_page()
    {
        await using var h = await HostSession.StartAsync();
        var id = await h.FolderAsync("Öffentlich", readMode: "public");
        await h.FileAsync(id, "Plan.pdf", HostSession.Pdf);
        var html = await h.PageAsync("/ablage");
        Assert.Contains("Öffentlich", html);
        await h.SignInAdminAsync();
        Assert.Contains("Öffentlich", await h.PageAsync("/admin/p/ablage/folders"));
    }
}
