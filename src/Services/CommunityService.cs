/*
 * Lets a user ask for a community to be listed and lets someone holding an admin key review those
 * requests, all through one shared IxterelApiService. Every server call yields a status code and a
 * body text. Parse turns a body into objects, or null when it can't, and ErrorOf turns a failed
 * status and body into a localized message. Admin calls read the key from a file on every request,
 * so SaveAdminKey has to have run before they can authenticate. That file is encrypted per Windows
 * user.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvsaZo.Localization;

namespace EvsaZo.Services;

/// <summary>Una comunidad del listado.</summary>
public class Community
{
    /// <summary>
    /// The snake_case JSON names map onto these properties, and every string starts empty, so a
    /// field absent from the response stays "" instead of null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("description")] public string Description { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("discord")] public string Discord { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("twitch")] public string Twitch { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("youtube")] public string Youtube { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("website")] public string Website { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("logo_url")] public string LogoUrl { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("builtin_logo")] public string BuiltinLogo { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("status")] public string Status { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("requester_name")] public string RequesterName { get; set; } = "";
    /// <summary>
    /// An int rather than a string, so it is 0 when the response leaves it out.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("requester_id")] public int RequesterId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("contact")] public string Contact { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("reject_reason")] public string RejectReason { get; set; } = "";

    /// <summary>El logo embebido en la aplicación, o el que haya subido a Ixterel.</summary>
    public Uri? LogoUri => BuiltinLogo switch
    {
        "gamerkia" => new Uri("pack://application:,,,/EvsaZo;component/Images/Gamerkia_community.png"),
        "ems" => new Uri("pack://application:,,,/EvsaZo;component/Images/EMS_Community.png"),
        "omegawolves" => new Uri("pack://application:,,,/EvsaZo;component/Images/OmegaWolves_logo.png"),
        _ => string.IsNullOrEmpty(LogoUrl) ? null : IxterelApiService.Absolute(LogoUrl),
    };

    /// <summary>Estado legible.</summary>
    public string StatusText => Status switch
    {
        "pending" => L.T("Pendiente de revisar"),
        "approved" => L.T("Aprobada: ya sale en el listado"),
        "rejected" => string.IsNullOrEmpty(RejectReason) ? L.T("Rechazada") : L.F("Rechazada: {0}", RejectReason),
        _ => Status,
    };

    /// <summary>Las comunidades que la aplicación trae ya dentro.</summary>
    public static List<Community> Builtin() =>
    [
        new() { Name = "GAMERKIA", BuiltinLogo = "gamerkia",
                Discord = "https://discord.gg/haN2A5DCYu", Twitch = "https://twitch.tv/gamerkiatv" },
        new() { Name = "EUROPEAN MASTER SERIES", BuiltinLogo = "ems",
                Discord = "https://discord.gg/h5DaG3wvFe", Twitch = "https://twitch.tv/ems_iracing" },
        new() { Name = "OMEGA WOLVES SERIES", BuiltinLogo = "omegawolves",
                Discord = "https://discord.gg/4BWGefT9J", Twitch = "https://www.twitch.tv/example_streamer",
                Youtube = "https://www.youtube.com/@OmegaWolvesSeries" },
    ];
}

/// <summary>Lo que ha rellenado en el formulario (el logo es la ruta de un archivo).</summary>
public record CommunityRequestForm(
    string Name, string Description, string Discord, string Twitch,
    string Youtube, string Website, string Contact, string LogoPath);

/// <summary>El resultado de ir a tocar el servidor.</summary>
public record CommunityResult(bool Ok, string Message, bool Unauthorized = false);

/// <summary>Pedir una comunidad y, siendo de la casa, revisar las que hay pendientes.</summary>
public class CommunityService
{
    /// <summary>
    /// One API client per service instance, shared by the public listing calls and the admin calls
    /// alike.
    /// </summary>
    private readonly IxterelApiService _api = new();

    /// <summary>
    /// That is 1,048,576 bytes. Because the check uses a strict greater-than, a logo of exactly
    /// this size is still accepted.
    /// </summary>
    public const int MaxLogoBytes = 1024 * 1024;
    private const string Endpoint = "communities";

    /// <summary>
    /// Returns null, not an empty list, when the body is empty, starts with "Error:" or isn't valid
    /// JSON, so a caller can tell a failed fetch from an empty listing.
    /// </summary>
    public async Task<List<Community>?> GetCommunitiesAsync() =>
        Parse<List<Community>>(await _api.GetAsync(Endpoint));

    public async Task<List<Community>> GetMyRequestsAsync(int requesterId)
    {
        // A non-positive id means there is no session, so this returns an empty list without
        // touching the network.
        if (requesterId <= 0) return [];
        var json = await _api.GetAsync($"{Endpoint}/requests/mine/{requesterId}");
        // Unlike GetCommunitiesAsync, a failure here collapses into an empty list, so callers
        // can't tell a failure from having no requests.
        return Parse<List<Community>>(json) ?? [];
    }

    /// <summary>
    /// The local checks run in order (name, then at least one link, then a session). The first that
    /// fails returns its message and nothing is sent.
    /// </summary>
    public async Task<CommunityResult> SendRequestAsync(CommunityRequestForm form,
        int requesterId, string requesterName)
    {
        if (string.IsNullOrWhiteSpace(form.Name))
            return new CommunityResult(false, L.T("Pon el nombre de la comunidad."));
        // Whitespace-only links count as empty, so a form whose only link is "  " is rejected
        // here.
        if (new[] { form.Discord, form.Twitch, form.Youtube, form.Website }.All(string.IsNullOrWhiteSpace))
            return new CommunityResult(false, L.T("Pon al menos un enlace (Discord, Twitch, YouTube o web)."));
        if (requesterId <= 0)
            return new CommunityResult(false, L.T("Entra en una sesión de iRacing para enviar la solicitud."));

        // Every typed field is trimmed before sending. The requester name is sent exactly as
        // given.
        var content = new MultipartFormDataContent
        {
            { new StringContent(form.Name.Trim()), "name" },
            { new StringContent(form.Description.Trim()), "description" },
            { new StringContent(form.Discord.Trim()), "discord" },
            { new StringContent(form.Twitch.Trim()), "twitch" },
            { new StringContent(form.Youtube.Trim()), "youtube" },
            { new StringContent(form.Website.Trim()), "website" },
            { new StringContent(form.Contact.Trim()), "contact" },
            { new StringContent(requesterId.ToString()), "requester_id" },
            { new StringContent(requesterName), "requester_name" },
        };

        if (!string.IsNullOrEmpty(form.LogoPath))
        {
            var info = new FileInfo(form.LogoPath);
            // A missing file, or one larger than MaxLogoBytes, is rejected before it is read,
            // using the same text ErrorOf shows for the server's size error.
            if (!info.Exists || info.Length > MaxLogoBytes)
                return new CommunityResult(false, L.T("El logo tiene que ser una imagen de hasta 1 MB."));
            // The whole file is read into memory. The size check above keeps this at 1 MB or less.
            var file = new ByteArrayContent(await File.ReadAllBytesAsync(form.LogoPath));
            // The part is labelled as generic bytes. A wrong image format is only caught by the
            // server's reply, which ErrorOf maps to its own message.
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Only the file name, without its folder, is sent as the part's file name.
            content.Add(file, "logo", info.Name);
        }

        var (status, body) = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Post,
            $"{Endpoint}/requests") { Content = content });
        // Only 201 counts as success. Any other status, including other 2xx codes, goes through
        // ErrorOf.
        return status == 201
            ? new CommunityResult(true, L.T("¡Solicitud enviada! La revisaremos pronto."))
            : new CommunityResult(false, ErrorOf(status, body));
    }

    // — Administración —

    private static readonly string KeyFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "EvsaZo", "admin_key.bin");

    /// <summary>Si hay guardada una clave de administrador (eres de la casa).</summary>
    public static bool HasAdminKey => File.Exists(KeyFile);

    /// <summary>Guarda la clave, cifrada con tu usuario de Windows.</summary>
    public static void SaveAdminKey(string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
        // The key is trimmed, then encrypted with CurrentUser scope and no extra entropy, so only
        // the same Windows user can read it back. Any earlier file is overwritten.
        File.WriteAllBytes(KeyFile,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.CurrentUser));
    }

    public static void ForgetAdminKey()
    {
        // Deleting the file makes HasAdminKey false. Calling this when there is no file does
        // nothing.
        if (File.Exists(KeyFile)) File.Delete(KeyFile);
    }

    private static string? AdminKey()
    {
        // Any failure (no file, an unreadable file, or a file saved by another Windows user) comes
        // back as null instead of throwing.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(KeyFile), null, DataProtectionScope.CurrentUser)); }
        catch (Exception) { return null; }   // no existe, o se ha guardado con otro usuario de Windows
    }

    /// <summary>Las solicitudes que esperan respuesta (pendientes).</summary>
    public async Task<(List<Community> list, CommunityResult result)> GetPendingAsync()
    {
        // Pending requests are picked with a query-string filter, not a separate path.
        var (status, body) = await AdminSendAsync(HttpMethod.Get, "communities/requests?status=pending");
        var list = status == 200 ? Parse<List<Community>>(body) : null;
        // A non-200 status or an unreadable body gives an empty list plus a failure result. The
        // Unauthorized flag is set only on 401, so a bad key can be told apart from other errors.
        return list == null ? ([], new CommunityResult(false, ErrorOf(status, body), status == 401))
                            : (list, new CommunityResult(true, ""));
    }

    public Task<CommunityResult> ApproveAsync(string id) =>
        AdminActionAsync(HttpMethod.Post, $"communities/requests/{id}/approve");

    /// <summary>
    /// The body is {"reason": ...}, with the property name taken from the anonymous type.
    /// </summary>
    public Task<CommunityResult> RejectAsync(string id, string reason) =>
        AdminActionAsync(HttpMethod.Post, $"communities/requests/{id}/reject",
            JsonSerializer.Serialize(new { reason }));

    public Task<CommunityResult> RemoveAsync(string id) =>
        AdminActionAsync(HttpMethod.Delete, $"communities/{id}");

    private async Task<CommunityResult> AdminActionAsync(HttpMethod method, string endpoint, string? json = null)
    {
        var (status, body) = await AdminSendAsync(method, endpoint, json);
        // Admin actions succeed only on 200, whereas SendRequestAsync expects 201.
        return status == 200 ? new CommunityResult(true, "")
                             : new CommunityResult(false, ErrorOf(status, body), status == 401);
    }

    private Task<(int, string)> AdminSendAsync(HttpMethod method, string endpoint, string? json = null)
    {
        var request = new HttpRequestMessage(method, endpoint);
        // The key is decrypted from disk on every call. With no usable key the header still goes
        // out, empty, and the outcome depends on the server's status, mapped by ErrorOf.
        request.Headers.Add("X-Admin-Key", AdminKey() ?? "");
        // Only the reject action passes JSON, so GETs, approvals and deletes go out without a
        // body.
        if (json != null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return _api.SendAsync(request);
    }

    /// <summary>Lo que ha llegado, o null si no se puede leer o es un "Error: ..." — nunca
    /// petar.</summary>
    private static T? Parse<T>(string json) where T : class
    {
        // A body starting with "Error:" is treated as a failure rather than parsed, and an empty
        // body gives null straight away.
        if (string.IsNullOrEmpty(json) || json.StartsWith("Error:")) return null;
        // Only JsonException is caught. A literal JSON null also yields null, which callers treat
        // the same as a failure.
        try { return JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Status 0 (no connection) and 401 are decided before the body is looked at, so they win
    /// whatever the server sent.
    /// </summary>
    private static string ErrorOf(int status, string body)
    {
        if (status == 0) return L.T("No se ha podido conectar con Ixterel. Inténtalo más tarde.");
        if (status == 401) return L.T("La clave de administrador no es correcta.");
        // El servidor manda un JSON con el mensaje; si no, lo damos por bueno igual.
        string? message = null;
        try
        {
            // An empty or non-JSON body throws JsonException, which is swallowed and leaves
            // message null, so the status alone picks the generic text.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error))
                message = error.GetString();
        }
        catch (JsonException) { }

        // Known server texts must match exactly. Anything else falls through by status: for
        // example a 409 with unknown text gives "Revisa los datos de la solicitud.", and a 500
        // gives the generic retry message.
        return message switch
        {
            "Esa comunidad ya está en el listado o pendiente de revisar" => L.T("Esa comunidad ya está en el listado o pendiente de revisar."),
            "Ya tienes 3 solicitudes pendientes de revisar" => L.T("Ya tienes 3 solicitudes pendientes de revisar."),
            "El logo tiene que ser PNG, JPG o WEBP" => L.T("El logo tiene que ser PNG, JPG o WEBP."),
            "El logo no puede pasar de 1 MB" => L.T("El logo tiene que ser una imagen de hasta 1 MB."),
            "El enlace de discord no es válido" => L.T("El enlace de Discord no es válido."),
            "El enlace de twitch no es válido" => L.T("El enlace de Twitch no es válido."),
            "El enlace de youtube no es válido" => L.T("El enlace de YouTube no es válido."),
            "El enlace de website no es válido" => L.T("El enlace de la web no es válido."),
            "La administración no está configurada en el servidor" => L.T("La administración no está configurada en el servidor."),
            "Solicitud no encontrada" or "Comunidad no encontrada" => L.T("Ya no existe: puede que otra persona la haya revisado."),
            _ when status is 400 or 409 => L.T("Revisa los datos de la solicitud."),
            _ => L.T("No se ha podido completar. Inténtalo más tarde."),
        };
    }
}
