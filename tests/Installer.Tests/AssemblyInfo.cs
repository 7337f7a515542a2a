using Xunit;

// The installer's properties are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
