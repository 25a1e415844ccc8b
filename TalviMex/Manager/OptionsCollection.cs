/*
 * Keeps named options of any type in a dictionary, handed out by key or by enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TalviMex.Manager
{
    /// <summary>
    /// A bag of named options.
    /// </summary>
    public class OptionsCollection : IEnumerable<KeyValuePair<String, Object>>
    {
        readonly Dictionary<String, Object> options = new Dictionary<String, Object>();

        public Object this[String key]
        {
            get
            {
                Object value;
                // A missing key reads as null instead of throwing, so a stored null and an absent
                // option look the same.
                return options.TryGetValue(key, out value) ? value : null;
            }
            // Assigning adds or overwrites; a null key throws, as Dictionary does.
            set { options[key] = value; }
        }

        public IEnumerator<KeyValuePair<String, Object>> GetEnumerator()
        {
            return options.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
