using System;

namespace WMIBean
{
    /// <summary>
    /// Start of wmiutil: watches the WMI events of the filter typed at its prompt.
    /// </summary>
    class wmiutil
    {
        static void Main(string[] args)
        {
            Arguments argv = new Arguments(args);
            if (argv["host"] == null)
            {
                Console.WriteLine("Usage: wmiutil -host host [-user user -password password] [-domain domain] [-namespace \\root\\CIMV2]");
                return;
            }
            WMINotification notification = new WMINotification();
            notification.EventNamespace = argv["namespace"];
            notification.startFilter(argv["user"], argv["password"], argv["host"], argv["domain"]);
        }
    }
}
