// The parts keep static state (the engine's objects, the game's singletons, the sound engine), so
// tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
