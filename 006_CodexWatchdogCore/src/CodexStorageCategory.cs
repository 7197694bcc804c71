namespace CodexWatchdog.Core;
