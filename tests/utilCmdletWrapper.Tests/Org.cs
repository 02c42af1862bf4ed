using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// CmdletWrapper's runspace, its count and m_iExchVersion are static: no two tests at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlmeZo.SMEX.Utilities.Tests
{
    /// <summary>
    /// The organization file and the registry of every test, in one temporary folder. Mono reads
    /// MONO_REGISTRY_PATH once per process, so it is set before anything touches the registry.
    /// </summary>
    static class Org
    {
        internal const string MiscKey = @"SOFTWARE\Wow6432Node\AlmeZo\PC-cillinNTCorp\CurrentVersion\Misc.";
        const string V14Key = @"SOFTWARE\Microsoft\ExchangeServer\v14";
        static readonly string m_strPath;

        static Org()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "utilCmdletWrapper.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            m_strPath = Path.Combine(strFolder, "org.xml");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(strFolder, "registry"));
            Environment.SetEnvironmentVariable("EXCHANGE_ORG", m_strPath);
        }

        /// <summary>
        /// Writes the organization, HOST standing for this machine's name, and the v14 key only for
        /// Exchange 2010.
        /// </summary>
        internal static void Write(bool b2010, string strObjects)
        {
            File.WriteAllText(m_strPath, "<Organization>" + strObjects.Replace("HOST", Environment.MachineName) + "</Organization>");
            if (b2010)
                Registry.LocalMachine.CreateSubKey(V14Key).Close();
            else
                Registry.LocalMachine.DeleteSubKeyTree(V14Key, false);
        }

        /// <summary>
        /// The object of that kind and Identity in the organization file, or null.
        /// </summary>
        internal static XElement Find(string strKind, string strIdentity)
        {
            return XDocument.Load(m_strPath).Root.Elements(strKind).FirstOrDefault(e => (string)e.Attribute("Identity") == strIdentity);
        }
    }

    /// <summary>
    /// One initialised runspace, as a COM client holds it: through CmdletWrapper, or through
    /// SetupActionImp, whose finaliser is run at Dispose so that the count is back where it was.
    /// </summary>
    sealed class Session : IDisposable
    {
        internal SetupActionImp Setup;
        CmdletWrapper m_wrapper;

        internal static Session Wrapper(bool b2010, string strObjects)
        {
            Org.Write(b2010, strObjects);
            Session session = new Session { m_wrapper = new CmdletWrapper() };
            Assert.True(session.m_wrapper.Init());
            return session;
        }

        internal static Session SetupAction(bool b2010, string strObjects)
        {
            Org.Write(b2010, strObjects);
            return new Session { Setup = new SetupActionImp() };
        }

        public void Dispose()
        {
            if (m_wrapper != null)
                m_wrapper.Uninit();
            else
            {
                typeof(SetupActionImp).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Setup, null);
                GC.SuppressFinalize(Setup);
            }
        }
    }
}
