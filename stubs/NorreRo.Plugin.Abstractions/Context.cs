// Stand-in for the site platform's plug-in SDK, written from the plug-in's call sites alone.
// What a handler is given: the request, who is asking, the site, and the platform's services.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Abstractions;

/// <summary>What a handler (page, block, event, job, operation) runs with.</summary>
public interface IPluginContext
{
    /// <summary>The text for <paramref name="key"/> in <see cref="Locale"/>, formatted with <paramref name="args"/>; the key itself when there is none.</summary>
    string T(string key, params object?[] args);

    IPluginData Data { get; }
    IPluginFiles Files { get; }
    IPluginSettings Settings { get; }
    IPluginRequest Request { get; }
    IPluginUser User { get; }

    /// <summary>The signed-in member, or null.</summary>
    IPluginMember? Member { get; }

    IPluginSite Site { get; }

    /// <summary>The current language, e.g. "de" or "en".</summary>
    string Locale { get; }

    IPluginEvents Events { get; }

    /// <summary>The anti-forgery token as a hidden form field (HTML), for forms the plug-in writes itself.</summary>
    string Antiforgery { get; }

    /// <summary>The field values of the block being rendered.</summary>
    IPluginBlock Block { get; }

    /// <summary>Whether the block is rendered for the page editor's preview.</summary>
    bool IsEditorPreview { get; }
}

/// <summary>The current request. Missing values read as "".</summary>
public interface IPluginRequest
{
    /// <summary>A route value, e.g. <c>{id}</c>.</summary>
    string R(string name);

    /// <summary>A query-string value.</summary>
    string Q(string name);

    /// <summary>A posted form value.</summary>
    string F(string name);

    /// <summary>The first uploaded file of a form field, or null.</summary>
    IPluginUpload? File(string field);

    /// <summary>All uploaded files, of every field.</summary>
    IReadOnlyList<IPluginUpload> Files { get; }

    bool IsPost { get; }

    /// <summary>The posted <c>action</c> field.</summary>
    string Action { get; }

    /// <summary>The request path without the locale prefix, e.g. <c>/ablage/ordner/3</c>.</summary>
    string Path { get; }

    /// <summary>The name an API caller gave for itself, or "".</summary>
    string ApiCaller { get; }
}

/// <summary>One uploaded file.</summary>
public interface IPluginUpload
{
    /// <summary>The form field it came in.</summary>
    string Field { get; }

    /// <summary>The name the browser sent.</summary>
    string FileName { get; }

    long Length { get; }

    Stream OpenRead();
}

/// <summary>The back-office user; <see cref="IsAdmin"/> is false for everyone else.</summary>
public interface IPluginUser
{
    bool IsAdmin { get; }
    string Name { get; }
}

/// <summary>A signed-in member of the site.</summary>
public interface IPluginMember
{
    long Id { get; }

    /// <summary>The display name.</summary>
    string Name { get; }

    IReadOnlyCollection<string> Roles { get; }
    bool TwoFactorEnabled { get; }
}

/// <summary>The site the plug-in runs in.</summary>
public interface IPluginSite
{
    string? Name { get; }

    /// <summary>The site's address, e.g. <c>https://example.org</c>.</summary>
    string Origin { get; }

    string? LogoUrl { get; }

    /// <summary>The path prefix of a language: "" for the default one, e.g. "/en" otherwise.</summary>
    string LocalePrefix(string locale);

    /// <summary>An image of the site (a URL or stored name) as JPEG, at most <paramref name="maxWidth"/> wide; null if it cannot be loaded.</summary>
    Task<PluginImage?> LoadImageAsync(string source, int maxWidth, CancellationToken ct = default);
}

/// <summary>A JPEG image and its size in pixels.</summary>
public sealed record PluginImage(byte[] Jpeg, int Width, int Height);

/// <summary>The plug-in's blob storage, by relative name (e.g. <c>f/42/3-1a2b3c4d.pdf</c>).</summary>
public interface IPluginFiles
{
    /// <summary>Whether a name is an acceptable relative blob name.</summary>
    bool IsValidName(string name);

    Task SaveAsync(string name, Stream content, CancellationToken ct = default);

    /// <summary>The blob's content, or null if there is none.</summary>
    Task<Stream?> OpenAsync(string name, CancellationToken ct = default);

    Task DeleteAsync(string name, CancellationToken ct = default);
}

/// <summary>The plug-in's saved settings; the declared default where nothing is saved.</summary>
public interface IPluginSettings
{
    /// <summary>The value, or "".</summary>
    string Get(string key);

    /// <summary>The value as a number, or <paramref name="fallback"/>.</summary>
    long GetInt(string key, long fallback);
}

/// <summary>The platform's events, answered by its other modules.</summary>
public interface IPluginEvents
{
    /// <summary>Every non-null answer to the event.</summary>
    Task<IReadOnlyList<JsonNode>> CollectAsync(string name, JsonNode? payload, CancellationToken ct = default);
}

/// <summary>The field values of a block instance.</summary>
public interface IPluginBlock
{
    /// <summary>The value, or the field's default, or "".</summary>
    string Get(string field);
}
