using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNo.Core.Extensions
{
    public static class ArgsExtensions
    {
        /// <summary>
        /// Parses the specified arguments.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <returns></returns>
        public static IDictionary<string, string> Parse(this string[] args)
        {
            // An argument must be "--key=value". Blank parts are dropped, so "--a=" yields one
            // part and is skipped. "--a=b=c" splits into three parts and is skipped too. A
            // repeated key makes ToDictionary throw.
            return args
                .Where(arg => !string.IsNullOrWhiteSpace(arg))
                .Select(arg => arg.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(parts => parts.Length == 2 && parts[0].StartsWith("--"))
                .ToDictionary(parts => parts[0].Substring(2), parts => parts[1]);
        }


        /// <summary>
        /// Safes the name of the get.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <param name="key">The key.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns></returns>
        public static string SafeGet(this IDictionary<string, string> args, string key, string defaultValue)
        {
            // The default is returned only when the key is absent; a key present with any value
            // keeps that value.
            return args.TryGetValue(key, out var value) ? value : defaultValue;
        }

    }
}
