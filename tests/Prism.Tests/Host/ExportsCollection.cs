namespace Prism.Tests.Host;

/// <summary>Tests that go through Exports, whose state is static: they run one at a time.</summary>
[CollectionDefinition("Exports", DisableParallelization = true)]
public sealed class ExportsCollection;
