using Xunit;

// Add-in, Revit stand-in and account session hold static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
