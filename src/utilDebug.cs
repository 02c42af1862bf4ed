/*
 * Writes tagged log lines both to a fixed file under the Windows directory and to the console; the
 * public methods differ only in the tag they pass to LogWrite.
 */
using System;
using System.IO;

namespace AlmeZo.SMEX.Utilities
{
    public class utilDebug
    {
        public static void LogMsg(string sMsg, string sFileName)
        {
            LogWrite("MSG", sMsg, sFileName);
        }

        public static void LogException(Exception e, string sFunction)
        {
            LogWrite("Exception", e.ToString(), sFunction);
        }

        public static void LogOpFail(string sMsg, string sFileName)
        {
            LogWrite("OpFail", sMsg, sFileName);
        }

        public static void LogFuncCallIn(string sFunction, string sFileName)
        {
            LogWrite("==>", sFunction, sFileName);
        }

        public static void LogFuncCallOut(string sFunction, string sFileName)
        {
            LogWrite("<==", sFunction, sFileName);
        }

        static void LogWrite(string sType, string sMsg, string sFileName)
        {
            try
            {
                // The log sits under the temp folder of %windir%. FileMode.Append creates the file
                // but not its folder, so a missing folder makes the open fail, which is caught and
                // reported on the console.
                string strLogPath = Path.Combine(Environment.GetEnvironmentVariable("windir"), @"temp\wfbs_debug\utilCmdletWrapper.log");
                using (StreamWriter sw1 = new StreamWriter(new FileStream(strLogPath, FileMode.Append)))
                {
                    // Each line holds the local time, the tag, the message and the caller-supplied
                    // context in brackets.
                    sw1.WriteLine("{0} {1}:{2} [{3}]", DateTime.Now, sType, sMsg, sFileName);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("write log file failed:" + e.Message);
            }

            // The console copy is written whether or not the file write succeeded.
            Console.WriteLine(sType + ":" + sMsg + "[" + sFileName + "]");     // write log to console    
        }
    }
}
