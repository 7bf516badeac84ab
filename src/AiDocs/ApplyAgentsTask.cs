/*
 * Brings a project's agent instruction files in line with embedded templates by handing each file
 * to a coding agent CLI. ExecuteAsync walks the fixed list from GetAgentInstructionDocs in order.
 * For each entry it loads the template from the assembly's embedded resources, builds a prompt
 * that depends on whether the target already exists, and runs it through a fresh agent from
 * AgentFactory. Once all four files succeed, one more agent run asks for AGENTS.md to be added to
 * the solution. The first failure stops the run and returns false, and each agent's cost is added
 * to a total that is printed after every run.
 */
using System.Reflection;

namespace AiDocs;

/// <summary>
/// Task that applies agent instruction files (AGENTS.md, CLAUDE.md, copilot-instructions.md, guidelines.md) to the project.
/// </summary>
public sealed class ApplyAgentsTask(string working_directory, string? agent_type = null, string? cli_path = null)
{
	/// <summary>
	/// Root for every target path and the directory each agent is created with.
	/// </summary>
	private readonly string _working_directory = working_directory;
	/// <summary>
	/// Null lets AgentFactory auto-detect by probing ~/.local/bin, /usr/local/bin and
	/// /opt/homebrew/bin for claude, then copilot, then gemini.
	/// </summary>
	private readonly string? _agent_type = agent_type;
	/// <summary>
	/// Passed unchanged to the constructor of whichever agent AgentFactory picks.
	/// </summary>
	private readonly string? _cli_path = cli_path;
	/// <summary>
	/// Sum of TotalCostUsd over every agent run of this instance; it is only added after
	/// PromptAsync returns, so a run that throws adds nothing.
	/// </summary>
	private double _grand_total_cost_usd;

	/// <summary>
	/// Executes the apply-agents task.
	/// </summary>
	/// <param name="cancellation_token"> Token to cancel the operation. </param>
	/// <returns> True if all files were generated successfully; otherwise, false. </returns>
	public async Task<bool> ExecuteAsync(CancellationToken cancellation_token = default)
	{
		Console.ForegroundColor = ConsoleColor.Magenta;
		Console.WriteLine($"Applying agent instruction files to {_working_directory}");
		Console.ResetColor();
		Console.WriteLine();

		var agent_docs = GetAgentInstructionDocs();

		foreach (var doc in agent_docs)
		{
			// Checked before each file, and the token also goes into PromptAsync; returning false
			// here prints no message, and the caller treats it like any other failure.
			if (cancellation_token.IsCancellationRequested) return false;

			// Files are handled one at a time in list order, so AGENTS.md comes first and
			// everything is done before the solution step.
			var ok = await ApplyAgentInstructionDocAsync(doc, cancellation_token);
			if (!ok)
			{
				Console.ForegroundColor = ConsoleColor.Red;
				await Console.Error.WriteLineAsync($"Failed to apply agent instruction: {doc.TargetPath}");
				Console.ResetColor();
				// The first failed file ends the run; later files and the solution step are not
				// attempted.
				return false;
			}
		}

		// The solution step only runs once every instruction file has succeeded, because its
		// prompt asks for AGENTS.md to be referenced in the .sln.
		if (cancellation_token.IsCancellationRequested) return false;
		{
			var ok = await AddAgentFilesToSolutionAsync(cancellation_token);
			if (!ok)
			{
				Console.ForegroundColor = ConsoleColor.Red;
				await Console.Error.WriteLineAsync("Failed to add agent files to solution.");
				Console.ResetColor();
				return false;
			}
		}

		Console.WriteLine();
		Console.ForegroundColor = ConsoleColor.Green;
		Console.WriteLine("Agent instruction files applied successfully.");
		Console.ResetColor();
		Console.ForegroundColor = ConsoleColor.Magenta;
		// F4 prints four decimals, e.g. a total of 0.123456 shows as $0.1235.
		Console.WriteLine($"Grand total cost: ${_grand_total_cost_usd:F4}");
		Console.ResetColor();

		return true;
	}

