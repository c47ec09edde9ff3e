// The stand-in's world and the plugin's Instance fields are static: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
