/*
 * Two separate entities: an official with a name and a path to a signature image, and an official
 * role holding only a role name.
 */
namespace RaceManagement.Core.Model {
    public class Official: IEntity {
        public virtual int Id{get;set;}
        public virtual string Name {get;set;}
        public virtual string SignatureImagePath{get;set;}
    }

    public class OfficialRole: IEntity {
        public virtual int Id {get;set;}
        public virtual string Role {get;set;}
    }
}
