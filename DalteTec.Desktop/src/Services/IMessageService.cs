/*
 * Declares a message log: severity adders, a MessageAdded event, read, clear, and per-severity
 * counts returned as a tuple.
 */
using System;
using System.Collections.Generic;

namespace DalteTec.Desktop.Services;

public interface IMessageService
{
    event EventHandler<AppMessage> MessageAdded;

    void AddInfo(string message);
    void AddWarning(string message);
    void AddError(string message);
    IReadOnlyList<AppMessage> GetMessages();
    void ClearMessages();
    (int info, int warning, int error) GetMessageCounts();
}
