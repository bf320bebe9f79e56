/*
 * A mutable generic pair. Name and Value are the only storage, and One/First and Two/Second are
 * aliases that read and write the same two auto-properties.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VelneLio.CommonRuntime.Helper
{
    [DebuggerDisplay("Name = {Name}, Value = {Value}")]
    [ComVisible(false)]
    public class Pair<K, V>
    {
        public Pair()
        {
        }

        public Pair(K name)
        {
            Name = name;
        }

        public Pair(K name, V val)
        {
            Name = name;
            Value = val;
        }

        /// <summary>
        /// Value is left out, and a null Name gives an empty string rather than null.
        /// </summary>
        public override string ToString()
        {
            if (Name != null)
                return Name.ToString();

            return string.Empty;
        }

        /// <summary>
        /// Setting this also changes Name and First.
        /// </summary>
        public K One
        {
            get { return Name; }
            set { Name = value; }
        }

        public V Two
        {
            get { return Value; }
            set { Value = value; }
        }

        public K Name { get; set; }

        public V Value { get; set; }

        public K First
        {
            get { return Name; }
            set { Name = value; }
        }

        public V Second
        {
            get { return Value; }
            set { Value = value; }
        }
    }
}
