/*
 * Checks the card layer beneath the biometric calls: connecting, resetting and removing a card,
 * encoding and parsing command APDUs, reading response status words, selecting applications,
 * reading the CPLC, and choosing the card class from the card file. Cards come from
 * Readers.WithCard, whose lines set the ATR, protocol, AID, type and CPLC of the card in reader r,
 * and deleting that card file takes the card out. Failures are checked by exception type and,
 * through Code, by the ZResult code the exception carries.
 */
using System;
using System.IO;
using System.Linq;
using Brisaria.SmartCards;
using Brisaria.SmartCards.BrisariaCard;
using Xunit;

namespace Brisaria.Tests;

public class CardTests
{
  /// <summary>
  /// Matches the aid=A0000001 line that the select tests write.
  /// </summary>
  static readonly byte[] Aid = { 0xA0, 0x00, 0x00, 0x01 };

  /// <summary>
  /// Throws InvalidCastException if the exception does not carry a Brisaria code.
  /// </summary>
  static int Code(Exception e) => ((IBrisariaException)e).Code;

  [Fact]
  public void ASessionIsConnectedDisconnectedAndReset()
  {
    using var readers = Readers.WithCard("atr=3B0102", "protocol=T1");
    ZCard card = readers.Card<ZCard>();
    Assert.Equal(ZProtocol.T1, card.Protocol);
    Assert.Equal("3B0102", card.Atr.ToString());

    card.Disconnect();
    Assert.False(card.IsConnected);
    var ex = Assert.ThrowsAny<InvalidOperationException>(() => card.Transceive(new byte[] { 0, 0xA4, 4, 0 }));
    Assert.Equal("Card is not connected", ex.Message);
    // A disconnected card can be neither used nor reset.
    Assert.ThrowsAny<InvalidOperationException>(() => card.Reset(true));

    // The card speaks T1, so asking for T0 is not supported, while Any connects.
    Assert.ThrowsAny<NotSupportedException>(() => card.Connect(ZProtocol.T0));
    card.Connect(ZProtocol.Any);
    Assert.True(card.IsConnected);
    // A reset without disconnecting returns the same ATR and keeps the card connected.
    Assert.Equal(card.Atr, card.Reset(false));
    Assert.True(card.IsConnected);
  }

  [Fact]
  public void ACardTakenOutRefusesCommands()
  {
    using var readers = Readers.WithCard();
    ZCard card = readers.Card<ZCard>();
    readers.Delete("r", "card");
    // Removal is noticed by the card only after the file is gone, so the test waits for it.
    Readers.WaitFor(() => card.IsRemoved);

    var ex = Assert.ThrowsAny<IOException>(() => card.Transceive(new byte[] { 0, 0xA4, 4, 0 }));
    Assert.Equal(ZResult.ErrorIO, Code(ex));
    Assert.ThrowsAny<IOException>(() => card.Connect());
  }

