/*
 * Asynchronous R session contract. A caller starts, submits source tagged with an origin that
 * defaults to "console", replies to a numbered request, interrupts, restarts or stops the session.
 * It raises JsonElement notifications through Event.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlriMex.R.Interactive;

public interface IRSession : IDisposable {
	event Action<JsonElement> Event;
	bool PersistentWorkspace { get; }
	string RDescription { get; }
	Task StartAsync();
	Task SubmitAsync(string source, string origin = "console");
	Task ReplyAsync(long requestId, string text);
	Task InterruptAsync();
	Task RestartAsync();
	Task StopAsync();
	void PublishState();
	void PublishNotice(string text);
	}
