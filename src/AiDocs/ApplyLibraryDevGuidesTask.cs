namespace AiDocs
{
    /// <summary>
    /// Discovers *.prompt.md sentinel files in a project tree and invokes a coding agent
    /// for each to extract a paired template .md into the project's docs/ directory.
    /// The agent is told to skip files that are not relevant to the current project's tech stack.
    /// </summary>
    public sealed class ApplyLibraryDevGuidesTask
    {
        /// <summary>
        /// One usable guide: the prompt file, its paired template, and the values read from the
        /// prompt's frontmatter. Only DiscoverDevGuides builds it, after all three skip checks
        /// pass, so Target is never blank and the template existed at scan time.
        /// </summary>
        private sealed class DiscoveredDevGuide
        {
            public required string PromptFilePath { get; init; }
            public required string TemplateFilePath { get; init; }
            /// <summary>
            /// File name relative to docs/ that the agent writes; ApplyDiscoveredDevGuideAsync
            /// combines it with _docs_directory.
            /// </summary>
            public required string Target { get; init; }
            /// <summary>
            /// Label for console output; DiscoverDevGuides falls back to Target when the
            /// frontmatter has no description.
            /// </summary>
            public required string Description { get; init; }
            /// <summary>
            /// The trimmed markdown body after the closing --- of the prompt file, sent verbatim as
            /// the relevance criteria in Part 1 of the agent prompt.
            /// </summary>
            public required string RelevanceCriteria { get; init; }
        }

        /// <summary>
        /// Result of ParseYamlFrontmatter. Target and Description stay null when their keys are
        /// absent, while Body is always set.
        /// </summary>
        private sealed class ParsedFrontmatter
        {
            public string? Target { get; init; }
            public string? Description { get; init; }
            public required string Body { get; init; }
        }

        private readonly string _working_directory;
        private readonly string _docs_directory;
        private readonly string? _agent_type;
        private readonly string? _cli_path;
        /// <summary>
        /// Sum of TotalCostUsd from every agent this instance has run, including the solution step.
        /// It is never reset, so a second ExecuteAsync call keeps adding to it.
        /// </summary>
        private double _grand_total_cost_usd;

        public ApplyLibraryDevGuidesTask(
            string working_directory,
            string? agent_type = null,
            string? cli_path = null)
        {
            _working_directory = working_directory;
            _agent_type = agent_type;
            _cli_path = cli_path;
            // Target files always land in <working_directory>/docs, wherever the prompt file was
            // found.
            _docs_directory = Path.Combine(_working_directory, "docs");
        }

        /// <summary>
        /// Executes the discovered devguide extraction and application.
        /// </summary>
        public async Task<bool> ExecuteAsync(CancellationToken cancellation_token = default)
        {
            // Makes sure docs/ exists before any target is checked or any agent is asked to write
            // there; CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(_docs_directory);

            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine($"Discovering and applying devguides in {_working_directory}");
            Console.ResetColor();
            Console.WriteLine();

            // Dynamically discover *.prompt.md files and pair them with template files
            List<DiscoveredDevGuide> discovered = DiscoverDevGuides();
            // With no usable guides, the solution step still runs so that docs already in docs/
            // are registered, and the method then returns true.
            if (discovered.Count == 0)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("  No *.prompt.md sentinel files found. Skipping devguide generation.");
                Console.ResetColor();
                Console.WriteLine();

                if (cancellation_token.IsCancellationRequested)
                    return false;

                await AddDocsToSolutionAsync(cancellation_token);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Devguide discovery complete (0 guides found).");
                Console.ResetColor();

                return true;
            }

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine($"  Found {discovered.Count} devguide sentinel(s):");
            foreach (DiscoveredDevGuide guide in discovered)
            {
                Console.WriteLine($"    - {guide.Description} -> docs/{guide.Target}");
            }
            Console.ResetColor();
            Console.WriteLine();

            // Guides run strictly in discovery order, one agent at a time. A cancellation returns
            // false without a message, while a failed guide prints its target and stops the loop,
            // so later guides and the solution step do not run.
            foreach (DiscoveredDevGuide guide in discovered)
            {
                if (cancellation_token.IsCancellationRequested)
                    return false;

                bool ok = await ApplyDiscoveredDevGuideAsync(guide, cancellation_token);
                if (!ok)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    await Console.Error.WriteLineAsync($"Failed to apply devguide: {guide.Target}");
                    Console.ResetColor();
                    return false;
                }
            }

            // Registration in the solution file runs only after every guide has succeeded, so it
            // sees every file the agents have written.
            if (cancellation_token.IsCancellationRequested)
                return false;

            {
                bool ok = await AddDocsToSolutionAsync(cancellation_token);
                if (!ok)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    await Console.Error.WriteLineAsync("Failed to add docs to solution file.");
                    Console.ResetColor();
                    return false;
                }
            }

            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Devguides applied successfully.");
            Console.ResetColor();

            Console.ForegroundColor = ConsoleColor.Magenta;
            // Includes the solution-step cost, because AddDocsToSolutionAsync adds to the same
            // field before this line runs.
            Console.WriteLine($"Grand total cost: ${_grand_total_cost_usd:F4}");
            Console.ResetColor();

            return true;
        }

        /// <summary>
        /// Builds the work list without calling any agent. If enumerating the tree throws, the
        /// error is printed and an empty list comes back, which ExecuteAsync treats as no guides.
        /// Prompt files that lack frontmatter, lack a target, or have no paired template are
        /// reported in yellow and skipped instead of failing the run. Exceptions from reading a
        /// single file are not caught here and propagate to the caller.
        /// </summary>
        private List<DiscoveredDevGuide> DiscoverDevGuides()
        {
            var discovered = new List<DiscoveredDevGuide>();

            string[] prompt_files;
            try
            {
                // AllDirectories makes the search recursive, so sentinels in any subfolder are
                // picked up, including those under docs/ itself.
                prompt_files = Directory.GetFiles(_working_directory, "*.prompt.md", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine($"  Error scanning for prompt files: {ex.Message}");
                Console.ResetColor();
                return discovered;
            }

            foreach (string prompt_file_path in prompt_files)
            {
                string prompt_file_content = File.ReadAllText(prompt_file_path);
                ParsedFrontmatter? frontmatter = ParseYamlFrontmatter(prompt_file_content);

                if (frontmatter == null)
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine($"  Skipping {prompt_file_path}: no valid YAML frontmatter");
                    Console.ResetColor();
                    continue;
                }

                if (string.IsNullOrWhiteSpace(frontmatter.Target))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine($"  Skipping {prompt_file_path}: missing 'target' in frontmatter");
                    Console.ResetColor();
                    continue;
                }

                // Pair with template: 10_DevGuide_Auth.prompt.md -> 10_DevGuide_Auth.md
                string dir = Path.GetDirectoryName(prompt_file_path) ?? _working_directory;
                // Only the prompt file's name decides which template is read; the frontmatter
                // target is independent of it and only names the output file.
                string filename = Path.GetFileName(prompt_file_path);
                string template_filename = filename.Replace(".prompt.md", ".md");
                string template_path = Path.Combine(dir, template_filename);

                // A missing template skips just this guide, and the rest of the scan continues.
                if (!File.Exists(template_path))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine($"  Skipping {prompt_file_path}: paired template not found at {template_path}");
                    Console.ResetColor();
                    continue;
                }

                discovered.Add(new DiscoveredDevGuide
                {
                    PromptFilePath = prompt_file_path,
                    TemplateFilePath = template_path,
                    Target = frontmatter.Target,
                    Description = frontmatter.Description ?? frontmatter.Target,
                    RelevanceCriteria = frontmatter.Body,
                });
            }

            return discovered;
        }

        /// <summary>
        /// Runs one guide end to end. It reads the template, chooses between create and
        /// verify/update wording by whether docs/&lt;Target&gt; exists now, then builds the prompt
        /// and sends it to a new agent. The agent's bool is returned unchanged; this method never
        /// looks at the reply text, so a SKIP answer counts as whatever the agent reports.
        /// </summary>
        private async Task<bool> ApplyDiscoveredDevGuideAsync(DiscoveredDevGuide guide, CancellationToken cancellation_token)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine($"  docs/{guide.Target} ({guide.Description})");
            Console.ResetColor();

            string template_content = File.ReadAllText(guide.TemplateFilePath);
            string target_path = Path.Combine(_docs_directory, guide.Target);
            // Checked just before prompting, so a file written by an earlier guide with the same
            // target counts as existing and is updated rather than recreated.
            bool file_exists = File.Exists(target_path);

            string prompt = BuildDiscoveredDevGuidePrompt(
                guide.RelevanceCriteria,
                template_content,
                target_path,
                file_exists);

            // Each guide gets its own agent with the same working directory, agent type and CLI
            // path. The finally block disposes it even if PromptAsync throws or is cancelled, but
            // its cost is added only after PromptAsync returns.
            ICodingAgent agent = AgentFactory.Create(_working_directory, _agent_type, _cli_path);
            try
            {
                bool result = await agent.PromptAsync(prompt, cancellation_token);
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
        /// Builds the two-part instruction text. The $$ raw literal fills only the {{...}} holes,
        /// so single braces in the literal stay as written, and the indentation shared with the
        /// closing quotes is stripped from every line.
        /// </summary>
        private static string BuildDiscoveredDevGuidePrompt(
            string relevance_criteria,
            string template_content,
            string target_path,
            bool file_exists)
        {
            // For an existing target, the agent is told to keep customizations and extra valid
            // sections while making sure every template section is present. Otherwise it gets a
            // single create line. The parts are joined with \r\n.
            string existing_file_section = file_exists
                ? $"The file already exists at: {target_path}\r\n" +
                  "Read it first. The existing file may contain project-specific customizations that should be preserved.\r\n" +
                  "Your job is to VERIFY and UPDATE: ensure all information points from the template below are present.\r\n" +
                  "You may adapt wording, reorder slightly, and add project-specific details.\r\n" +
                  "But every section and information point from the template MUST be present in the final file.\r\n" +
                  "If the existing file has additional valid sections not in the template, keep them.\r\n" +
                  "If the existing file has incorrect or outdated information, fix it."
                : $"Create the file at: {target_path}";

            return $$"""
                You are a senior technical documentation specialist. Your task has two parts.

                PART 1 — RELEVANCE CHECK:
                Inspect the current project to determine if the following devguide is applicable.

                RELEVANCE CRITERIA:
                {{relevance_criteria}}

                Use Glob and Grep to quickly check the criteria above. If the devguide is NOT relevant
                to this project, respond with exactly the word: SKIP
                Do not write any file. Do not explain further.

                If the devguide IS relevant, proceed to Part 2.

                PART 2 — DOCUMENT GENERATION:
                TARGET FILE: {{target_path}}
                {{existing_file_section}}

                TEMPLATE (the source devguide to adapt for this project):
                ===TEMPLATE START===
                {{template_content}}
                ===TEMPLATE END===

                INSTRUCTIONS:
                1. Thoroughly inspect the project to understand how it implements the concepts in this template.
                2. Adapt the template content for THIS specific project:
                   - Replace ProjectName or [ProjectName] with the actual project/solution name
                   - Replace <!-- FILL IN: ... --> sections with real information from this project
                   - Adapt code examples to use actual types, namespaces, and patterns from this project
                   - Add project-specific details, patterns, or conventions you discover
                3. Keep the template's overall structure, explanatory text, best practices, and troubleshooting sections.
                4. If the project has patterns beyond what the template covers, add them as additional sections.
                5. Write the final adapted document to the target file.
                """;
        }

        private async Task<bool> AddDocsToSolutionAsync(CancellationToken cancellation_token)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("  Adding devguide docs to solution file");
            Console.ResetColor();

            string prompt = """
                You need to ensure all documentation files in docs/ are referenced in the .NET solution file.

                INSTRUCTIONS:
                1. Find the .sln file in the project root using Glob.
                2. List all .md files in the docs/ directory.
                3. Check if the .sln file already has a "docs" solution folder.
                4. Add any missing docs/*.md files to a solution folder called "docs" in the .sln file.
                5. If there is no .sln file, skip this step and report that no solution file was found.

                IMPORTANT:
                - Do NOT remove any existing solution folder entries or projects.
                - Only ADD missing documentation files.
                - Use relative paths from the solution root (e.g., docs/40_DevGuide_DatabaseModels.md).
                """;

            ICodingAgent agent = AgentFactory.Create(_working_directory, _agent_type, _cli_path);
            try
            {
                bool result = await agent.PromptAsync(prompt, cancellation_token);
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
        /// Prints the cumulative cost after each agent call with four decimals, so a total of 0.5
        /// shows as $0.5000, followed by a blank line.
        /// </summary>
        private void PrintRunningTotal()
        {
            Console.ForegroundColor = ConsoleColor.DarkMagenta;
            Console.WriteLine($"  Running total: ${_grand_total_cost_usd:F4}");
            Console.ResetColor();
            Console.WriteLine();
        }

        /// <summary>
        /// Parses YAML frontmatter from a markdown file.
        /// Expects format: ---\nkey: value\n---\nbody
        /// </summary>
        private static ParsedFrontmatter? ParseYamlFrontmatter(string content)
        {
            // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines; the Trim calls on
            // delimiters, keys and values remove it.
            string[] lines = content.Split('\n');
            // Fewer than three lines returns null, even when the content is just two --- lines.
            if (lines.Length < 3) return null;
            if (lines[0].Trim() != "---") return null;

            int end_idx = -1;
            // The first later line that trims to --- closes the block. If there is none, the whole
            // file is rejected.
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim() == "---")
                {
                    end_idx = i;
                    break;
                }
            }

            if (end_idx < 0) return null;

            string? target = null;
            string? description = null;

            // Only flat key: value lines are read. The key ends at the first colon, so
            // 'description: a: b' yields 'a: b', and leading and trailing double quotes are
            // stripped, so 'target: "10_Auth.md"' yields 10_Auth.md. Lines without a colon and
            // unknown keys are ignored, and a repeated key keeps its last value.
            for (int i = 1; i < end_idx; i++)
            {
                string line = lines[i];
                int colon_idx = line.IndexOf(':');
                if (colon_idx < 0) continue;

                string key = line[..colon_idx].Trim();
                string value = line[(colon_idx + 1)..].Trim().Trim('"');

                switch (key)
                {
                    case "target":
                        target = value;
                        break;
                    case "description":
                        description = value;
                        break;
                }
            }

            // Everything after the closing delimiter is rejoined with '\n' and trimmed. For the
            // lines ---, target: a.md, ---, an empty line, then Criteria, the body is 'Criteria'
            // and the target is a.md.
            string body = string.Join('\n', lines[(end_idx + 1)..]).Trim();

            return new ParsedFrontmatter
            {
                Target = target,
                Description = description,
                Body = body,
            };
        }
    }
}
