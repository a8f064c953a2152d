using AppBackend;
using AppBackend.Interfaces;
using System;

namespace Example
{
    /// <summary>
    /// Runs the phases of an import with the configuration file named by the argument and prints
    /// every notification as "TYPE CODE: Message", and the merged workers with their components.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            EventHandler<INotification> print = (sender, notification) =>
                Console.WriteLine($"{notification.Type} {notification.Code}: {notification.Message}");

            var api = new API();
            api.Notification += print;
            api.ReadConfig(args.Length > 0 ? args[0] : "Konfiguracja.xml");
            if (api.IsConfigError())
            {
                return 1;
            }
            api.GetConfig().SourceDataFileReader.Notification += print;

            api.DisplayInfo();
            foreach (var worker in api.ReadAllSourceFiles().Workers)
            {
                Console.WriteLine(worker);
                foreach (var component in worker.WageComponents)
                {
                    Console.WriteLine("    " + component);
                }
            }
            api.ValidateSourceData();
            api.ImportSourceDataToR2P();
            return 0;
        }
    }
}
