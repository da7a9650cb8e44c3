// The plugin keeps process-wide state (Plugin.Instance, the user events, the history): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
