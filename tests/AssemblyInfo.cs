using Xunit;

// The stand-ins keep process-wide stores (the Outlook store, the phone's folder, registry values):
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
