using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;

namespace AlmeZo.SMEX.Utilities
{
    /// <summary>
    /// TransportServer class which implements Itransportserver interface
    /// It wraps the transportserver cmdlet such as get-transportserver.
    /// </summary>
    [Guid("56de87ee-c93d-3d5f-b99d-74ee4314b789")]
    public class TransportServer : ITransportServer
    {
        #region Public Methods

        /// <summary>
        /// Open the transportserver
        /// </summary>
        /// <param name="strServerName">The name of the server</param>
        /// <returns>true/false if the server exist or not</returns>
        public bool Open(string strServerName)
        {
            m_strServerName = strServerName;
            m_TransportServer = null;

            try
            {
                ICollection<PSObject> result = CmdletWrapper.Invoke("Get-TransportServer -Identity \"" + PSArgument.Escape(m_strServerName) + "\"");                

                foreach (PSObject obj in result)
                {
                    m_TransportServer = obj;
                    break;
                }//end foreach
            }
            catch( System.Exception e)
            {
                utilDebug.LogException(e, "TransportServer::Open()");

                m_TransportServer = null;
            }//end try...catch


            return (null != m_TransportServer);
        }

        /// <summary>
        /// Gets the name of the specified server
        /// </summary>
        /// <returns>the name of the server</returns>
        public string GetName()
        {
            return m_strServerName;
        }

        /// <summary>
        /// Returns an empty string when the server was not opened, the property is missing, or
        /// reading it fails.
        /// </summary>
        public string GetPickupFolder()
        {
            string pickup_folder_path = "";

            if (null != m_TransportServer)
            {
                try
                {
                    PSPropertyInfo info = m_TransportServer.Properties["PickupDirectoryPath"];

                    if (null != info)
                    {
                        // A null property value throws here and is caught and logged, so the
                        // result stays empty.
                        pickup_folder_path = info.Value.ToString();
                    }
                }
                catch (System.Exception e)
                {
                    utilDebug.LogException(e, "TransportServer::GetPickupFolder()");
                }
            }//end if...

            return pickup_folder_path;
        }

        /// <summary>
        /// Returns null, rather than an empty string, whenever the value cannot be read, so callers
        /// must check for null.
        /// </summary>
        public string GetProperty(string propertyName)
        {
            if (null != m_TransportServer)
            {
                try
                {
                    PSPropertyInfo info = m_TransportServer.Properties[propertyName];

                    if (null != info)
                    {
                        return info.Value.ToString();
                    }
                }
                catch (System.Exception e)
                {
                    utilDebug.LogException(e, "TransportServer::GetProperty");
                }
            }//end if...

            return null;
        }

        #endregion

        #region Private Members

        private string m_strServerName = null;                  //The name of the transportserver
        private PSObject m_TransportServer = null;              //The underlying transportserver object
        #endregion


    }//end class TransportServer : ITransportServer
}
