/*
 * Attaches lookup delegates to a dynamic object that is also an IDictionary<string, object>, such
 * as an ExpandoObject, so callers can read fields by name and get defaults instead of
 * missing-member errors. Each delegate is stored on the same object and captures it. It therefore
 * reads the dictionary as it is when the delegate is called, not as it was at setup.
 */
using System;
using System.Collections.Generic;
using ObriNo.Core.Model;

namespace ObriNo.Core
{
    public static class Dynamic
    {
        public static void SetupHelpers(dynamic obj)
        {
            // Because the helpers are themselves added as keys, HasValue("GetValue") is true after
            // setup.
            obj.HasValue = (Func<string, bool>) (fieldName => ((IDictionary<string, object>) obj).ContainsKey(fieldName));
            obj.GetBoolValue = (Func<string, bool>) (fieldName =>
            {
                var dictionary = (IDictionary<string, object>) obj;
                // A missing field gives false; a present one goes through Convert, so a stored
                // string "true" gives true.
                return dictionary.ContainsKey(fieldName) && Convert.ToBoolean(dictionary[fieldName]);
            });
            obj.GetStringValue = (Func<string, string>) (fieldName =>
            {
                var dictionary = (IDictionary<string, object>) obj;
                return dictionary.ContainsKey(fieldName) ? Convert.ToString(dictionary[fieldName]) : null;
            });
            obj.GetByteValue = (Func<string, byte>) (fieldName =>
            {
                var dictionary = (IDictionary<string, object>) obj;
                // Missing fields give 0 here and in the int and float readers; present values that
                // Convert cannot handle throw rather than falling back to 0.
                return dictionary.ContainsKey(fieldName) ? Convert.ToByte(dictionary[fieldName]) : (byte) 0;
            });
            obj.GetIntValue = (Func<string, int>) (fieldName =>
            {
                var dictionary = (IDictionary<string, object>) obj;
                return dictionary.ContainsKey(fieldName) ? Convert.ToInt32(dictionary[fieldName]) : 0;
            });

            obj.GetFloatValue = (Func<string, float>) (fieldName =>
            {
                var dictionary = (IDictionary<string, object>) obj;
                return dictionary.ContainsKey(fieldName) ? Convert.ToSingle(dictionary[fieldName]) : 0;
            });

            obj.GetValue = (Func<string, object>) (fieldName =>
            {
                var dictionary = (IDictionary<string, object>) obj;
                return dictionary.ContainsKey(fieldName) ? dictionary[fieldName] : null;
            });

            obj.GetDuration =
                (Func<string, string, object>)
                ((fieldName, defaultVal) =>
                {
                    var dictionary = (IDictionary<string, object>) obj;
                    // The field's text is tried first; if the field is absent or does not parse,
                    // defaultVal is parsed instead, and null comes back when neither parses.
                    if (dictionary.ContainsKey(fieldName) &&
                        SessionDuration.TryParse(Convert.ToString(dictionary[fieldName]), out var duration))
                        return duration;

                    return SessionDuration.TryParse(defaultVal, out duration) ? duration : (object) null;
                });
        }
    }
}
