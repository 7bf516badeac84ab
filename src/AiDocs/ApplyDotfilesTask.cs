/*
 * Brings six project dotfiles in line with embedded templates, with one coding agent run per file.
 * ExecuteAsync goes through GetDotfiles in order, loads each template through
 * ApplyAgentsTask.LoadEmbeddedTemplate and builds a merge or create prompt depending on whether
 * the file exists. It adds each agent's cost to a running total. Unlike the agent-instructions
 * task there is no follow-up solution step, and agents are created with a model override from
 * AgentFactory.ResolveSonnetModel.
 */
namespace AiDocs;

/// <summary>
/// Task that applies project dotfiles (.gitignore, .gitattributes, .editorconfig, .aiignore, .dockerignore, .stignore).
/// </summary>
public sealed class ApplyDotfilesTask(string working_directory, string? agent_type = null, string? cli_path = null)
{
	private readonly string _working_directory = working_directory;
	private readonly string? _agent_type = agent_type;
	private readonly string? _cli_path = cli_path;
	/// <summary>
	/// Summed from each agent's TotalCostUsd after PromptAsync returns; a run that throws adds
	/// nothing.
	/// </summary>
	private double _grand_total_cost_usd;

	/// <summary>
	/// Executes the apply-dotfiles task.
	/// </summary>
	/// <param name="cancellation_token"> Token to cancel the operation. </param>
	/// <returns> True if all files were generated successfully; otherwise, false. </returns>
	public async Task<bool> ExecuteAsync(CancellationToken cancellation_token = default)
	{
		Console.ForegroundColor = ConsoleColor.Magenta;
		Console.WriteLine($"Applying dotfiles to {_working_directory}");
		Console.ResetColor();
		Console.WriteLine();

		var dotfiles = GetDotfiles();

		foreach (var dotfile in dotfiles)
		{
			// Checked before each file; cancelling returns false without printing a message, and
			// the caller then sets exit code 1.
			if (cancellation_token.IsCancellationRequested) return false;

			var ok = await ApplyDotfileAsync(dotfile, cancellation_token);
			if (!ok)
			{
				Console.ForegroundColor = ConsoleColor.Red;
				await Console.Error.WriteLineAsync($"Failed to apply dotfile: {dotfile.TargetFileName}");
				Console.ResetColor();
				// The first failed file ends the run; later dotfiles in the list are not
				// attempted.
				return false;
			}
		}

		Console.WriteLine();
		Console.ForegroundColor = ConsoleColor.Green;
		Console.WriteLine("Dotfiles applied successfully.");
		Console.ResetColor();
		Console.ForegroundColor = ConsoleColor.Magenta;
		Console.WriteLine($"Grand total cost: ${_grand_total_cost_usd:F4}");
		Console.ResetColor();

		return true;
	}

	private async Task<bool> ApplyDotfileAsync(DotfileSpec dotfile, CancellationToken cancellation_token)
	{
		Console.ForegroundColor = ConsoleColor.Yellow;
		Console.WriteLine($"  {dotfile.TargetFileName}");
		Console.ResetColor();

		// Null when no embedded resource has this exact name; the file then fails before any agent
		// is started.
		var template_content = ApplyAgentsTask.LoadEmbeddedTemplate(dotfile.ResourceName);
		if (template_content is null)
		{
			Console.ForegroundColor = ConsoleColor.Red;
			await Console.Error.WriteLineAsync($"  Embedded template not found: {dotfile.ResourceName}");
			Console.ResetColor();
			return false;
		}

		// Dotfiles sit directly in the working directory, so unlike the agent-instructions task no
		// directory has to be created first.
		var target_path = Path.Combine(_working_directory, dotfile.TargetFileName);
		var file_exists = File.Exists(target_path);
		var prompt = BuildDotfilePrompt(dotfile.TargetFileName, template_content, target_path, file_exists);

		// ResolveSonnetModel returns ANTHROPIC_DEFAULT_SONNET_MODEL if set; otherwise it returns
		// ANTHROPIC_DEFAULT_OPUS_MODEL with "opus" replaced by "sonnet" case-insensitively, e.g.
		// "claude-opus-x" becomes "claude-sonnet-x", and otherwise null. Only the claude agent
		// receives the override. Create is outside the try, so its exceptions leave ExecuteAsync.
		var agent = AgentFactory.Create(_working_directory, _agent_type, _cli_path, AgentFactory.ResolveSonnetModel());

		try
		{
			var result = await agent.PromptAsync(prompt, cancellation_token);
			_grand_total_cost_usd += agent.TotalCostUsd;
			PrintRunningTotal();
			return result;
		}
		finally
		{
			// Runs whether PromptAsync returns or throws, so each agent is released before the
			// next file starts.
			agent.Dispose();
		}
	}

