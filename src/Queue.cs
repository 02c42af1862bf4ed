/*
 * Wraps a single transport queue found through the shared runspace: Open runs Get-Queue for an
 * identity and keeps the first result, and GetMessageCount reads that object's MessageCount. If
 * Open found nothing, GetMessageCount returns 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;


namespace AlmeZo.SMEX.Utilities
{
    [Guid("292343ad-4029-38ca-8342-794b976c21f2")]
    public class Queue : IQueue
    {
        string m_strIdentity = null;
        PSObject m_Queue = null;

        /// <summary>
        /// The cached object is cleared before the query, so a failed Open on a reused instance
        /// returns false instead of keeping the previous queue.
        /// </summary>
        public bool Open(string strIdentity)
        {
            m_strIdentity = strIdentity;
            m_Queue = null;

            try
            {
                ICollection<PSObject> objects = CmdletWrapper.Invoke("Get-Queue -Identity \"" + CmdletWrapper.EscapeArgument(m_strIdentity) + "\"");
                foreach (PSObject obj in objects)
                {
                    m_Queue = obj;
                    break;
                }                               
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "Queue::Open()");
                m_Queue = null;
            }

            return m_Queue != null;   
        }

        public string GetIdentity()
        {
            return m_strIdentity;
        }

        public int GetMessageCount()
        {
            int nMessageCount = 0;

            if (m_Queue != null)
            {
                try
                {
                    PSPropertyInfo pt = m_Queue.Properties["MessageCount"];
                    if (pt != null)
                    {
                        // The property value is unboxed as int; a missing property leaves 0, and a
                        // value of another type throws, is logged, and also yields 0.
                        nMessageCount = (int)pt.Value;
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "Queue::GetMessageCount()");
                }
            }

            return nMessageCount;
        }
    }
}
