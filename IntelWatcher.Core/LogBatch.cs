/*
 * Holds what one chat-log scan produced: channel names, active files, replaced histories, live
 * lines, live files and local lookups. Error and FileCount report how the scan went.
 */
using System.Collections.Generic;

#nullable disable

namespace IntelWatcher;

public readonly record struct LocalHit(string Listener, string System, string File, bool Found);

//  one chat-log scan keeps the relevant parsed chat lines per channel
public sealed class LogBatch
{
    public List<string> ChannelNames { get; } = [];
    public List<string> ActiveIntelFiles { get; } = [];
    public List<(string File, List<Chat.Line> Lines)> ReplacedHistories { get; } = [];
    public List<Chat.Line> Live { get; } = [];
    public List<string> LiveFiles { get; } = [];
    public List<LocalHit> Locals { get; } = [];
    public string Error { get; set; }
    public int FileCount { get; set; }
}