  [Fact]
  public void CommandApdusEncodeAndParseInShortAndExtendedForm()
  {
    var select = new ZCommandApdu(0x00, 0xA4, 0x04, 0x00, false, new byte[] { 1, 2, 3, 4 }, 3, 256);
    // Nc=3 keeps only the first 3 data bytes. Lc is 3, and the Le of 0 stands for Ne 256 in short
    // form.
    Assert.Equal(new byte[] { 0x00, 0xA4, 0x04, 0x00, 3, 1, 2, 3, 0 }, select.ToMemory());
    Assert.Equal(new byte[] { 1, 2, 3 }, select.Data);

    var parsed = new ZCommandApdu(select.ToMemory());
    Assert.Equal(new object[] { (byte)0, (byte)0xA4, (byte)4, (byte)0, 3, 256, false },
                 new object[] { parsed.Cla, parsed.Ins, parsed.P1, parsed.P2, parsed.Nc, parsed.Ne, parsed.IsExtended });
    Assert.Equal(select, parsed);

    var getData = new ZCommandApdu(0x80, 0xCA, 0x9F, 0x7F, true, 65536);
    // Extended form with no data: a 00 marker, then Le 00 00, which stands for Ne 65536.
    Assert.Equal(new byte[] { 0x80, 0xCA, 0x9F, 0x7F, 0, 0, 0 }, getData.ToMemory());
    Assert.Equal(65536, new ZCommandApdu(getData.ToMemory()).Ne);

    byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
    byte[] extended = new ZCommandApdu(0x00, 0xD6, 0, 0, true, data, 300, 1000).ToMemory();
    // Extended header: 00 marker, then Lc 01 2C (300). The 300 data bytes take offsets 7 to 306,
    // and Le 03 E8 (1000) follows at offset 307.
    Assert.Equal(new byte[] { 0, 0xD6, 0, 0, 0, 0x01, 0x2C }, extended.Take(7));
    Assert.Equal(new byte[] { 0x03, 0xE8 }, extended.Skip(307));
    var back = new ZCommandApdu(extended);
    Assert.True(back.IsExtended);
    Assert.Equal(300, back.Nc);
    Assert.Equal(extended, back.ToMemory());
    // With no data and no Ne, only the 4 header bytes are written.
    Assert.Equal(new byte[] { 0, 0xB0, 0, 0 }, new ZCommandApdu(0, 0xB0, 0, 0).ToMemory());
  }

  [Fact]
  public void CommandApdusOutsideTheirLimitsAreRefused()
  {
    // Short form takes at most 255 data bytes and Ne up to 256; extended form takes Ne up to
    // 65536. Nc cannot exceed the data given, here 3 against 2.
    Assert.ThrowsAny<ArgumentOutOfRangeException>(() => new ZCommandApdu(0, 0xD6, 0, 0, false, new byte[256]));
    Assert.ThrowsAny<ArgumentOutOfRangeException>(() => new ZCommandApdu(0, 0xB0, 0, 0, false, 257));
    Assert.ThrowsAny<ArgumentOutOfRangeException>(() => new ZCommandApdu(0, 0xB0, 0, 0, true, 65537));
    Assert.ThrowsAny<ArgumentOutOfRangeException>(() => new ZCommandApdu(0, 0xD6, 0, 0, false, new byte[2], 3));
    new ZCommandApdu(0, 0xD6, 0, 0, true, new byte[256]);

    // Lc says 5 but 2 data bytes follow; an extended Lc of zero; too short for a header.
    var ex = Assert.ThrowsAny<FormatException>(() => new ZCommandApdu(new byte[] { 0, 0xA4, 4, 0, 5, 1, 2 }));
    Assert.Equal(ZResult.ErrorFormat, Code(ex));
    Assert.ThrowsAny<FormatException>(() => new ZCommandApdu(new byte[] { 0, 0xA4, 4, 0, 0, 0, 0, 1 }));
    Assert.ThrowsAny<FormatException>(() => new ZCommandApdu(new byte[] { 0, 0xA4, 4 }));
  }

  [Fact]
  public void ResponseApdusTellSuccessByStatusWord()
  {
    var response = new ZResponseApdu(0x9000, new byte[] { 1, 2 });
    Assert.True(response.IsSuccess);
    Assert.Equal(0x9000, response.StatusWord);
    Assert.Equal(new byte[] { 1, 2 }, response.Data);
    // 61xx counts as success as well as 9000.
    Assert.True(new ZResponseApdu(0x6110).IsSuccess);
    Assert.False(new ZResponseApdu(0x6A82).IsSuccess);
    Assert.Empty(new ZResponseApdu(0x6A82).Data);
    Assert.NotEqual(response, new ZResponseApdu(0x9000, new byte[] { 1, 3 }));
  }

