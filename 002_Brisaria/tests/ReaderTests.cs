/*
 * Tests the card reader manager over a temporary folder that the Readers helper builds: subfolders
 * become readers and a card file in one becomes its card. Each test starts the static manager over
 * its folder, changes files, then polls with WaitFor until events or counts catch up. Disposing
 * Readers terminates the manager, so each test starts from a fresh manager. One test calls native
 * callback objects directly, counting their free procedure to see which handle references a list
 * closes. Other tests check that native errors, handler exceptions and suppressed errors arrive as
 * typed exceptions carrying result codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Brisaria.SmartCards;
using Xunit;

namespace Brisaria.Tests;

public class ReaderTests
{
  [Fact]
  public void ReadersAreListedAndFollowedAsTheyComeAndGo()
  {
    using var readers = new Readers("b", "a").Start();
    var added = new List<string>();
    var removed = new List<ZCardReader>();
    // The lists are locked because the WaitFor conditions read them on the test thread while
    // changes are noticed asynchronously.
    EventHandler<ZCardReaderManagerCardReaderEventArgs> onAdded = (_, e) => { lock (added) added.Add(e.CardReader.Name); };
    EventHandler<ZCardReaderManagerCardReaderEventArgs> onRemoved = (_, e) => { lock (removed) removed.Add(e.CardReader); };
    ZCardReaderManager.CardReaderAdded += onAdded;
    ZCardReaderManager.CardReaderRemoved += onRemoved;
    try
    {
      Assert.True(ZCardReaderManager.IsInitialized);
      // The folders were created as b then a, but the list reads a, b, so readers are ordered by
      // name.
      Assert.Equal(new[] { "a", "b" }, ZCardReaderManager.GetReaders().Select(r => r.Name));
      ZCardReader a = ZCardReaderManager.GetReader(0);
      Assert.Same(a, ZCardReaderManager.GetReaders()[0]);
      Assert.Equal(Path.Combine(readers.Dir, "a"), a.Id);
      Assert.False(a.IsNative);

      Directory.CreateDirectory(Path.Combine(readers.Dir, "c"));
      Directory.Delete(Path.Combine(readers.Dir, "a"));
      Readers.WaitFor(() => { lock (removed) return added.Count == 1 && removed.Count == 1; });
      Assert.Equal("c", added[0]);
      // The removed reader is the very object fetched earlier, so the manager keeps one instance
      // per reader.
      Assert.Same(a, removed[0]);
      Assert.True(a.IsRemoved);
      Assert.Equal(new[] { "b", "c" }, ZCardReaderManager.GetReaders().Select(r => r.Name));
    }
    finally
    {
      // Unsubscribing in finally keeps a failed assertion from leaving handlers on these static
      // events.
      ZCardReaderManager.CardReaderAdded -= onAdded;
      ZCardReaderManager.CardReaderRemoved -= onRemoved;
    }

    // Removed handlers are no longer called.
    Directory.CreateDirectory(Path.Combine(readers.Dir, "d"));
    // The count is 3 for b, c and d; once it is reached, added still holding only c shows the
    // detached handler missed d.
    Readers.WaitFor(() => ZCardReaderManager.GetReaderCount() == 3);
    Assert.Single(added);
  }

  [Fact]
  public void AnEnabledReaderGivesItsCardConnected()
  {
    using var readers = new Readers("full", "empty");
    // The card file is written before Start, so the card is present as soon as the manager starts.
    readers.Write("full", "card", "");
    readers.Start();
    ZCardReader full = readers.Reader("full"), empty = readers.Reader("empty");
    Assert.False(full.IsEnabled);

    // ThrowsAny accepts a derived type, and the cast below requires that type to carry a result
    // code.
    var ex = Assert.ThrowsAny<InvalidOperationException>(() => full.GetCard());
    Assert.Equal("Card reader is not enabled", ex.Message);
    Assert.Equal(ZResult.ErrorInvalidOperation, ((IBrisariaException)ex).Code);

    var changed = new List<string>();
    full.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
    full.Enable();
    Assert.True(full.IsEnabled);
    // Enabling raises exactly one property change, for IsEnabled.
    Assert.Equal(new[] { "IsEnabled" }, changed);
    ZCard card = full.GetCard();
    Assert.True(card.IsConnected);
    Assert.Same(card, full.GetCard());
    Assert.Equal(full, card.CardReader);

    empty.Enable();
    // A reader with no card file gives null rather than throwing.
    Assert.Null(empty.GetCard());
  }

  [Fact]
  public void CardsPutInAndTakenOutRaiseTheirEvents()
  {
    using var readers = new Readers("r").Start();
    ZCardReader reader = readers.Reader("r");
    reader.Enable();
    ZCard added = null, removed = null;
    reader.CardAdded += (_, e) => added = e.Card;
    reader.CardRemoved += (_, e) => removed = e.Card;

    // The line type=iso makes the card a ZIsoCard.
    readers.Write("r", "card", "type=iso");
    Readers.WaitFor(() => added != null);
    ZCard card = reader.GetCard();
    Assert.Same(card, added);
    Assert.IsType<ZIsoCard>(card);
    Assert.False(card.IsRemoved);

    readers.Delete("r", "card");
    Readers.WaitFor(() => removed != null);
    Assert.Same(card, removed);
    Assert.True(card.IsRemoved);
    Assert.False(card.IsConnected);
    Assert.Null(reader.GetCard());
  }

  delegate int FreeProc(IntPtr ptr, IntPtr param);

  [DllImport("ZCardClient")]
  static extern int ZCallbackCreateExternal(IntPtr proc, IntPtr param, IntPtr freeProc, IntPtr equalsProc, IntPtr hashProc, out IntPtr value);

  [DllImport("ZCardClient")]
  static extern int ZObjectGet(IntPtr obj, out IntPtr value);

  [DllImport("ZCardClient")]
  static extern int ZObjectDispose(IntPtr obj);

  /// <summary>
  /// A listed handle of the wrong type fails the list; it is closed once when the list owns it,
  /// and not at all when it doesn't. The object's free procedure tells when its last reference goes.
  /// </summary>
  [Fact]
  public void AListedHandleOfTheWrongTypeIsClosedOnlyByItsOwner()
  {
    int freed = 0;
    FreeProc free = (_, _) => { freed++; return 0; };
    IntPtr pFree = Marshal.GetFunctionPointerForDelegate(free);
    // The same pointer serves as callback and free procedure; h starts with one reference.
    Assert.Equal(0, ZCallbackCreateExternal(pFree, IntPtr.Zero, pFree, IntPtr.Zero, IntPtr.Zero, out IntPtr h));
    foreach (bool ownsHandles in new[] { false, true })
    {
      if (ownsHandles)
        ZObjectGet(h, out _); // the reference that the list hands over
      // The callback writes h when given room and reports one handle; h is not a reader, so the
      // cast fails.
      Assert.Throws<InvalidCastException>(() => ZObject.GetObjects<ZCardReader>((values, length) =>
      {
        if (length > 0)
          Marshal.WriteIntPtr(values, h);
        return 1;
      }, ownsHandles, false));
      // Zero in both passes: the non-owning list leaves h alone and the owning one closes only its
      // extra reference.
      Assert.Equal(0, freed);
    }
    // This drops the last reference, so the free procedure runs exactly once.
    ZObjectDispose(h);
    Assert.Equal(1, freed);
    // Keeps the delegate alive while native code holds its function pointer.
    GC.KeepAlive(free);
  }

  [Fact]
  public void NativeFailuresReachManagedCodeAsTypedExceptions()
  {
    using var readers = new Readers().Start();
    // No readers exist, so index 3 is out of range.
    var ex = Assert.ThrowsAny<ArgumentOutOfRangeException>(() => ZCardReaderManager.GetReader(3));
    Assert.Contains("Card reader index 3 is out of range", ex.Message);

    // A handler's exception ends the native call that raised it, with its own type and message.
    Directory.CreateDirectory(Path.Combine(readers.Dir, "r"));
    Readers.WaitFor(() => ZCardReaderManager.GetReaderCount() == 1);
    ZCardReader reader = ZCardReaderManager.GetReader(0);
    reader.PropertyChanged += (_, _) => throw new TimeoutException("handler gave up");
    var handlerEx = Assert.ThrowsAny<TimeoutException>(() => reader.Enable());
    Assert.Equal("handler gave up", handlerEx.Message);
    // The handler's TimeoutException comes back with the timeout result code.
    Assert.Equal(ZResult.ErrorTimeout, ((IBrisariaException)handlerEx).Code);
  }

  [Fact]
  public void SuppressedErrorsReachTheirHandlers()
  {
    var errors = new List<Exception>();
    EventHandler<ZErrorSuppressedEventArgs> handler = (_, e) => errors.Add(e.Error);
    ZErrors.ErrorSuppressed += handler;
    ZResult.SuppressError(new System.Security.SecurityException("not allowed"));
    ZErrors.ErrorSuppressed -= handler;
    // With no handler attached, this error reaches no one.
    ZResult.SuppressError(new FormatException("not seen"));

    Exception error = Assert.Single(errors);
    Assert.IsAssignableFrom<System.Security.SecurityException>(error);
    Assert.Equal("not allowed", error.Message);
    Assert.Equal(ZResult.ErrorSecurity, ((IBrisariaException)error).Code);
  }
}
