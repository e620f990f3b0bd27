/*
 * Runs the system arp command with the -d argument, with no window and no shell, and waits until
 * it exits.
 */
using System;
using System.Diagnostics;
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// ARP関連プロトコル
    /// </summary>
    public class ProtocolARP : StdProtocolCommon
    {
        public ProtocolARP() { }

        /// <summary>
        /// Any exception, such as arp not being found, is written to the application log and not
        /// rethrown, so the caller gets no failure signal.
        /// </summary>
        public static void DeleteAllHosts()
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = "arp";
                p.StartInfo.Arguments = "-d";
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false ;
                if (p.Start())
                {
                    p.WaitForExit();
                    p.Refresh();
                    p.Close();
                }
            }
            catch (Exception ex)
            {
                AcCommon.SharedInstance.AppLog.Write(ex.ToString());
            }
        }


    }
}
