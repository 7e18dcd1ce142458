using Xunit;

// The item catalogue (ItemDatabase) is process-wide and the started servers share one install folder,
// so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
