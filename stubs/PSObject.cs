// Stand-in for Windows PowerShell's object model (System.Management.Automation), which cannot run
// here: only the members that the Exchange wrappers call.
using System;
using System.Collections.Generic;

namespace System.Management.Automation
{
    /// <summary>
    /// One object that a command returns, with its properties looked up by name.
    /// </summary>
    public class PSObject
    {
        readonly PSPropertyInfoCollection m_properties = new PSPropertyInfoCollection();

        public PSPropertyInfoCollection Properties
        {
            get { return m_properties; }
        }
    }

    public class PSPropertyInfoCollection
    {
        readonly List<PSPropertyInfo> m_list = new List<PSPropertyInfo>();

        /// <summary>
        /// Null when the object has no such property; names match case-insensitively.
        /// </summary>
        public PSPropertyInfo this[string strName]
        {
            get { return m_list.Find(p => string.Equals(p.Name, strName, StringComparison.OrdinalIgnoreCase)); }
        }

        internal void Add(string strName, object value)
        {
            m_list.Add(new PSPropertyInfo(strName, value));
        }
    }

    public class PSPropertyInfo
    {
        internal readonly string Name;
        readonly object m_value;

        internal PSPropertyInfo(string strName, object value)
        {
            Name = strName;
            m_value = value;
        }

        public object Value
        {
            get { return m_value; }
        }
    }

    public class PSSnapInInfo
    {
        internal PSSnapInInfo()
        {
        }
    }

    public class PSSnapInException : Exception
    {
        internal PSSnapInException(string strMessage) : base(strMessage)
        {
        }
    }
}
