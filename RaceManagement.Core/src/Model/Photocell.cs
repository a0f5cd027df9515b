using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model
{
	/// <summary>
	/// How an external photocell is reached; ConnectionString is read according to ConnectionType.
	/// </summary>
	public class Photocell : IEntity
	{
		/// <summary>
		/// The id of the one external photocell setting.
		/// </summary>
		public const int ID = 1;

		public virtual int Id { get; set; }
		public virtual ExternalPhotocellType Type { get; set; }
		public virtual PhotocellConnectionType ConnectionType { get; set; }
		public virtual string ConnectionString { get; set; }
	}
}
