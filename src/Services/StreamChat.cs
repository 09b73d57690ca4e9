/*
 * Sends each overtake as a small JSON event to the server, in the background and without waiting
 * for it.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EvsaZo.Services;

/// <summary>Avisos de adelantamiento que van a la pestaña de Chat de cada comunidad.</summary>
public static class StreamChat
{
    /// <summary>
    /// One client is shared by every call from this class.
    /// </summary>
    private static readonly IxterelApiService Api = new();

    public static string Json(int custId, string name, string passed, int position, int lap) =>
        JsonSerializer.Serialize(new
        {
            cust_id = custId,
            type = "overtake",
            name,
            passed,
            position,
            lap,
        });

    public static void ReportOvertake(int custId, string name, string passed, int position, int lap)
    {
        // Nothing is sent for an invalid driver id or position, an empty passed name, or when
        // Discord presence is off.
        if (custId <= 0 || string.IsNullOrWhiteSpace(passed) || position <= 0
            || !DiscordPresence.Instance.Enabled)
        {
            return;
        }

        // The task is discarded, so the caller never waits or sees errors; failures only reach the
        // log.
        _ = Task.Run(async () =>
        {
            try
            {
                using var content = new StringContent(
                    Json(custId, name, passed, position, lap), Encoding.UTF8, "application/json");
                await Api.PostAsync("communities/stream-event", content);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[Chat] No se ha podido avisar del adelantamiento: {ex.Message}");
            }
        });
    }
}
