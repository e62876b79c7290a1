using System;
using System.Runtime.InteropServices;

using Brisaria.Interop;

namespace Brisaria.SmartCards.BrisariaCard;

/// <summary>
/// Brisaria card interface
/// </summary>
public sealed class ZBrisariaCard : ZGpCard {

  /// <summary>
  /// Identifier
  /// </summary>
  public new const int Type = 201;

  /// <summary>
  /// The delegate is kept in a static field so the garbage collector cannot reclaim it while native
  /// code still holds the callback pointer built from it.
  /// </summary>
  private static readonly ZDravaVexStateCallback EnrollStateCallback = EnrollStateCallbackImpl;

  /// <summary>
  /// Registers this class with the type map so native handles of this card type are wrapped as
  /// ZBrisariaCard, along with the listed helper types.
  /// </summary>
  static ZBrisariaCard() {
    ZTypeMap.Add(ZBrisariaCardTypeOf, typeof(ZBrisariaCard), static x => new ZBrisariaCard(x), new Type[] { typeof(ZBioInfo), typeof(ZEnrollSession), typeof(ZRfPower), typeof(ZSensorInfo) });
  }

  private ZBrisariaCard(HZObject handle)
    : base(handle) {
  }

  #region Native

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardTypeOf(out HZType hValue);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardGetPassphraseTryCounter(HZObject hCard, out int value);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardGetBioTryCounter(HZObject hCard, out int value);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardGetBioInfo(HZObject hCard, out HZObject hValue);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardGetRfPower(HZObject hCard, out HZObject hValue);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardGetSensorInfo(HZObject hCard, out HZObject hValue);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardIsPassphraseVerified(HZObject hCard, out bool value);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardVerifyPassphrase(HZObject hCard, byte[] passphrase, UIntPtr passphraseSize);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardUpdatePassphrase(HZObject hCard, byte[] passphrase, UIntPtr passphraseSize);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardBlockPassphrase(HZObject hCard);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardUnblockPassphrase(HZObject hCard, byte[] puk, UIntPtr pukSize);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardIsFingerPresent(HZObject hCard, out bool value);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardVerify(HZObject hCard, int waitForFingerTimeout, uint flags, out ZVerifyResult result);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardDeleteEnrolledAll(HZObject hCard);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardDeleteEnrolled(HZObject hCard, int fingerNumber);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZDravaVex(HZObject hCard, int fingerNumber, ZFingerPosition fingerPosition, bool doContinue, int waitForFingerTimeout, uint flags, out ZEnrollResult result);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardCancel(HZObject hCard);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardAddEnrollState(HZObject hCard, HZObject hCallback);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardRemoveEnrollState(HZObject hCard, HZObject hCallback);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardIsEnrollSleeveEnabled(HZObject hCard, out bool value);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardSetEnrollSleeveEnabled(HZObject hCard, bool value);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardIsEnrollApiEnabled(HZObject hCard, out bool value);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardSetEnrollApiEnabled(HZObject hCard, bool value);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardIsVerifyApiEnabled(HZObject hCard, out bool value);

  [DllImport(ZSystem.LibraryName)]
  private static extern int ZBrisariaCardSetVerifyApiEnabled(HZObject hCard, bool value);

  #endregion

  /// <summary>
  /// Native card type
  /// </summary>
  public static new ZType NativeType { get { return GetType(ZBrisariaCardTypeOf); } }

  /// <summary>
  /// Number of attempts left to enter the correct passphrase
  /// </summary>
  public int PassphraseTryCounter {
    get {
      // Every native call returns a result code; ZResult.Check turns a failing code into an
      // exception, so the out value is returned only on success.
      ZResult.Check(ZBrisariaCardGetPassphraseTryCounter(Handle, out var value));
      return value;
    }
  }

  /// <summary>
  /// Number of attempts left to present the correct finger
  /// </summary>
  public int BioTryCounter {
    get {
      ZResult.Check(ZBrisariaCardGetBioTryCounter(Handle, out var value));
      return value;
    }
  }

  /// <summary>
  /// Indicates if passphrase is verified
  /// </summary>
  public bool IsPassphraseVerified {
    get {
      ZResult.Check(ZBrisariaCardIsPassphraseVerified(Handle, out var value));
      return value;
    }
  }