  [Fact]
  public void TheCardAnswersSelectAndUnknownCommands()
  {
    using var readers = Readers.WithCard("aid=A0000001");
    ZCard card = readers.Card<ZCard>();

    // Selecting the card file's AID succeeds, and an unknown AID gets 6A82.
    Assert.Equal(0x9000, card.Transceive(new ZCommandApdu(0, 0xA4, 4, 0, false, Aid)).StatusWord);
    Assert.Equal(0x6A82, card.Transceive(new byte[] { 0, 0xA4, 4, 0, 2, 0xA0, 0 }).StatusWord);
    // A select with no AID succeeds.
    Assert.Equal(0x9000, card.Transceive(new byte[] { 0, 0xA4, 4, 0 }).StatusWord);
    // Instructions other than select get 6D00.
    Assert.Equal(0x6D00, card.Transceive(new byte[] { 0, 0xB0, 0, 0, 0 }).StatusWord);
    // Fewer than 4 bytes cannot form a command header.
    Assert.ThrowsAny<FormatException>(() => card.Transceive(new byte[] { 0, 0xA4 }));
  }

  [Fact]
  public void AnIsoCardSelectsItsApplication()
  {
    using var readers = Readers.WithCard("type=iso", "aid=A0000001");
    var card = readers.Card<ZIsoCard>();
    card.Select();
    card.Select(Aid);

    // A failing select surfaces as an ErrorOperation exception that names the status word.
    var ex = Assert.ThrowsAny<SystemException>(() => card.Select(new byte[] { 0xA0, 0 }));
    Assert.Equal(ZResult.ErrorOperation, Code(ex));
    Assert.Contains("6A82", ex.Message);
  }

  [Fact]
  public void TheCplcAndItsFieldsComeFromTheCardFile()
  {
    // Bytes 1 to 42 make each field's offset easy to read off: a field starting with byte n begins
    // at offset n-1.
    byte[] value = Enumerable.Range(1, 42).Select(i => (byte)i).ToArray();
    string hex = BitConverter.ToString(value).Replace("-", "");
    using var readers = Readers.WithCard("type=gp", "cplc=" + hex);
    ZCplc cplc = readers.Card<ZGpCard>().GetCplc();

    Assert.Equal(value, cplc.Value);
    // Data prefixes the value with tag 9F 7F and length 2A, which is 42.
    Assert.Equal(new byte[] { 0x9F, 0x7F, 0x2A }.Concat(value), cplc.Data);
    Assert.Equal("9F7F2A" + hex, cplc.ToString());
    Assert.Equal(new byte[] { 1, 2 }, cplc.IcFabricator);
    Assert.Equal(new byte[] { 11, 12 }, cplc.IcFabricationDate);
    Assert.Equal(new byte[] { 13, 14, 15, 16 }, cplc.IcSerialNumber);
    Assert.Equal(new byte[] { 31, 32, 33, 34 }, cplc.IcPrePersonalizationEquipmentId);
    Assert.Equal(new byte[] { 37, 38 }, cplc.IcPersonalizationDate);
    Assert.Equal(new byte[] { 39, 40, 41, 42 }, cplc.IcPersonalizationEquipmentId);
  }

  [Theory]
  [InlineData("type=iso", typeof(ZIsoCard), ZIsoCard.Type)]
  [InlineData("type=gp", typeof(ZGpCard), ZGpCard.Type)]
  [InlineData("", typeof(ZBrisariaCard), ZBrisariaCard.Type)]
  public void TheCardFileChoosesTheCardType(string line, Type type, int cardType)
  {
    using var readers = Readers.WithCard(line);
    ZCard card = readers.Card<ZCard>();
    Assert.IsType(type, card);
    Assert.Equal(cardType, card.CardType);
  }

  [Fact]
  public void TheReaderShowsTheMessage()
  {
    using var readers = Readers.WithCard();
    readers.Card<ZCard>().CardReaderContext.SetMessage("Put your finger on the sensor");
    // The message lands in a message file in the reader's directory.
    Assert.Equal("Put your finger on the sensor", File.ReadAllText(Path.Combine(readers.Dir, "r", "message")));
  }
}
