// Stand-in for the platform's other ways into the plug-in: JSON endpoints on loopback for the
// operations (the assistant), events, page blocks, link targets and jobs, and JobRunner, which
// runs each job on its schedule while the host runs. Operations, events, link targets and jobs
// run with nobody signed in (the actor is the API caller, "op"); a block renders for the visitor
// of the cookie.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Host;

internal static class Api
{
    public static void Map(WebApplication app, HostState host)
    {
        app.MapGet("/api/ops", http => Guard(http, () => JsonAsync(http, 200, new JsonArray(host.Registry.Operations.Select(o => (JsonNode?)new JsonObject
        {
            ["name"] = o.Spec.Name, ["description"] = o.Spec.Description, ["example"] = o.Spec.Example,
            ["undoable"] = o.Spec.Undoable, ["backOffice"] = o.Spec.BackOffice, ["undo"] = o.Spec.Undo,
        }).ToArray()))));
        app.MapPost("/api/ops/{name}", http => Guard(http, () => OperationAsync(http, host)));
        app.MapPost("/api/events/{name}", http => Guard(http, () => EventAsync(http, host)));
        app.MapGet("/api/blocks", http => Guard(http, () => BlocksAsync(http, host)));
        app.MapGet("/api/blocks/{key}", http => Guard(http, () => BlockAsync(http, host)));
        app.MapGet("/api/links", http => Guard(http, () => LinksAsync(http, host)));
        app.MapGet("/api/jobs", http => Guard(http, () => JsonAsync(http, 200, new JsonArray(host.Registry.Jobs.Select(j => (JsonNode?)new JsonObject
        {
            ["name"] = j.Name, ["intervalSeconds"] = j.Schedule.Interval.TotalSeconds,
        }).ToArray()))));
        app.MapPost("/api/jobs/{name}", http => Guard(http, () => JobAsync(http, host)));
    }

    private static Task Guard(HttpContext http, Func<Task> next) =>
        http.Connection.RemoteIpAddress is not { } ip || IPAddress.IsLoopback(ip) ? next() : JsonAsync(http, 403, Error("loopback only"));

    private static PluginContext Anonymous(HttpContext http, HostState host) =>
        host.Context(http, Visitor.Nobody, HostApp.Locales[0], http.Request.Path.Value ?? "", apiCaller: http.Request.Headers["X-Api-Caller"].ToString().Trim());

    private static async Task OperationAsync(HttpContext http, HostState host)
    {
        var name = http.GetRouteValue("name")?.ToString();
        if (host.Registry.Operations.FirstOrDefault(o => o.Spec.Name == name) is not { } op)
        {
            await JsonAsync(http, 404, Error($"unknown operation '{name}'"));
            return;
        }
        if (await BodyAsync(http) is not (true, var args)) return;
        await RunAsync(http, async ctx => await op.Handler(ctx, args, http.RequestAborted), Anonymous(http, host));
    }

    /// <summary>Every handler of the event, in order; the answer lists what each returned (null for none).</summary>
    private static async Task EventAsync(HttpContext http, HostState host)
    {
        var name = http.GetRouteValue("name")?.ToString();
        if (await BodyAsync(http) is not (true, var payload)) return;
        await RunAsync(http, async ctx =>
        {
            var answers = new JsonArray();
            foreach (var e in host.Registry.Events.Where(e => e.Name == name))
                answers.Add((await e.Handler(ctx, payload?.DeepClone(), http.RequestAborted))?.DeepClone());
            return answers;
        }, Anonymous(http, host));
    }

    private static Task JobAsync(HttpContext http, HostState host)
    {
        var name = http.GetRouteValue("name")?.ToString();
        return host.Registry.Jobs.FirstOrDefault(j => j.Name == name) is { } job
            ? RunAsync(http, async ctx => new JsonObject { ["job"] = job.Name, ["result"] = await job.Run(ctx, http.RequestAborted) }, Anonymous(http, host))
            : JsonAsync(http, 404, Error($"unknown job '{name}'"));
    }

    private static Task LinksAsync(HttpContext http, HostState host) => RunAsync(http, async ctx =>
    {
        var groups = new JsonArray();
        foreach (var g in host.Registry.LinkGroups)
            groups.Add(new JsonObject
            {
                ["group"] = ctx.T(g.Label),
                ["targets"] = new JsonArray((await g.Targets(ctx, http.RequestAborted))
                    .Select(t => (JsonNode?)new JsonObject { ["label"] = t.Label, ["url"] = t.Url }).ToArray()),
            });
        return groups;
    }, Anonymous(http, host));

