/*
 * Parses up to two command-line arguments (an output file name and an optional "-silent" flag),
 * checks the name, asks SubscriptionsHelper to export subscriptions to that file and turns the
 * outcome into an exit code. The codes are -1 for a rejected name, -2 when the export returns -1,
 * 1 when it returns -2, 0 for any other result and -3 for an exception. Unless the run is silent,
 * each outcome prints a message and waits for input before exiting. Exceptions are also written to
 * the helper's log.
 */
using System;
using System.IO;
using IONSubscriptionsHelper;

namespace ExportSubscriptions
{
    public class Program
    {
        private static int Main(string[] args)
        {
            // These start as empty strings rather than null, so the later ToLowerInvariant and
            // IsNullOrWhiteSpace calls work when no argument was given.
            string fileName = string.Empty;
            string mode = string.Empty;
            bool silentRun = false;

            SubscriptionsHelper helper = new SubscriptionsHelper();
            int result;

            try
            {
                // Any count other than 1 or 2 leaves both values empty, so zero or three arguments
                // fall back to the helper's default name and an interactive run.
                int argumentCount = args.GetLength(0);
                if (argumentCount == 1)
                {
                    if (!string.IsNullOrWhiteSpace(args[0]))
                    {
                        fileName = args[0];
                    }
                }
                else if (argumentCount == 2)
                {
                    if (!string.IsNullOrWhiteSpace(args[0]))
                    {
                        fileName = args[0];
                    }
                    if (!string.IsNullOrWhiteSpace(args[1]))
                    {
                        mode = args[1];
                    }
                }
                // Lowering first makes the flag case-insensitive, so "-SILENT" also works, but it
                // is only read from the second argument.
                if (string.Equals(mode.ToLowerInvariant(), "-silent"))
                {
                    silentRun = true;
                }
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    // The helper's default name is used when none was given, and it goes through
                    // the same check below.
                    fileName = helper.FileName;
                }
                // The extension comparison is case-sensitive, so "out.XML" is rejected here
                // whatever the helper decides.
                if (!string.Equals(Path.GetExtension(fileName), ".xml") || !helper.IsFileNameValid(fileName))
                {
                    if (silentRun)
                    {
                        return -1;
                    }
                    Console.WriteLine(string.Format("The filename specified [{0}] is invalid. It must include a path and be in .xml format.", fileName));
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadLine();
                    return -1;
                }
                else
                {
                    if (!string.Equals(helper.FileName, fileName))
                    {
                        helper.FileName = fileName;
                    }
                    // Only -1 and -2 are treated as failures; every other return value counts as
                    // success.
                    int exportResult = helper.ExportExtendedSubscriptionsEx();
                    if (exportResult == -1)
                    {
                        if (silentRun)
                        {
                            return -2;
                        }
                        Console.WriteLine("Error --> Trying to export a job that does not exists.");
                        Console.WriteLine("Press any key to exit...");
                        Console.ReadLine();
                        return -2;
                    }
                    else
                    {
                        if (exportResult == -2)
                        {
                            if (silentRun)
                            {
                                // Finding no subscriptions exits with a positive code, unlike the
                                // negative error codes.
                                return 1;
                            }
                            Console.WriteLine("Unable to find any subscriptions to process.");
                            Console.WriteLine("Press any key to exit...");
                            Console.ReadLine();
                            return 1;
                        }
                        else
                        {
                            if (silentRun)
                            {
                                return 0;
                            }
                            Console.WriteLine(string.Format("Report Subscriptions are exported into {0}", helper.FileName));
                            Console.WriteLine("Press any key to exit...");
                            Console.ReadLine();
                            // Only the interactive success path reaches the final return; a silent
                            // success returns 0 directly.
                            result = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Concatenating the inner exception adds its string form, or nothing when it is
                // null.
                helper.WriteLog("Exception-- > " + ex.Message + " " + ex.InnerException, "ExportSubscriptions", true);
                // The result is assigned on every path before the final return, as definite assignment
                // requires.
                if (!silentRun)
                {
                    Console.WriteLine("Unable to Export Subscriptions.\n" + ex.Message + " " + ex.InnerException);
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadLine();
                    result = -3;
                }
                else
                {
                    result = -3;
                }
            }
            return result;
        }
    }
}
