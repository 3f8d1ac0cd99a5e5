/*
 * Lets the window's single click handler open lookups for either alert or connection rows.
 */
namespace Jalteza.App.ViewModels;

public interface IIpLookupTarget
{
    bool CanLookup { get; }
    string LookupUrl { get; }
}
