/*
 * Builds the command line: four subcommands that share the same three options and differ only in
 * which task they construct. Each action reads the options and falls back to the current directory
 * when no working directory is given. It then awaits the task's ExecuteAsync with the token
 * System.CommandLine supplies, and records a failure as exit code 1 through Environment.ExitCode.
 */
using System.CommandLine;

using AiDocs;

// Define command-line options
var agent_option = new Option<string>("--agent")
{
	Description = "Coding agent to use: claude, copilot, or gemini. Auto-detected if not specified (prefers claude > copilot > gemini)."
};
var cli_path_option = new Option<string>("--cli-path")
{
	Description = "Path to the coding agent CLI executable. Auto-detected if not specified."
};
// The value is passed through as given, and the tasks combine it with each target file name.
var working_dir_option = new Option<string>("--working-dir")
{
	Description = "The target project directory to document. Defaults to current directory."
};

// apply-agents sub-command
var apply_agents_command = new Command("apply-agents", "Apply agent instruction files (AGENTS.md, CLAUDE.md, copilot-instructions.md, guidelines.md).");
// The same option instances are added to every subcommand, so all four accept identical flags.
apply_agents_command.Add(agent_option);
apply_agents_command.Add(cli_path_option);
apply_agents_command.Add(working_dir_option);

apply_agents_command.SetAction(async (result, cancellation_token) =>
{
	// GetValue yields null when --agent is omitted, which makes AgentFactory auto-detect the CLI.
	var agent_type = result.GetValue(agent_option);
	var cli_path = result.GetValue(cli_path_option);
	// Without --working-dir, the directory the process was started in becomes the project root.
	var working_dir = result.GetValue(working_dir_option) ?? Directory.GetCurrentDirectory();

	var task = new ApplyAgentsTask(working_dir, agent_type, cli_path);
	// The token from System.CommandLine is forwarded, so the task can stop between files.
	var success = await task.ExecuteAsync(cancellation_token);

	// Only failure touches the exit code; success leaves Environment.ExitCode at its default of 0.
	if (!success)
		Environment.ExitCode = 1;
});

// apply-dotfiles sub-command
var apply_dotfiles_command = new Command("apply-dotfiles", "Apply project dotfiles (.gitignore, .gitattributes, .editorconfig, .aiignore, .dockerignore, .stignore).");
apply_dotfiles_command.Add(agent_option);
apply_dotfiles_command.Add(cli_path_option);
apply_dotfiles_command.Add(working_dir_option);

apply_dotfiles_command.SetAction(async (result, cancellation_token) =>
{
	var agent_type = result.GetValue(agent_option);
	var cli_path = result.GetValue(cli_path_option);
	var working_dir = result.GetValue(working_dir_option) ?? Directory.GetCurrentDirectory();

	var task = new ApplyDotfilesTask(working_dir, agent_type, cli_path);
	var success = await task.ExecuteAsync(cancellation_token);

	if (!success)
		Environment.ExitCode = 1;
});

// apply-library-devguides sub-command
var apply_library_devguides_command = new Command("apply-library-devguides", "Discover and apply framework devguides by scanning for *.prompt.md sentinel files.");
apply_library_devguides_command.Add(agent_option);
apply_library_devguides_command.Add(cli_path_option);
apply_library_devguides_command.Add(working_dir_option);

apply_library_devguides_command.SetAction(async (result, cancellation_token) =>
{
	var agent_type = result.GetValue(agent_option);
	var cli_path = result.GetValue(cli_path_option);
	var working_dir = result.GetValue(working_dir_option) ?? Directory.GetCurrentDirectory();

	var task = new ApplyLibraryDevGuidesTask(working_dir, agent_type, cli_path);
	var success = await task.ExecuteAsync(cancellation_token);

	if (!success)
		Environment.ExitCode = 1;
});

// apply-standard-docs sub-command
var apply_standard_docs_command = new Command("apply-standard-docs", "Generate standard docs (Quickstart, Deployment, Architecture), update README.md, and add docs to solution file.");
apply_standard_docs_command.Add(agent_option);
apply_standard_docs_command.Add(cli_path_option);
apply_standard_docs_command.Add(working_dir_option);

apply_standard_docs_command.SetAction(async (result, cancellation_token) =>
{
	var agent_type = result.GetValue(agent_option);
	var cli_path = result.GetValue(cli_path_option);
	var working_dir = result.GetValue(working_dir_option) ?? Directory.GetCurrentDirectory();

	var task = new ApplyStandardDocsTask(working_dir, agent_type, cli_path);
	var success = await task.ExecuteAsync(cancellation_token);

	if (!success)
		Environment.ExitCode = 1;
});

// Build the root command
var root_command = new RootCommand("AI-powered project documentation generator using coding agent CLIs (Claude Code, GitHub Copilot, Gemini).");
root_command.Add(apply_agents_command);
root_command.Add(apply_dotfiles_command);
root_command.Add(apply_library_devguides_command);
root_command.Add(apply_standard_docs_command);

// Each action sets Environment.ExitCode instead of returning a value, so when InvokeAsync yields 0
// the exit code comes from there.
var exit_code = await root_command.Parse(args).InvokeAsync();
// Example: a task returning false makes InvokeAsync yield 0 with Environment.ExitCode at 1, so the
// process exits with 1; a parse error makes InvokeAsync nonzero, and that value is returned as it
// is.
return exit_code != 0 ? exit_code : Environment.ExitCode;
