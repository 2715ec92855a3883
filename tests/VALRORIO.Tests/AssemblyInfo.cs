// ConfigsManager is one instance for the process, so tests that fill it must not run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
