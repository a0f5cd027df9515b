/*
 * Describes a named, ordered group of race classes, together with a group type and a template id.
 */
using System.Collections.Generic;

namespace RaceManagement.Core.Model
{
	public class ClassGroup : IEntity
	{
		public virtual int Id { get; set; }
		public virtual IList<RaceClass> Classes { get; set; }
		public virtual string Name { get; set; }
		public virtual int Sequence { get; set; }
		public virtual ClassGroupType GroupType { get; set; }
		public virtual int TemplateId { get; set; }
	}
}
