// Stand-in for the site platform's plug-in SDK, written from the plug-in's call sites alone.
// What a page, block or download handler answers; the platform serves it.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Abstractions;

/// <summary>
/// A handler's answer. <see cref="Kind"/> says which of the other members are set; the
/// platform adds <see cref="Headers"/> and answers with <see cref="Status"/>.
/// </summary>
public sealed record PluginResult
{
    public enum ResultKind
    {
        /// <summary>A whole page in the site's (or back office's) layout: <see cref="Html"/> or <see cref="Node"/>, and <see cref="Title"/>.</summary>
        Page,

        /// <summary>A piece of HTML (<see cref="Html"/>) placed into a page, e.g. a block.</summary>
        Fragment,

        /// <summary>To <see cref="Url"/>; <see cref="Message"/> is shown once on the next page, as an error if <see cref="Error"/>.</summary>
        Redirect,

        NotFound,

        /// <summary><see cref="Bytes"/> or <see cref="Stream"/>, of <see cref="ContentType"/>, optionally named <see cref="FileName"/>.</summary>
        File,

        /// <summary><see cref="JsonBody"/>.</summary>
        Json,
    }

    private PluginResult(ResultKind kind, int status) => (Kind, Status) = (kind, status);

    public ResultKind Kind { get; }
    public int Status { get; private init; }
    public IReadOnlyDictionary<string, string> Headers { get; private init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string? Title { get; private init; }
    public string? Html { get; private init; }
    public UiNode? Node { get; private init; }
    public string? Url { get; private init; }
    public string? Message { get; private init; }
    public bool Error { get; private init; }
    public byte[]? Bytes { get; private init; }
    public Stream? Stream { get; private init; }
    public string? ContentType { get; private init; }
    public string? FileName { get; private init; }
    public JsonNode? JsonBody { get; private init; }

    public static PluginResult Page(string html, string title) => new(ResultKind.Page, 200) { Html = html, Title = title };
    public static PluginResult Page(UiNode node, string title) => new(ResultKind.Page, 200) { Node = node, Title = title };
    public static PluginResult Fragment(string html) => new(ResultKind.Fragment, 200) { Html = html };

    public static PluginResult Redirect(string url, string? message = null, bool error = false) =>
        new(ResultKind.Redirect, 302) { Url = url, Message = message, Error = error };

    public static PluginResult NotFound() => new(ResultKind.NotFound, 404);

    public static PluginResult File(byte[] bytes, string contentType, string? fileName = null) =>
        new(ResultKind.File, 200) { Bytes = bytes, ContentType = contentType, FileName = fileName };

    /// <summary>Like <see cref="File(byte[], string, string?)"/>; the platform disposes the stream once sent.</summary>
    public static PluginResult FromStream(Stream stream, string contentType, string? fileName = null) =>
        new(ResultKind.File, 200) { Stream = stream, ContentType = contentType, FileName = fileName };

    public static PluginResult Json(JsonNode json) => new(ResultKind.Json, 200) { JsonBody = json };

    /// <summary>A copy with one more response header (replacing one of the same name).</summary>
    public PluginResult WithHeader(string name, string value) =>
        this with { Headers = new Dictionary<string, string>(Headers, StringComparer.OrdinalIgnoreCase) { [name] = value } };

    public PluginResult WithStatus(int status) => this with { Status = status };
}
