using System;
using System.Configuration;
using Communications;
using Log;
using Model;

namespace Remote_operations
{
    /// <summary>
    /// Logs the TPV in and runs the worker that sends the pending remote operations, until Enter.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            csLog log = new csLog("Remote_operations.log");
            CsCommunications communications = new CsCommunications();
            CSIdu csIdu = communications.ValidateTPV(ConfigurationManager.AppSettings["url"], ConfigurationManager.AppSettings["user"], ConfigurationManager.AppSettings["password"]);
            using (new Logic_Remote_operations(communications, log, csIdu.Idu))
            {
                Console.WriteLine("Sending the pending remote operations; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
