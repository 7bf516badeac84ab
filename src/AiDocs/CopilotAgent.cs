namespace AiDocs;

/// <summary>
/// Runs the GitHub Copilot CLI (`copilot -p`). It reports no dollar cost, so TotalCostUsd stays 0.
/// </summary>
public sealed class CopilotAgent(string working_directory, string? cli_path)
	: CliCodingAgent(working_directory, cli_path, "copilot")
{
	/// <inheritdoc />
	public override async Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token)
	{
		if (await RunAsync(["-p", prompt, "--allow-all-tools", "-s"], cancellation_token) is not { } run)
			return false;
		var (exit_code, output) = run;
		Console.WriteLine(output.Trim());
		return exit_code == 0 || Fail($"exit code {exit_code}");
	}
}
