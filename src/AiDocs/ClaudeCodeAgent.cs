/*
 * Builds the claude arguments for one prompt, runs them through RunAsync and reads the reply
 * object from ParseReply. A numeric total_cost_usd is added to TotalCostUsd before the exit code
 * and is_error are checked, so a failed prompt still counts toward the cost. On success the result
 * text is printed; otherwise it goes into the failure message.
 */
using System.Text.Json;

namespace AiDocs;

/// <summary>
/// Runs Claude Code (`claude -p`) with JSON output and sums the cost it reports.
/// </summary>
public sealed class ClaudeCodeAgent(string working_directory, string? cli_path, string? system_prompt, string? model_override)
	: CliCodingAgent(working_directory, cli_path, "claude")
{
	private readonly string? _system_prompt = system_prompt;
	private readonly string? _model_override = model_override;

	/// <inheritdoc />
	public override async Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token)
	{
		List<string> arguments = ["-p", prompt, "--output-format", "json", "--dangerously-skip-permissions"];
		// Each optional flag is added only when its value is non-null.
		if (_model_override is not null)
			arguments.AddRange(["--model", _model_override]);
		if (_system_prompt is not null)
			arguments.AddRange(["--append-system-prompt", _system_prompt]);

		if (await RunAsync(arguments, cancellation_token) is not { } run)
			return false;
		var (exit_code, output) = run;
		if (ParseReply(exit_code, output) is not { } reply)
			return false;

		if (reply.TryGetProperty("total_cost_usd", out var cost) && cost.ValueKind == JsonValueKind.Number)
			TotalCostUsd += cost.GetDouble();

		var result = reply.TryGetProperty("result", out var result_element) ? result_element.ToString() : "";
		var is_error = reply.TryGetProperty("is_error", out var is_error_element) && is_error_element.ValueKind == JsonValueKind.True;
		if (exit_code != 0 || is_error)
			return Fail($"exit code {exit_code}: {result}");

		Console.WriteLine(result);
		return true;
	}
}
