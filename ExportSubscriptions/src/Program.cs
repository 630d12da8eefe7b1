using System;
using System.IO;
using IONSubscriptionsHelper;

namespace ExportSubscriptions
{
    public class Program
    {
        /// <summary>
        /// Exit codes: 0 exported, 1 nothing to export, -1 bad file name, -2 export reported a
        /// missing job, -3 exception. Scripts should pass -silent so no prompt waits on input.
        /// </summary>
        private static int Main(string[] args)
        {
            string FileName = string.Empty;
            string pConfigPath = string.Empty;
            bool SilentExec = false;

            SubscriptionsHelper h = new SubscriptionsHelper();
            int Result;

            try
            {
                // Zero or more than two arguments leave both values empty, so the helper's default
                // file name is used and the run is interactive.
                int index = args.GetLength(0);
                if (index == 1)
                {
                    if (!string.IsNullOrWhiteSpace(args[0]))
                    {
                        FileName = args[0];
                    }
                }
                else if (index == 2)
                {
                    if (!string.IsNullOrWhiteSpace(args[0]))
                    {
                        FileName = args[0];
                    }
                    if (!string.IsNullOrWhiteSpace(args[1]))
                    {
                        pConfigPath = args[1];
                    }
                }
                // The silent switch is only seen as the second argument, so with one argument a
                // file name is required positionally and "-silent" alone would be taken as the
                // file name.
                if (string.Equals(pConfigPath.ToLowerInvariant(), "-silent"))
                {
                    SilentExec = true;
                }
                if (string.IsNullOrWhiteSpace(FileName))
                {
                    FileName = h.FileName;
                }
                // The extension check is case-sensitive and ordinal, so "report.XML" is rejected
                // even if the helper would accept it.
                if (!string.Equals(Path.GetExtension(FileName), ".xml") || !h.IsFileNameValid(FileName))
                {
                    if (SilentExec)
                    {
                        Result = -1;
                        return Result;
                    }
                    Console.WriteLine(string.Format("The filename specified [{0}] is invalid. It must include a path and be in .xml format.", FileName));
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadLine();
                    Result = -1;
                    return Result;
                }
                else
                {
                    // Assigns only when different, so the helper's own default is left untouched
                    // when no name was given.
                    if (!string.Equals(h.FileName, FileName))
                    {
                        h.FileName = FileName;
                    }
                    int ExportExtendedSubscriptionsExResult = h.ExportExtendedSubscriptionsEx();
                    // The helper's -1 and -2 are remapped to exit codes -2 and 1; any other value
                    // counts as success.
                    if (ExportExtendedSubscriptionsExResult == -1)
                    {
                        if (SilentExec)
                        {
                            Result = -2;
                            return Result;
                        }
                        Console.WriteLine("Error --> Trying to export a job that does not exists.");
                        Console.WriteLine("Press any key to exit...");
                        Console.ReadLine();
                        Result = -2;
                        return Result;
                    }
                    else
                    {
                        // Finding no subscriptions returns a positive code so scripts can tell it
                        // apart from failures.
                        if (ExportExtendedSubscriptionsExResult == -2)
                        {
                            if (SilentExec)
                            {
                                Result = 1;
                                return Result;
                            }
                            Console.WriteLine("Unable to find any subscriptions to process.");
                            Console.WriteLine("Press any key to exit...");
                            Console.ReadLine();
                            Result = 1;
                            return Result;
                        }
                        else
                        {
                            if (SilentExec)
                            {
                                Result = 0;
                                return Result;
                            }
                            Console.WriteLine(string.Format("Report Subscriptions are exported into {0}", h.FileName));
                            Console.WriteLine("Press any key to exit...");
                            Console.ReadLine();
                            Result = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged even in silent mode, since the exit code alone carries no
                // message.
                h.WriteLog(string.Concat(new object[]
                {
                    "Exception-- > ",
                    ex.Message,
                    " ",
                    ex.InnerException
                }), "ExportSubscriptions", true);
                // Result is assigned on every path before the final return, as definite assignment
                // requires.
                if (!SilentExec)
                {
                    Console.WriteLine(string.Concat(new object[]
                    {
                        "Unable to Export Subscriptions.\n",
                        ex.Message,
                        " ",
                        ex.InnerException
                    }));
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadLine();
                    Result = -3;
                }
                else
                {
                    Result = -3;
                }
            }
            return Result;
        }
    }
}
