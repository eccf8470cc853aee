using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BellaLor.Core;
using BellaLor.Protocol;

namespace BellaLor.App.ViewModels;

/// <summary>
/// One item of the collected details, as the contact window lists it before anything is sent.
/// </summary>
public sealed class BundleItemViewModel
{
    public BundleItemViewModel(BundleItem item) => Item = item;

    public BundleItem Item { get; }

    public string Name => Item.Name;
    public string Description => Item.Description;
    public string Size => Item.Size;
    public string Text => Item.Text;

    /// <summary>What the list shows for the item, which the window draws without a template.</summary>
    public override string ToString() => $"{Description} · {Size}";
}

/// <summary>
/// "Send us a message": what goes with it (the support bundle), the conversation already open, and
/// the sending itself. A thread that was filed is remembered on this PC so it can be shown again.
/// </summary>
public sealed class SupportViewModel
{
    private readonly SupportClient _client;
    private readonly SupportRequestStore _store = new();

    public SupportViewModel(HttpClient http) => _client = new SupportClient(http);

    /// <summary>The newest conversation filed from this PC that is not closed, or null.</summary>
    public TrackedRequest? OpenConversation => _store.All().FirstOrDefault(r => r.State != SupportState.Closed);

    /// <summary>
    /// Reads the conversations filed from this PC back from the server, so <see cref="OpenConversation"/>
    /// shows whether they were answered or closed. Offline keeps what is stored.
    /// </summary>
    public async Task RefreshAsync()
    {
        var ids = _store.All().Select(r => r.Id).ToList();
        if (ids.Count == 0) return;
        var threads = await _client.ThreadsAsync(ids);
        if (threads is null)
        {
            AppLog.Info(LogArea.Support, "could not read the conversations back; the stored ones stay");
            return;
        }
        foreach (var thread in threads) _store.Update(thread);
    }

    /// <summary>The details that would go with the message, each shown before it is sent.</summary>
    public IReadOnlyList<BundleItemViewModel> CollectBundle() =>
        SupportBundle.Collect(history: UpdateHistory.Load()).Select(item => new BundleItemViewModel(item)).ToList();

    /// <summary>Files a new conversation. Null once sent, else the reason to show.</summary>
    public async Task<string?> SendAsync(SupportCategory category, string subject, string body, string? email,
        IReadOnlyList<BundleItemViewModel> bundle, IReadOnlyList<(string FileName, byte[] Bytes)> uploads)
    {
        var (threadId, problem) = await _client.SendAsync(category, subject, body, email,
            bundle.Select(item => (item.Name, item.Text)), uploads);
        if (threadId is null)
        {
            AppLog.Warn(LogArea.Support, "the message was not sent: " + problem);
            return problem ?? Strings.Support_NotAccepted;
        }

        AppLog.Info(LogArea.Support, $"message sent as thread {threadId} ({category}, {uploads.Count} file(s), {bundle.Count} detail(s))");
        _store.Add(threadId, subject, category, DateTime.UtcNow);
        return null;
    }
}
