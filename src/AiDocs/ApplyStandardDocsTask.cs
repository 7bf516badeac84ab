/*
 * Generates or refreshes three fixed documentation files in <working_directory>/docs, sending one
 * coding-agent prompt per file. It then asks an agent to register docs files and AGENTS.md in the
 * solution file, and finally asks for README.md at the project root to be inspected and updated.
 * GetStandardDocs supplies the specs in the order 10, 20, 80, and each prompt switches between
 * create and preserve-and-update wording by whether the target already exists. Steps run one after
 * another with a cancellation check between them; the first failing step ends the run with false.
 * Every agent's reported cost is added to one running total.
 */
namespace AiDocs
{
    /// <summary>
    /// Uses a coding agent to inspect the project tree and generate/update
    /// 10_Quickstart.md, 20_Deployment.md, and 80_Architecture.md in the project's docs folder.
    /// Also ensures all docs are referenced in the .NET solution file and updates README.md.
    /// </summary>
    public sealed class ApplyStandardDocsTask
    {
        private readonly string _working_directory;
        /// <summary>
        /// Always &lt;working_directory&gt;/docs; each spec's FileName is combined with it.
        /// </summary>
        private readonly string _docs_directory;
        private readonly string? _agent_type;
        private readonly string? _cli_path;
        /// <summary>
        /// Sum of TotalCostUsd over every agent call this instance makes, which on a full run is
        /// the three docs plus the solution and README steps. It is never reset between
        /// ExecuteAsync calls.
        /// </summary>
        private double _grand_total_cost_usd;

        public ApplyStandardDocsTask(string working_directory, string? agent_type = null, string? cli_path = null)
        {
            _working_directory = working_directory;
            _agent_type = agent_type;
            _cli_path = cli_path;
            _docs_directory = Path.Combine(_working_directory, "docs");
        }

        /// <summary>
        /// Executes the standard docs application.
        /// </summary>
        public async Task<bool> ExecuteAsync(CancellationToken cancellation_token = default)
        {
            // Makes sure docs/ exists before the first File.Exists check and before any agent
            // writes there; an existing folder is left untouched.
            Directory.CreateDirectory(_docs_directory);

            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine($"Applying standard docs to {_working_directory}");
            Console.ResetColor();
            Console.WriteLine();

            List<StandardDocSpec> standard_docs = GetStandardDocs();

            // Docs are applied in list order, one agent at a time. A cancellation returns false
            // silently, while a failed doc prints its file name and skips everything after it,
            // including the solution and README steps.
            foreach (StandardDocSpec doc in standard_docs)
            {
                if (cancellation_token.IsCancellationRequested)
                    return false;

                bool ok = await ApplyStandardDocAsync(doc, cancellation_token);
                if (!ok)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    await Console.Error.WriteLineAsync($"Failed to apply standard doc: {doc.FileName}");
                    Console.ResetColor();
                    return false;
                }
            }

            // The solution step comes after all three docs, so the files it looks for in docs/
            // have already been created or updated.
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

            if (cancellation_token.IsCancellationRequested)
                return false;

            {
                bool ok = await UpdateReadmeAsync(cancellation_token);
                if (!ok)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    await Console.Error.WriteLineAsync("Failed to update README.md.");
                    Console.ResetColor();
                    return false;
                }
            }

            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Standard docs applied successfully.");
            Console.ResetColor();

            // Covers all agent calls made so far, because every step adds its cost to the same
            // field before returning.
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine($"Grand total cost: ${_grand_total_cost_usd:F4}");
            Console.ResetColor();

