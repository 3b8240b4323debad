using Xunit;

// Tests set this process's environment (the site setting, the settings folder): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