	/// <summary>
	/// filename only labels the prompt; the same generic rules, including the .editorconfig and
	/// ignore-file lines, are sent for every dotfile.
	/// </summary>
	private static string BuildDotfilePrompt(string filename, string template_content, string target_path, bool file_exists)
	{
		var existing_file_instruction = file_exists
			? $"""
				The file already exists at: {target_path}
				Read it first.

				CRITICAL RULES FOR EXISTING FILES:
				- The target file may contain project-specific entries. KEEP all of them.
				- Your job is to ensure every meaningful entry from the template is ALSO present in the target file.
				- If an entry from the template is missing, ADD it in an appropriate location.
				- Do NOT remove any existing entries unless they directly contradict the template.
				"""
			: $"""
				The file does not exist yet. Create it at: {target_path}
				Start from the template content below, then inspect the project and add any additional entries that make sense.
				""";

		return $"""
			You are ensuring that a project's {filename} file contains all required entries.

			TARGET FILE: {target_path}
			{existing_file_instruction}

			TEMPLATE (every meaningful entry here MUST be present in the target file):
			===TEMPLATE START===
			{template_content}
			===TEMPLATE END===

			INFORMATION PRESERVATION RULES:
			1. Go through the template line by line, section by section.
			2. For each entry (pattern, rule, configuration):
			   - If the target file already contains this entry: leave it alone.
			   - If the target file is missing this entry: add it in an appropriate location.
			3. The target file may have additional entries not in the template — KEEP them all.
			4. Do not remove any existing entries unless they directly contradict the template.
			5. Maintain the file's comment structure and organization.
			6. For .editorconfig: preserve all existing rules, add missing ones from template.
			7. For ignore files (.gitignore, .aiignore, etc.): preserve all existing patterns, add missing ones.

			Inspect the project structure to determine if any additional entries should be added beyond the template.
			Then write the file.
			""";
	}

	private void PrintRunningTotal()
	{
		Console.ForegroundColor = ConsoleColor.DarkMagenta;
		Console.WriteLine($"  Running total: ${_grand_total_cost_usd:F4}");
		Console.ResetColor();
		Console.WriteLine();
	}

	/// <summary>
	/// Returns the list of dotfiles to generate.
	/// </summary>
	private static List<DotfileSpec> GetDotfiles()
	{
		return
		[
			new DotfileSpec
			{
				// The double dot in the resource names is the folder separator followed by the
				// file name's own leading dot.
				TargetFileName = ".gitignore",
				ResourceName = "AiDocs.Templates.dotfiles..gitignore.template",
			},
			new DotfileSpec
			{
				TargetFileName = ".gitattributes",
				ResourceName = "AiDocs.Templates.dotfiles..gitattributes.template",
			},
			new DotfileSpec
			{
				TargetFileName = ".editorconfig",
				ResourceName = "AiDocs.Templates.dotfiles..editorconfig.template",
			},
			new DotfileSpec
			{
				TargetFileName = ".aiignore",
				ResourceName = "AiDocs.Templates.dotfiles..aiignore.template",
			},
			new DotfileSpec
			{
				TargetFileName = ".dockerignore",
				ResourceName = "AiDocs.Templates.dotfiles..dockerignore.template",
			},
			new DotfileSpec
			{
				TargetFileName = ".stignore",
				ResourceName = "AiDocs.Templates.dotfiles..stignore.template",
			},
		];
	}

	/// <summary>
	/// Specification for a dotfile to apply.
	/// </summary>
	private sealed class DotfileSpec
	{
		public required string TargetFileName { get; init; }
		public required string ResourceName { get; init; }
	}
}