    /// <summary>Each block with its fields; a select field's options are its own, or its source's.</summary>
    private static Task BlocksAsync(HttpContext http, HostState host) => RunAsync(http, async ctx =>
    {
        var blocks = new JsonArray();
        foreach (var spec in host.Registry.Blocks.Select(b => b.Spec))
        {
            var fields = new JsonArray();
            foreach (var f in spec.Fields)
            {
                var options = f.OptionsSource is { } source && host.Registry.OptionsSources.TryGetValue(source, out var list)
                    ? (await list(ctx, http.RequestAborted)).Select(o => (o.Value, o.Label))
                    : f.Options.Select(o => (o.Value, Label: ctx.T(o.Label)));
                fields.Add(new JsonObject
                {
                    ["key"] = f.Key, ["label"] = ctx.T(f.Label), ["kind"] = f.Kind.ToString().ToLowerInvariant(),
                    ["optionsSource"] = f.OptionsSource, ["placeholder"] = f.Placeholder is { } p ? ctx.T(p) : null, ["default"] = f.Default,
                    ["options"] = new JsonArray(options.Select(o => (JsonNode?)new JsonObject { ["value"] = o.Value, ["label"] = o.Item2 }).ToArray()),
                });
            }
            blocks.Add(new JsonObject
            {
                ["key"] = spec.Key, ["name"] = ctx.T(spec.Name), ["description"] = ctx.T(spec.Description),
                ["category"] = spec.Category, ["iconSvg"] = spec.IconSvg, ["fields"] = fields,
            });
        }
        return blocks;
    }, Anonymous(http, host));

    /// <summary>The block for the visitor of the cookie; field values from the query, else their defaults.</summary>
    private static async Task BlockAsync(HttpContext http, HostState host)
    {
        var key = http.GetRouteValue("key")?.ToString();
        if (host.Registry.Blocks.FirstOrDefault(b => b.Spec.Key == key) is not { } block)
        {
            await JsonAsync(http, 404, Error($"unknown block '{key}'"));
            return;
        }
        var who = Visitor.Of(http, host.Config);
        var query = http.Request.Query;
        var ctx = new PluginContext(host, http, who, HostApp.Locales[0], http.Request.Path.Value ?? "")
        {
            Block = new PluginBlock(block.Spec, f => query.TryGetValue(f, out var v) ? v.ToString() : null),
            IsEditorPreview = query["preview"] == "1",
        };
        var result = await block.Render(ctx, http.RequestAborted);
        await Pages.WriteAsync(http, ctx, result, (title, body) => Pages.PublicLayout(http, host, who, ctx.Locale, title, body));
    }

    /// <summary>Runs a handler and answers its JSON; an exception answers 500 with its message.</summary>
    private static async Task RunAsync(HttpContext http, Func<PluginContext, Task<JsonNode?>> run, PluginContext ctx)
    {
        JsonNode? answer;
        try
        {
            answer = await run(ctx);
        }
        catch (Exception e) when (!http.RequestAborted.IsCancellationRequested)
        {
            http.RequestServices.GetRequiredService<ILogger<HostState>>().LogError(e, "{Path} failed", http.Request.Path);
            await JsonAsync(http, 500, Error(e.Message));
            return;
        }
        await JsonAsync(http, 200, answer);
    }

    /// <summary>The request body as JSON (an empty body is null); false after answering 400.</summary>
    private static async Task<(bool Ok, JsonNode? Json)> BodyAsync(HttpContext http)
    {
        var text = await new StreamReader(http.Request.Body).ReadToEndAsync(http.RequestAborted);
        if (text.Trim().Length == 0) return (true, null);
        try
        {
            return (true, JsonNode.Parse(text));
        }
        catch (JsonException e)
        {
            await JsonAsync(http, 400, Error("invalid JSON: " + e.Message));
            return (false, null);
        }
    }

    private static JsonObject Error(string message) => new() { ["error"] = message };

    private static Task JsonAsync(HttpContext http, int status, JsonNode? json)
    {
        http.Response.StatusCode = status;
        http.Response.ContentType = "application/json; charset=utf-8";
        return http.Response.WriteAsync(json?.ToJsonString(HostApp.Json) ?? "null", http.RequestAborted);
    }
}

/// <summary>Runs every registered job each interval, first one interval after start (not with --no-jobs).</summary>
internal sealed class JobRunner(HostState host, ILogger<JobRunner> log) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stop) => host.NoJobs
        ? Task.CompletedTask
        : Task.WhenAll(host.Registry.Jobs.Where(j => j.Schedule.Interval > TimeSpan.Zero).Select(j => LoopAsync(j, stop)));

    private async Task LoopAsync(JobReg job, CancellationToken stop)
    {
        using var timer = new PeriodicTimer(job.Schedule.Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(stop))
            {
                try
                {
                    var n = await job.Run(host.Context(null, Visitor.Nobody, HostApp.Locales[0], ""), stop);
                    log.LogInformation("Job {Job}: {Count}", job.Name, n);
                }
                catch (Exception e) when (!stop.IsCancellationRequested)
                {
                    log.LogError(e, "Job {Job} failed", job.Name);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The host stops.
        }
    }
}
