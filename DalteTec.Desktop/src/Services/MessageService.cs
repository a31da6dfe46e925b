namespace DalteTec.Desktop.Services;

/// <summary>
/// Represents an application message
/// </summary>
public class AppMessage
{
    /// <summary>
    /// Severity level of the message
    /// </summary>
    public MessageSeverity Severity { get; set; }
    
    /// <summary>
    /// Timestamp when the message was created
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    
    /// <summary>
    /// Message content
    /// </summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Simple message service for storing application messages
/// </summary>
public class MessageService : IMessageService
{
    /// <summary>
    /// Every access to this list goes through _lock, since messages may be added from several
    /// threads.
    /// </summary>
    private readonly List<AppMessage> _messages = [];
    private readonly object _lock = new();
    
    /// <summary>
    /// Event raised when a message is added
    /// </summary>
    public event EventHandler<AppMessage>? MessageAdded;
    
    /// <summary>
    /// Add an informational message
    /// </summary>
    /// <param name="message">The message to add</param>
    public void AddInfo(string message)
    {
        AddMessage(MessageSeverity.Info, message);
    }
    
    /// <summary>
    /// Add a warning message
    /// </summary>
    /// <param name="message">The message to add</param>
    public void AddWarning(string message)
    {
        AddMessage(MessageSeverity.Warning, message);
    }
    
    /// <summary>
    /// Add an error message
    /// </summary>
    /// <param name="message">The message to add</param>
    public void AddError(string message)
    {
        AddMessage(MessageSeverity.Error, message);
    }
    
    /// <summary>
    /// Add a message with the specified severity
    /// </summary>
    /// <param name="severity">Severity level</param>
    /// <param name="message">Message content</param>
    private void AddMessage(MessageSeverity severity, string message)
    {
        var appMessage = new AppMessage
        {
            Timestamp = DateTime.Now,
            Severity = severity,
            Message = message
        };
        
        // Only the list append is locked; MessageAdded fires after the lock is released, on the
        // caller's thread, so handlers can call back into this service.
        lock (_lock)
        {
            _messages.Add(appMessage);
        }
        
        // Raise the event
        MessageAdded?.Invoke(this, appMessage);
    }
    
    /// <summary>
    /// Get all messages
    /// </summary>
    /// <returns>A read-only list of all messages</returns>
    public IReadOnlyList<AppMessage> GetMessages()
    {
        lock (_lock)
        {
            // Returns a copied snapshot, so callers can enumerate it while other threads keep
            // adding messages.
            return _messages.ToList().AsReadOnly();
        }
    }
    
    /// <summary>
    /// Clear all messages
    /// </summary>
    public void ClearMessages()
    {
        lock (_lock)
        {
            // Clearing raises no event, so subscribers holding earlier messages are not told they
            // were removed.
            _messages.Clear();
        }
    }
    
    /// <summary>
    /// Get the count of messages by severity
    /// </summary>
    /// <returns>Tuple with counts for each severity level</returns>
    public (int info, int warning, int error) GetMessageCounts()
    {
        lock (_lock)
        {
            // All three counts are taken under one lock, so they describe the same moment even
            // while messages are being added.
            return (
                _messages.Count(m => m.Severity == MessageSeverity.Info),
                _messages.Count(m => m.Severity == MessageSeverity.Warning),
                _messages.Count(m => m.Severity == MessageSeverity.Error)
            );
        }
    }
}