  private delegate Int32 ZDravaVexStateCallback(IntPtr hCard, IntPtr hEnrollSession, ZEnrollState state, IntPtr pParam);

  /// <summary>
  /// Runs when the native library reports an enrollment state. It must not let an exception escape
  /// into native code, so any failure is stored with ZResult.SetLastError and its code is returned
  /// instead.
  /// </summary>
  private static int EnrollStateCallbackImpl(IntPtr hCard, IntPtr hEnrollSession, ZEnrollState state, IntPtr pParam) {
    try {
      // pParam carries the CallbackParameter created by the EnrollState add accessor, which holds
      // the target card and the subscriber's handler.
      ZTypes.CallbackParameter callback = (ZTypes.CallbackParameter)ZTypes.GetObjectFromPointer(pParam);
      object? source = callback.GetTarget<ZBrisariaCard>(hCard);
      // The session handle is wrapped with the flags passed as false and true. Which ownership or
      // reference rule those flags select is not visible here.
      ZDravaVexStateEvent e = new(FromHandle<ZEnrollSession>(hEnrollSession, false, true), state);
      ((EventHandler<ZDravaVexStateEvent>)callback.Delegate).Invoke(source, e);
      // Ok tells the native side the handler completed without error.
      return ZResult.Ok;
    }
    catch (Exception ex) {
      return ZResult.SetLastError(ex);
    }
  }

  #region Methods

  /// <summary>
  /// Gets biometric information
  /// </summary>
  /// <returns>Biometric information</returns>
  public ZBioInfo GetBioInfo() {
    // GetObject wraps the native handle in a ZBioInfo. The false argument is passed through as
    // given.
    return GetObject<ZBioInfo>(ZBrisariaCardGetBioInfo, false);
  }

  /// <summary>
  /// Gets RF power information
  /// </summary>
  /// <returns>RF power information</returns>
  public ZRfPower GetRfPower() {
    return GetObject<ZRfPower>(ZBrisariaCardGetRfPower, false);
  }

  /// <summary>
  /// Gets card sensor information
  /// </summary>
  /// <returns>Sensor information</returns>
  public ZSensorInfo GetSensorInfo() {
    return GetObject<ZSensorInfo>(ZBrisariaCardGetSensorInfo, false);
  }

  /// <summary>
  /// Verify passphrase
  /// </summary>
  /// <param name="passphrase">Passphrase</param>
  public void VerifyPassphrase(byte[] passphrase) {
    // The array length is passed separately as the native size, so an empty array is sent as size
    // 0. A null array throws NullReferenceException here, before the native call.
    ZResult.Check(ZBrisariaCardVerifyPassphrase(Handle, passphrase, (UIntPtr)passphrase.Length));
  }

  /// <summary>
  /// Updates passphrase
  /// </summary>
  /// <param name="passphrase">Passphrase</param>
  public void UpdatePassphrase(byte[] passphrase) {
    ZResult.Check(ZBrisariaCardUpdatePassphrase(Handle, passphrase, (UIntPtr)passphrase.Length));
  }

  /// <summary>
  /// Blocks passphrase
  /// </summary>
  public void BlockPassphrase() {
    ZResult.Check(ZBrisariaCardBlockPassphrase(Handle));
  }

  /// <summary>
  /// Unblocks passphrase
  /// </summary>
  /// <remarks>This operation will fail if card passphrase has been unblocked during the current session</remarks>
  /// <param name="puk">PUK</param>
  public void UnblockPassphrase(byte[] puk) {
    // The remarks say a second unblock in the same session fails. That failure reaches the caller
    // as an exception from ZResult.Check.
    ZResult.Check(ZBrisariaCardUnblockPassphrase(Handle, puk, (UIntPtr)puk.Length));
  }

  /// <summary>
  /// Indicates if finger is present at the card’s sensor
  /// </summary>
  /// <returns>true if finger is present; false otherwise</returns>
  public bool IsFingerPresent() {
    ZResult.Check(ZBrisariaCardIsFingerPresent(Handle, out var value));
    return value;
  }

