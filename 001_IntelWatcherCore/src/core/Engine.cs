namespace IntelWatcher;

public enum NodeKind { Quiet, Hostile, Spike, Clear }

public enum MarkKind { Hostile, Spike, Clear }
