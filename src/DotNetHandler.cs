/*
 * Loads one assembly file and, depending on the flags, registers or unregisters it for COM interop
 * and installs it into or removes it from the global assembly cache. Main parses the arguments
 * into four action flags and a file path, rejecting conflicting pairs. It then loads the assembly,
 * runs registration or unregistration first, then the cache step, and returns 0 or the negative
 * code of the first failing step. The static verbose flag is set during parsing and gates output
 * through report, while reportException always prints.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.EnterpriseServices.Internal;

namespace DotNetHandler
{
    class DotNetHandler
    {
        /// <summary>
        /// Negative exit codes returned by Main; 0 means every requested step succeeded.
        /// </summary>
        static int ERR_BAD_ARGS = -1;
        static int ERR_BAD_FILE = -2;
        static int ERR_REGASM_FAILED = -3;
        static int ERR_UNREGASM_FAILED = -4;
        static int ERR_GAC_INSTALL_FAILED = -5;
        static int ERR_GAC_UNINSTALL_FAILED = -6;

        /// <summary>
        /// Compared exactly and case-sensitively with String.Equals; any other argument is taken as
        /// the file path.
        /// </summary>
        static string GI = "-gi";
        static string GU = "-gu";
        static string RI = "-ri";
        static string RU = "-ru";
        static string VERBOSE = "-verbose";

        /// <summary>
        /// Set only when -verbose is parsed, so errors found before that argument are silent; e.g.
        /// "-gi -gu -verbose" returns -1 with no message because parsing stops at -gu.
        /// </summary>
        static bool verbose = false;

        [STAThread]
        static int Main(String[] args)
        {
            // Each pair (gi/gu, ri/ru) is mutually exclusive, but the pairs combine freely, so
            // "-ri -gi" registers and then installs into the cache; repeating the same flag is
            // accepted.
            bool doGlobalInstall = false, doGlobalUninstall = false;
            bool doRegistration = false, doUnregistration = false;
            String file = null;

            for (int i=0; i < args.Length; i++)
            {
                if (args[i].Equals(GI))
                {
                    if (doGlobalUninstall)
                    {
                        if (verbose)
                            Console.WriteLine("{0} and {1} cannot be specified together", GI, GU);
                        return ERR_BAD_ARGS;
                    }
                    doGlobalInstall = true;
                }
                else if (args[i].Equals(GU))
                {
                    if (doGlobalInstall)
                    {
                        if (verbose)
                            Console.WriteLine("{0} and {1} cannot be specified together", GI, GU);
                        return ERR_BAD_ARGS;
                    }
                    doGlobalUninstall = true;
                }
                else if (args[i].Equals(RI))
                {
                    if (doUnregistration)
                    {
                        if (verbose)
                            Console.WriteLine("{0} and {1} cannot be specified together", RI, RU);
                        return ERR_BAD_ARGS;
                    }
                    doRegistration = true;
                }
                else if (args[i].Equals(RU))
                {
                    if (doRegistration)
                    {
                        if (verbose)
                            Console.WriteLine("{0} and {1} cannot be specified together", RI, RU);
                        return ERR_BAD_ARGS;
                    }
                    doUnregistration = true;
                }
                else if (args[i].Equals(VERBOSE))
                {
                    verbose = true;
                }
                else
                {
                    // The first unrecognized argument becomes the file and a second one is
                    // rejected, so only one assembly is handled per run.
                    if (file == null)
                    {
                        file = args[i];
                    }
                    else
                    {
                        if (verbose)
                            Console.WriteLine("Unknown argument {0}", args[i]);
                        return ERR_BAD_ARGS;
                    }
                }
            }

            if (file == null)
            {
                if (verbose)
                    Console.WriteLine("No file was specified as input.");
                return ERR_BAD_ARGS;
            }

            // LoadFile rejects relative paths, so a relative path or a file that is not an
            // assembly ends here with -2; with no action flags the run is just a load check that
            // returns 0.
            Assembly fileAssembly = null;
            try
            {
                fileAssembly = Assembly.LoadFile(file);
            }
            catch(Exception e)
            {
                reportException("Assembly.LoadFile(filePath)", e);
                return ERR_BAD_FILE;
            }

            if (doRegistration || doUnregistration)
            {
                RegistrationServices regSvc = new RegistrationServices();
                if (doRegistration)
                {
                    bool success = false;
                    // With -gi the assembly is expected in the cache, so no codebase is written;
                    // otherwise SetCodeBase records the file location so COM can find it outside
                    // the cache.
                    if (doGlobalInstall)
                    {
                        try
                        {
                            success = regSvc.RegisterAssembly(fileAssembly, AssemblyRegistrationFlags.None);
                            report("regSvc.RegisterAssembly(AssemblyRegistrationFlags.None) returned:\n " + success);
                        }
                        catch (Exception e)
                        {
                            reportException("regSvc.RegisterAssembly(...AssemblyRegistrationFlags.None)", e);
                        }
                    }
                    else
                    {
                        try
                        {
                            success = regSvc.RegisterAssembly(fileAssembly, AssemblyRegistrationFlags.SetCodeBase);
                            report("regSvc.RegisterAssembly(AssemblyRegistrationFlags.SetCodeBase) returned:\n " + success);
                        }
                        catch (Exception e)
                        {
                            reportException("regSvc.RegisterAssembly(...AssemblyRegistrationFlags.SetCodeBase)", e);
                        }
                    }

                    // A thrown exception leaves success false, so both a false return and an
                    // exception give -3.
                    if (!success)
                    {
                        return ERR_REGASM_FAILED;
                    }

                    report("REGISTRATION OK");
                }
                else if (doUnregistration)
                {
                    try
                    {
                        if (!regSvc.UnregisterAssembly(fileAssembly))
                        {
                            // Printed even without -verbose, unlike the success messages.
                            Console.WriteLine("regSvc.UnregisterAssembly(): " + ERR_UNREGASM_FAILED + "\n");
                            return ERR_UNREGASM_FAILED;
                        }
                    }
                    catch (Exception e)
                    {
                        reportException("regSvc.UnregisterAssembly()", e); 
                        return ERR_UNREGASM_FAILED;
                    }
                    report("UN-REGISTRATION OK");
                }
            }

            // Reached only after any registration step succeeded, so a failed registration never
            // touches the cache; with "-ru -gu" the registry entries are removed before the cached
            // copy.
            if (doGlobalInstall || doGlobalUninstall)
            {
                Publish pub = new Publish();
                if (doGlobalInstall)
                {
                    try
                    {
                        // Takes the path rather than the loaded assembly; any exception it throws
                        // maps to -5.
                        pub.GacInstall(file);
                    }
                    catch(Exception e)
                    {
                        reportException("pub.GacInstall(filePath)", e);
                        return ERR_GAC_INSTALL_FAILED;
                    }
                }
                else if (doGlobalUninstall)
                {
                    try
                    {
                        pub.GacRemove(file);
                    }
                    catch(Exception e)
                    {
                        reportException("pub.GacRemove(filePath)", e);
                        return ERR_GAC_UNINSTALL_FAILED;
                    }
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Appends ":\n" to each message, so every verbose line is followed by a blank line.
        /// </summary>
        private static void report(String msg)
        {
            if (verbose)
                Console.WriteLine(msg + ":\n");
        }

        /// <summary>
        /// Prints the exception's full ToString, stack trace included, whether or not -verbose was
        /// given.
        /// </summary>
        private static void reportException(string msg, Exception e)
        {
            Console.WriteLine("Exception thrown in " + msg + ":\n" + e);
        }
    }
}
