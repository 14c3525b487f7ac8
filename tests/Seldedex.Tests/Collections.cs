using Xunit;

// Tests that change the process's environment (HOME, the AutoCAD stand-in's documents, the
// plug-in's session) run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
