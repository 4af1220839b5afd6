// Tests share static state (Paths.DataDirOverride, the core's files), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
