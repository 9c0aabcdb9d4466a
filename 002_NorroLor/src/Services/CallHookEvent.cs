namespace NorroLor.Services;

/// <summary>
/// Call events a command hook can run on; the lower-cased names are the keys of
/// CommandHookSettings.Hooks in command_hooks.json, so renaming one loses its saved URL.
/// </summary>
public enum CallHookEvent
{
    Incoming,
    Outgoing,
    Answered,
    Ended
}
