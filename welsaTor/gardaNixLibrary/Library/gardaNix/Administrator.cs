/*
 * Looks up the installed Windows service whose service name exactly equals App.Settings.appName
 * and starts it only from Stopped, leaving pending or paused states alone. Start returns without
 * waiting for Running, and any failure, such as lacking rights, goes to the error log.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace gardaNixLibrary.Library.gardaNix
{
    public static class Administrator
    {
        /// <summary>
        /// Starts the program's Windows service when it is installed and stopped.
        /// </summary>
        public static void verifygardaNixService()
        {
            try
            {
                ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == App.Settings.appName);
                if (service != null && service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                }
            }
            catch (Exception ex)
            {
                vpn.logException(ex);
            }
        }
    }
}
