// Runs COApp's stand-ins: the invoice service as primary and backup.
using System;

namespace Stubs
{
    public static class Program
    {
        /// <summary>Arguments: FOLDER PRIMARY_PORT BACKUP_PORT. Ends at the end of input.</summary>
        public static void Main(string[] args)
        {
            var primary = new InvoiceService(int.Parse(args[1]), args[0]);
            var backup = new InvoiceService(int.Parse(args[2]), args[0]);
            Console.WriteLine($"Invoice service: primary on {args[1]}, backup on {args[2]}, folder {args[0]}");

            while (Console.ReadLine() != null)
            {
            }

            primary.Stop();
            backup.Stop();
        }
    }
}
