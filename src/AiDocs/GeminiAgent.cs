using System.Text.Json;

namespace AiDocs;

/// <summary>
/// Runs the Gemini CLI (`gemini -p`) with JSON output. It reports no dollar cost, so TotalCostUsd stays 0.
/// </summary>
public sealed class GeminiAgent(string working_directory, string? cli_path)
	: CliCodingAgent(working_directory, cli_path, "gemini")
{
	/// <inheritdoc />
	public override async Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token)
	{
		if (await RunAsync(["-p", prompt, "--yolo", "--output-format", "json"], cancellation_token) is not { } run)
			return false;
		var (exit_code, output) = run;
		if (ParseReply(exit_code, output) is not { } reply)
			return false;

		if (reply.TryGetProperty("error", out var error))
			return Fail($"exit code {exit_code}: {(error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var message) ? message : error)}");
		if (exit_code != 0)
			return Fail($"exit code {exit_code}");

		Console.WriteLine(reply.TryGetProperty("response", out var response) ? response.ToString() : "");
		return true;
	}
}