  /// <summary>
  /// Indicates if complete enrollment protocol retrieved as a sequence of card notifications is enabled in this card instance
  /// </summary>
  /// <returns>true if enabled; false otherwise</returns>
  public bool IsEnrollSleeveEnabled() {
    ZResult.Check(ZBrisariaCardIsEnrollSleeveEnabled(Handle, out var value));
    return value;
  }

  /// <summary>
  /// Enables or disables complete enrollment protocol retrieved as a sequence of card notifications in this card instance
  /// </summary>
  /// <remarks>This has no effect if IsEnrollApiEnabled is true</remarks>
  /// <param name="value">true to enable; false to disable</param>
  public void SetEnrollSleeveEnabled(bool value) {
    ZResult.Check(ZBrisariaCardSetEnrollSleeveEnabled(Handle, value));
  }

  /// <summary>
  /// Indicates if biometric enrollment is enabled in this card interface instance
  /// </summary>
  /// <remarks>When this value is true, then Enroll method executes the complete enrollment protocol in a single call. If this value is false, then enrollment API needs to be used in the underlying communication protocol</remarks>
  public bool IsEnrollApiEnabled() {
    ZResult.Check(ZBrisariaCardIsEnrollApiEnabled(Handle, out var value));
    return value;
  }

  /// <summary>
  /// Enables or disables biometric enrollment in this card interface instance
  /// </summary>
  /// <remarks>When this value is true, then card must be connected without using enrollment API in the underlying communication protocol. Otherwise, card command conflicts might arise</remarks>
  /// <param name="value">true to enable; false to disable</param>
  public void SetEnrollApiEnabled(bool value) {
    ZResult.Check(ZBrisariaCardSetEnrollApiEnabled(Handle, value));
  }

  /// <summary>
  /// Indicates if biometric verification is enabled in this card interface instance
  /// </summary>
  /// <remarks>When this value is true, then Verify method executes the complete verification protocol in a single call. If this value is false, then verification API needs to be used in the underlying communication protocol</remarks>
  public bool IsVerifyApiEnabled() {
    ZResult.Check(ZBrisariaCardIsVerifyApiEnabled(Handle, out var value));
    return value;
  }

  /// <summary>
  /// Enables or disables biometric verification in this card interface instance
  /// </summary>
  /// <remarks>When this value is true, then card must be connected without using verification API in the underlying communication protocol. Otherwise, card command conflicts might arise</remarks>
  /// <param name="value">true to enable; false to disable</param>
  public void SetVerifyApiEnabled(bool value) {
    ZResult.Check(ZBrisariaCardSetVerifyApiEnabled(Handle, value));
  }

  /// <summary>
  /// Verify previously enrolled finger on the card sensor 
  /// </summary>
  /// <returns>Verified biometric information</returns>
  public ZVerifyResult Verify() {
    // -1 means wait for a finger with no timeout. Flags default to 0 through the next overload.
    return Verify(-1);
  }

  /// <summary>
  /// Verify previously enrolled finger on the card sensor 
  /// </summary>
  /// <param name="waitForFingerTimeout">Wait for finger timeout in milliseconds (-1 for infinite, 0 no wait)</param>
  /// <returns>Verified biometric information</returns>
  public ZVerifyResult Verify(int waitForFingerTimeout) {
    return Verify(waitForFingerTimeout, 0);
  }

  /// <summary>
  /// Verify previously enrolled finger on the card sensor 
  /// </summary>
  /// <param name="waitForFingerTimeout">Wait for finger timeout in milliseconds (-1 for infinite, 0 no wait)</param>
  /// <param name="flags">Verification flags</param>
  /// <returns>Verified biometric information</returns>
  public ZVerifyResult Verify(int waitForFingerTimeout, uint flags) {
    // Timeout, NoMatch and Canceled come back as return values. Only native error codes throw.
    ZResult.Check(ZBrisariaCardVerify(Handle, waitForFingerTimeout, flags, out var result));
    return result;
  }

  /// <summary>
  /// Deletes all previously enrolled fingers on the card
  /// </summary>
  public void DeleteEnrolled() {
    // With no argument, every enrolled finger is removed, not just one.
    ZResult.Check(ZBrisariaCardDeleteEnrolledAll(Handle));
  }

  /// <summary>
  /// Deletes previously enrolled finger on the card
  /// </summary>
  /// <param name="fingerNumber">Finger number. MUST be in range from 1 to EnrolledFingerCount of BioInfo</param>
  public void DeleteEnrolled(int fingerNumber) {
    ZResult.Check(ZBrisariaCardDeleteEnrolled(Handle, fingerNumber));
  }