            return true;
        }

        /// <summary>
        /// Handles one spec. The existence check runs just before the prompt is built, so a file
        /// already present gets preserve-and-update instructions instead of create instructions. A
        /// new agent is created per doc and disposed in finally. Its cost is added only if
        /// PromptAsync returns, and its bool goes back to ExecuteAsync unchanged.
        /// </summary>
        private async Task<bool> ApplyStandardDocAsync(StandardDocSpec doc, CancellationToken cancellation_token)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine($"  {doc.FileName}");
            Console.ResetColor();

            string target_path = Path.Combine(_docs_directory, doc.FileName);
            bool file_exists = File.Exists(target_path);

            string prompt = BuildStandardDocPrompt(doc, target_path, file_exists);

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
        /// Inserts the target path, the existing-file wording, the spec's Title as the topic and
        /// its RequiredInfoPoints verbatim into a $$ raw string. Only the {{...}} holes are filled,
        /// and the indentation shared with the closing quotes is removed. The fixed accuracy rules
        /// tell the agent to state that something is absent rather than fill gaps, and to keep
        /// unverifiable existing content.
        /// </summary>
        private static string BuildStandardDocPrompt(StandardDocSpec doc, string target_path, bool file_exists)
        {
            // For an existing file, the agent is told to keep developer-added content and only add
            // or correct points. The pieces are joined with \r\n into three lines, while a new
            // file gets a single create line.
            string existing_file_section = file_exists
                ? $"The file already exists at: {target_path}\r\n" +
                  "Read it first. Preserve any valid custom content. Verify that all required information points below are covered.\r\n" +
                  "If any are missing or outdated, add or update them. Do not remove accurate project-specific content that the developer added."
                : $"The file does not exist yet. Create it at: {target_path}";

            return $$"""
                You are a senior technical documentation specialist. Your task is to create or update a project documentation file.

                TARGET FILE: {{target_path}}

                {{existing_file_section}}

                DOCUMENTATION TOPIC: {{doc.Title}}

                INSTRUCTIONS:
                1. Thoroughly inspect the current project first. Read key files: solution/project files, Program.cs or Startup files, configuration files (appsettings.json, .env.example, docker-compose.yml, CI/CD configs, Dockerfile, etc.), README.md if it exists, and any other files that help you understand the project.
                2. Use Glob and Grep to explore the project structure and find relevant information.
                3. Write comprehensive, accurate documentation specific to THIS project.

                REQUIRED INFORMATION POINTS (all of these must be covered):
                {{doc.RequiredInfoPoints}}

                ACCURACY RULES — THIS IS CRITICAL:
                - NEVER invent, guess, or fabricate information. Every fact you write must come from files you actually read during inspection.
                - If you cannot find evidence for a required information point (e.g., no CI/CD config exists, no Docker setup found), say so explicitly: "Not configured in this project" or "No evidence of X found" — do NOT make up plausible-sounding content.
                - If the file already exists and contains information you cannot verify from the codebase, do NOT remove it — the developer who wrote it may know things not visible in code. But DO add or correct information based on what you actually found.
                - Prefer writing less but accurate content over more but speculative content.
                - When you reference a file path, command, config key, or URL, verify it actually exists in the project first.

                STYLE GUIDELINES:
                - Use markdown with clear headers (## for main sections, ### for subsections)
                - Include actual code examples, file paths, and commands specific to this project
                - Be concrete and specific — no generic placeholder content
                - Keep it concise but thorough — developers should be able to follow this without asking questions
                - Use code blocks with appropriate language tags for commands and code snippets
                - Do not include a title with the filename, start with the main topic header

                Write the file now.
                """;
        }

        /// <summary>
        /// The prompt has no interpolation, so the agent locates the .sln and the files itself. It
        /// covers every file in docs/ plus AGENTS.md from the root, names
        /// ProjectSection(SolutionItems) as the target format, forbids removing entries, and asks
        /// for a report instead of a change when no .sln exists.
        /// </summary>
        private async Task<bool> AddDocsToSolutionAsync(CancellationToken cancellation_token)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("  Adding docs to solution file");
            Console.ResetColor();

            string prompt = """
                You need to add all documentation files to the .NET solution file as a solution folder.

                INSTRUCTIONS:
                1. Find the .sln file in the project root using Glob.
                2. List all files in the docs/ directory.
                3. Also include AGENTS.md from the project root if it exists.
                4. Check if the .sln file already has a "docs" solution folder. If it does, check which files are already listed.
                5. Add any missing docs/*.md files and AGENTS.md to a solution folder called "docs" in the .sln file.
                6. Use the `dotnet sln` command or manually edit the .sln file to add the solution folder and its items.
                   The solution folder format in .sln uses ProjectSection(SolutionItems) with relative paths.
                7. If there is no .sln file, skip this step and report that no solution file was found.

                IMPORTANT:
                - Do NOT remove any existing solution folder entries or projects.
                - Only ADD missing documentation files.
                - Use relative paths from the solution root (e.g., docs/10_Quickstart.md, AGENTS.md).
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
        /// Final step, run only after the docs and solution steps succeeded. The existence of
        /// README.md decides between verify-and-fix and create wording. The prompt lists the
        /// required sections and the accuracy rules, and the result and cost are handled exactly as
        /// in the other steps.
        /// </summary>
        private async Task<bool> UpdateReadmeAsync(CancellationToken cancellation_token)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("  Inspecting and updating README.md");
            Console.ResetColor();

            // README lives at the project root, so its path is built from _working_directory
            // rather than _docs_directory.
            string readme_path = Path.Combine(_working_directory, "README.md");
            bool readme_exists = File.Exists(readme_path);

            string existing_file_instruction = readme_exists
                ? $"The README.md already exists at: {readme_path}\r\n" +
                  "Read it first. Your job is to verify it is accurate and comprehensive, then fix/update as needed.\r\n" +
                  "Preserve the overall structure and any valid custom content."
                : $"The README.md does not exist yet. Create it at: {readme_path}";

            // Only {{readme_path}} and {{existing_file_instruction}} are filled in; the ** markers
            // are literal markdown shown to the agent.
            string prompt = $$"""
                You are a senior technical writer performing a deep inspection and update of a project's README.md.

                TARGET FILE: {{readme_path}}

                {{existing_file_instruction}}

                DEEP INSPECTION INSTRUCTIONS:
                1. Thoroughly inspect the entire project. Read:
                   - All solution (.sln) and project (.csproj / .fsproj) files
                   - Program.cs, Startup.cs, or equivalent entry points
                   - All configuration files (appsettings*.json, .env*, docker-compose*, Dockerfile, CI/CD configs)
                   - Package references to understand the technology stack
                   - Key source files to understand what the application does
                   - The docs/ folder to understand what documentation exists
                   - AGENTS.md for code style guidelines
                2. Use Glob and Grep extensively to explore the project structure.
                3. Understand WHAT the project is, WHO it's for, and HOW it works.

                REQUIRED README SECTIONS (ensure all are present and accurate):
                - **Project title and description**: Clear, concise explanation of what the project does and its purpose
                - **Technology stack**: Key technologies and frameworks used (with versions where relevant)
                - **Prerequisites**: What's needed to develop/run (SDKs, tools, services, accounts)
                - **Getting started**: How to clone, configure, and run the project (link to docs/10_Quickstart.md for details)
                - **Project structure**: Brief overview of solution/project layout
                - **Documentation**: List all docs/*.md files with brief descriptions, linking to each
                - **Deployment**: Brief overview with link to docs/20_Deployment.md for details
                - **Contributing**: Code style summary (reference AGENTS.md), branch strategy if discoverable

                RULES:
                - Be ACCURATE. Every statement must be verifiable from the project files you inspected.
                - Do not invent features, URLs, or capabilities that don't exist in the codebase.
                - If the project has an existing README with valid custom sections (badges, screenshots, etc.), keep them.
                - Keep it concise — the README is an overview, detailed docs live in docs/.
                - Use markdown with clear headers and code blocks.
                - Do not use emojis.

                Write the file now.
                """;

            // Same lifecycle as the other steps: one agent, disposed in finally, with its cost
            // added only on a normal return.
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
        /// Shows the cumulative cost after each step, so a total of 0.5 prints as $0.5000, followed
        /// by a blank line.
        /// </summary>
        private void PrintRunningTotal()
        {
            Console.ForegroundColor = ConsoleColor.DarkMagenta;
            Console.WriteLine($"  Running total: ${_grand_total_cost_usd:F4}");
            Console.ResetColor();
            Console.WriteLine();
        }

        /// <summary>
        /// Returns a new list on each call holding the three fixed specs. Their order is the order
        /// the files are written, and each FileName is relative to docs/. The numeric prefixes
        /// match the names the README prompt links to.
        /// </summary>
        private static List<StandardDocSpec> GetStandardDocs()
        {
            return new List<StandardDocSpec>
            {
                new()
                {
                    // Each RequiredInfoPoints value has one dash-prefixed line per point, joined
                    // by \r\n and pasted unchanged under REQUIRED INFORMATION POINTS, so a new
                    // point is one more line in the same form.
                    FileName = "10_Quickstart.md",
                    Title = "Quick Start Guide",
                    RequiredInfoPoints = "- Prerequisites: List ALL required tools and their versions (SDK, runtime, databases, Docker, external services, credentials/accounts needed)\r\n" +
                                         "- Clone and initial setup: Repository URL pattern, initial clone command\r\n" +
                                         "- Environment configuration: What config files exist (.env, appsettings.json, etc.), what variables/secrets need to be set, example values where safe\r\n" +
                                         "- Dependencies: How to restore/install dependencies (dotnet restore, npm install, etc.)\r\n" +
                                         "- Database setup: If applicable, how to set up and seed the database (migrations, Docker containers, connection strings)\r\n" +
                                         "- Running the application: All ways to run it (Docker Compose, dotnet run, IDE launch profiles), with exact commands\r\n" +
                                         "- Verification: How to verify the app is running correctly (URLs, health checks, expected output)\r\n" +
                                         "- Common first-run issues: Known gotchas and their solutions"
                },
                new()
                {
                    FileName = "20_Deployment.md",
                    Title = "Deployment Guide",
                    RequiredInfoPoints = "- Deployment environments: List all environments (dev, staging, QA, production) and their purposes\r\n" +
                                         "- CI/CD pipeline: What CI/CD system is used, pipeline configuration file location, what triggers builds\r\n" +
                                         "- Build process: How the application is built for deployment (Docker, publish commands, build artifacts)\r\n" +
                                         "- Container/packaging: Dockerfile location and key details, image registry, tagging strategy\r\n" +
                                         "- Infrastructure: Where and how the app is hosted (Kubernetes, Azure App Service, VMs, etc.)\r\n" +
                                         "- Configuration per environment: How environment-specific settings are managed (env vars, config files, secrets)\r\n" +
                                         "- Deployment procedure: Step-by-step for deploying to each environment (automated and manual steps)\r\n" +
                                         "- Rollback procedure: How to roll back a bad deployment\r\n" +
                                         "- Monitoring and health: How to verify deployment health, logging, monitoring tools"
                },
                new()
                {
                    FileName = "80_Architecture.md",
                    Title = "Project Architecture",
                    RequiredInfoPoints = "- Technology stack: All major technologies, frameworks, and their versions (runtime, web framework, database, ORM, UI, caching, cloud services, etc.)\r\n" +
                                         "- Solution/project structure: All projects in the solution, their purposes, and key directories within each\r\n" +
                                         "- Application architecture: Overall architecture pattern (layered, clean, microservices, etc.) and how components interact\r\n" +
                                         "- Authentication and authorization: Identity provider, auth flow, how authorization is enforced\r\n" +
                                         "- Data architecture: Database technology, data access patterns, caching strategy, migration approach\r\n" +
                                         "- External integrations: APIs, cloud services, message brokers, and other external dependencies\r\n" +
                                         "- Key design decisions: Important architectural choices and their rationale\r\n" +
                                         "- Configuration system: How the app is configured (appsettings, env vars, feature flags)\r\n" +
                                         "- Logging and telemetry: Logging framework, monitoring tools, what is tracked\r\n" +
                                         "- Cross-cutting concerns: Error handling strategy, validation approach, dependency injection setup"
                }
            };
        }

        /// <summary>
        /// Describes one standard document. FileName is the name under docs/ and appears in
        /// progress and failure messages, Title becomes the DOCUMENTATION TOPIC line, and
        /// RequiredInfoPoints is the checklist the agent must cover. All three are required
        /// members, so a spec cannot be created without them.
        /// </summary>
        private sealed class StandardDocSpec
        {
            public required string FileName { get; init; }
            public required string Title { get; init; }
            public required string RequiredInfoPoints { get; init; }
        }
    }
}
