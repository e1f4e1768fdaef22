using PrincessStudioDefinition.Models;

namespace PrincessStudioDefinition.Controllers;

/// <summary>The session of the game client, as the server reported it.</summary>
public class Session
{
    /// <summary>Set last, once both configs are loaded; nothing draws before.</summary>
    public string SessionId { get; set; }
    public UserConfig Config { get; set; }
    public UserConfig OpponentConfig { get; set; }
}

public static class ApiController
{
    public static Session Session { get; set; } = new();
}
