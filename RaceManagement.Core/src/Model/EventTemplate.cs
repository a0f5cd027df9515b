/*
 * Persistable event template with a type, a sequence, a name, a group name and a free-text
 * parameter string.
 */
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model;

public class EventTemplate : IEntity
{
    #region IEntity Members

    public virtual int Id { get; set; }

    #endregion

    public virtual EventType EventType { get; set; }
    public virtual int Sequence { get; set; }
    public virtual string Name { get; set; }
    public virtual string GroupName { get; set; }
    public virtual string TemplateParameters { get; set; }
}
