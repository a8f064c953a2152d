/*
 * Enumerations for import phases, import modes and notification severities; phase and notification
 * values step by ten, while ImportMode counts up from NONE = 0.
 */
namespace AppBackend.Interfaces
{
    public enum ImportPhase
    {
        NONE = 0,
        READING_CONFIG = 10,
        READING_SOURCE_FILES = 20,
        IMPORT_VALIDATION = 30,
        IMPORT_TO_R2P = 40,
        FINISHED = 50,
    }

    public enum ImportMode
    {
        NONE = 0,
        OVERRIDE,
        ADD,
        ONLY_OVERRIDE
    }

    public enum NotificationType
    {
        INFO = 0,
        WARNING = 10,
        ERROR = 20,
        EXCEPTION = 30
    }
}
