// Stand-in for the Utf8Json library (not served here): the member rules of the "allow private" resolvers, as a
// Newtonsoft.Json contract resolver. Private fields and properties are written and read as well as public ones;
// [DataContract] types keep their [DataMember] opt-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Utf8Json.Internal
{
    internal sealed class AllowPrivateContractResolver : DefaultContractResolver
    {
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            if (objectType.GetCustomAttribute<DataContractAttribute>(true) != null)
            {
                return base.GetSerializableMembers(objectType);
            }

            var members = new List<MemberInfo>();
            var names = new HashSet<string>();
            // The most derived member of a name wins.
            for (var type = objectType; type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var property in type.GetProperties(InstanceMembers))
                {
                    if (property.GetIndexParameters().Length == 0 && property.GetMethod != null && Wanted(property, property.PropertyType) && names.Add(property.Name))
                    {
                        members.Add(property);
                    }
                }
                foreach (var field in type.GetFields(InstanceMembers))
                {
                    if (!field.IsDefined(typeof(CompilerGeneratedAttribute), false) && !field.Name.StartsWith("<", StringComparison.Ordinal) &&
                        !field.IsNotSerialized && Wanted(field, field.FieldType) && names.Add(field.Name))
                    {
                        members.Add(field);
                    }
                }
            }
            return members;
        }

        /// <summary>
        /// This stub also skips members marked with Newtonsoft.Json's [JsonIgnore], an attribute
        /// Utf8Json itself does not read.
        /// </summary>
        private static bool Wanted(MemberInfo member, Type memberType)
        {
            return !typeof(Delegate).IsAssignableFrom(memberType) &&
                   !member.IsDefined(typeof(JsonIgnoreAttribute), true) &&
                   !member.IsDefined(typeof(IgnoreDataMemberAttribute), true);
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            switch (member)
            {
                case FieldInfo field:
                    property.Readable = true;
                    property.Writable = !field.IsLiteral;
                    property.ValueProvider = new ReflectionValueProvider(field);
                    break;
                case PropertyInfo info:
                    property.Readable = info.GetMethod != null;
                    if (info.SetMethod != null)
                    {
                        property.Writable = true;
                        property.ValueProvider = new ReflectionValueProvider(info);
                    }
                    else
                    {
                        // A get-only auto-property is read back through its backing field.
                        var backingField = info.DeclaringType?.GetField("<" + info.Name + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                        property.Writable = backingField != null;
                        if (backingField != null)
                        {
                            property.ValueProvider = new BackingFieldValueProvider(info, backingField);
                        }
                    }
                    break;
            }
            return property;
        }

        private sealed class BackingFieldValueProvider : IValueProvider
        {
            private readonly PropertyInfo _property;
            private readonly FieldInfo _field;

            public BackingFieldValueProvider(PropertyInfo property, FieldInfo field)
            {
                _property = property;
                _field = field;
            }

            public void SetValue(object target, object value)
            {
                _field.SetValue(target, value);
            }

            public object GetValue(object target)
            {
                return _property.GetValue(target);
            }
        }
    }
}
