using Xunit;

// The library keeps its settings, databases and logs beside itself and the server stand-in's
// folder comes from the environment: tests share them, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
