/*
 * xUnit tests that drive FileSysCDURepository through real folders under a temporary root. xUnit
 * builds a new instance for each test, so the constructor gives each test its own root and Dispose
 * deletes it recursively. Dir, Repository, RepositoryHoldingGear and WriteUnit build the fixtures.
 * Repository also records the repos folder in _reposDir, which must be set before a test reads
 * stored files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Radius.SiriusCAD.Cloud.Common;
using Radius.SiriusCAD.Cloud.FileSysRepositories;
using Xunit;

namespace Radius.SiriusCAD.Cloud.FileSysRepositories.Tests
{
    public class FileSysCDURepositoryTests : IDisposable
    {
        #region Tests

        [Fact]
        public async Task InitRepository_TurnsEmptyFolderIntoRepository()
        {
            var dir = Dir("repos");
            FileSysCDURepository.InitRepository("Parts", dir, "Shared parts");

            Assert.True(FileSysCDURepository.IsRepository(dir));
            Assert.False(FileSysCDURepository.CanBeRepository(dir));
            var info = await Open(dir).GetRepositoryInfoAsync(CancellationToken.None);
            Assert.Equal(("Parts", "Shared parts"), (info.Name, info.Description));
            Assert.Equal((BehaviorFlags.None, RepositoryLocation.Private, ReposInterface.Restricted), (info.Flags, info.Location, info.Interface));

            // Initializing an existing repository again must neither throw nor replace its info;
            // the Id read before must survive.
            FileSysCDURepository.InitRepository("Other", dir, "Other");
            Assert.Equal(info.Id, (await Open(dir).GetRepositoryInfoAsync(CancellationToken.None)).Id);
        }

        [Fact]
        public void InitRepository_OnFolderHoldingFile_Throws()
        {
            var dir = Dir("repos");
            // A single file is enough to make the folder unusable for InitRepository.
            File.WriteAllText(Path.Combine(dir, "note.txt"), "x");

            var ex = Assert.Throws<RepositoryException>(() => FileSysCDURepository.InitRepository("Parts", dir, "Shared parts"));
            Assert.Equal("CanBeRepository: Specified directory already initialized as a fie system repository.", ex.Message);
        }

        [Fact]
        public void Open_FailsOnFolderThatIsNoRepository()
        {
            // An existing but uninitialized folder fails with RepositoryException, while a path
            // that does not exist fails with ArgumentException carrying that path.
            var ex = Assert.Throws<RepositoryException>(() => Open(Dir("plain")));
            Assert.Equal("Repository in directory is not initialized.", ex.Message);

            var missing = Path.Combine(_root, "missing");
            var argEx = Assert.Throws<ArgumentException>(() => Open(missing));
            Assert.Equal("Directory not found: '" + missing + "'", argEx.Message);
        }

        [Fact]
        public async Task PutCodeUnit_StoresUnitsThatListReturns()
        {
            var repos = Repository();
            var src = Dir("src");
            // The source files are named Gear and Nut, not by GUID, so Put has to match the
            // requested GUID against manifest contents. The unparsable Broken.manifest beside them
            // must not stop it.
            WriteUnit(src, "Gear", Gear, "Gear", "gear v1");
            WriteUnit(src, "Nut", Nut, "Nut", "nut");
            File.WriteAllText(Path.Combine(src, "Broken.manifest"), "no xml");

            await repos.PutCodeUnitAsync(CancellationToken.None, Gear, src);
            await repos.PutCodeUnitAsync(CancellationToken.None, Nut, src);
            var listed = await repos.EnumCodeUnitsAsync(CancellationToken.None);
            // Both sides are sorted because the listing order is not asserted.
            Assert.Equal(new[] { Gear, Nut }.OrderBy(g => g), listed.Select(c => c.TypeId).OrderBy(g => g));

            // Putting the same GUID again overwrites the stored package, which the repository
            // keeps as <guid>.cdu in its own folder.
            File.WriteAllText(Path.Combine(src, "Gear.cdu"), "gear v2");
            await repos.PutCodeUnitAsync(CancellationToken.None, Gear, src);
            Assert.Equal("gear v2", File.ReadAllText(Path.Combine(_reposDir, Gear + ".cdu")));
        }

        [Fact]
        public async Task PutCodeUnit_FailsWithoutManifestOrPackage()
        {
            var repos = Repository();
            var src = Dir("src");
            WriteUnit(src, "Gear", Gear, "Gear", "gear");
            // Gear keeps its manifest but loses its package, and Nut has neither; both cases must
            // raise NotFoundException.
            File.Delete(Path.Combine(src, "Gear.cdu"));

            var ex = await Assert.ThrowsAsync<NotFoundException>(() => repos.PutCodeUnitAsync(CancellationToken.None, Nut, src));
            Assert.Equal("Requested code unit was not found.", ex.Message);
            await Assert.ThrowsAsync<NotFoundException>(() => repos.PutCodeUnitAsync(CancellationToken.None, Gear, src));
        }

        [Fact]
        public async Task GetCodeUnit_CopiesUnderGuidOrExportNames()
        {
            var repos = await RepositoryHoldingGear();
            var dest = Dir("dest");

            // With false, the copies are named <guid>.cdu and <guid>.manifest.
            await repos.GetCodeUnitAsync(CancellationToken.None, Gear, dest, false);
            Assert.Equal("gear", File.ReadAllText(Path.Combine(dest, Gear + ".cdu")));
            Assert.True(File.Exists(Path.Combine(dest, Gear + ".manifest")));

            // With true, they take the manifest's ExportFileName, here Gear.
            await repos.GetCodeUnitAsync(CancellationToken.None, Gear, dest, true);
            Assert.Equal(new[] { "Gear.cdu", "Gear.manifest" }, Directory.GetFiles(dest).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public async Task GetCodeUnit_FailsOnUnknownUnitOrMissingDestination()
        {
            var repos = await RepositoryHoldingGear();

            // An unknown unit raises NotFoundException, while a destination that does not exist
            // raises ArgumentException.
            await Assert.ThrowsAsync<NotFoundException>(() => repos.GetCodeUnitAsync(CancellationToken.None, Nut, Dir("dest"), false));
            await Assert.ThrowsAsync<ArgumentException>(() => repos.GetCodeUnitAsync(CancellationToken.None, Gear, Path.Combine(_root, "missing"), false));
        }

        [Fact]
        public async Task DeleteCodeUnit_RemovesBothFilesOnce()
        {
            var repos = await RepositoryHoldingGear();

            await repos.DeleteCodeUnitAsync(CancellationToken.None, Gear);
            // After the only unit is deleted, just the repository's info file is left, so both
            // unit files are gone.
            Assert.Equal(new[] { "RepositoryInfo.xml" }, Directory.GetFiles(_reposDir).Select(Path.GetFileName));
            // A second delete of the same GUID finds nothing and raises NotFoundException.
            await Assert.ThrowsAsync<NotFoundException>(() => repos.DeleteCodeUnitAsync(CancellationToken.None, Gear));
        }

        [Fact]
        public async Task EnumCodeUnits_FailsOnMalformedManifestOrCancelledToken()
        {
            var repos = await RepositoryHoldingGear();

            await Assert.ThrowsAsync<OperationCanceledException>(() => repos.EnumCodeUnitsAsync(new CancellationToken(true)));
            // This bad manifest sits inside the repository, and the parse failure must reach the
            // caller as a RepositoryException.
            File.WriteAllText(Path.Combine(_reposDir, "broken.manifest"), "<CDUInfo><TypeId>no guid</TypeId></CDUInfo>");
            await Assert.ThrowsAsync<RepositoryException>(() => repos.EnumCodeUnitsAsync(CancellationToken.None));
        }
        #endregion // Tests


        #region Implementation

        public FileSysCDURepositoryTests()
        {
            // A fresh GUID in the folder name keeps the roots of different test instances apart.
            _root = Path.Combine(Path.GetTempPath(), "cdu-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// CreateDirectory also succeeds on an existing folder, so asking for the same name twice
        /// returns the same path.
        /// </summary>
        string Dir(string name)
        {
            return Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        }

        static ICDURepository Open(string dir)
        {
            return new FileSysCDURepository(dir);
        }

        /// <summary>
        /// Must run before _reposDir is read; it always uses the folder named repos.
        /// </summary>
        ICDURepository Repository()
        {
            _reposDir = Dir("repos");
            FileSysCDURepository.InitRepository("Parts", _reposDir, "Shared parts");
            return Open(_reposDir);
        }

        async Task<ICDURepository> RepositoryHoldingGear()
        {
            var repos = Repository();
            var src = Dir("src");
            WriteUnit(src, "Gear", Gear, "Gear", "gear");
            await repos.PutCodeUnitAsync(CancellationToken.None, Gear, src);
            return repos;
        }

        /// <summary>
        /// The manifest carries the TypeId and ExportFileName children that CDUInfo.FromFile reads;
        /// baseName only names the two files.
        /// </summary>
        static void WriteUnit(string dir, string baseName, Guid typeId, string exportFileName, string package)
        {
            File.WriteAllText(Path.Combine(dir, baseName + ".manifest"),
                "<CDUInfo><TypeId>" + typeId + "</TypeId><ExportFileName>" + exportFileName + "</ExportFileName></CDUInfo>");
            File.WriteAllText(Path.Combine(dir, baseName + ".cdu"), package);
        }

        static readonly Guid Gear = new Guid("7c9e6679-7425-40de-944b-e07fc1f90ae7");
        static readonly Guid Nut = new Guid("0f8fad5b-d9cb-469f-a6ce-4b1a2a3c5d6e");
        readonly string _root;
        string _reposDir;
        #endregion // Implementation
    }
}
