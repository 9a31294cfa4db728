/*
 * The two DJ programs the connector can drive.
 */
namespace CydaRo.DJConnector.Windows.Models;

public enum DjPlatform
{
    SeratoDjPro,
    VirtualDj
}
