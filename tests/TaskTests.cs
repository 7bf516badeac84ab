/*
 * Each test drives a task class end to end in its own temporary project folder, with the agent CLI
 * path pointing at an executable under stubs/ named for the agent type. The tests check the files
 * the tasks leave behind. They also check that a failed agent run stops a task before later files
 * are written, and that printed Claude costs rise with each prompt and end in the grand total.
 */
using System.Globalization;
using System.Text.RegularExpressions;

// The tasks write to the one Console, which the cost test reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AiDocs.Tests;

/// <summary>
/// Runs the four tasks as Program.cs does, through the stand-in CLIs in stubs/, on a fresh project folder.
/// </summary>
public sealed partial class TaskTests : IDisposable
{
	/// <summary>
	/// Created per test, since xUnit builds a new instance for each test, and removed with all its
	/// contents by Dispose.
	/// </summary>
	private readonly string _project = Directory.CreateTempSubdirectory("aidocs-").FullName;

	public void Dispose() => Directory.Delete(_project, recursive: true);

	private static string Stub(string agent_type)
	{
		var directory = new DirectoryInfo(AppContext.BaseDirectory);
		// Walks up from the test binaries' folder until one holds a stubs directory; reaching the
		// root without one makes directory null and throws.
		while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
			directory = directory.Parent!;
		return Path.Combine(directory.FullName, "stubs", agent_type);
	}

	private string Read(string relative_path) => File.ReadAllText(Path.Combine(_project, relative_path));

	[Theory]
	[InlineData("claude")]
	[InlineData("copilot")]
	[InlineData("gemini")]
	public async Task ApplyStandardDocsWritesTheThreeDocsAndTheReadme(string agent_type)
	{
		Assert.True(await new ApplyStandardDocsTask(_project, agent_type, Stub(agent_type)).ExecuteAsync());

		Assert.Equal("# Quick Start Guide\n", Read("docs/10_Quickstart.md"));
		Assert.Equal("# Deployment Guide\n", Read("docs/20_Deployment.md"));
		Assert.Equal("# Project Architecture\n", Read("docs/80_Architecture.md"));
		// The README heading is the project folder's name, which differs per run because the
		// folder is a fresh temporary directory.
		Assert.Equal($"# {Path.GetFileName(_project)}\n", Read("README.md"));
	}

	[Theory]
	[InlineData("claude")]
	[InlineData("copilot")]
	[InlineData("gemini")]
	public async Task AStandInThatCannotWriteItsTargetStopsTheRun(string agent_type)
	{
		// A directory at the deployment doc's path makes that write fail, so the run must stop
		// after the quickstart doc and never reach the architecture one.
		Directory.CreateDirectory(Path.Combine(_project, "docs", "20_Deployment.md"));

		Assert.False(await new ApplyStandardDocsTask(_project, agent_type, Stub(agent_type)).ExecuteAsync());

		Assert.True(File.Exists(Path.Combine(_project, "docs", "10_Quickstart.md")));
		Assert.False(File.Exists(Path.Combine(_project, "docs", "80_Architecture.md")));
	}

	[Fact]
	public async Task ACliThatCannotStartFailsTheRun()
	{
		// The executable does not exist, so starting it fails and the task returns false instead
		// of throwing.
		Assert.False(await new ApplyStandardDocsTask(_project, "claude", Path.Combine(_project, "missing")).ExecuteAsync());
	}

