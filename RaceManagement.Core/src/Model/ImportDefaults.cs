/*
 * Entity that keeps, per template code, a defaults string together with a token and a base URI.
 */
namespace RaceManagement.Core.Model {
    public class ImportDefaults: IEntity {
        public virtual int Id {get;set;}
        public virtual string TemplateCode {get;set;}
        public virtual string Defaults {get;set;}
        public virtual string Token {get;set;}
        public virtual string BaseUri {get;set;}
    }
}
