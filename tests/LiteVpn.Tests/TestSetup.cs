// Tests share static state (Paths.DataDirOverride, the core's files), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LiteVpn.Tests
{
    /// <summary>Each test gets its own data folder through Paths.DataDirOverride.</summary>
    public abstract class TempDataDirTest : IDisposable
    {
        protected readonly string _dir = Directory.CreateTempSubdirectory("luch-test-").FullName;

        protected TempDataDirTest() => Core.Paths.DataDirOverride = _dir;

        public virtual void Dispose()
        {
            Core.Paths.DataDirOverride = null;
            Directory.Delete(_dir, recursive: true);
        }
    }
}
