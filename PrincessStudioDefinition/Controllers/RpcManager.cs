/*
 * Talks to the server through a shared HttpClient. Start runs on the thread pool, while the other
 * calls are synchronous and block their caller until the response arrives. Any failure status
 * throws from EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PrincessStudioDefinition.Config;
using PrincessStudioDefinition.Models;

namespace PrincessStudioDefinition.Controllers;

/// <summary>
/// Talks to the server over HTTP with JSON bodies, at the URL of the ServerUrl setting. Start asks
/// for the session in the background until a client has logged in, then loads both configs and
/// sets the session id last. Each other call is one request.
/// </summary>
public static class RpcManager
{
    /// <summary>
    /// The 10-second timeout applies to every request, including the synchronous ones.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The setting is read on each request, so a changed URL applies to the next call. Trailing
    /// slashes are trimmed to avoid a doubled slash before the path.
    /// </summary>
    private static string Url(string path) => BattleConfigurations.ServerUrlValue.Get().TrimEnd('/') + path;

    public static Task Start() => Task.Run(async () =>
    {
        bool reported = false;
        while (true)
        {
            try
            {
                var session = await Client.GetFromJsonAsync<SessionReply>(Url("/session"));
                // A null reply or a reply without an id keeps the loop polling.
                if (session?.SessionId != null)
                {
                    // If either config load throws one of the caught exceptions, the session id
                    // stays unset and the whole sequence repeats on the next poll.
                    LoadConfig();
                    LoadConfigOpp();
                    ApiController.Session.SessionId = session.SessionId;
                    Log.Info($"Session {session.SessionId} started.");
                    return;
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Only the first failure is logged. An exception of any other kind ends the task
                // with that fault.
                if (!reported) Log.Warning($"Server not reached yet: {e.Message}");
                reported = true;
            }
            await Task.Delay(PollInterval);
        }
    });

    public static void LoadConfig() => ApiController.Session.Config = Get("/config");

    public static void LoadConfigOpp() => ApiController.Session.OpponentConfig = Get("/config/opponent");

    public static void SaveConfig() => Send(HttpMethod.Put, "/config", ApiController.Session.Config);

    public static void SaveConfigOpp() => Send(HttpMethod.Put, "/config/opponent", ApiController.Session.OpponentConfig);

    public static void SetNextTimeSendAll() => Send(HttpMethod.Post, "/send-all", true);

    private static UserConfig Get(string path)
    {
        using var response = Client.Send(new HttpRequestMessage(HttpMethod.Get, Url(path)));
        response.EnsureSuccessStatusCode();
        // Reads the body as JSON; a body of null yields a null config.
        return JsonSerializer.Deserialize<UserConfig>(response.Content.ReadAsStream());
    }

    private static void Send<T>(HttpMethod method, string path, T body)
    {
        using var response = Client.Send(new HttpRequestMessage(method, Url(path)) { Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json") });
        response.EnsureSuccessStatusCode();
    }

    private class SessionReply
    {
        public string SessionId { get; set; }
    }
}
