/*
 * Key-value entity whose identity is a TimingSettingKey enum value rather than an integer.
 */
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model {
    public class TimingSetting: IEntity {
        public virtual TimingSettingKey Id{get;set;}
        public virtual string Value {get;set;}
    }
}
