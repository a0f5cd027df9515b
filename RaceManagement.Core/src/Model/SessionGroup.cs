/*
 * Groups sessions together with a dirty flag. ToString joins the sessions' own strings with commas
 * and no spaces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RaceManagement.Core.Model;

public class SessionGroup
{
    public SessionGroup(IEnumerable<Session> dependantSessions, bool isDirty)
    {
        DependantSessions = dependantSessions;
        IsDirty = isDirty;
    }

    public IEnumerable<Session> DependantSessions { get; }

    public bool IsDirty { get; }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        foreach (var session in DependantSessions)
        {
            if (stringBuilder.Length > 0)
                stringBuilder.Append(",");
            stringBuilder.Append(session);
        }
        
        return stringBuilder.ToString();
    }
}