	private async Task<bool> ApplyAgentInstructionDocAsync(AgentInstructionSpec doc, CancellationToken cancellation_token)
	{
		Console.ForegroundColor = ConsoleColor.Yellow;
		Console.WriteLine($"  {doc.TargetPath}");
		Console.ResetColor();

		// Null means the assembly holds no resource with this exact, case-sensitive name; the file
		// then fails before any agent is started.
		var template_content = LoadEmbeddedTemplate(doc.ResourceName);
		if (template_content is null)
		{
			Console.ForegroundColor = ConsoleColor.Red;
			await Console.Error.WriteLineAsync($"  Embedded template not found: {doc.ResourceName}");
			Console.ResetColor();
			return false;
		}

		var target_path = Path.Combine(_working_directory, doc.TargetPath);

		// Ensure target directory exists
		var target_dir = Path.GetDirectoryName(target_path);
		// CreateDirectory does nothing for an existing directory and creates missing parents, so
		// .claude, .github and .junie exist before the agent writes into them.
		if (target_dir is not null)
			Directory.CreateDirectory(target_dir);

		// Chooses the prompt branch: an existing file is merged into and a missing one is created
		// from the template, e.g. an absent .junie/guidelines.md gets the "does not exist yet"
		// text.
		var file_exists = File.Exists(target_path);
		var prompt = BuildAgentInstructionPrompt(template_content, target_path, file_exists);

		// A new agent for each file, with no model override, so the agent's own default model is
		// used; Create throws InvalidOperationException for an unknown type or when no CLI is
		// found, and since this is outside the try that exception leaves ExecuteAsync.
		var agent = AgentFactory.Create(_working_directory, _agent_type, _cli_path);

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
			// next one is created.
			agent.Dispose();
		}
	}

	/// <summary>
	/// Raw interpolated strings: the indentation of the closing quotes is stripped from every line,
	/// and template_content is inserted as a value, so any braces in a template stay literal.
	/// </summary>
	private static string BuildAgentInstructionPrompt(string template_content, string target_path, bool file_exists)
	{
		var existing_file_instruction = file_exists
			? $"""
				The file already exists at: {target_path}
				Read it first.

				CRITICAL RULES FOR EXISTING FILES:
				- The target file may contain project-specific customizations. KEEP all of them.
				- Additional content in the target file beyond what the template specifies is ALLOWED and should be preserved.
				- Your job is to ensure every meaningful piece of information from the template is ALSO present in the target file.
				- If information from the template is missing, ADD it — integrate it naturally into the existing structure.
				- If information from the template contradicts the target file, prefer the TEMPLATE version (it represents the standard).
				- If the target already covers a template point but with different wording, that is fine — leave it as is.
				- Do NOT remove any existing content unless it directly contradicts the template.
				- When in doubt whether to change existing text or keep it, KEEP IT and add the template information alongside it.
				"""
			: $"""
				The file does not exist yet. Create it at: {target_path}
				Start from the template content below, then inspect the project and fill in any project-specific sections.
				""";

		return $"""
			You are ensuring that a project's agent instruction file contains all required information.

			TARGET FILE: {target_path}

			{existing_file_instruction}

			TEMPLATE (every meaningful piece of information here MUST be present in the target file):
			===TEMPLATE START===
			{template_content}
			===TEMPLATE END===

			INFORMATION PRESERVATION RULES:
			1. Go through the template line by line, section by section.
			2. For each piece of meaningful information (a rule, a convention, a guideline, a reference, an instruction):
			   - Check if the target file already contains this information (possibly worded differently).
			   - If YES and it's accurate: leave it alone.
			   - If YES but it's inaccurate or incomplete: update/extend it to match the template.
			   - If NO: add it to the target file in an appropriate location.
			3. The target file may reorganize sections, use different headings, or phrase things differently — that's fine.
			4. What matters is that every concrete guideline, rule, convention, and instruction from the template is represented.
			5. Replace [ProjectName] with the actual project name.
			6. Replace <!-- FILL IN: ... --> sections with real project-specific information by inspecting the project.
			7. If in doubt whether to include something, INCLUDE IT. Prefer verbatim from the template when uncertain.

			Inspect the project structure (Glob for docs/*.md, read key files) to fill in any project-specific sections.
			Then write the file.
			""";
	}
	/// <summary>
	/// Runs without a template, and its prompt names only AGENTS.md, so the three tool-specific
	/// files are not asked for in the solution.
	/// </summary>
	private async Task<bool> AddAgentFilesToSolutionAsync(CancellationToken cancellation_token)
	{
		Console.ForegroundColor = ConsoleColor.Yellow;
		Console.WriteLine("  Adding agent files to solution file");
		Console.ResetColor();

		var prompt = """
			You need to ensure agent instruction files are referenced in the .NET solution file.

			INSTRUCTIONS:
			1. Find the .sln file in the project root using Glob.
			2. Check if the .sln file already has a "docs" solution folder.
			3. Ensure AGENTS.md is included in a solution folder called "docs" in the .sln file.
			4. If there is no .sln file, skip this step and report that no solution file was found.

			IMPORTANT:
			- Do NOT remove any existing solution folder entries or projects.
			- Only ADD missing files.
			- Use relative paths from the solution root (e.g., AGENTS.md).
			""";

		// Same lifecycle as the per-file runs: a new agent, cost added on return, disposed in
		// finally.
		var agent = AgentFactory.Create(_working_directory, _agent_type, _cli_path);

		try
		{
			var result = await agent.PromptAsync(prompt, cancellation_token);
			_grand_total_cost_usd += agent.TotalCostUsd;
			PrintRunningTotal();
			return result;
		}
		finally
		{
			agent.Dispose();
		}
	}

	/// <summary>
	/// Called after every agent run, so the last running total printed matches the grand total
	/// shown at the end.
	/// </summary>
	private void PrintRunningTotal()
	{
		Console.ForegroundColor = ConsoleColor.DarkMagenta;
		Console.WriteLine($"  Running total: ${_grand_total_cost_usd:F4}");
		Console.ResetColor();
		Console.WriteLine();
	}

	/// <summary>
	/// Returns the list of agent instruction files to generate.
	/// </summary>
	private static List<AgentInstructionSpec> GetAgentInstructionDocs()
	{
		// Order matters: ExecuteAsync processes these top to bottom and stops at the first
		// failure.
		return
		[
			new AgentInstructionSpec
			{
				// Relative to the working directory; Path.Combine supplies the platform separator
				// for the nested targets below.
				TargetPath = "AGENTS.md",
				ResourceName = "AiDocs.Templates.console.AGENTS.template.md",
			},
			new AgentInstructionSpec
			{
				TargetPath = Path.Combine(".claude", "CLAUDE.md"),
				ResourceName = "AiDocs.Templates.console.CLAUDE.template.md",
			},
			new AgentInstructionSpec
			{
				TargetPath = Path.Combine(".github", "copilot-instructions.md"),
				ResourceName = "AiDocs.Templates.console.copilot-instructions.template.md",
			},
			new AgentInstructionSpec
			{
				TargetPath = Path.Combine(".junie", "guidelines.md"),
				ResourceName = "AiDocs.Templates.console.guidelines.template.md",
			},
		];
	}

	/// <summary>
	/// Loads an embedded resource as a string.
	/// </summary>
	internal static string? LoadEmbeddedTemplate(string resource_name)
	{
		// Resources are read from the assembly that contains this type, so the templates have to
		// be embedded in this same project.
		var assembly = typeof(ApplyAgentsTask).Assembly;
		using var stream = assembly.GetManifestResourceStream(resource_name);
		if (stream is null) return null;

		using var reader = new StreamReader(stream);
		// Reads the whole template into memory; the using declarations dispose the reader and the
		// stream when the method returns.
		return reader.ReadToEnd();
	}

	/// <summary>
	/// Specification for an agent instruction document to apply.
	/// </summary>
	private sealed class AgentInstructionSpec
	{
		public required string TargetPath { get; init; }
		public required string ResourceName { get; init; }
	}
}
