using Xunit;

// SWITCHKEEP_DATA and the licence state are process-wide, so test classes must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
