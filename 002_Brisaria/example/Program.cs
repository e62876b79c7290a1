using System;
using Brisaria.SmartCards;
using Brisaria.SmartCards.BrisariaCard;

namespace Brisaria.Example;

/// <summary>
/// Lists the card readers and prints the ATR, the CPLC and, for a Brisaria card, the bio info of
/// the card in the first reader that has one.
/// </summary>
static class Program
{
  static void Main()
  {
    ZCardReaderManager.Initialize();
    try
    {
      ZCard card = null;
      foreach (ZCardReader reader in ZCardReaderManager.GetReaders())
      {
        Console.WriteLine($"Reader: {reader.Name}");
        if (card == null)
        {
          reader.Enable();
          card = reader.GetCard();
        }
      }

      if (card == null)
      {
        Console.WriteLine("No card in any reader");
        return;
      }

      Console.WriteLine($"Card in {card.CardReader.Name}, ATR: {card.Atr}");
      if (card is ZGpCard gpCard)
        Console.WriteLine($"CPLC: {gpCard.GetCplc()}");

      if (card is ZBrisariaCard brisariaCard)
      {
        ZBioInfo bio = brisariaCard.GetBioInfo();
        Console.WriteLine($"Enrolled: {bio.IsEnrolled}, fingers: {bio.EnrollFingerCount}, " +
                          $"samples a finger: {bio.EnrollFingerSamplesCount}, bio tries left: {bio.BioTryCounter} of {bio.BioTryLimit}");
      }
    }
    finally
    {
      ZCardReaderManager.Terminate();
    }
  }
}
