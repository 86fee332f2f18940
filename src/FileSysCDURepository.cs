/*
 * Manages a repository of code units kept as plain files in one directory, which is marked as a
 * repository by a RepositoryInfo.xml file. Each unit is a pair of files named after the lowercased
 * type GUID, one ending in .manifest and one in .cdu. The static methods test whether a folder is
 * or could become a repository and create the marker file. An instance checks the marker once in
 * its constructor and keeps only the directory path. Its async methods then run file work on the
 * thread pool, log failures and wrap unexpected errors in RepositoryException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using log4net;
using Radius.SiriusCAD.Cloud.Common;

namespace Radius.SiriusCAD.Cloud.FileSysRepositories
{
    public class FileSysCDURepository : ICDURepository
    {
        #region Static Methods

        /// <summary>
        /// Returns true only for an existing directory that holds no files and no subdirectories.
        /// This is the only kind of folder InitRepository will turn into a repository.
        /// </summary>
        public static bool CanBeRepository(string reposDir)
        {
            if (string.IsNullOrEmpty(reposDir) || !Directory.Exists(reposDir))
                return false;

            var files = Directory.GetFiles(reposDir, "*.*");
            var dirs = Directory.GetDirectories(reposDir);
            return files.Length == 0 && dirs.Length == 0;
        }
        /// <summary>
        /// A folder counts as a repository when RepositoryInfo.xml both loads as XML and parses
        /// through RepositoryInfo.Load. Any exception, such as a missing file or bad content, gives
        /// false instead of an error.
        /// </summary>
        public static bool IsRepository(string reposDir)
        {
            if (string.IsNullOrEmpty(reposDir) || !Directory.Exists(reposDir))
                return false;

            try
            {
                var reposInfoPath = Path.Combine(reposDir, FileSysCDURepository.reposFileName);
                RepositoryInfo.Load(XElement.Load(reposInfoPath));
                return true;
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Argument checks run before the try block, so argument exceptions reach the caller
        /// unlogged and unwrapped.
        /// </summary>
        public static void InitRepository(string name, string reposDir, string desc)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            else if (string.IsNullOrEmpty(reposDir))
                throw new ArgumentException("reposDir");
            else if (!Directory.Exists(reposDir))
                throw new ArgumentException("reposDir");
            else if (desc == null)
                throw new ArgumentNullException("desc");
            try
            {
                // An existing repository is left as it is, so calling this twice does not replace
                // its identity or description. A folder that is neither a repository nor empty is
                // refused.
                if (FileSysCDURepository.IsRepository(reposDir))
                    return;
                else if (!FileSysCDURepository.CanBeRepository(reposDir))
                    throw new RepositoryException(MsgStrings.CanBeRepositoryMsg);

                var path = Path.Combine(reposDir, FileSysCDURepository.reposFileName);
                // Each new repository gets a fresh random GUID, no behavior flags, a private
                // location and the restricted interface. Only the name and description come from
                // the caller.
                var reposInfo = new RepositoryInfo(Guid.NewGuid(), BehaviorFlags.None, RepositoryLocation.Private, ReposInterface.Restricted, name, desc);
                var xreposInfo = new XElement("RepositoryInfo");
                reposInfo.Save(xreposInfo);
                xreposInfo.Save(path);
            }
            catch(RepositoryException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw new RepositoryException(ex.Message, ex);
            }
        }
        #endregion // Static Methods


        #region Instance Methods

        /// <summary>
        /// The marker file is parsed here only to check it, and the result is thrown away. Later
        /// calls read the directory again, using only the stored path.
        /// </summary>
        public FileSysCDURepository(string reposDir)
        {
            if(string.IsNullOrEmpty(reposDir))
            {
                throw new ArgumentException("reposDir");
            }
            else if (!Directory.Exists(reposDir))
            {
                throw new ArgumentException(string.Format(MsgStrings.DirectoryNotFound, reposDir));
            }

            try
            {
                var reposInfoPath = Path.Combine(reposDir, reposFileName);
                RepositoryInfo.Load(XElement.Load(reposInfoPath));
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message, ex);
                // The load error is logged but not attached to the thrown exception. Callers see
                // only the not-initialized message.
                throw new RepositoryException(MsgStrings.RepositoryNotInitialized);
            }

            _reposDir = reposDir;
        }

        /// <summary>
        /// Copies one unit from the repository into destDir and first removes any earlier copy
        /// there. With useExportFileName the copies take the ExportFileName from the manifest. For
        /// example, an ExportFileName of Valve gives Valve.manifest and Valve.cdu instead of the
        /// GUID names.
        /// </summary>
        public async Task GetCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, string destDir, bool useExportFileName)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (string.IsNullOrEmpty(destDir) || !Directory.Exists(destDir))
                        throw new ArgumentException(string.Format(MsgStrings.DirectoryNotFound, destDir == null ? string.Empty : destDir));

                    // The source names use the lowercased GUID, the same naming PutCodeUnitAsync
                    // writes.
                    var manPath = Path.Combine(_reposDir, typeId.ToString().ToLower() + ".manifest");
                    var cduPath = Path.Combine(_reposDir, typeId.ToString().ToLower() + ".cdu");
                    if (!File.Exists(manPath) || !File.Exists(cduPath))
                        throw new NotFoundException(MsgStrings.NotFoundMsg);

                    // Cancellation is checked only at this point and before the copy. Task.Run
                    // gets no token, so cancellation shows up as the OperationCanceledException
                    // thrown here.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Delete old version of code unit, if there is one
                    var files = Directory.GetFiles(destDir, "*.manifest");
                    string oldCdu = null;
                    // An earlier copy is found by the TypeId inside each manifest, not by its file
                    // name, so a copy saved under an export name is still found. Manifests that
                    // fail to parse are skipped, and the search stops at the first match.
                    for (int i = 0; oldCdu == null && i < files.Length; i++)
                    {
                        try
                        {
                            if (CDUInfo.FromFile(files[i]).TypeId == typeId)
                                oldCdu = files[i];
                        }
                        catch
                        {
                        }
                    }
                    if (oldCdu != null)
                    {
                        File.Delete(oldCdu);
                        // The .cdu file removed is the one next to the matched manifest with the
                        // same base name.
                        var cduFilepath = Path.ChangeExtension(oldCdu, ".cdu");
                        if (File.Exists(cduFilepath))
                            File.Delete(cduFilepath);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Copy new code unit
                    var fileBaseName = typeId.ToString().ToLower();
                    if (useExportFileName)
                        fileBaseName = CDUInfo.FromFile(manPath).ExportFileName;
                    // File.Copy is called without overwrite, so a target that already exists under
                    // a name that was not removed above raises IOException, which is wrapped in
                    // RepositoryException.
                    File.Copy(manPath, Path.Combine(destDir, fileBaseName + ".manifest"));
                    File.Copy(cduPath, Path.Combine(destDir, fileBaseName + ".cdu"));
                }).ConfigureAwait(false);
            }
            catch(ArgumentException ex)
            {
                Log.Error(ex.Message, ex);
                throw ex;
            }
            catch (NotFoundException ex)
            {
                // Not-found errors are rethrown without logging, unlike the other cases.
                throw ex;
            }
            catch(OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw ex;
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Returns one CDUInfo for each .manifest file in the repository directory. The list is
        /// empty when there are none.
        /// </summary>
        public async Task<List<CDUInfo>> EnumCodeUnitsAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(() =>
                {
                    var cdus = new List<CDUInfo>();

                    var dirInfo = new DirectoryInfo(_reposDir);
                    var files = dirInfo.GetFiles("*.manifest");

                    foreach (var fileInfo in files)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Unlike the scans in GetCodeUnitAsync and PutCodeUnitAsync, a manifest
                        // that fails to parse here is not skipped. It stops the whole listing and
                        // reaches the caller as a RepositoryException.
                        var cdu = CDUInfo.FromFile(fileInfo.FullName);
                        cdus.Add(cdu);
                    }

                    return cdus;
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw ex;
            }
            catch (RepositoryException ex)
            {
                Log.Error(ex.Message, ex);
                throw ex;
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
        }
        /// <summary>
        /// The marker file is read again on every call, so the result shows any change since
        /// construction. The cancellation token is not checked inside.
        /// </summary>
        public async Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return RepositoryInfo.Load(XElement.Load(Path.Combine(_reposDir, reposFileName)));
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw ex;
            }
            catch (RepositoryException ex)
            {
                Log.Error(ex.Message, ex);
                throw ex;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Imports a unit from srcDir into the repository under the canonical lowercased GUID
        /// names, replacing any stored version.
        /// </summary>
        public async Task PutCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, string srcDir)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (string.IsNullOrEmpty(srcDir) || !Directory.Exists(srcDir))
                        throw new ArgumentException(string.Format(MsgStrings.DirectoryNotFound, srcDir == null ? string.Empty : srcDir));

                    // Find manifest matching typeid
                    var files = Directory.GetFiles(srcDir, "*.manifest", SearchOption.TopDirectoryOnly);
                    string manPath = null;
                    // The source manifest is chosen by the TypeId it contains, so its file name
                    // may be anything. Manifests that cannot be parsed are ignored.
                    for (int i = 0; manPath == null && i < files.Length; i++)
                    {
                        try
                        {
                            if (CDUInfo.FromFile(files[i]).TypeId == typeId)
                                manPath = files[i];
                        }
                        catch
                        {
                        }
                    }
                    if (manPath == null)
                        throw new NotFoundException(MsgStrings.NotFoundMsg);

                    // The payload must sit beside the manifest with the same base name, for
                    // example Valve.manifest with Valve.cdu.
                    var cduPath = Path.ChangeExtension(manPath, ".cdu");
                    if (!File.Exists(cduPath))
                        throw new NotFoundException(MsgStrings.NotFoundMsg);

                    cancellationToken.ThrowIfCancellationRequested();

                    // Delete old files
                    var existingFiles = Directory.GetFiles(_reposDir, typeId.ToString().ToLower() + ".*", SearchOption.TopDirectoryOnly);
                    // This deletes every repository file whose name is the GUID followed by a dot
                    // and any extension, not just the two files of the pair.
                    foreach (var existingFile in existingFiles)
                    {
                        File.Delete(existingFile);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Copy manifest and file
                    File.Copy(manPath, Path.Combine(_reposDir, typeId.ToString().ToLower() + ".manifest"));
                    // The copies cannot clash because all files matching the GUID were deleted
                    // above.
                    File.Copy(cduPath, Path.Combine(_reposDir, typeId.ToString().ToLower() + ".cdu"));
                }).ConfigureAwait(false);
            }
            catch (ArgumentException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch(NotFoundException ex)
            {
                Log.Error(ex.Message, ex);
                throw ex;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Removes the unit only when both of its files exist. If either is missing, nothing is
        /// deleted and NotFoundException is thrown.
        /// </summary>
        public async Task DeleteCodeUnitAsync(CancellationToken cancellationToken, Guid typeId)
        {
            try
            {
                await Task.Run(() =>
                {
                    // Guid.ToString() with no format already gives lowercase text, so these names
                    // match the ones PutCodeUnitAsync writes.
                    var manPath = Path.Combine(_reposDir, typeId.ToString() + ".manifest");
                    var cduPath = Path.Combine(_reposDir, typeId.ToString() + ".cdu");
                    if (File.Exists(manPath) && File.Exists(cduPath))
                    {
                        // Cancellation is honored only after both files are confirmed and before
                        // either is deleted.
                        cancellationToken.ThrowIfCancellationRequested();
                        File.Delete(manPath);
                        File.Delete(cduPath);
                    }
                    else
                    {
                        throw new NotFoundException(MsgStrings.NotFoundMsg);
                    }
                }).ConfigureAwait(false);
            }
            catch (NotFoundException ex)
            {
                Log.Error(ex.Message, ex);
                throw ex;
            }
            catch(OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw ex;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
        }
        #endregion // Instance Methods


        #region Implementation

        /// <summary>
        /// Name of the description file that marks a folder as a repository.
        /// </summary>
        static string reposFileName { get { return "RepositoryInfo.xml"; } }
        /// <summary>
        /// Set only by the constructor, after the directory and marker file have been checked.
        /// Every instance method builds its paths from it.
        /// </summary>
        string _reposDir;

        /// <summary>
        /// One logger, named after this class, shared by all static and instance methods.
        /// </summary>
        static readonly ILog Log = LogManager.GetLogger("Radius.SiriusCAD.Cloud.FileSysRepositories.FileSysCDURepository");
        #endregion // Implementation
    }
}