	[Fact]
	public async Task ClaudeCostsAreSummedIntoTheGrandTotal()
	{
		// Output is captured so the printed running totals can be parsed; the previous writer is
		// restored in finally.
		var output = new StringWriter();
		var console = Console.Out;
		Console.SetOut(output);
		try
		{
			Assert.True(await new ApplyStandardDocsTask(_project, "claude", Stub("claude")).ExecuteAsync());
		}
		finally
		{
			Console.SetOut(console);
		}

		// Invariant culture parses the decimal point regardless of the machine's locale.
		var running_totals = RunningTotal().Matches(output.ToString())
			.Select(match => double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
			.ToList();
		Assert.Equal(5, running_totals.Count);
		// Each consecutive pair must strictly increase, so every prompt counted must add a
		// positive cost.
		Assert.All(running_totals.Zip(running_totals.Skip(1)), pair => Assert.True(pair.Second > pair.First));
		// The grand total must match the last running total at four decimals.
		Assert.Contains($"Grand total cost: ${running_totals[^1]:F4}", output.ToString());
	}

	[GeneratedRegex(@"Running total: \$([0-9.]+)")]
	private static partial Regex RunningTotal();

	[Fact]
	public async Task ApplyLibraryDevGuidesAppliesPairedSentinelsAndSkipsTheRest()
	{
		var library = Directory.CreateDirectory(Path.Combine(_project, "lib")).FullName;
		// Only this prompt has a target in its frontmatter and a matching template, so it alone
		// should be applied.
		File.WriteAllText(Path.Combine(library, "10_DevGuide_Auth.prompt.md"), "---\ntarget: 10_DevGuide_Auth.md\ndescription: \"Auth\"\n---\nUses authentication.\n");
		File.WriteAllText(Path.Combine(library, "10_DevGuide_Auth.md"), "# Auth in [ProjectName]\n");
		File.WriteAllText(Path.Combine(library, "NoFrontmatter.prompt.md"), "Uses nothing.\nAt all.\nReally.\n");
		File.WriteAllText(Path.Combine(library, "NoFrontmatter.md"), "# No frontmatter\n");
		File.WriteAllText(Path.Combine(library, "NoTarget.prompt.md"), "---\ndescription: No target\n---\nUses something.\n");
		File.WriteAllText(Path.Combine(library, "NoTarget.md"), "# No target\n");
		// Names a target, but no template file exists beside it.
		File.WriteAllText(Path.Combine(library, "NoTemplate.prompt.md"), "---\ntarget: NoTemplate.md\n---\nUses something.\n");

		Assert.True(await new ApplyLibraryDevGuidesTask(_project, "claude", Stub("claude")).ExecuteAsync());

		// The [ProjectName] placeholder becomes the project folder's name.
		Assert.Equal($"# Auth in {Path.GetFileName(_project)}\n", Read("docs/10_DevGuide_Auth.md"));
		// A single file in docs shows the three incomplete pairs were skipped.
		Assert.Single(Directory.GetFiles(Path.Combine(_project, "docs")));
	}

	[Fact]
	public async Task ApplyAgentsWritesTheFourFilesAndKeepsTheLinesOfAnExistingOne()
	{
		File.WriteAllText(Path.Combine(_project, "AGENTS.md"), "# Our rules\nNever push on Fridays.\n");

		Assert.True(await new ApplyAgentsTask(_project, "claude", Stub("claude")).ExecuteAsync());

		var agents = Read("AGENTS.md");
		Assert.StartsWith("# Our rules\nNever push on Fridays.\n", agents);
		Assert.Contains("## Code style", agents);
		Assert.Contains("AGENTS.md", Read(".claude/CLAUDE.md"));
		Assert.Contains("AGENTS.md", Read(".github/copilot-instructions.md"));
		Assert.Contains("AGENTS.md", Read(".junie/guidelines.md"));
	}

	[Fact]
	public async Task ApplyDotfilesWritesTheSixDotfiles()
	{
		Assert.True(await new ApplyDotfilesTask(_project, "gemini", Stub("gemini")).ExecuteAsync());

		Assert.Contains("bin/", Read(".gitignore"));
		Assert.Contains("* text=auto", Read(".gitattributes"));
		Assert.Contains("indent_style = tab", Read(".editorconfig"));
		Assert.Contains("obj/", Read(".aiignore"));
		Assert.Contains("**/bin/", Read(".dockerignore"));
		Assert.Contains("(?d)bin", Read(".stignore"));
	}

	[Fact]
	public async Task ApplyDotfilesStopsWhenTheStandInFailsOnTheFirstFile()
	{
		// A directory named .gitignore blocks the first write, so no later dotfile should appear.
		Directory.CreateDirectory(Path.Combine(_project, ".gitignore"));

		Assert.False(await new ApplyDotfilesTask(_project, "copilot", Stub("copilot")).ExecuteAsync());

		Assert.False(File.Exists(Path.Combine(_project, ".gitattributes")));
	}
}
