// Stand-in for the Mixpanel analytics client and its server (not served here): Track appends each event as one
// JSON line to the file named by the environment variable MIXPANEL_EVENTS_FILE, and answers false without it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Mixpanel
{
    [AttributeUsage(AttributeTargets.Property)]
    public class MixpanelNameAttribute : Attribute
    {
        public string Name { get; private set; }

        public MixpanelNameAttribute(string name)
        {
            Name = name;
        }
    }

    public interface IMixpanelClient
    {
        bool Track(string eventName, object properties);
    }

    public class MixpanelClient : IMixpanelClient
    {
        private static readonly object m_FileLock = new object();
        private readonly string m_Token;
        private readonly object m_SuperProperties;

        /// <summary>
        /// The config argument is ignored in this stub; in the Mixpanel client it carries request
        /// options such as the JSON serializer, the HTTP sender and the error log.
        /// </summary>
        public MixpanelClient(string token, object config = null, object superProperties = null)
        {
            m_Token = token;
            m_SuperProperties = superProperties;
        }

        public bool Track(string eventName, object properties)
        {
            var fileName = Environment.GetEnvironmentVariable("MIXPANEL_EVENTS_FILE");
            if (string.IsNullOrEmpty(fileName))
                return false;

            var collected = new Dictionary<string, object>();
            AddProperties(collected, m_SuperProperties);
            AddProperties(collected, properties);
            collected["token"] = m_Token;

            var line = JsonConvert.SerializeObject(new Dictionary<string, object> { { "event", eventName }, { "properties", collected } });
            try
            {
                lock (m_FileLock)
                    File.AppendAllText(fileName, line + Environment.NewLine);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void AddProperties(Dictionary<string, object> collected, object source)
        {
            if (source == null)
                return;

            foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0)
                    continue;
                var attribute = property.GetCustomAttribute<MixpanelNameAttribute>();
                collected[attribute != null ? attribute.Name : property.Name] = property.GetValue(source);
            }
        }
    }
}
