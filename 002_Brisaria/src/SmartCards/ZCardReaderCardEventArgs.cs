/*
 * Carries the card passed to a reader's CardAdded and CardRemoved handlers.
 */
using System;

namespace Brisaria.SmartCards
{
  public sealed class ZCardReaderCardEventArgs : EventArgs
  {
    public ZCardReaderCardEventArgs(ZCard card)
    {
      Card = card;
    }

    public ZCard Card { get; }
  }
}
