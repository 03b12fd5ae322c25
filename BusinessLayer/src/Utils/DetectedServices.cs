/*
 * Inspects the local machine: it queries WMI SecurityCenter2 for an enabled antivirus product and
 * filters the running Windows services by name.
 */
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace BusinessLayer.Utils
{
    public static class DetectedServices
    {
        public static bool AntivirusInstalled(out string name)
        {
            name = "";
            // The namespace is built for this machine's own name.
            string wmiNamespace = @"\\" + Environment.MachineName + @"\root\SecurityCenter2";
            try
            {

                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(wmiNamespace, "SELECT * FROM AntivirusProduct");
                foreach (System.Management.ManagementBaseObject antivirusProduct in searcher.Get())
                {
                    name = antivirusProduct.GetPropertyValue("displayName").ToString();
                    const int ProductEnabled = 4096; //determine if the antivirus is enabled or not
                    string productState = antivirusProduct.GetPropertyValue("productState").ToString();
                    Int32 productStateFlags = 0;
                    // A product counts only when productState parses, has the 4096 bit set and its
                    // signed executable path, after expanding environment variables, exists;
                    // otherwise the loop tries the next product, leaving name as the last one
                    // seen.
                    if (Int32.TryParse(productState, out productStateFlags) && ((productStateFlags & ProductEnabled) != 0) && File.Exists(Environment.ExpandEnvironmentVariables(antivirusProduct.GetPropertyValue("pathToSignedProductExe").ToString())))
                        return true;//we got antivirus
                }

            }
            catch (Exception e)
            {
                // Any WMI failure is logged and treated as no antivirus.
                Logger.Log(LogLevel.Error,e,"Unable to check antivirus installed.");
            }

            return false;
        }

        public static IEnumerable<ServiceController> GetRunningServicesFiltered(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) throw new ArgumentException(nameof(filter));
            // A service matches when its name occurs anywhere inside filter, so "wuauserv;bits"
            // selects both, and only running services are kept.
            return ServiceController.GetServices().Where(s => (filter.Contains(s.ServiceName) && s.Status == ServiceControllerStatus.Running));
        }
    }
}
