// Runs COApp's stand-ins: the signHub and the invoice service as primary and backup.
using System;

namespace Stubs
{
    public static class Program
    {
        /// <summary>
        /// Arguments: FOLDER PRIMARY_PORT BACKUP_PORT HUB_PORT. Reads the hub's commands from the
        /// input until its end.
        /// </summary>
        public static void Main(string[] args)
        {
            var primary = new InvoiceService(int.Parse(args[1]), args[0]);
            var backup = new InvoiceService(int.Parse(args[2]), args[0]);
            var hub = new SignHub(int.Parse(args[3]));
            Console.WriteLine($"Invoice service: primary on {args[1]}, backup on {args[2]}, folder {args[0]}; signHub on {args[3]}");
            Console.WriteLine(hub.Command(""));

            string line;

            while ((line = Console.ReadLine()) != null)
                Console.WriteLine(hub.Command(line));

            hub.Stop();
            primary.Stop();
            backup.Stop();
        }
    }
}
