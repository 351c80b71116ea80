/*
 * Sends diagnostic text to whichever of the in-game console and chat exist, and reports admin
 * status: a dedicated server always counts, otherwise the game's admin-or-host check decides.
 */
namespace SolvoBex.Diagnostics
{
    internal static class PrioFeedback
    {
        internal static void TellLocal(string message)
        {
            if (Console.instance != null) Console.instance.AddString(message);
            if (Chat.instance != null) Chat.instance.AddString(message);
        }

        internal static bool IsLocalAdmin()
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer() && ZNet.instance.IsDedicated()) return true;
            return ZNet.instance.LocalPlayerIsAdminOrHost();
        }
    }
}
