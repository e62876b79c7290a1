/*
 * Exercises ZBrisariaCard's passphrase and biometric calls against a card in reader r whose card
 * file sets its passphrase, tries, finger and sample counts, and sensor data. The sensor is the
 * reader's finger file: tests write a finger name into it or delete it. The Enroll helper does
 * this from inside the EnrollState handler, so each placement follows the state the card has just
 * raised. Each test gets its own card through NewCard, with a fresh CPLC.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using Brisaria.SmartCards.BrisariaCard;
using Xunit;

namespace Brisaria.Tests;

public class BioTests
{
  /// <summary>
  /// Cards made without a passphrase line accept these four bytes, as the tests that verify them
  /// without setting a passphrase show.
  /// </summary>
  static readonly byte[] Passphrase = { 0x30, 0x30, 0x30, 0x30 };

  /// <summary>
  /// A Brisaria card of its own CPLC, so that no other test shares its state.
  /// </summary>
  static Readers NewCard(params string[] lines)
  {
    // The 32 hex digits of a GUID are padded with '0' to 84 characters.
    string cplc = Guid.NewGuid().ToString("N").PadRight(84, '0');
    var all = new List<string>(lines) { "cplc=" + cplc };
    return Readers.WithCard(all.ToArray());
  }

  /// <summary>
  /// Enrolls finger 0 while the sensor follows the states: each PutFinger places the next finger
  /// (one ending in ! is lifted again while it should be held), LiftFinger and BadSensorCoverage
  /// lift it.
  /// </summary>
  static List<ZEnrollState> Enroll(Readers readers, ZBrisariaCard card, params string[] placements)
  {
    var states = new List<ZEnrollState>();
    int next = 0;
    string placed = null;
    // placements must hold one entry for each PutFinger the card raises, because next indexes into
    // it on each one.
    EventHandler<ZDravaVexStateEvent> handler = (_, e) =>
    {
      states.Add(e.State);
      if (e.State == ZEnrollState.PutFinger)
        readers.Write("r", "finger", (placed = placements[next++]).TrimEnd('!'));
      else if (e.State == ZEnrollState.LiftFinger || e.State == ZEnrollState.BadSensorCoverage ||
               (e.State == ZEnrollState.HoldFinger && placed.EndsWith("!")))
        readers.Delete("r", "finger");
    };
    // The handler is removed in finally, so a later enrollment in the same test does not drive the
    // sensor from it.
    card.EnrollState += handler;
    try
    {
      Assert.Equal(ZEnrollResult.Success, card.Enroll(0, ZFingerPosition.RightThumb));
    }
    finally
    {
      card.EnrollState -= handler;
    }
    return states;
  }

  [Fact]
  public void ThePassphraseIsVerifiedAndBlocksAfterItsTries()
  {
    // passphraseTries=2 gives two tries; the first miss leaves 1.
    using var readers = NewCard("passphrase=01020304", "passphraseTries=2");
    var card = readers.Card<ZBrisariaCard>();

    var ex = Assert.ThrowsAny<SecurityException>(() => card.VerifyPassphrase(Passphrase));
    Assert.Equal("Wrong passphrase, 1 tries left", ex.Message);
    Assert.False(card.IsPassphraseVerified);
    card.VerifyPassphrase(new byte[] { 1, 2, 3, 4 });
    Assert.True(card.IsPassphraseVerified);
    // A correct passphrase restores the counter to its limit of 2.
    Assert.Equal(2, card.PassphraseTryCounter);

    Assert.ThrowsAny<SecurityException>(() => card.VerifyPassphrase(Passphrase));
    Assert.ThrowsAny<SecurityException>(() => card.VerifyPassphrase(Passphrase));
    // Two misses use up both tries, after which even the correct passphrase is refused.
    ex = Assert.ThrowsAny<SecurityException>(() => card.VerifyPassphrase(new byte[] { 1, 2, 3, 4 }));
    Assert.Equal("Passphrase is blocked", ex.Message);
    Assert.Equal(0, card.PassphraseTryCounter);
  }

  [Fact]
  public void ThePassphraseIsUpdatedBlockedAndUnblocked()
  {
    using var readers = NewCard("puk=0A0B");
    var card = readers.Card<ZBrisariaCard>();
    // Updating needs a verified passphrase first.
    Assert.ThrowsAny<SecurityException>(() => card.UpdatePassphrase(new byte[] { 9 }));
    card.VerifyPassphrase(Passphrase);
    card.UpdatePassphrase(new byte[] { 9 });

    // A reset ends the card session and with it the verification.
    card.Reset(true);
    Assert.False(card.IsPassphraseVerified);
    card.VerifyPassphrase(new byte[] { 9 });

    card.BlockPassphrase();
    Assert.False(card.IsPassphraseVerified);
    // Blocking drops the counter to 0 and clears the verification.
    Assert.Equal(0, card.PassphraseTryCounter);
    // The PUK must match in full; 0A alone is not 0A0B.
    Assert.ThrowsAny<SecurityException>(() => card.UnblockPassphrase(new byte[] { 0x0A }));
    card.UnblockPassphrase(new byte[] { 0x0A, 0x0B });
    // Unblocking restores the default of 3 tries.
    Assert.Equal(3, card.PassphraseTryCounter);
    card.VerifyPassphrase(new byte[] { 9 });
    // Unblocking a passphrase that is not blocked is an invalid operation.
    Assert.ThrowsAny<InvalidOperationException>(() => card.UnblockPassphrase(new byte[] { 0x0A, 0x0B }));
  }

  [Fact]
  public void AFingerIsEnrolledThroughItsStatesAndDeleted()
  {
    using var readers = NewCard("samples=2");
    var card = readers.Card<ZBrisariaCard>();
    card.VerifyPassphrase(Passphrase);
    var remaining = new List<int>();
    // This handler is subscribed before Enroll's own, and both see every state.
    card.EnrollState += (_, e) => remaining.Add(e.Session.FingerSamplesRemainingCount);

    var states = Enroll(readers, card, "thumb", "thumb");

    Assert.Equal(new[]
    {
      ZEnrollState.PutFinger, ZEnrollState.HoldFinger, ZEnrollState.FingerSampleRegistered, ZEnrollState.LiftFinger,
      ZEnrollState.PutFinger, ZEnrollState.HoldFinger, ZEnrollState.FingerSampleRegistered, ZEnrollState.LiftFinger,
    }, states.ToArray());
    // The remaining count drops by one at each FingerSampleRegistered: 2, then 1 after the first
    // sample, then 0 after the second.
    Assert.Equal(new[] { 2, 2, 1, 1, 1, 1, 0, 0 }, remaining);
    ZBioInfo bio = card.GetBioInfo();
    Assert.True(bio.IsEnrolled);
    Assert.True(bio.IsFingerEnrolled(0));
    Assert.Equal(ZFingerPosition.RightThumb, bio.GetFingerPosition(0));
    Assert.Equal(0, bio.GetFingerSamplesRemainingCount(0));
    Assert.Equal(2, bio.EnrollFingerSamplesCount);

    card.DeleteEnrolled();
    // The ZBioInfo taken before the delete is expected to report the deleted state afterwards.
    Assert.False(bio.IsEnrolled);
    Assert.Equal(ZFingerPosition.NotAvailable, bio.GetFingerPosition(0));
    Assert.Equal(2, bio.GetFingerSamplesRemainingCount(0));
  }

  [Fact]
  public void EnrollmentTakesOnlyWellPlacedSamplesOfOneFinger()
  {
    using var readers = NewCard("samples=2", "fingers=2");
    var card = readers.Card<ZBrisariaCard>();
    card.VerifyPassphrase(Passphrase);
    card.SetEnrollSleeveEnabled(true);

    // An empty finger file gives bad coverage; thumb! is lifted during HoldFinger, which is too
    // fast; index is a different finger from the first sample, so it gives bad coverage.
    var states = Enroll(readers, card, "", "thumb!", "thumb", "index", "thumb");

    Assert.Equal(new[]
    {
      ZEnrollState.PutFinger, ZEnrollState.BadSensorCoverage,
      ZEnrollState.PutFinger, ZEnrollState.HoldFinger, ZEnrollState.LiftFingerTooFast,
      ZEnrollState.PutFinger, ZEnrollState.HoldFinger, ZEnrollState.FingerSampleRegistered, ZEnrollState.LiftFinger,
      ZEnrollState.PutFinger, ZEnrollState.HoldFinger, ZEnrollState.BadSensorCoverage,
      ZEnrollState.PutFinger, ZEnrollState.HoldFinger, ZEnrollState.FingerSampleRegistered, ZEnrollState.LiftFinger,
    }, states.ToArray());
    ZBioInfo bio = card.GetBioInfo();
    Assert.True(bio.IsFingerEnrolled(0));
    // With fingers=2, finger 0 alone does not make the card enrolled.
    Assert.False(bio.IsEnrolled);
    Assert.Equal(1, bio.SleeveEnrollCounter);

    // A handler's failure ends the enrollment with it.
    card.EnrollState += (_, _) => throw new TimeoutException("sensor driver failed");
    // The handler's exception reaches the caller of Enroll, and finger 1 stays unenrolled.
    var ex = Assert.ThrowsAny<TimeoutException>(() => card.Enroll(1, ZFingerPosition.LeftThumb));
    Assert.Equal("sensor driver failed", ex.Message);
    Assert.False(bio.IsFingerEnrolled(1));
  }

  [Fact]
  public void VerificationMatchesTheEnrolledFingerAndCountsFailures()
  {
    using var readers = NewCard("samples=1", "bioTries=2");
    var card = readers.Card<ZBrisariaCard>();
    var ex = Assert.ThrowsAny<InvalidOperationException>(() => card.Verify());
    // Verifying needs an enrolled finger before anything else is checked.
    Assert.Equal("No finger is enrolled", ex.Message);
    card.VerifyPassphrase(Passphrase);
    Enroll(readers, card, "thumb");

    readers.Write("r", "finger", "index");
    Assert.True(card.IsFingerPresent());
    Assert.Equal(ZVerifyResult.NoMatch, card.Verify());
    // With bioTries=2, a mismatch leaves 1 try.
    Assert.Equal(1, card.BioTryCounter);
    readers.Write("r", "finger", "thumb");
    Assert.Equal(ZVerifyResult.Match, card.Verify());
    // A match restores the counter to its limit.
    Assert.Equal(2, card.GetBioInfo().BioTryCounter);

    // One match a card session.
    var again = Assert.ThrowsAny<SecurityException>(() => card.Verify());
    Assert.Equal("Security status not satisfied (69 82)", again.Message);
    // The reset starts a new session. Two mismatches then use up both tries, and the third attempt
    // is blocked.
    card.Reset(true);
    readers.Write("r", "finger", "index");
    Assert.Equal(ZVerifyResult.NoMatch, card.Verify());
    Assert.Equal(ZVerifyResult.NoMatch, card.Verify());
    again = Assert.ThrowsAny<SecurityException>(() => card.Verify());
    Assert.Equal("Biometric verification is blocked", again.Message);
  }

  [Fact]
  public void WaitsForAFingerEndOnCancelOrTimeout()
  {
    using var readers = NewCard("samples=1");
    var card = readers.Card<ZBrisariaCard>();
    // Cancelling with no job running has no effect on the next enrollment.
    card.Cancel();
    card.VerifyPassphrase(Passphrase);
    bool waiting = false;
    card.EnrollState += (_, e) => waiting = e.State == ZEnrollState.PutFinger;

    Task<ZEnrollResult> enroll = Task.Run(() => card.Enroll(0, ZFingerPosition.Unknown));
    // Cancel is sent only once the card is waiting for a finger, so it ends a running wait.
    Readers.WaitFor(() => waiting);
    card.Cancel();
    Assert.Equal(ZEnrollResult.Canceled, enroll.Result);
    // No finger is ever placed, so the 100 timeout ends this call.
    Assert.Equal(ZEnrollResult.Timeout, card.Enroll(0, ZFingerPosition.Unknown, false, 100));
    Assert.False(card.GetBioInfo().IsEnrolled);
  }

  [Fact]
  public void EnrollmentAndVerificationAreRefusedOutsideTheirRules()
  {
    using var readers = NewCard();
    var card = readers.Card<ZBrisariaCard>();
    // Enrollment and deletion both need a verified passphrase.
    var ex = Assert.ThrowsAny<SecurityException>(() => card.Enroll(0, ZFingerPosition.Unknown));
    Assert.Equal("Passphrase is not verified", ex.Message);
    Assert.ThrowsAny<SecurityException>(() => card.DeleteEnrolled());

    card.VerifyPassphrase(Passphrase);
    // With no fingers line, only finger index 0 exists.
    Assert.ThrowsAny<ArgumentOutOfRangeException>(() => card.Enroll(1, ZFingerPosition.Unknown));
    Assert.ThrowsAny<ArgumentOutOfRangeException>(() => card.GetBioInfo().IsFingerEnrolled(-1));
    card.SetEnrollApiEnabled(false);
    Assert.False(card.IsEnrollApiEnabled());
    // Enrolling with the enroll API disabled is refused as an invalid operation, not a security
    // error.
    Assert.ThrowsAny<InvalidOperationException>(() => card.Enroll(0, ZFingerPosition.Unknown));
    card.SetVerifyApiEnabled(false);
    Assert.ThrowsAny<InvalidOperationException>(() => card.Verify(0));
  }

  [Fact]
  public void SensorInfoAndRfPowerComeFromTheCardFile()
  {
    using var readers = NewCard("bist=2", "sensorUid=0A0B", "sensorVersion=1.2.3.4", "sensorData=FF", "rf=1", "rfRaw=42");
    var card = readers.Card<ZBrisariaCard>();
    ZSensorInfo sensor = card.GetSensorInfo();
    // Each card file line is expected to show up in the matching field: bist=2 as
    // BackgroundVariationFailed and rf=1 as Low.
    Assert.Equal(ZBistResult.BackgroundVariationFailed, sensor.BistResult);
    Assert.Equal(new byte[] { 0x0A, 0x0B }, sensor.Uid);
    Assert.Equal(new ZVersion(1, 2, 3, 4), sensor.Version);
    Assert.Equal(new byte[] { 0xFF }, sensor.RawData);
    ZRfPower power = card.GetRfPower();
    Assert.Equal(ZRfPowerLevel.Low, power.Level);
    Assert.Equal(42, power.RawValue);
  }
}
