/*
 * Checks that AgentFactory.Create refuses an unknown agent type and names it in quotes. Also
 * checks that ResolveSonnetModel takes a non-blank sonnet variable first, else derives a sonnet
 * name from the opus one, matching Opus case-insensitively, else returns null.
 */
namespace AiDocs.Tests;

/// <summary>
/// The factory's choice of agent and of the model for formatting tasks.
/// </summary>
public sealed class AgentFactoryTests
{
	[Fact]
	public void AnUnknownAgentTypeIsRefused()
	{
		var error = Assert.Throws<InvalidOperationException>(() => AgentFactory.Create(".", "cursor", null));
		Assert.Contains("'cursor'", error.Message);
	}

	[Theory]
	[InlineData("claude-sonnet-9", "claude-opus-9", "claude-sonnet-9")]
	[InlineData(" ", "claude-Opus-9", "claude-sonnet-9")]
	[InlineData(null, null, null)]
	public void ResolveSonnetModelPrefersSonnetThenDerivesFromOpus(string? sonnet_model, string? opus_model, string? expected)
	{
		Environment.SetEnvironmentVariable("ANTHROPIC_DEFAULT_SONNET_MODEL", sonnet_model);
		Environment.SetEnvironmentVariable("ANTHROPIC_DEFAULT_OPUS_MODEL", opus_model);
		try
		{
			Assert.Equal(expected, AgentFactory.ResolveSonnetModel());
		}
		finally
		{
			// Cleared in finally so a failed assertion cannot leave them set for later tests.
			Environment.SetEnvironmentVariable("ANTHROPIC_DEFAULT_SONNET_MODEL", null);
			Environment.SetEnvironmentVariable("ANTHROPIC_DEFAULT_OPUS_MODEL", null);
		}
	}
}
