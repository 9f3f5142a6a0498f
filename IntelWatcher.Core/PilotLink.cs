/*
 * Holds a name and a numeric id as one immutable value, equal only when both match.
 */
namespace IntelWatcher;

public readonly record struct PilotLink(string Name, long Id);
