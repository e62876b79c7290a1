/*
 * Carries the reader that a manager's reader-added or reader-removed event refers to.
 */
using System;

namespace Brisaria.SmartCards
{
  public sealed class ZCardReaderManagerCardReaderEventArgs : EventArgs
  {
    public ZCardReaderManagerCardReaderEventArgs(ZCardReader cardReader)
    {
      CardReader = cardReader;
    }

    public ZCardReader CardReader { get; }
  }
}
