/*
 * Command-line tool that runs one call on a file-system code-unit repository, with the command as
 * the first argument and the repository directory as the second. Main sets up console logging and
 * runs RunAsync, which picks a case by command name and exact argument count. A false result
 * prints Usage and any exception prints its message; both give exit code 1. Every command except
 * check and init opens a new repository instance through Open.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Config;
using Radius.SiriusCAD.Cloud.Common;
using Radius.SiriusCAD.Cloud.FileSysRepositories;

namespace Example
{
    /// <summary>
    /// Runs one job of the repository per command; see Usage.
    /// </summary>
    static class Program
    {
        #region Static Methods

        static async Task<int> Main(string[] args)
        {
            // BasicConfigurator attaches a console appender to the entry assembly's log4net
            // repository before any command runs.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            try
            {
                if (await RunAsync(args))
                    return 0;
                Console.Error.WriteLine(Usage);
            }
            catch (Exception ex)
            {
                // Any failure lands here, including a FormatException from Guid.Parse on a bad
                // typeId; only the message is printed and the exit code is 1.
                Console.Error.WriteLine(ex.Message);
            }
            return 1;
        }

        /// <summary>
        /// Returns false where the command is unknown or its arguments are missing.
        /// </summary>
        static async Task<bool> RunAsync(string[] args)
        {
            var cancel = CancellationToken.None;
            // With fewer than two arguments both stay null, no case matches a null command, and
            // the method returns false.
            var command = args.Length > 1 ? args[0] : null;
            var dir = args.Length > 1 ? args[1] : null;
            switch (command)
            {
                // Each guard demands an exact argument count, so extra or missing arguments fall
                // through to false rather than being ignored.
                case "check" when args.Length == 2:
                    Console.WriteLine("CanBeRepository: {0}", FileSysCDURepository.CanBeRepository(dir));
                    Console.WriteLine("IsRepository: {0}", FileSysCDURepository.IsRepository(dir));
                    return true;
                // InitRepository takes the name first and the directory second, so args[2] comes
                // before args[1]; e.g. init repos Parts Shared passes ("Parts", "repos",
                // "Shared").
                case "init" when args.Length == 4:
                    FileSysCDURepository.InitRepository(args[2], dir, args[3]);
                    Console.WriteLine("Initialized '{0}'", dir);
                    return true;
                case "info" when args.Length == 2:
                    var info = await Open(dir).GetRepositoryInfoAsync(cancel);
                    Console.WriteLine("Id: {0}\nName: {1}\nDescription: {2}\nFlags: {3}\nLocation: {4}\nInterface: {5}",
                        info.Id, info.Name, info.Description, info.Flags, info.Location, info.Interface);
                    return true;
                case "put" when args.Length == 4:
                    await Open(dir).PutCodeUnitAsync(cancel, Guid.Parse(args[2]), args[3]);
                    Console.WriteLine("Stored {0}", args[2]);
                    return true;
                case "list" when args.Length == 2:
                    foreach (var cdu in await Open(dir).EnumCodeUnitsAsync(cancel))
                        Console.WriteLine("{0} {1}", cdu.TypeId, cdu.ExportFileName);
                    return true;
                // A fifth argument must be exactly export, and its presence alone sets
                // useExportFileName, so the copies are named after the manifest's export name
                // instead of the GUID.
                case "get" when args.Length == 4 || (args.Length == 5 && args[4] == "export"):
                    await Open(dir).GetCodeUnitAsync(cancel, Guid.Parse(args[2]), args[3], args.Length == 5);
                    Console.WriteLine("Copied {0} to '{1}'", args[2], args[3]);
                    return true;
                case "delete" when args.Length == 3:
                    await Open(dir).DeleteCodeUnitAsync(cancel, Guid.Parse(args[2]));
                    Console.WriteLine("Deleted {0}", args[2]);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The constructor rejects a missing or uninitialized directory; the tests expect
        /// ArgumentException and RepositoryException for these cases.
        /// </summary>
        static ICDURepository Open(string dir)
        {
            return new FileSysCDURepository(dir);
        }
        #endregion // Static Methods


        #region Implementation

        const string Usage = @"usage:
  check  <dir>                              CanBeRepository and IsRepository
  init   <dir> <name> <description>         InitRepository
  info   <dir>                              GetRepositoryInfoAsync
  put    <dir> <typeId> <srcDir>            PutCodeUnitAsync
  list   <dir>                              EnumCodeUnitsAsync
  get    <dir> <typeId> <destDir> [export]  GetCodeUnitAsync; ""export"" sets useExportFileName
  delete <dir> <typeId>                     DeleteCodeUnitAsync";
        #endregion // Implementation
    }
}
