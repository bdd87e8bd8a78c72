using Xunit;

// The tests share Settings.Instance, Settings.xml and the device collection's connections.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
