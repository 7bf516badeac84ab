namespace AiDocs;

/// <summary>
/// A coding agent that carries out one prompt in a project folder and reports what it spent.
/// </summary>
public interface ICodingAgent : IDisposable
{
	/// <summary>
	/// The dollar cost of every prompt this agent has run.
	/// </summary>
	double TotalCostUsd { get; }

	/// <summary>
	/// Runs the prompt to completion.
	/// </summary>
	/// <param name="prompt"> What the agent is asked to do. </param>
	/// <param name="cancellation_token"> Token that stops the agent. </param>
	/// <returns> True if the agent finished without an error; otherwise, false. </returns>
	Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token);
}
