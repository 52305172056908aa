// The tests share the config folder (<CommonApplicationData>\accesskey), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
