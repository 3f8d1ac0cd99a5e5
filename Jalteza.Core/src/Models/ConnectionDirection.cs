/*
 * Two-value enum telling whether a connection was outbound or inbound.
 */
namespace Jalteza.Core.Models;

public enum ConnectionDirection
{
    Outbound,
    Inbound,
}
