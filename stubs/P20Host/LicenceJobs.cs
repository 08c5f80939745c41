using System;
using System.Linq;
using System.Reflection;
using Alrinor.Scanning.Hardware;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        private static void Licence(string[] args)
        {
            var licence = plugin.LicenseManager;
            string key = string.Join(" ", args.Skip(1));   // the magic keys have spaces: licence install end demo
            switch (Arg(args, 0, "validate|install|list|clear|clear-app|maintenance|unlock"))
            {
                case "validate":
                    Console.WriteLine("key {0}", licence.ValidateLicenseKey(key) ? "valid" : "refused");
                    break;
                case "install":
                    licence.LicenceChange += (sender, e) => Console.WriteLine("event: LicenceChange");
                    Console.WriteLine("key {0}", licence.ValidateLicenseKey(key) ? "valid, installing" : "refused");
                    licence.SetLicenseKey(key);
                    Console.WriteLine("wireless connections: {0}", plugin.FeatureManager.HasWirelessConnections ? "yes" : "no");
                    ListKeys();
                    break;
                case "list":
                    ListKeys();
                    break;
                case "clear":
                    string which = Arg(args, 1, "app|options|demo");
                    if (which == "app") licence.ClearAllApplicationKeys();
                    else if (which == "options") plugin.Licensing.ClearAllOptionKeys();
                    else if (which == "demo") licence.ClearDemoFlag();
                    else throw new ArgumentException("licence clear app|options|demo");
                    ListKeys();
                    break;
                case "clear-app":
                    plugin.Licensing.ClearApplicationKey(ulong.Parse(Arg(args, 1, "ARTICLE")));
                    ListKeys();
                    break;
                case "maintenance":
                    Console.WriteLine("maintenance date {0:yyyy-MM-dd}", licence.GetMaintenanceDate());
                    break;
                case "unlock":
                    Console.WriteLine("unlocking key {0}", licence.ValidateUnlockingKey(key) ? "valid" : "refused");
                    break;
                default:
                    throw new ArgumentException("licence validate|install|list|clear|clear-app|maintenance|unlock");
            }
        }

        private static void ListKeys()
        {
            var licence = plugin.LicenseManager;
            var keys = licence.GetLicenceKeys();
            Console.WriteLine("serial key '{0}', demo key '{1}', maintenance key '{2}'", keys[0], keys[1], keys[2]);
            Console.WriteLine("option keys: {0}", string.Join(", ", keys.Skip(3).Select(k => "'" + k + "'")));
            Console.WriteLine("maintenance date {0:yyyy-MM-dd}, demo mode {1}, production mode {2}",
                licence.GetMaintenanceDate(), licence.DemoModeActive, licence.ProductionModeActive);
        }

        private static void Features(string[] args)
        {
            foreach (var property in typeof(IFeatureManager).GetProperties())
            {
                object value;
                try
                {
                    value = property.GetValue(plugin.FeatureManager);
                }
                catch (TargetInvocationException e)
                {
                    value = string.Format("not available ({0}: {1})", e.InnerException.GetType().Name, e.InnerException.Message);
                }
                Console.WriteLine("{0}: {1}", property.Name, value);
            }
        }

        private static void Identity(string[] args)
        {
            var licence = plugin.LicenseManager;
            if (args.Length > 0)
            {
                if (args[0] == "set-equipment") licence.SetEquipmentNo(Arg(args, 1, "NO"));
                else if (args[0] == "set-date") licence.SetCurrentDate(DateTime.Parse(Arg(args, 1, "DATE")));
                else throw new ArgumentException("identity [set-equipment NO | set-date DATE]");
            }
            Console.WriteLine("serial number {0}, scanner type {1}", licence.SerialNumber, licence.ScannerType);
            Console.WriteLine("equipment number '{0}', unique id {1}", licence.EquipmentNumber, licence.GetUniqueId());
            Console.WriteLine("date {0:yyyy-MM-dd HH:mm:ss}", licence.GetCurrentDate());
        }

        private static void Firmware(string[] args)
        {
            var licence = plugin.LicenseManager;
            string verb = Arg(args, 0, "check|update");
            string package = CallerPath(Arg(args, 1, "FILE"));
            if (verb == "check")
            {
                var check = licence.CheckFirmwarePackage(package);
                Console.WriteLine("package {0}, version {1}", check.Item1 ? "intact" : "damaged", check.Item2);
                Console.WriteLine("installed version {0}, apps {1}", licence.OverAllFwPackageVersionInfo, licence.AppsVersionInfo);
                Console.WriteLine("allowed by the licence: {0} (maintenance date {1:yyyy-MM-dd})",
                    licence.ValidateFirmwarePackage(package) ? "yes" : "no", licence.GetMaintenanceDate());
            }
            else if (verb == "update")
            {
                bool started = licence.UpdateScanner(package);
                Console.WriteLine("update {0}", started ? "handed to the process manager" : "refused");
                if (started) WaitFor(() => procMan.Requests.Any(r => r.StartsWith("UpdateSystem")), 2000);
            }
            else throw new ArgumentException("firmware check|update FILE");
        }
    }
}
