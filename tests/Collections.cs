using Xunit;

namespace Tests;

/// <summary>Tests that set process-wide environment variables run one at a time.</summary>
[CollectionDefinition("environment", DisableParallelization = true)]
public class EnvironmentCollection
{
}
