/*
 * The commands a phone or the window asks the router to run.
 */
namespace CydaRo.DJConnector.Windows.Models;

public enum RemoteCommand
{
    Play,
    Pause,
    Advance,
    PlayNext,
    Stop
}
