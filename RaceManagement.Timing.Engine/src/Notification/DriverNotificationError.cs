/*
 * Immutable record that pairs a driver notification type and two number strings with an error
 * text. All four values are fixed by the constructor and exposed through read-only getters. Unlike
 * DriverNotificationException, it holds the error as a plain string and is never thrown.
 */
using ObriNo.Core.Enums;

namespace RaceManagement.Timing.Engine.Notification {
  public class DriverNotificationError {
    private readonly DriverNotificationType _notificationType;
    private readonly string _firstNumber;
    private readonly string _secondNumber;
    private readonly string _error;

    public DriverNotificationError(DriverNotificationType notificationType, string firstNumber, string secondNumber, string error) {
      _notificationType = notificationType;
      _firstNumber = firstNumber;
      _secondNumber = secondNumber;
      _error = error;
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

    public string Error {
      get { return _error; }
    }
  }
}
