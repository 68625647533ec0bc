// Mono's WinForms keeps one message loop state per process: test classes that show windows must not run on
// several UI threads at once, so the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
