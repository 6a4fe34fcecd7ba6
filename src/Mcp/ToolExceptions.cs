namespace eMCPy.Mcp;

/// <summary>Fehlerhafte Tool-Argumente; die Meldung geht unverändert an den Client.</summary>
public sealed class ToolInputException(string message) : Exception(message);

/// <summary>Zustand auf dem Server verhindert die Aktion; die Meldung geht unverändert an den Client.</summary>
public sealed class ToolOperationException(string message) : Exception(message);
