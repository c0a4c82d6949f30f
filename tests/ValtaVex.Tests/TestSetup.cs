using Xunit;

// The tests share fixed ports (MQTT, HTTP, FTP, UDP) and one database, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
