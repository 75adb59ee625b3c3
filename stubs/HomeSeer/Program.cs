// Stand-in for HomeSeer, not HomeSeer: the host program is not on this machine.
// It does the host's first part only: it loads HSPI_PRONTONIC.dll from its own folder,
// creates HSPI_PRONTONIC.HSPI by name and asks it late-bound what it is.
// The plug-in asks for a licence bought from HomeSeer; this stand-in holds none,
// so it never starts the plug-in.
using System;
using System.IO;
using System.Reflection;

namespace HomeSeer
{
    public static class Program
    {
        public static int Main()
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "HSPI_PRONTONIC.dll"));
            object plugin = assembly.CreateInstance("HSPI_PRONTONIC.HSPI");
            Console.WriteLine("Name(): " + Call(plugin, "Name"));
            object capabilities = Call(plugin, "Capabilities");
            Console.WriteLine("Capabilities(): " + capabilities + " (" + Enum.ToObject(assembly.GetType("HSPI_PRONTONIC.DeviceCapabilities"), capabilities) + ")");
            foreach (string member in new string[] { "InterfaceStatus", "SupportsHS2", "SupportsTriggerUI", "SupportsConfigDevice2" })
            {
                Console.WriteLine(member + "(): " + Call(plugin, member));
            }
            short accessLevel = (short)Call(plugin, "AccessLevel");
            Console.WriteLine("AccessLevel(): " + accessLevel);
            if (accessLevel != 0)
            {
                Console.WriteLine("The plug-in needs a licence bought from HomeSeer; this stand-in holds none: licence refused, plug-in not started.");
            }
            return 0;
        }

        static object Call(object plugin, string member)
        {
            return plugin.GetType().InvokeMember(member, BindingFlags.InvokeMethod, null, plugin, new object[] { });
        }
    }
}
