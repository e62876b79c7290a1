using System;

namespace Brisaria.SmartCards.BrisariaCard;

/// <summary>
/// Brisaria card's enrollment state event arguments
/// </summary>
public sealed class ZDravaVexStateEvent : EventArgs {

  // constructors

  /// <summary>
  /// Constructs object
  /// </summary>
  /// <param name="enrollSession">Enroll session</param>
  /// <param name="state">Current state</param>
  public ZDravaVexStateEvent(ZEnrollSession enrollSession, ZEnrollState state) {
    // The session comes from the callback and may only be valid during the handler call.
    Session = enrollSession;
    State = state;
  }

  // properties

  /// <summary>
  /// Enroll session
  /// </summary>
  public ZEnrollSession Session { get; }

  /// <summary>
  /// Current state
  /// </summary>
  public ZEnrollState State { get; }

}
