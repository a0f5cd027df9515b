/*
 * Collects key=value pairs in call order and joins them with '&'. Blank values are skipped, and a
 * null generic value becomes empty and is skipped too. For example, With("a",1).With("b","")
 * builds "a=1".
 */
using System.Collections.Generic;
using System.Linq;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    public class ScreenArgsBuilder
    {
        private readonly List<string> _args = new List<string>();

        public ScreenArgsBuilder With<T>(string key, T val)
        {
            return With(key, val==null?"":val.ToString());
        }

        public ScreenArgsBuilder With(string key,string val)
        {
            if(!string.IsNullOrWhiteSpace(val))
                _args.Add($"{key}={val}");

           return this;
        }

        public string Build()
        {
            return string.Join("&", _args);
        }
    }
}
