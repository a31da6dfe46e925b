/*
 * Lists the three message severities, from Info through Warning to Error.
 */
namespace DalteTec.Desktop.Services;

public enum MessageSeverity
{
    Info,
    Warning,
    Error
}
