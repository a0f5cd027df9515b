/*
 * Entity that gives a FlagPoint a sequence position, a FlagPointType and an integer timing sector.
 */
using ObriNo.Core.Enums;
using RaceManagement.Core.Model.Display;

namespace RaceManagement.Core.Model {
    public class TrackFlagPoint: IEntity {
        public virtual int Id{get;set;}
        public virtual int Sequence {get;set;}
        public virtual FlagPoint FlagPoint {get;set;}
        public virtual FlagPointType FlagPointType {get;set;}
        public virtual int TimingSector {get;set;}
    }
}