  /// <summary>
  /// Cancels the ongoing biometric verification or enrollment
  /// </summary>
  public void Cancel() {
    ZResult.Check(ZBrisariaCardCancel(Handle));
  }

  /// <summary>
  /// Enrolls biometric information to the card
  /// </summary>
  /// <param name="fingerNumber">Finger number. MUST be in range from 1 to EnrolledFingerCount of BioInfo</param>
  /// <param name="fingerPosition">Finger position</param>
  /// <returns>Enrollment result</returns>
  public ZEnrollResult Enroll(int fingerNumber, ZFingerPosition fingerPosition) {
    // These overloads chain to the full form with doContinue false, an infinite wait of -1 and
    // flags 0.
    return Enroll(fingerNumber, fingerPosition, false);
  }

  /// <summary>
  /// Enrolls biometric information to the card
  /// </summary>
  /// <param name="fingerNumber">Finger number. MUST be in range from 1 to EnrolledFingerCount of BioInfo</param>
  /// <param name="fingerPosition">Finger position</param>
  /// <param name="doContinue">If true continues unfinished or partially succeeded enrollment of a given finger number</param>
  /// <returns>Enrollment result</returns>
  public ZEnrollResult Enroll(int fingerNumber, ZFingerPosition fingerPosition, bool doContinue) {
    return Enroll(fingerNumber, fingerPosition, doContinue, -1);
  }

  /// <summary>
  /// Enrolls biometric information to the card
  /// </summary>
  /// <param name="fingerNumber">Finger number. MUST be in range from 1 to EnrolledFingerCount of BioInfo</param>
  /// <param name="fingerPosition">Finger position</param>
  /// <param name="doContinue">If true continues unfinished or partially succeeded enrollment of a given finger number</param>
  /// <param name="waitForFingerTimeout">Wait for finger timeout in milliseconds (-1 for infinite, 0 no wait)</param>
  /// <returns>Enrollment result</returns>
  public ZEnrollResult Enroll(int fingerNumber, ZFingerPosition fingerPosition, bool doContinue, int waitForFingerTimeout) {
    return Enroll(fingerNumber, fingerPosition, doContinue, waitForFingerTimeout, 0);
  }

  /// <summary>
  /// Enrolls biometric information to the card
  /// </summary>
  /// <param name="fingerNumber">Finger number. MUST be in range from 1 to EnrolledFingerCount of BioInfo</param>
  /// <param name="fingerPosition">Finger position</param>
  /// <param name="doContinue">If true continues unfinished or partially succeeded enrollment of a given finger number</param>
  /// <param name="waitForFingerTimeout">Wait for finger timeout in milliseconds (-1 for infinite, 0 no wait)</param>
  /// <param name="flags">Enrollment flags</param>
  /// <returns>Enrollment result</returns>
  public ZEnrollResult Enroll(int fingerNumber, ZFingerPosition fingerPosition, bool doContinue, int waitForFingerTimeout, uint flags) {
    // Blocks until enrollment finishes, times out or Cancel is called from another thread.
    // Progress arrives through EnrollState while this call runs.
    ZResult.Check(ZDravaVex(Handle, fingerNumber, fingerPosition, doContinue, waitForFingerTimeout, flags, out var result));
    return result;
  }

  /// <summary>
  /// Occurs when card’s enrollment status is notified
  /// </summary>
  public event EventHandler<ZDravaVexStateEvent> EnrollState {
    add {
      // A native callback object is created for each add and disposed when the accessor returns.
      // Native registration has to hold its own reference for the subscription to stay alive.
      using var hCallback = ZTypes.CreateCallback(EnrollStateCallback, this, value);
      ZResult.Check(ZBrisariaCardAddEnrollState(Handle, hCallback));
    }
    remove {
      // Remove builds a new callback from the same static delegate, card and handler. The native
      // side must match it to the one added, so pass the same handler instance that was
      // subscribed.
      using var hCallback = ZTypes.CreateCallback(EnrollStateCallback, this, value);
      ZResult.Check(ZBrisariaCardRemoveEnrollState(Handle, hCallback));
    }
  }

  #endregion
}
