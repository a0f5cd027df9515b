/*
 * Exception that carries a driver notification type and two number strings alongside the usual
 * message and inner exception. The message and inner exception go straight to the base Exception
 * constructor. The extra values are set once and exposed read-only, so a handler can read them
 * after catching it.
 */
using System;
using ObriNo.Core.Enums;

namespace RaceManagement.Timing.Engine.Notification {
  public class DriverNotificationException : Exception {
    private readonly DriverNotificationType _notificationType;
    private readonly string _firstNumber;
    private readonly string _secondNumber;

    public DriverNotificationException(DriverNotificationType notificationType, string firstNumber, string secondNumber, string message, Exception inner) : base(message, inner) {
      _notificationType = notificationType;
      _firstNumber = firstNumber;
      _secondNumber = secondNumber;
    }

    public DriverNotificationType NotificationType {
      get { return _notificationType; }
    }

    public string FirstNumber {
      get { return _firstNumber; }
    }

    public string SecondNumber {
      get { return _secondNumber; }
    }
  }
}
