/*
 * Asynchronous operations on a store of code units addressed by type GUID, each taking the
 * cancellation token first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Radius.SiriusCAD.Cloud.Common
{
    public interface ICDURepository
    {
        /// <summary>
        /// When useExportFileName is true, the copies are named after the manifest's ExportFileName
        /// instead of the GUID, as the tests check.
        /// </summary>
        Task GetCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, string destDir, bool useExportFileName);
        Task<List<CDUInfo>> EnumCodeUnitsAsync(CancellationToken cancellationToken);
        Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken);
        Task PutCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, string srcDir);
        Task DeleteCodeUnitAsync(CancellationToken cancellationToken, Guid typeId);
    }
}
