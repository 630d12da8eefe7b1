/*
 * Entry point that imports subscriptions from an XML file, either silently or through the
 * ImportSubscriptions window, and returns an exit code. Arguments supply an optional file name and
 * mode, and the name falls back to the helper's FileName. The name's extension and validity are
 * checked first, then whether the file exists, before the import runs. Validation failures return
 * -1 or -4, and exceptions in either mode are logged through the helper and return -5.
 */
using System;
using System.IO;
using System.Windows.Forms;
using IONSubscriptionsHelper;

namespace ImportSubscriptions
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            string userFileName= string.Empty;
            string mode= string.Empty;

            bool silentRun= false;

            const int success = 0;
            const int fileNotValidError = -1;
            const int fileNotFoundError = -4;
            const int exceptionMessageThrown = -5;

            SubscriptionsHelper subscHelper = new SubscriptionsHelper();

            // Only exactly one or two arguments are read. With none, or with three or more, name
            // and mode stay empty, so the helper's FileName is used and the run is interactive.
            if (args.GetLength(0) == 1)
            {
                if (!string.IsNullOrWhiteSpace(args[0]))
                {
                    userFileName = args[0];
                }
            }
            else if (args.GetLength(0) == 2)
            {
                if (!string.IsNullOrWhiteSpace(args[0]))
                {
                    userFileName = args[0];
                }

                if (!string.IsNullOrWhiteSpace(args[1]))
                {
                    mode = args[1];
                }
            }

            // The mode is lowercased first, so "-SILENT" also selects silent mode; any other
            // second argument is ignored.
            if (string.Equals(mode.ToLowerInvariant(),"-silent"))
            {
                silentRun = true;
            }

            if (string.IsNullOrWhiteSpace(userFileName))
            {
                userFileName = subscHelper.FileName;
            }

            // filename invalid
            if (!string.Equals(Path.GetExtension(userFileName), ".xml") || !subscHelper.IsFileNameValid(userFileName) )
            {
                // Reached when the extension is not exactly ".xml" or IsFileNameValid rejects the
                // name. The extension compare is ordinal, so "subs.XML" fails before
                // IsFileNameValid is asked. Silent runs return -1 without showing a box.
                if (silentRun)
                {
                    return fileNotValidError;
                } 
                
                MessageBox.Show(string.Format(@"The filename specified [{0}] is invalid. It must include a path and be in .xml format.",userFileName), @"File not found", MessageBoxButtons.OKCancel);
                return fileNotValidError;
            }

            // file not found
            if (!File.Exists(userFileName))
            {
                // Outside silent mode a missing file does not stop the run: the window opens with
                // the name, and its Import button checks existence again.
                if (silentRun)
                { 
                    return fileNotFoundError;
                }
            }

            if (!string.Equals(subscHelper.FileName, userFileName))
            {
                subscHelper.FileName = userFileName;
            }

            try
            {
                if (!silentRun)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // A failed import in the window ends Application.Run and reaches the catch below.
                    Application.ThreadException += (sender, e) => { throw e.Exception; };
                    Application.Run(new ImportSubscriptions(userFileName));
                }
                else
                {
                    // Silent mode imports directly, with no window and no message on success.
                    subscHelper.CreateSubscriptionJob(userFileName);
                }
            }
            catch (Exception ex)
            {
                // The inner exception is joined through string concatenation, which adds nothing
                // when it is null.
                subscHelper.WriteLog("Exception --> " + ex.Message + " " + ex.InnerException, "ImportSubscriptions",true);

                if (!silentRun)
                {
                    MessageBox.Show("Unable to Import Subscriptions.\n" + ex.Message + " " + ex.InnerException,
                        @"Exception Thrown", MessageBoxButtons.OKCancel);
                    
                    return exceptionMessageThrown;
                }

                return exceptionMessageThrown;
            }

            // Returned after a silent import completes, or when the window closes without an
            // escaped exception, whether or not an import was made.
            return success;
        }
    }
}
