/*
 * Keeps the call log as a list in memory behind a three-method contract: look up by call
 * identifier, add, and replace. Each method holds the list's lock for its whole operation and
 * returns a completed task, so callers can await it or read Result directly.
 */
namespace TorsaRa.Core.Repository;

using TorsaRa.Core.Model;

public interface ICallRegisteredRepositoryService
{
    Task<CallRegistered> GetByCallId(string id);

    Task InsertAsync(CallRegistered item);

    Task UpdateAsync(CallRegistered item);
}

/// <summary>
/// The call log, kept in memory.
/// </summary>
public class CallRegisteredRepositoryService : ICallRegisteredRepositoryService
{
    private readonly List<CallRegistered> calls = new List<CallRegistered>();

    public Task<CallRegistered> GetByCallId(string id)
    {
        lock (this.calls)
        {
            // Gives null when no entry has that identifier; if two entries share it, the one added
            // first is returned.
            return Task.FromResult(this.calls.FirstOrDefault(c => c.Identifier == id));
        }
    }

    public Task InsertAsync(CallRegistered item)
    {
        lock (this.calls)
        {
            this.calls.Add(item);
        }
        return Task.CompletedTask;
    }

    public Task UpdateAsync(CallRegistered item)
    {
        lock (this.calls)
        {
            // Replaces the entry with the same identifier in place. The item must already be in
            // the log: an unknown identifier makes FindIndex give -1, and the indexer then throws
            // ArgumentOutOfRangeException.
            this.calls[this.calls.FindIndex(c => c.Identifier == item.Identifier)] = item;
        }
        return Task.CompletedTask;
    }
}
