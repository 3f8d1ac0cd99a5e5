namespace Jalteza.App.ViewModels;

/// <summary>
/// Each level shows alerts at that severity or above.
/// </summary>
public enum AlertSeverityFilter
{
    Low,
    Medium,
    High,
    Critical,
}
