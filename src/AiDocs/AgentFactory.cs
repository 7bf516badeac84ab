namespace AiDocs;

/// <summary>
/// Factory for creating ICodingAgent instances based on configuration.
/// </summary>
public static class AgentFactory
{
	/// <summary>
	/// Creates a coding agent instance based on the agent type and CLI path.
	/// Auto-detects agent type if not specified. Prefers claude > copilot > gemini.
	/// </summary>
	public static ICodingAgent Create(string working_directory, string? agent_type, string? cli_path, string? model_override = null)
	{
		// An explicit --agent skips detection entirely, even when --cli-path points elsewhere. The
		// value is matched case-sensitively below.
		var resolved_type = agent_type ?? AutoDetect();

		return resolved_type switch
		{
			"claude" => new ClaudeCodeAgent(working_directory, cli_path, null, model_override),
			"copilot" => new CopilotAgent(working_directory, cli_path),
			"gemini" => new GeminiAgent(working_directory, cli_path),
			_ => throw new InvalidOperationException($"Unknown agent type: '{resolved_type}'. Valid types: claude, copilot, gemini"),
		};
	}

	/// <summary>
	/// Auto-detects which agent CLI is available in well-known locations.
	/// Prefers claude > copilot > gemini.
	/// </summary>
	private static string AutoDetect()
	{
		// The checks run in this order, so when several CLIs are installed, claude always wins.
		if (CanResolve("claude"))
			return "claude";

		if (CanResolve("copilot"))
			return "copilot";

		if (CanResolve("gemini"))
			return "gemini";

		throw new InvalidOperationException(
			"No coding agent CLI found. Install one of: claude (Claude Code), copilot (GitHub Copilot), gemini (Gemini CLI). " +
			"Or specify --agent and --cli-path explicitly.");
	}

	/// <summary>
	/// Resolves the sonnet model to use for automated formatting tasks.
	/// Prefers ANTHROPIC_DEFAULT_SONNET_MODEL if defined,
	/// otherwise derives from ANTHROPIC_DEFAULT_OPUS_MODEL by replacing 'opus' with 'sonnet',
	/// otherwise returns null (use agent default).
	/// </summary>
	public static string? ResolveSonnetModel()
	{
		var sonnet_model = Environment.GetEnvironmentVariable("ANTHROPIC_DEFAULT_SONNET_MODEL");
		// A whitespace-only variable counts as unset and falls through to the opus variable.
		if (!string.IsNullOrWhiteSpace(sonnet_model))
			return sonnet_model;

		var opus_model = Environment.GetEnvironmentVariable("ANTHROPIC_DEFAULT_OPUS_MODEL");
		if (!string.IsNullOrWhiteSpace(opus_model))
			return opus_model.Replace("opus", "sonnet", StringComparison.OrdinalIgnoreCase);

		return null;
	}

	private static bool CanResolve(string name)
	{
		// Check common homebrew and user-local paths directly
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		// Only these fixed paths are checked; PATH is not searched. A CLI installed elsewhere
		// needs an explicit --agent, and the exact file name must exist, with no extension.
		var candidates = new[]
		{
			Path.Combine(home, ".local", "bin", name),
			"/usr/local/bin/" + name,
			"/opt/homebrew/bin/" + name,
		};

		foreach (var candidate in candidates)
		{
			if (File.Exists(candidate))
				return true;
		}

		return false;
	}
}
