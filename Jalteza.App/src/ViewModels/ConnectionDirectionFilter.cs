namespace Jalteza.App.ViewModels;

/// <summary>
/// All is the first member, so the default shows both directions.
/// </summary>
public enum ConnectionDirectionFilter
{
    All,
    Outbound,
    Inbound,
}
