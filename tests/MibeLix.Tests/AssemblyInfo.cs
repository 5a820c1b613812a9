using Xunit;

// The jobs share one database and the library's static caches.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
