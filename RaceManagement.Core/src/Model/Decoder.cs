using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A timing decoder and how to reach it; loops point at the decoder that reads them.
    /// Persisted entity: members are virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public class Decoder : IEntity
    {
        public virtual int Id { get; set; }
        public virtual DecoderType DecoderType { get; set; }
        public virtual string ConnectionDetails { get; set; }
    }
}
