/*
 * Entity that pairs a PointsSchemeBase instance with a PointSchemeType value.
 */
namespace RaceManagement.Core.Model {
    public class SessionPointScheme: IEntity {
        public virtual int Id {get;set;}
        public virtual PointsSchemeBase PointScheme {get;set;}
        public virtual PointSchemeType PointSchemeType {get;set;}
    }
}
