/*
 * Wraps a security failure in a SecurityException that reports the fixed Codes.Security and puts
 * the supplied call-stack text before the managed stack trace.
 */
using System;
using System.Security;
using Brisaria.ComponentModel;

namespace Brisaria.Security;

internal sealed class ZSecurityException : SecurityException, IBrisariaException {
  private readonly string _callStack;

  internal ZSecurityException(string message, string callStack, Exception? innerException)
    : base(message, innerException) {
    _callStack = callStack;
  }

  public override string StackTrace { get { return _callStack + base.StackTrace; } }

  public int Code { get { return Codes.Security; } }
}
