/*
 * The two decks a command can target: left and right.
 */
namespace CydaRo.DJConnector.Windows.Models;

public enum DeckSide
{
    Left,
    Right
}
