using System;

namespace ObriNo.Core.Infrastructure.Serialization.Utf8Json
{
    /// <summary>
    ///     Serializes objects to JSON text and back.
    /// </summary>
    public interface IUtf8Serializer
    {
        string Serialize(object target);

        object Deserialize(string json, Type type);
    }
}
