using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WelvoZo;
using WelvoZo.AI;
using WelvoZo.Helpers;

namespace Checkup
{
    /// <summary>
    /// The library's main calls at work on this PC: the health check, the computer's details,
    /// the cleanup categories and, given a Messages API server's address and key, one question
    /// to the AI Help Desk (fixes and tickets refused).
    ///   Checkup.exe [server-url api-key [question]]
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            HealthCheck.Result health = HealthCheck.Run(null);
            Console.WriteLine("Health score " + health.score + ": " + health.grade);
            foreach (HealthCheck.Check check in health.checks)
                Console.WriteLine("  " + check.title + " (" + check.status + "): " + check.detail);

            Console.WriteLine();
            Console.WriteLine(AssetInfo.Collect().ToText());

            Console.WriteLine("Cleanup");
            foreach (TempFileSource source in CleanupSources.Find())
            {
                List<FileInfo> files = source.Scan();
                Console.WriteLine("  " + source.Group + ", " + source.Name + ": " + files.Count + " files, " + files.Sum(f => f.Length) + " bytes");
            }

            if (args.Length < 2) return;
            Console.WriteLine();
            HelpDeskAgent agent = new HelpDeskAgent(args[1], args[0]);
            agent.AssistantText += text => Console.WriteLine("AI Help Desk: " + text);
            try
            {
                agent.SendAsync(args.Length > 2 ? args[2] : "My PC is slow. get_system_summary", CancellationToken.None).Wait();
            }
            catch (AggregateException e)
            {
                Console.WriteLine(HelpDeskAgent.DescribeError(e.InnerException));
            }
        }
    }
}
