// Tests run one at a time: the plug-in's patches and the stand-in game's state are global.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
