// Stand-in for the Configurator library, which no package registry serves: it holds only the
// members this program calls. loadContext reads a JSON file, inflate converts the value under a
// tag; an unreadable file, bad JSON or a missing tag throws.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Configurator
{
    public interface IContext
    {
        T inflate<T>(string tag);
    }

    public static class ContextLoader
    {
        private class JsonContext : IContext
        {
            public JObject Root;

            public T inflate<T>(string tag)
            {
                JToken value = Root[tag];
                if (value == null)
                {
                    throw new KeyNotFoundException("Configuration tag '" + tag + "' is missing.");
                }
                return value.ToObject<T>();
            }
        }

        public static IContext loadContext(string path)
        {
            return new JsonContext { Root = JObject.Parse(File.ReadAllText(path)) };
        }
    }
}
