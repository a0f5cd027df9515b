/*
 * Holds a session type's code, name and duration text. Apply hands the code and duration to
 * whatever ApplyFunc the owner assigned.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews.Flyouts
{
  public class SessionTypeDurationViewModel : NotifyObject
  {
    private string _duration;
    private string _sessionTypeCode;
    private string _sessionTypeName;

    public string SessionTypeCode
    {
      get => _sessionTypeCode;
      set => Set(ref _sessionTypeCode, value);
    }

    public string SessionTypeName
    {
      get => _sessionTypeName;
      set => Set(ref _sessionTypeName, value);
    }

    public string Duration
    {
      get => _duration;
      set => Set(ref _duration, value);
    }

    public Func<string, string, Task> ApplyFunc { get; set; }

    public async Task Apply()
    {
      // With no ApplyFunc set, Apply completes without doing anything.
      if (ApplyFunc != null)
      {
        await ApplyFunc(SessionTypeCode, Duration);
      }
    }
  }
}
