using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace AiDocs;

/// <summary>
/// Runs a coding agent CLI as a child process in the working directory, one process per prompt.
/// </summary>
public abstract class CliCodingAgent(string working_directory, string? cli_path, string cli_name) : ICodingAgent
{
	private readonly string _working_directory = working_directory;
	private readonly string _executable = cli_path ?? cli_name;
	private Process? _process;

	/// <inheritdoc />
	public double TotalCostUsd { get; protected set; }

	/// <inheritdoc />
	public abstract Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token);

	/// <summary>
	/// Runs the CLI with the given arguments, passed without a shell, and returns its exit code and
	/// standard output; null, said on stderr, when it cannot start. Cancelling kills the process.
	/// </summary>
	protected async Task<(int ExitCode, string Output)?> RunAsync(IEnumerable<string> arguments, CancellationToken cancellation_token)
	{
		var start_info = new ProcessStartInfo(_executable)
		{
			WorkingDirectory = _working_directory,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			UseShellExecute = false,
		};
		foreach (var argument in arguments)
			start_info.ArgumentList.Add(argument);

		Process process;
		try
		{
			process = _process = Process.Start(start_info)!;
		}
		catch (Win32Exception ex)
		{
			Fail($"cannot start {_executable}: {ex.Message}");
			return null;
		}

		// The prompt travels as an argument, so the CLI gets an empty standard input.
		process.StandardInput.Close();
		var output_task = process.StandardOutput.ReadToEndAsync(cancellation_token);
		try
		{
			await process.WaitForExitAsync(cancellation_token);
		}
		catch (OperationCanceledException)
		{
			Kill();
			throw;
		}

		return (process.ExitCode, await output_task);
	}

	/// <summary>
	/// Parses the CLI's JSON reply; null, said on stderr, when it is not a JSON object.
	/// </summary>
	protected static JsonElement? ParseReply(int exit_code, string output)
	{
		try
		{
			var reply = JsonDocument.Parse(output).RootElement;
			if (reply.ValueKind == JsonValueKind.Object)
				return reply;
		}
		catch (JsonException)
		{
		}

		Fail($"exit code {exit_code}, no JSON reply: {output.Trim()}");
		return null;
	}

	/// <summary>
	/// Says on stderr why the prompt failed.
	/// </summary>
	/// <returns> Always false. </returns>
	protected static bool Fail(string reason)
	{
		Console.ForegroundColor = ConsoleColor.Red;
		Console.Error.WriteLine($"  Agent failed: {reason}");
		Console.ResetColor();
		return false;
	}

	private void Kill()
	{
		if (_process is { HasExited: false })
			_process.Kill(entireProcessTree: true);
	}

	/// <summary>
	/// Kills a CLI that still runs.
	/// </summary>
	public void Dispose()
	{
		if (_process is null) return;

		Kill();
		_process.Dispose();
		_process = null;
	}
}
